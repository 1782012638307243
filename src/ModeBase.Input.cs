using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using torneTec.Common.UndoService;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter._internal;
using UipBase.Properties;

namespace torneTec.Visualization.Layouter;

public abstract partial class ModeBase
{
	/// <summary>
	/// Handles the mouse messages of the layout pane. A left button down selects through the rules,
	/// starts a rubber band on empty space, a resize on a handle or, once the mouse leaves the drag
	/// tolerance, a drag of the selection; the button up finishes them. A right button down selects and
	/// may start a drag as well; a right button up without a drag opens the context menu; a move
	/// without button updates the cursor.
	/// </summary>
	/// <remarks>
	/// The message's Location is a client point of the pane; instruments are hit-tested in layout
	/// content coordinates (scroll offset added), the button-down point stays a client point because
	/// the drag-and-drop code relates it to client points.
	/// </remarks>
	protected virtual bool ProcessMessage(object sender, ref IMessageEventArgs e)
	{
		e.Receiver = this;
		Point point = e.Location;
		Point scrollOffset = Container_Int.ContainerWindow.ScrollManager.ScrollOffset;
		Point contentPoint = new Point(point.X + scrollOffset.X, point.Y + scrollOffset.Y);
		Keys modifiers = Control.ModifierKeys | (e.KeyData & Keys.Modifiers);
		bool shiftPressed = (modifiers & Keys.Shift) == Keys.Shift;
		bool ctrlPressed = (modifiers & Keys.Control) == Keys.Control;
		// The resize follows the mouse from the button-down point and is snapped to the grid; a
		// size that would vanish keeps the original rectangle.
		Rectangle Resize(Rectangle rect)
		{
			InstrRegionType region = StateReference.ButtonDownRegion;
			int dx = point.X - StateReference.ButtonDownPoint.X;
			int dy = point.Y - StateReference.ButtonDownPoint.Y;
			Rectangle result = MoveEdges(rect, region, edge => edge + dx, edge => edge + dy);
			GetSnapRect(ref result, region);
			return (result.Width > 0 && result.Height > 0) ? result : rect;
		}
		// A button down remembers where it hit; a move beyond the drag tolerance around the point
		// starts a drag.
		void RecordButtonDown(InstrumentCore instrument, InstrRegionType region)
		{
			StateReference.ButtonDownPoint = point;
			StateReference.ButtonDownInstrument = instrument;
			StateReference.ButtonDownRegion = region;
			Size dragSize = SystemInformation.DragSize;
			StateReference.BeginDragTolerance = new Rectangle(point.X - dragSize.Width / 2, point.Y - dragSize.Height / 2, dragSize.Width, dragSize.Height);
		}
		switch (e.Msg)
		{
		case Constants.WM_LBUTTONDOWN:
		case Constants.WM_LBUTTONDBLCLK:
		{
			Reset(allowInteract: true);
			InstrumentCore instrument = QueryHitPointEx(contentPoint, out InstrRegionType region) as InstrumentCore;
			if (ApplyPropertiesEnabled)
			{
				if (instrument != null)
				{
					ApplyProperties(new InstrumentCore[] { instrument });
				}
				return true;
			}
			if (InstrumentSelectorItemSelected && Rules?.IsInstrumentCreatingAllowed() == true)
			{
				// A click places the selector's element with its top left corner at the point.
				ILibraryElement element = InstrumentSelector.GetSelectedInstrument();
				Rectangle rect = new Rectangle(contentPoint, element.DefaultSize);
				GetSnapRect(ref rect, InstrRegionType.Content);
				IUndoStack undoStack = Container_Int.StartUndoStack(Resources.UNDO_InstrumentCreate);
				element.CreateInstrument(Container_Int, rect);
				Container_Int.FinishCreatingInstruments();
				undoStack?.StopRecording();
				if (!InstrumentSelectorSelPinned)
				{
					InstrumentSelector.ClearSelection();
				}
				return true;
			}
			StateReference.LBDown = true;
			StateReference.MouseButton = MouseButtons.Left;
			RecordButtonDown(instrument, region);
			StateReference.MouseCaptured = true;
			((Control)Container_Int.ContainerWindow).Capture = true;
			if (instrument == null)
			{
				if (!shiftPressed && !ctrlPressed)
				{
					Container_Int.Selection.DeselectAll();
				}
			}
			else if (IsResizeBorderRegion(region))
			{
				if (Rules?.IsResizingAllowed(null) == true)
				{
					StateReference.ResizeBorderInstrument = instrument;
					StateReference.ResizingInstrument = (Rules.ResizeParentInstead(instrument) && instrument.Parent is InstrumentCore parent) ? parent : instrument;
				}
			}
			else
			{
				QueryAndSelectInstrument(instrument, shiftPressed, ctrlPressed, region, MouseButtons.Left, true);
			}
			TryUpdatePropertyGrid();
			return true;
		}
		case Constants.WM_MOUSEMOVE:
		{
			StateReference.MouseMovePoint = point;
			bool rightDrag = StateReference.RBDown && (e.MouseButton & MouseButtons.Right) != MouseButtons.None;
			if (!rightDrag && (!StateReference.LBDown || (e.MouseButton & MouseButtons.Left) == MouseButtons.None))
			{
				InstrumentCore instrument = QueryHitPointEx(contentPoint, out InstrRegionType region) as InstrumentCore;
				StateReference.MouseHoverInstrument = instrument;
				StateReference.CurrentHitRegion = region;
				UpdateCursor(instrument, region, point);
				return true;
			}
			if (StateReference.CurrentRubberBand == null && StateReference.BeginDragTolerance.Contains(point))
			{
				return true;
			}
			InstrumentCore downInstrument = StateReference.ButtonDownInstrument;
			InstrRegionType downRegion = StateReference.ButtonDownRegion;
			if ((downInstrument == null || StateReference.ResizingInstrument != null) && !rightDrag)
			{
				// The rubber band frames the selection area on empty space, or previews the new
				// rectangle of a resize; its bounds are client coordinates.
				if (StateReference.CurrentRubberBand == null)
				{
					StateReference.CurrentRubberBand = Container_Int.ContainerWindow.CreateRubberband();
					StateReference.CurrentRubberBand.Enabled = true;
				}
				Rectangle bounds = Rectangle.FromLTRB(StateReference.ButtonDownPoint.X, StateReference.ButtonDownPoint.Y, point.X, point.Y);
				if (StateReference.ResizingInstrument != null)
				{
					bounds = Resize(StateReference.ResizingInstrument.ClientPosition);
					bounds.Offset(-scrollOffset.X, -scrollOffset.Y);
				}
				StateReference.CurrentRubberBand.Bounds = bounds;
			}
			else if (downRegion == InstrRegionType.ConnectionVariableBmp)
			{
				DragAndDropManager.StartDrag(StateReference.ButtonDownPoint, downRegion, downInstrument);
			}
			else if (downRegion == InstrRegionType.IGrabber)
			{
				OnBeforeDragStart(downInstrument);
				DragAndDropManager.StartDrag(StateReference.ButtonDownPoint, (downInstrument is GroupInstrumentCore) ? InstrRegionType.GroupInstrument : InstrRegionType.Instrument, downInstrument);
			}
			return true;
		}
		case Constants.WM_LBUTTONUP:
		{
			if (!StateReference.LBDown)
			{
				return true;
			}
			if (StateReference.ResizingInstrument != null)
			{
				if (StateReference.CurrentRubberBand != null)
				{
					ChangeInstrumentPositions(new List<InstrumentCore> { StateReference.ResizingInstrument }, Resize);
				}
			}
			else if (StateReference.CurrentRubberBand != null)
			{
				// Instruments lying completely inside the band join the selection; the rules may ask
				// for the children of an instrument instead.
				Rectangle band = Rectangle.FromLTRB(Math.Min(StateReference.ButtonDownPoint.X, point.X), Math.Min(StateReference.ButtonDownPoint.Y, point.Y), Math.Max(StateReference.ButtonDownPoint.X, point.X), Math.Max(StateReference.ButtonDownPoint.Y, point.Y));
				band.Offset(scrollOffset);
				foreach (InstrumentCore instrument in Container_Int.ToplevelInstruments)
				{
					IEnumerable candidates = (Rules?.CheckChildrenForRubberbandSelection(instrument) == true) ? instrument.Childs : new InstrumentCore[] { instrument };
					foreach (InstrumentCore candidate in candidates)
					{
						if (band.Contains(candidate.ClientPosition))
						{
							candidate.Select(processParents: false);
						}
					}
				}
			}
			else if (StateReference.ButtonDownInstrument != null)
			{
				QueryAndSelectInstrument(StateReference.ButtonDownInstrument, shiftPressed, ctrlPressed, StateReference.ButtonDownRegion, MouseButtons.Left, false);
			}
			Reset(allowInteract: true);
			TryUpdatePropertyGrid();
			return true;
		}
		case Constants.WM_RBUTTONDOWN:
		case Constants.WM_RBUTTONDBLCLK:
		{
			// A press on an instrument selects it and, once the mouse leaves the drag tolerance,
			// drags the selection as the left button does; the drop then offers ContextMenuAction.
			StateReference.RBDown = true;
			StateReference.RBDownPoint = point;
			StateReference.MouseButton = MouseButtons.Right;
			InstrumentCore instrument = QueryHitPointEx(contentPoint, out InstrRegionType region) as InstrumentCore;
			if (instrument != null && !instrument.IsSelected())
			{
				QueryAndSelectInstrument(instrument, shiftPressed, ctrlPressed, region, MouseButtons.Right, true);
				TryUpdatePropertyGrid();
				QueryHitPointEx(contentPoint, out region);
			}
			RecordButtonDown(instrument, region);
			return true;
		}
		case Constants.WM_RBUTTONUP:
		{
			// A right drag has reset the state, so its release opens no menu.
			if (!StateReference.RBDown)
			{
				return true;
			}
			// The menu of an instrument joins the instrument, group, adjust-values and properties
			// menus; on empty space the layout, group and properties menus. Moving the items keeps
			// their handlers, which belong to the menus they came from.
			InstrumentCore instrument = QueryHitPointEx(contentPoint, out InstrRegionType region) as InstrumentCore;
			List<ContextMenuStrip> menus = new List<ContextMenuStrip>();
			if (instrument != null)
			{
				if (Rules?.UseParentContextMenu(instrument) == true && instrument.Parent is InstrumentCore parent)
				{
					instrument = parent;
				}
				if (!instrument.IsSelected())
				{
					QueryAndSelectInstrument(instrument, shiftPressed, ctrlPressed, region, MouseButtons.Right, false);
					TryUpdatePropertyGrid();
				}
				if (Rules?.IsInstrumentSpecificContextMenuAllowed(instrument) == true)
				{
					menus.Add(new ContextMenuInstrument(this, instrument));
				}
				menus.Add(new ContextMenuGroup(this));
				menus.Add(GetContextMenuAdjustValues(false));
			}
			else
			{
				menus.Add(new ContextMenuLayout(this));
				menus.Add(new ContextMenuGroup(this));
			}
			menus.Add(new ContextMenuProperties(this));
			ContextMenuStrip contextMenu = new ContextMenuStrip();
			foreach (ContextMenuStrip menu in menus.Where(m => m.Items.Count > 0))
			{
				if (contextMenu.Items.Count > 0)
				{
					contextMenu.Items.Add(new ToolStripSeparator());
				}
				ToolStripItem[] items = new ToolStripItem[menu.Items.Count];
				menu.Items.CopyTo(items, 0);
				menu.Items.Clear();
				contextMenu.Items.AddRange(items);
			}
			StateReference.RBDown = false;
			StateReference.ShowingContextMenu = true;
			contextMenu.Closed += (s, args) => StateReference.ShowingContextMenu = false;
			contextMenu.Show((Control)Container_Int.ContainerWindow, point);
			return true;
		}
		default:
			return false;
		}
	}

