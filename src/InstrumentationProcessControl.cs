using torneTec.Common.Automation;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Instruments.ArrayInstruments;
using torneTec.Common.VariableAccessLib;
using System.Collections.Generic;
using System.Windows.Forms;
using static torneTec.Visualization.VisualizationFeatures;

namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Representation of the InstrumentationProcessControl class.
    /// </summary>
    public class InstrumentationProcessControl : IInstrumentationProcessControl, IClientComponent
    {
        /// <summary>
        /// Stays null when the assigned object is not an IInstrumentManager, and then every mode
        /// lookup yields no mode.
        /// </summary>
        private IInstrumentManager instrumentManager;


        /// <summary>
        /// Gets or sets the IInstrumentManager reference.
        /// </summary>
        /// <value>
        /// The IInstrumentManager reference.
        /// </value>
        public object InstrumentManager
        {
            get { return instrumentManager; }
            set { instrumentManager = value as IInstrumentManager; }
        }


        /// <summary>
        /// Returns whether the IMixedMode allows rubber band selection for group instrument children.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True if allowed.</returns>
        public bool CheckChildrenForRubberbandSelection(object instrument)
        {
            bool allowed = false;

            // When no user input processor is installed, children are never offered for rubber
            // band selection.
            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                // Access to children
                if ((instrument as IInstrumentCore)?.Childs != null)
                {
                    // Allow for group instrument
                    if (instrument is IArrayInstrument && uip is IMixedMode)
                    {
                        // Only array instruments that have a children collection, and only in
                        // mixed mode, let their children join a rubber band selection.
                        allowed = true;
                    }
                }
            }

            return allowed;
        }


        /// <summary>
        /// Returns whether the parent should be deleted instead of the instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True if the parent is to be deleted.</returns>
        public bool DeleteParentInstead(object instrument)
        {
            bool deleteParent = false;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                // Allow deletion of parent for group instrument children
                if ((instrument as IInstrumentCore)?.Parent is IGroupInstrumentCore && IsDeleteAllowed((instrument as IInstrumentCore)?.Parent) &&
                        uip is IMixedMode)
                {
                    // The parent is deleted in its child's place only when the parent is a group,
                    // in mixed mode, and the parent itself passes the user delete check.
                    deleteParent = true;
                }
            }

            return deleteParent;
        }


        /// <summary>
        /// Returns whether the parent should be deleted instead of the instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="fromAutomation">if set to <c>true</c> [from automation].</param>
        /// <returns>True if the parent is to be deleted.</returns>
        public bool DeleteParentInstead(object instrument, bool fromAutomation)
        {
            bool deleteParent = false;

            // Automation requests always delete the instrument itself, never its group parent.
            if (fromAutomation == false)
            {
                IUserInputProcessor uip = GetCurrentUipMode();
                if (uip != null)
                {
                    // Allow deletion of parent for group instrument children
                    if ((instrument as IInstrumentCore)?.Parent is IGroupInstrumentCore && IsDeleteAllowed((instrument as IInstrumentCore)?.Parent) &&
                            uip is IMixedMode)
                    {
                        deleteParent = true;
                    }
                }
            }

            return deleteParent;
        }


        /// <summary>
        /// Returns always true.
        /// </summary>
        /// <returns><c>true</c> - Allowed/<c>false</c> - otherwise.</returns>
        public bool IsAdjustValuesAllowed()
        {
            return true;
        }


        /// <summary>
        /// Returns whether the value adjuster component allows adjustments for a passed instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True if allowed.</returns>
        public bool IsAdjustValuesAllowed(object instrument)
        {
            bool allowed = IsAdjustValuesAllowed();
            if (allowed)
            {
                // Objects that are not InstrumentCore keep the general answer, which is true; only
                // inactive instruments are refused.
                if (instrument is InstrumentCore instrumentCore)
                {
                    if (instrumentCore.IsActive == false)
                    {
                        allowed = false;
                    }
                }
            }

            return allowed;
        }


        public bool IsChildCreationAllowedWithEnlargement(object instrument)
        {
            return true;
        }


        public bool IsChildCreationAllowedWithoutEnlargement(object instrument)
        {
            return true;
        }


        public bool IsCommandMessageSendingAllowed(object instrument)
        {
            // Non-instrument objects are refused; instruments are allowed only while active.
            bool allowed = false;

            InstrumentCore instrumentCore = instrument as InstrumentCore;
            if (instrumentCore != null)
            {
                allowed = true;
                if (instrumentCore.IsActive == false)
                {
                    allowed = false;
                }
            }

            return allowed;
        }


        /// <summary>
        /// Returns whether copy is generally allowed.
        /// </summary>
        /// <returns>True/False.</returns>
        public bool IsCopyAllowed()
        {
            bool allowed = false;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                // There has to be a selection of at least one element
                bool copyPossible = (instrumentManager.Selection.Count > 0);

                // Copy needs a non-empty selection and either mixed or locked mode; any other mode
                // refuses it.
                if (copyPossible)
                {
                    // Mixed and locked mode needed
                    if (uip is IMixedMode || uip is ILockedMode)
                    {
                        copyPossible = true;
                    }
                    else
                    {
                        copyPossible = false;
                    }
                }

                if (copyPossible)
                {
                    allowed = true;
                }
            }

            return allowed;
        }


        public bool IsCutAllowed()
        {
            bool cutAllowed = false;

            // Cut is copy plus delete, so it is refused in locked mode even though copy is allowed
            // there.
            if (IsCopyAllowed() && ((GetCurrentUipMode() is ILockedMode) == false))
            {
                cutAllowed = true;

                // One selected instrument that may not be deleted blocks the whole cut.
                foreach (InstrumentCore instrument in instrumentManager.Selection)
                {
                    if (!IsDeleteAllowed(instrument))
                    {
                        cutAllowed = false;
                        break;
                    }
                }
            }

            return cutAllowed;
        }


        /// <summary>
        /// Returns whether the instrument may be deleted.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="fromAutomation">if set to <c>true</c> [from automation].</param>
        /// <returns>True if allowed.</returns>
        public bool IsDeleteAllowed(object instrument, bool fromAutomation)
        {
            // Automation bypasses the feature level check; user requests need the full feature
            // level.
            bool allowed = VisualizationFeatures.Full | fromAutomation;

            if (allowed)
            {
                // A null instrument is refused whenever a mode is installed, and without an
                // installed mode everything is refused.
                allowed = (instrument != null);

                IUserInputProcessor uip = GetCurrentUipMode();
                if (uip != null)
                {
                    // Locked mode refuses user deletion but not automation deletion; group
                    // children are refused in either case because the group is deleted instead.
                    if (uip is ILockedMode && fromAutomation == false)
                    {
                        allowed = false;
                    }
                    else
                    {
                        if ((instrument as InstrumentCore)?.Parent is IGroupInstrumentCore)
                        {
                            allowed = false;
                        }
                    }
                }
                else
                {
                    allowed = false;
                }
            }

            return allowed;
        }


        /// <summary>
        /// Returns whether the instrument may be deleted by the user.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True if allowed.</returns>
        public bool IsDeleteAllowed(object instrument)
        {
            return IsDeleteAllowed(instrument, false);
        }


        public bool IsDeselectableByMouseClick(object instrument, bool shiftPressed, bool ctrlPressed, InstrRegionType region, object button)
        {
            bool allowed = false;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                // An instrument has to be clicked.
                if (instrument is InstrumentCore && ctrlPressed &&
                    region != InstrRegionType.irtLabel &&
                    region != InstrRegionType.irtRegion &&
                     region != InstrRegionType.ircInstrumentArea)
                {
                    allowed = true;
                }
            }

            return allowed;
        }


        /// <summary>
        /// Returns whether the event handler allows mouse deselection of an instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="shiftPressed">Flag indicating whether the shift key is pressed.</param>
        /// <param name="ctrlPressed">Flag indicating whether the control key is pressed.</param>
        /// <param name="region">The information for which part (area) of the instrument was clicked.</param>
        /// <param name="button">The mouse button pressed.</param>
        /// <returns>False.</returns>
        public bool IsDeselectableByMouseDown(object instrument, bool shiftPressed, bool ctrlPressed, InstrRegionType region, object button)
        {
            return false;
        }


        public bool IsDropAllowed(ref DragEventArgs e, IDropTarget dropTarget)
        {
            // A drop without any target defaults to allowed if the feature level is full.
            bool allowed = true;

            InstrumentCore instrumentCore = dropTarget as InstrumentCore;
            if (instrumentCore != null)
            {
                if (GetCurrentUipMode() is ILockedMode)
                {
                    allowed = false;
                }
                else
                {
                    // Outside locked mode an instrument target decides for itself from the dragged
                    // data.
                    allowed = instrumentCore.IsDropAllowed(e.Data);
                }
            }
            else
            {
                if (dropTarget != null)
                {
                    // A non-instrument target refuses drops in locked mode and additionally needs
                    // the full feature level.
                    allowed = (GetCurrentUipMode() is ILockedMode) == false;
                }
                if (allowed)
                {
                    allowed = VisualizationFeatures.Full;
                }
            }
            return allowed;
        }


        public bool IsInstrumentCreatingAllowed()
        {
            // Creation needs the full feature level and is refused in locked mode.
            bool creationAllowed = VisualizationFeatures.Full;

            if (creationAllowed && (GetCurrentUipMode() is ILockedMode))
            {
                creationAllowed = false;
            }

            return creationAllowed;
        }


        /// <summary>
        /// Returns whether the instrument may be dragged.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>If instrument is active</returns>
        public bool IsInstrumentDragAllowed(object instrument)
        {
            bool allowed = false;

            InstrumentCore instrumentCore = instrument as InstrumentCore;
            if (instrumentCore != null)
            {
                allowed = true;
                if (instrumentCore.IsActive == false)
                {
                    allowed = false;
                }
            }

            return allowed;
        }


        /// <summary>
        /// Returns if an instrument element currently may be deleted.
        /// </summary>
        /// <returns>True if allowed.</returns>
        public bool IsInstrumentElementDeletingAllowed()
        {
            bool allowed = false;

            if (VisualizationFeatures.Full)
            {
                IUserInputProcessor uip = GetCurrentUipMode();
                if (uip != null)
                {
                    // There has to be a selection of only one element to delete
                    allowed = instrumentManager.Selection.Count == 1;
                }
            }

            return allowed;
        }


        /// <summary>
        /// Returns if child specific context menu is allowed for an instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True if allowed.</returns>
        public bool IsInstrumentSpecificContextMenuAllowed(object instrument)
        {
            bool specificContextMenu = false;

            InstrumentCore instrumentCore = instrument as InstrumentCore;
            if (instrumentCore != null)
            {
                specificContextMenu = true;
                if (instrumentCore.IsActive == false)
                {    
                    specificContextMenu = false;
                }
            }

            return specificContextMenu;
        }


        /// <summary>
        /// Tells if moving is generally allowed.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True if allowed.</returns>
        public bool IsMovingAllowed(object instrument)
        {
            bool allowed = false;

            // A null instrument asks whether moving is possible at all, which depends on the
            // feature level alone.
            if (instrument == null)
            {
                allowed = VisualizationFeatures.Full;
            }
            else
            {
                if (VisualizationFeatures.Full)
                {
                    IUserInputProcessor uip = GetCurrentUipMode();
                    if (uip != null)
                    {
                        IInstrumentCore instrumentCore = instrument as IInstrumentCore;
                        if (instrumentCore != null)
                        {
                            // There has to be no parent instrument to drag
                            if (instrumentCore.Parent == null)
                            {
                                // Mixed mode needed
                                if (uip is IMixedMode)
                                {
                                    allowed = true;
                                }
                            }
                        }
                    }
                }
            }

            return allowed;
        }


        /// <summary>
        /// Returns whether a clicked instrument can get the focus by activating the IInstrumentSelectingProcessControl for its parent instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="shiftPressed">Flag indicating whether the shift key is pressed.</param>
        /// <param name="ctrlPressed">Flag indicating whether the control key is pressed.</param>
        /// <param name="region">The information for which part (area) of the instrument was clicked.</param>
        /// <param name="button">The mouse button pressed.</param>
        /// <returns>True or False</returns>
        public bool IsParentSelectableByMouseClick(object instrument, bool shiftPressed, bool ctrlPressed, InstrRegionType region, object button)
        {
            bool selectable = false;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                // Selection passes to an unselected parent; a group parent qualifies only through
                // its border, grabber or automation area.
                if ((instrument as InstrumentCore)?.Parent is InstrumentCore parent && !parent.IsSelected())
                {
                    if (parent is IGroupInstrumentCore)
                    {
                        if (region == InstrRegionType.irtBorder ||
                            region == InstrRegionType.irtGrabber ||
                            region == InstrRegionType.ircAutomationArea)
                        {
                            selectable = true;
                        }
                    }
                    else
                    {
                        selectable = true;
                    }
                }
            }

            return selectable;
        }


        public bool IsParentSelectableByMouseDown(object instrument, bool shiftPressed, bool ctrlPressed, InstrRegionType region, object button)
        {
            bool selectable = false;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                // Return false when parent is already selected
                if ((instrument as InstrumentCore)?.Parent is InstrumentCore parent && !parent.IsSelected())
                {
                    if (parent is IGroupInstrumentCore)
                    {
                        if (region == InstrRegionType.irtBorder ||
                            region == InstrRegionType.irtGrabber ||
                            region == InstrRegionType.ircAutomationArea)
                        {
                            selectable = true;
                        }
                    }
                    else
                    {
                        selectable = true;
                    }
                }
            }

            return selectable;
        }


        public bool IsPasteAllowed()
        {
            bool allowed = false;

            if (VisualizationFeatures.Full)
            {
                IUserInputProcessor uip = GetCurrentUipMode();
                if (uip != null)
                {
                    // Paste needs mixed mode, the full feature level and pasteable transported
                    // data.
                    if (((uip is ILockedMode) == false) && (uip is IMixedMode))
                    {
                        if (DataObjectTransport.PasteAllowed)
                        {
                            allowed = true;
                        }
                    }
                }
            }

            return allowed;
        }


        /// <summary>
        /// Tells if resizing is generally allowed.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True if allowed.</returns>
        public bool IsResizingAllowed(object instrument)
        {
            bool allowed = false;

            // Any specific instrument is refused; only the general question with null can return
            // true.
            if (instrument == null)
            {
                allowed = VisualizationFeatures.Full;
            }

            return allowed;
        }


        /// <summary>
        /// Tells if an instrument select event is allowed (only mode version).
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="shiftPressed">Flag indicating whether the shift key is pressed.</param>
        /// <param name="ctrlPressed">Flag indicating whether the control key is pressed.</param>
        /// <param name="region">The region.</param>
        /// <param name="button">The button.</param>
        /// <returns>True or False</returns>
        public bool IsSelectableByMouseClick(object instrument, bool shiftPressed, bool ctrlPressed, InstrRegionType region, object button)
        {
            bool mouseSelectAllowed = false;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                InstrumentCore instrumentCore = instrument as InstrumentCore;
                if (instrumentCore != null)
                {
                    // Select any instrument without parent or already selected instruments
                    // Return false when already selected
                    if (instrumentCore.IsSelected() == false)
                    {
                        // A top-level non-group instrument is selectable anywhere; a group or
                        // group child only through header, border, grabber or automation area, and
                        // a child only when its group is already selected.
                        if (instrumentCore.Parent == null && !(instrumentCore is IGroupInstrumentCore))
                        {
                            mouseSelectAllowed = true;
                        }
                        else
                        {
                            // Select any instrument with no mouse selectable parent instrument
                            if (instrumentCore.Parent is IGroupInstrumentCore && (region == InstrRegionType.irtHeader ||
                                                                                 region == InstrRegionType.irtBorder ||
                                                                                 region == InstrRegionType.irtGrabber ||
                                                                                 region == InstrRegionType.ircAutomationArea) &&
                                ((InstrumentCore)instrumentCore.Parent).IsSelected())
                            {
                                mouseSelectAllowed = true;
                            }
                            else
                            {
                                if (instrumentCore is IGroupInstrumentCore && (region == InstrRegionType.irtHeader ||
                                                                              region == InstrRegionType.irtBorder ||
                                                                              region == InstrRegionType.irtGrabber ||
                                                                              region == InstrRegionType.ircAutomationArea))
                                {
                                    mouseSelectAllowed = true;
                                }
                            }
                        }
                    }
                }
            }

            return mouseSelectAllowed;
        }



        public bool IsSelectableByMouseDown(object instrument, bool shiftPressed, bool ctrlPressed, InstrRegionType region, object button)
        {
            bool mouseSelectAllowed = false;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                IInstrumentCore instrumentCore = instrument as IInstrumentCore;
                if (instrumentCore != null)
                {
                    // Return false when already selected
                    if (!((InstrumentCore)instrument).IsSelected())
                    {
                        // Select instruments on first mouse pressing
                        if (!ctrlPressed)
                        {
                            if (instrumentCore.Parent == null && !(instrumentCore is IGroupInstrumentCore))
                            {
                                mouseSelectAllowed = true;
                            }
                            else
                            {
                                // Select only child instrument
                                if (instrumentCore.Parent is IGroupInstrumentCore &&
                                    (region == InstrRegionType.irtRegion ||
                                     region == InstrRegionType.irtLabel ||
                                     region == InstrRegionType.ircInstrumentArea))
                                {
                                    mouseSelectAllowed = true;
                                }
                            }
                        }

                        // Select parent instruments on first mouse pressing
                        if (!mouseSelectAllowed && (instrumentCore is IGroupInstrumentCore &&
                                                   (region == InstrRegionType.irtHeader ||
                                                   region == InstrRegionType.irtBorder ||
                                                   region == InstrRegionType.irtGrabber ||
                                                   region == InstrRegionType.ircAutomationArea)))
                        {
                            mouseSelectAllowed = true;
                        }
                    }
                }
            }

            return mouseSelectAllowed;
        }


        /// <summary>
        /// Returns whether switching the data source is allowed.
        /// </summary>
        /// <returns>True or False</returns>
        public bool IsSwitchDataSourceAllowed()
        {
            return (GetCurrentUipMode() is IMixedMode) && VisualizationFeatures.Full;
        }


        public bool IsValidDropTarget(object instrument)
        {
            bool validDropTarget = false;

            InstrumentCore instrumentCore = instrument as InstrumentCore;
            if (instrumentCore != null)
            {
                validDropTarget = true;
                // Groups, arrays and array children never receive drops directly.
                if (instrumentCore is IGroupInstrumentCore)
                {
                    validDropTarget = false;
                }
                if (instrumentCore is IArrayInstrument)
                {
                    validDropTarget = false;
                }

                if (instrumentCore.Parent is IArrayInstrument)
                {
                       validDropTarget = false;
                }
            }

            return validDropTarget;
        }


        public bool IsVariableCopyAllowed(object instrument)
        {
            bool isVariableCopyAllowed = false;

            if (IsVariableCopyAllowed())
            {
                InstrumentCore instrumentCore = instrument as InstrumentCore;
                if (instrumentCore != null)
                {
                    isVariableCopyAllowed = true;
                    if (instrumentCore.IsActive == false)
                    {
                        isVariableCopyAllowed = false;
                    }
                }
            }
            return isVariableCopyAllowed;
        }


        /// <summary>
        /// Returns whether variable copying is allowed for the current layout in principle.
        /// </summary>
        /// <returns>True.</returns>
        public bool IsVariableCopyAllowed()
        {
            return true;
        }


        /// <summary>
        /// Returns whether variable deletion is allowed for the current layout in principle.
        /// </summary>
        /// <returns>True, if allowed.</returns>
        public bool IsVariableDeleteAllowed()
        {
            bool allowed = false;

            if (VisualizationFeatures.Full && (GetCurrentUipMode() is ILockedMode) == false)
            {
                allowed = true;
            }

            return allowed;
        }


        /// <summary>
        /// Returns whether variable deletion is allowed for an instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True or False</returns>
        public bool IsVariableDeleteAllowed(object instrument)
        {
            bool isVariableDeleteAllowed = false;

            if (IsVariableDeleteAllowed())
            {
                InstrumentCore instrumentCore = instrument as InstrumentCore;
                if (instrumentCore != null)
                {
                    isVariableDeleteAllowed = true;
                    if (instrumentCore.IsActive == false)
                    {
                        isVariableDeleteAllowed = false;
                    }
                }
            }

            return isVariableDeleteAllowed;
        }


        /// <summary>
        /// Returns whether variable pasting is allowed for the current layout in principle.
        /// </summary>
        /// <returns>True, if allowed.</returns>
        public bool IsVariablePasteAllowed()
        {
            bool allowed = false;

            if (VisualizationFeatures.Full && (GetCurrentUipMode() is ILockedMode) == false)
            {
                allowed = true;
            }

            return allowed;
        }


        /// <summary>
        /// Tells if variable paste is allowed for an instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True or False</returns>
        public bool IsVariablePasteAllowed(object instrument)
        {
            bool isVariablePasteAllowed = false;

            if (IsVariablePasteAllowed())
            {
                InstrumentCore instrumentCore = instrument as InstrumentCore;
                if (instrumentCore != null)
                {
                    isVariablePasteAllowed = true;
                    if (instrumentCore.IsActive == false)
                    {
                        isVariablePasteAllowed = false;
                    }
                    else
                    {
                        if (instrumentCore is IConnectableInstrument connectableInstrument)
                        {
                            // A connectable instrument accepts pasted variables only while its
                            // connection assignment is not enabled.
                            isVariablePasteAllowed = !connectableInstrument.IsConnectionAssignmentEnabled();
                        }
                    }
                }
            }

            return isVariablePasteAllowed;
        }


        public bool IsVariableTypeSupported(IVaVariableInfo varInfo)
        {
           return true;
        }


        /// <summary>
        /// Returns whether the parent should be moved instead of the instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True if the parent is to be moved.</returns>
        public bool MoveParentInstead(object instrument)
        {
            bool moveParent = false;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                // Allow parent moving for group instrument children
                if ((instrument as IInstrumentCore)?.Parent != null && uip is IMixedMode)
                {
                    moveParent = true;
                }
            }

            return moveParent;
        }


        /// <summary>
        /// Returns whether the parent should be resized instead of the instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True if the parent is to be resized.</returns>
        public bool ResizeParentInstead(object instrument)
        {
            bool resizeParent = false;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                // Allow parent resizing for group instrument children
                if ((instrument as IInstrumentCore)?.Parent != null && uip is IMixedMode)
                {
                    resizeParent = true;
                }
            }

            return resizeParent;
        }


        /// <summary>
        /// Returns whether children are selected instead when selecting all by keyboard.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>False.</returns>
        public bool SelectChildrenInsteadWhenKeybSelectAll(object instrument)
        {
            return false;
        }


        public bool SelectInstrumentOnCreation()
        {
            bool doSelect = false;

            if (this.instrumentManager != null)
            {
                Control control = this.instrumentManager.ContainerWindow as Control;
                // Instruments are selected on creation only when the container is visible and may
                // invalidate, and never under automation.
                if (control != null && control.Visible)
                {
                    ITransparentWindow window = this.instrumentManager.ContainerWindow.TransparentWindow;
                    if (window != null && window.AllowInvalidate)
                    {
                        doSelect = true;
                    }
                }

                if (AutomationFlag.IsAutomated)
                {
                    doSelect = false;
                }
            }

            return doSelect;
        }


        /// <summary>
        /// Should the event handler allow or overwrite selecting parent if they mouse down within an unselected instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="shiftPressed">Flag indicating whether the shift key is pressed.</param>
        /// <param name="ctrlPressed">Flag indicating whether the control key is pressed.</param>
        /// <returns>True or False</returns>
        public bool SelectParentAlso(object instrument, bool shiftPressed, bool ctrlPressed)
        {
            bool alsoSelect = false;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                // Mouse down inside an unselected group's child also selects the group.
                if ((instrument as IInstrumentCore)?.Parent is InstrumentCore parent && !parent.IsSelected())
                {
                    // Activate select all children instead
                    if (parent is IGroupInstrumentCore)
                    {
                        alsoSelect = true;
                    }
                }
            }

            return alsoSelect;
        }


        public List<object> SelectParentsInstead(object instrument, bool shiftPressed, bool ctrlPressed)
        {
            List<object> instrumentsToSelect = null;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                if ((instrument as IInstrumentCore)?.Parent != null)
                {
                    instrumentsToSelect = new List<object>();
                    InstrumentCore parent = null;
                    // Walks up until it reaches a selected ancestor or the top; the last
                    // unselected ancestor found is returned.
                    for (InstrumentCore core = ((IInstrumentCore)instrument).Parent as InstrumentCore; core != null && !core.IsSelected(); core = core.Parent as InstrumentCore)
                    {
                        parent = core;
                    }

                    // Select only highest unselected parent
                    if (parent != null)
                    {
                        instrumentsToSelect.Add(parent);
                    }
                }
            }

            // Returns null for an instrument without a parent or without a mode, and an empty list
            // when the direct parent is already selected.
            return instrumentsToSelect;
        }


        public bool SingleSelectInstrument(object instrument, bool shiftPressed, bool ctrlPressed)
        {
            bool allowed = true;

            InstrumentCore instrumentCore = instrument as InstrumentCore;
            if (instrumentCore != null)
            {
                // Single selection is refused for an unselected instrument clicked with shift or
                // ctrl, and for a child whose parent is unselected.
                if ((!instrumentCore.IsSelected() && (shiftPressed || ctrlPressed)) ||
                    ((instrumentCore.Parent != null) && !((InstrumentCore)instrumentCore.Parent).IsSelected()))
                {
                    allowed = false;
                }
            }

            return allowed;
        }


        public bool UseMousePointAsSpanningRect(object instrument, bool shiftPressed, bool ctrlPressed, InstrRegionType region, object button)
        {
            bool use = false;

            IUserInputProcessor uip = GetCurrentUipMode();
            if (uip != null)
            {
                if (instrument is InstrumentCore && shiftPressed)
                {
                    use = true;
                }
            }

            return use;
        }


        /// <summary>
        /// Should parent spanning rect be used as drop area?
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True or False</returns>
        public bool UseParentAsDropTarget(object instrument)
        {
            bool use = false;
            IUserInputProcessor uip = GetCurrentUipMode();
            InstrumentCore core = instrument as InstrumentCore;
            if (uip != null)
            {
                // Array children hand drops and the context menu to their array parent in mixed
                // mode.
                if ((core?.Parent != null) && (uip is IMixedMode) && (core.Parent as InstrumentCore is IArrayInstrument))
                {
                    use = true;
                }
            }
            return use;
        }


        /// <summary>
        /// Should parent context menu be used?
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True or False</returns>
        public bool UseParentContextMenu(object instrument)
        {
            bool use = false;
            IUserInputProcessor uip = GetCurrentUipMode();
            InstrumentCore core = instrument as InstrumentCore;
            if (uip != null)
            {
                if ((core?.Parent != null) && (uip is IMixedMode) && ((core.Parent as InstrumentCore) is IArrayInstrument))
                {
                    use = true;
                }
            }
            return use;
        }


        /// <summary>
        /// Should parent's grabber be used?
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>True or False</returns>
        public bool UseParentGrabber(object instrument)
        {
            bool use = false;
            IUserInputProcessor uip = GetCurrentUipMode();
            InstrumentCore core = instrument as InstrumentCore;
            if (uip != null)
            {
                if ((core?.Parent != null) && (uip is IMixedMode))
                {
                    InstrumentCore parent = core.Parent as InstrumentCore;
                    // Array and group children show their parent's grabber in mixed mode.
                    if (parent is IArrayInstrument || parent is IGroupInstrumentCore)
                    {
                        use = true;
                    }
                }
            }

            return use;
        }








        /// <summary>
        /// Gets the current UIPMode.
        /// </summary>
        /// <returns>The (optional empty) currently installed UIP mode.</returns>
        private IUserInputProcessor GetCurrentUipMode()
        {
            IUserInputProcessor uipMode = null;

            // The cast requires the assigned manager to be an InstrumentManager; a null manager
            // yields no mode.
            IClientComponentCollection collection = ((InstrumentManager)instrumentManager)?.Client;
            if (collection != null)
            {
                uipMode = collection.Component<IUserInputProcessor>();
            }

            return uipMode;
        }
    }
}
