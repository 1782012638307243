/*
 * Keeps the layouter's mouse, drag, resize, rubberband and context-menu state in public fields
 * that other code reads and writes directly. The constructor sets AlignmentMode to None and then
 * calls Reset(true). A new instance therefore starts with no button flags, no instrument
 * references and the point (-1, -1) for the button-down, mouse-move and drop positions.
 * Reset(false) clears the state of one gesture but keeps DragStarted and DraggingInsideContainer.
 * Several fields are never touched by Reset and keep their last value: InstrumentsToCreate,
 * MBDown, CutCopyPoint, ShowingContextMenu, MouseHoverInstrument, ContainerWindowHasCapture and
 * IgnoreWMCONTEXTMENUMessage.
 */
using System.Drawing;
using System.Windows.Forms;
using torneTec.Common;
using torneTec.Common.VariableAccessLib;
using torneTec.ControlDesk.VariableAccessManager;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter;
using torneTec.Visualization.Layouter._internal;

namespace torneTec.Visualization.Layouter
{
    /// <summary> Hold the UIP state</summary>
    public class StateInfo
    {
        public DragAndDrop.DragDataAlignment AlignmentMode;
        public bool AllowMainItemSetting;
        // Rectangle used to verify the distance between Drag start point and actual Point
        public Rectangle BeginDragTolerance;
        public InstrumentCore ButtonDownInstrument;
        public Point ButtonDownPoint;
        public InstrRegionType ButtonDownRegion;
        public bool ContainerWindowHasCapture;
        public InstrRegionType CurrentHitRegion;
        public IRubberband CurrentRubberBand;
        public Point CutCopyPoint;
        public bool DraggingInsideContainer;
        public bool DragStarted;
        public Point DropPoint;

        public bool FirstMouseMove;
        /// <summary>
        /// This is set only here, at declaration. Reset leaves it alone, so any value assigned
        /// later stays in place across resets.
        /// </summary>
        public int InstrumentsToCreate = 1;
        /// <summary>Flags to handle the layout selection without display update</summary>
        public bool IgnoreGridUpdateOnLayoutSelection;
        public InstrumentCore LastHitInstrument;
        public bool LBDown;
        public bool MBDown;
        public MouseButtons MouseButton;
        public bool MouseCaptured;
        public InstrumentCore MouseHoverInstrument;
        public Point MouseMovePoint; // Copy of the mouse coordinates from the MouseMove event
        public bool RBDown;
        public Point RBDownPoint;
        public InstrumentCore ResizeBorderInstrument;
        public InstrumentCore ResizingInstrument;

        /// <summary> Timer to create periodical actions</summary>
        public Timer ScrollingTimer;
        public Point ScrollOffsetDelta;
        public bool ShowingContextMenu;
        public bool UpdateGridOnSelectChange;

        internal bool AutomationLBDown;
        internal bool IgnoreWMCONTEXTMENUMessage;

        public StateInfo()
        {
            AlignmentMode = DragAndDrop.DragDataAlignment.None;
            Reset(true);
        }

        /// <summary>
        /// Only code inside this assembly can set this. Reset does not clear it (nor
        /// StartRubberband), so whatever sets it must also clear it.
        /// </summary>
        public bool StartDrag
        {
            get;
            internal set;
        }

        public bool StartRubberband
        {
            get;
            internal set;
        }

        /// <summary> Reset state of mouse </summary>
        /// <param name="resetDragging">True to reset state of dragging as well</param>
        public void Reset(bool resetDragging)
        {
            RBDownPoint = Point.Empty;
            LastHitInstrument = null;
            AutomationLBDown = false;
            AllowMainItemSetting = true;
            LBDown = false;
            RBDown = false;
            FirstMouseMove = false;

            // The rubberband is disabled before the reference is dropped. Once the field is null,
            // this object can no longer reach the rubberband to remove it.
            if (CurrentRubberBand != null)
            {
                // Switching off the enabled will remove the ruberband
                CurrentRubberBand.Enabled = false;
                CurrentRubberBand = null;
            }
            // These points reset to (-1, -1), while RBDownPoint and ScrollOffsetDelta reset to
            // Point.Empty (0, 0), which is itself a reachable client coordinate.
            ButtonDownPoint = new Point(-1, -1);
            ButtonDownInstrument = null;
            ResizeBorderInstrument = null;
            ButtonDownRegion = InstrRegionType.NoRegion;
            MouseMovePoint = new Point(-1, -1);
            ResizingInstrument = null;
            MouseButton = MouseButtons.None;
            MouseCaptured = false;
            CurrentHitRegion = InstrRegionType.NoRegion;
            ScrollingTimer = null;
            ScrollOffsetDelta = Point.Empty;
            BeginDragTolerance = Rectangle.Empty;
            DropPoint = new Point(-1, -1);
            UpdateGridOnSelectChange = true;
            IgnoreGridUpdateOnLayoutSelection = false;
            // With resetDragging false, a drag that is under way survives a reset of the button
            // and hit-test state.
            if (resetDragging)
            {
                DragStarted = false;
                DraggingInsideContainer = false;
            }
        }
    }
}