	/// <summary>
	/// Leaves the keys to the host's key bindings, except Escape while a rubber band, a resize or a
	/// drag is running: that ends the action.
	/// </summary>
	protected internal virtual void ProcessKeyboardMessage(object sender, ref IMessageEventArgs e)
	{
		e.Receiver = this;
		bool actionRunning = StateReference.CurrentRubberBand != null || StateReference.ResizingInstrument != null || StateReference.DragStarted;
		if (e.Msg == Win32.WM_KEYFIRST && (e.KeyData & Keys.KeyCode) == Keys.Escape && actionRunning)
		{
			Reset(allowInteract: true);
			e.MessageNotHandled = false;
		}
		else
		{
			e.MessageNotHandled = true;
		}
	}

	/// <summary>
	/// Finds the front-most instrument at a layout point with the region hit; the region is adapted by
	/// Convert.
	/// </summary>
	protected internal virtual IMessageProcessing QueryHitPointEx(Point point, out InstrRegionType region)
	{
		region = InstrRegionType.None;
		bool considerResizeBorder = !StateReference.DragStarted && StateReference.CurrentRubberBand == null;
		InstrumentCore instrument = QueryHitPointRecursive(Container_Int.ToplevelInstruments, point, considerResizeBorder, ref region);
		if (instrument != null)
		{
			Convert(instrument, ref region);
		}
		return instrument;
	}

	/// <summary>
	/// Searches a list front-most first, i.e. from its end, since later instruments are painted over
	/// earlier ones.
	/// </summary>
	protected InstrumentCore QueryHitPointRecursive(IInstrumentList instruments, Point point, bool considerResizeBorder, ref InstrRegionType region)
	{
		if (instruments != null)
		{
			List<InstrumentCore> list = instruments.OfType<InstrumentCore>().ToList();
			for (int i = list.Count - 1; i >= 0; i--)
			{
				region = InstrRegionType.None;
				InstrumentCore instrument = QueryInstrument(list[i], point, considerResizeBorder, ref region);
				if (instrument != null)
				{
					return instrument;
				}
			}
		}
		region = InstrRegionType.None;
		return null;
	}

	/// <summary>
	/// A hit on a child beats its parent. The resize handles of a selected instrument are tested
	/// before the instrument's own hit test, which only counts inside its position.
	/// </summary>
	protected virtual InstrumentCore QueryInstrument(InstrumentCore ic, Point point, bool considerResizeBorder, ref InstrRegionType region)
	{
		if (ic.IsDeleted)
		{
			return null;
		}
		InstrumentCore child = QueryHitPointRecursive(ic.Childs, point, considerResizeBorder, ref region);
		if (child != null)
		{
			return child;
		}
		region = InstrRegionType.None;
		if (considerResizeBorder && ic.IsSelected() && ic.ResizeBorder != null)
		{
			region = ic.ResizeBorder.QueryHitPoint(point, insideOnly: false);
			if (!IsResizeBorderRegion(region))
			{
				region = InstrRegionType.None;
			}
		}
		if (region == InstrRegionType.None && ic.ClientPosition.Contains(point))
		{
			region = ic.QueryHitPointEx(point);
		}
		return (region == InstrRegionType.None || region == InstrRegionType.Undefined) ? null : ic;
	}

	/// <summary>
	/// The body of a selected instrument acts as its grabber.
	/// </summary>
	protected virtual void Convert(InstrumentCore instrument, ref InstrRegionType instrumentRegion)
	{
		if (instrumentRegion == InstrRegionType.IBody && instrument.IsSelected())
		{
			instrumentRegion = InstrRegionType.IGrabber;
		}
	}

	protected bool IsResizeBorderRegion(InstrRegionType region)
	{
		switch (region)
		{
		case InstrRegionType.SBottom:
		case InstrRegionType.STop:
		case InstrRegionType.SLeft:
		case InstrRegionType.SRight:
		case InstrRegionType.SBR:
		case InstrRegionType.STR:
		case InstrRegionType.STL:
		case InstrRegionType.SBL:
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// Changes the selection for a mouse down (<paramref name="mouseDown"/>) or a click on an
	/// instrument as the process control's rules say.
	/// </summary>
	/// <remarks>
	/// The rules speak of the parts of an instrument (irt* regions), the modes of what a hit does
	/// (I* and S* regions): a grabber is the instrument's grabber, a body its region, a resize handle
	/// its border.
	/// </remarks>
	internal void QueryAndSelectInstrument(InstrumentCore ic, bool shiftPressed, bool ctrlPressed, InstrRegionType region, MouseButtons button, bool mouseDown)
	{
		InstrumentationProcessControl rules = Rules;
		if (rules == null)
		{
			return;
		}
		if (region == InstrRegionType.IGrabber)
		{
			region = InstrRegionType.irtGrabber;
		}
		else if (region == InstrRegionType.IBody || region == InstrRegionType.SBody)
		{
			region = InstrRegionType.irtRegion;
		}
		else if (IsResizeBorderRegion(region))
		{
			region = InstrRegionType.irtBorder;
		}
		bool deselectable = mouseDown ? rules.IsDeselectableByMouseDown(ic, shiftPressed, ctrlPressed, region, button) : rules.IsDeselectableByMouseClick(ic, shiftPressed, ctrlPressed, region, button);
		bool selectable = mouseDown ? rules.IsSelectableByMouseDown(ic, shiftPressed, ctrlPressed, region, button) : rules.IsSelectableByMouseClick(ic, shiftPressed, ctrlPressed, region, button);
		bool parentSelectable = mouseDown ? rules.IsParentSelectableByMouseDown(ic, shiftPressed, ctrlPressed, region, button) : rules.IsParentSelectableByMouseClick(ic, shiftPressed, ctrlPressed, region, button);
		if (deselectable && ic.IsSelected())
		{
			ic.Deselect();
		}
		else if (selectable)
		{
			if (rules.SingleSelectInstrument(ic, shiftPressed, ctrlPressed))
			{
				Container_Int.Selection.DeselectAll();
			}
			ic.Select(processParents: false);
			if (rules.SelectParentAlso(ic, shiftPressed, ctrlPressed))
			{
				(ic.Parent as InstrumentCore)?.Select(processParents: false);
			}
		}
		else if (parentSelectable)
		{
			foreach (InstrumentCore parent in rules.SelectParentsInstead(ic, shiftPressed, ctrlPressed) ?? Enumerable.Empty<object>())
			{
				if (rules.SingleSelectInstrument(parent, shiftPressed, ctrlPressed))
				{
					Container_Int.Selection.DeselectAll();
				}
				parent.Select(processParents: false);
				DeselectChildren(parent.Childs);
			}
		}
		if (rules.UseMousePointAsSpanningRect(ic, shiftPressed, ctrlPressed, region, button))
		{
			// Shift spans a rectangle from the selection to the clicked instrument; the top-level
			// instruments inside it are selected as well.
			Rectangle span = Rectangle.Union(Container_Int.Selection.Position, ic.ClientPosition);
			foreach (InstrumentCore instrument in Container_Int.ToplevelInstruments)
			{
				if (span.Contains(instrument.ClientPosition))
				{
					instrument.Select(processParents: false);
				}
			}
		}
	}

	/// <summary>
	/// Deselects the instruments of a list and all their descendants.
	/// </summary>
	protected void DeselectChildren(IInstrumentList list)
	{
		ClipboardDataHelper.DeselectChildren(list);
	}

	/// <summary>
	/// Prepares the layout for a drag of the selection: the mouse is released for the drag loop and
	/// the drag is marked as started, so leaving the pane does not end it.
	/// </summary>
	protected virtual void OnBeforeDragStart(InstrumentCore mouseOverInstrument)
	{
		KillScrollingTimer();
		((Control)Container_Int.ContainerWindow).Capture = false;
		StateReference.MouseCaptured = false;
		StateReference.LastHitInstrument = mouseOverInstrument;
		StateReference.DragStarted = true;
		Container_Int.DragStarted = true;
	}

	/// <summary>
	/// Size cursors on the resize handles, the move cursor on grabbers, the default cursor elsewhere.
	/// </summary>
	protected internal virtual void UpdateCursor(InstrumentCore ic, InstrRegionType region, Point mousePos)
	{
		switch (region)
		{
		case InstrRegionType.SLeft:
		case InstrRegionType.SRight:
			UpdateCursor(Cursors.SizeWE);
			break;
		case InstrRegionType.STop:
		case InstrRegionType.SBottom:
			UpdateCursor(Cursors.SizeNS);
			break;
		case InstrRegionType.STL:
		case InstrRegionType.SBR:
			UpdateCursor(Cursors.SizeNWSE);
			break;
		case InstrRegionType.STR:
		case InstrRegionType.SBL:
			UpdateCursor(Cursors.SizeNESW);
			break;
		case InstrRegionType.IGrabber:
			UpdateCursor(Cursors.SizeAll);
			break;
		default:
			UpdateCursor(Cursors.Default);
			break;
		}
	}

	protected void UpdateCursor(Cursor cursor)
	{
		Container_Int.ContainerWindow.SetCursor(cursor);
	}

	/// <summary>
	/// Moves the selected instruments by x, y and grows them by width, height; with a region the
	/// edge it names moves one step towards <paramref name="direction"/> (the scale commands).
	/// </summary>
	/// <remarks>
	/// Moving has to be allowed in general; a child is replaced by its parent where the rules say
	/// so and is left alone otherwise. All changes make one undo record.
	/// </remarks>
	protected internal virtual void ModifySelectedInstrumentPosition(int x, int y, int height, int width, InstrRegionType region, InstrRegionType direction)
	{
		if (InstrumentationProcessControl?.IsMovingAllowed(null) != true)
		{
			return;
		}
		List<InstrumentCore> instruments = new List<InstrumentCore>();
		foreach (InstrumentCore instrument in Container_Int.Selection.ToArray())
		{
			InstrumentCore target = instrument;
			if (instrument.Parent != null)
			{
				target = (Rules?.MoveParentInstead(instrument) == true) ? instrument.Parent as InstrumentCore : null;
			}
			if (target != null && !instruments.Contains(target))
			{
				instruments.Add(target);
			}
		}
		if (instruments.Count == 0)
		{
			return;
		}
		int stepX = (direction == InstrRegionType.SLeft) ? -1 : ((direction == InstrRegionType.SRight) ? 1 : 0);
		int stepY = (direction == InstrRegionType.STop) ? -1 : ((direction == InstrRegionType.SBottom) ? 1 : 0);
		ChangeInstrumentPositions(instruments, delegate(Rectangle rect)
		{
			rect.Offset(x, y);
			rect.Width += width;
			rect.Height += height;
			Rectangle result = MoveEdges(rect, region, edge => edge + stepX, edge => edge + stepY);
			return (result.Width > 0 && result.Height > 0) ? result : rect;
		});
	}

	/// <summary>
	/// Sets new positions for instruments as one undo record, like a move by drag and drop.
	/// </summary>
	private void ChangeInstrumentPositions(List<InstrumentCore> instruments, Func<Rectangle, Rectangle> newPosition)
	{
		InstrumentManager container = Container_Int;
		IUndoStack undoStack = null;
		if (container.UseUndoStack)
		{
			undoStack = container.StartUndoStack(Resources.UNDO_InstrumentMove);
			if (undoStack != null)
			{
				container.UseUndoStack = false;
				undoStack.Add(new PositionChangedObject(instruments.ToArray()));
			}
		}
		foreach (InstrumentCore instrument in instruments)
		{
			instrument.ClientPosition = newPosition(instrument.ClientPosition);
			instrument.NotifyChildWindowsChanged();
		}
		if (undoStack != null)
		{
			container.UseUndoStack = true;
			undoStack.StopRecording();
		}
		container.Invalidate();
	}

	/// <summary>
	/// Brings the selected top-level instruments to the front or sends them to the back, keeping
	/// their order among each other.
	/// </summary>
	protected void ChangeSelectedInstrumentZOrder(bool front)
	{
		List<InstrumentCore> instruments = Container_Int.ToplevelInstruments.OfType<InstrumentCore>().Where(i => i.IsSelected()).ToList();
		if (!front)
		{
			instruments.Reverse();
		}
		foreach (InstrumentCore instrument in instruments)
		{
			Container_Int.ChangeZOrder(instrument, front);
		}
		Container_Int.Invalidate();
	}

	/// <summary>
	/// Selects the next or previous top-level instrument after the primary selected one, wrapping
	/// around at the ends.
	/// </summary>
	protected void TabSelectElement(bool forward)
	{
		List<InstrumentCore> instruments = Container_Int.ToplevelInstruments.OfType<InstrumentCore>().ToList();
		if (instruments.Count == 0)
		{
			return;
		}
		int index = (Container_Int.Selection.Count > 0) ? instruments.IndexOf(Container_Int.Selection.GetItem(0) as InstrumentCore) : -1;
		if (index < 0)
		{
			index = forward ? 0 : (instruments.Count - 1);
		}
		else
		{
			index = (index + (forward ? 1 : (instruments.Count - 1))) % instruments.Count;
		}
		Container_Int.Selection.DeselectAll();
		instruments[index].Select(processParents: false);
		TryUpdatePropertyGrid();
	}

	/// <summary>
	/// Deletes the selected instruments the rules allow to delete, or their parents where the rules
	/// say so, as one undo record.
	/// </summary>
	internal void RemoveAllSelectedInstruments()
	{
		IInstrumentationProcessControl processControl = InstrumentationProcessControl;
		if (processControl == null)
		{
			return;
		}
		List<InstrumentCore> instruments = new List<InstrumentCore>();
		foreach (InstrumentCore instrument in Container_Int.Selection.ToArray())
		{
			InstrumentCore target = processControl.IsDeleteAllowed(instrument) ? instrument : (processControl.DeleteParentInstead(instrument) ? instrument.Parent as InstrumentCore : null);
			if (target != null && !instruments.Contains(target))
			{
				instruments.Add(target);
			}
		}
		if (instruments.Count == 0)
		{
			return;
		}
		IUndoStack undoStack = Container_Int.StartUndoStack(Resources.UNDO_DeleteSelection);
		foreach (InstrumentCore instrument in instruments.Where(i => !instruments.Contains(i.Parent as InstrumentCore)))
		{
			instrument.Delete();
		}
		undoStack?.StopRecording();
		Reset(allowInteract: true);
		Container_Int.Invalidate();
		TryUpdatePropertyGrid();
	}

	/// <summary>
	/// Snaps a rectangle in layout content coordinates to the layout's grid: a resize snaps the
	/// edges of its handle, everything else the position.
	/// </summary>
	internal void GetSnapRect(ref Rectangle rect, InstrRegionType region)
	{
		int grid = Container_Int.GridSize;
		if (grid <= 1)
		{
			return;
		}
		int Snap(int value) => (int)Math.Round(value / (double)grid) * grid;
		if (!IsResizeBorderRegion(region))
		{
			rect.Location = new Point(Snap(rect.X), Snap(rect.Y));
			return;
		}
		rect = MoveEdges(rect, region, Snap, Snap);
	}

	/// <summary>
	/// Applies moveX / moveY to the edges a resize handle region moves; the other edges stay.
	/// </summary>
	private static Rectangle MoveEdges(Rectangle rect, InstrRegionType region, Func<int, int> moveX, Func<int, int> moveY)
	{
		return Rectangle.FromLTRB(
			(region is InstrRegionType.SLeft or InstrRegionType.STL or InstrRegionType.SBL) ? moveX(rect.Left) : rect.Left,
			(region is InstrRegionType.STop or InstrRegionType.STL or InstrRegionType.STR) ? moveY(rect.Top) : rect.Top,
			(region is InstrRegionType.SRight or InstrRegionType.STR or InstrRegionType.SBR) ? moveX(rect.Right) : rect.Right,
			(region is InstrRegionType.SBottom or InstrRegionType.SBL or InstrRegionType.SBR) ? moveY(rect.Bottom) : rect.Bottom);
	}

	/// <summary>
	/// Scrolls the layout while a drag is near the edge of the pane: the scroll step is kept in the
	/// state and a timer repeats it until the mouse leaves the edge or the action ends.
	/// </summary>
	internal void UpdateScrollOffset(Point p, bool startTimer)
	{
		Control containerWindow = (Control)Container_Int.ContainerWindow;
		// Within 16 pixels of an edge the layout scrolls by 16 pixels per tick.
		int margin = 16;
		Point delta = new Point(
			(p.X < margin) ? -margin : ((p.X > containerWindow.ClientSize.Width - margin) ? margin : 0),
			(p.Y < margin) ? -margin : ((p.Y > containerWindow.ClientSize.Height - margin) ? margin : 0));
		StateReference.ScrollOffsetDelta = delta;
		if (delta.IsEmpty)
		{
			KillScrollingTimer();
		}
		else if (startTimer && StateReference.ScrollingTimer == null && containerWindow is ScrollableControl scrollableControl)
		{
			Timer timer = new Timer { Interval = 100 };
			timer.Tick += delegate
			{
				Point position = scrollableControl.AutoScrollPosition;
				scrollableControl.AutoScrollPosition = new Point(-position.X + StateReference.ScrollOffsetDelta.X, -position.Y + StateReference.ScrollOffsetDelta.Y);
			};
			StateReference.ScrollingTimer = timer;
			timer.Start();
		}
	}

	internal void KillScrollingTimer()
	{
		Timer timer = StateReference.ScrollingTimer;
		if (timer != null)
		{
			timer.Stop();
			timer.Dispose();
			StateReference.ScrollingTimer = null;
		}
		StateReference.ScrollOffsetDelta = Point.Empty;
	}
}
