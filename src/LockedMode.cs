/*
 * Implements a layouter mode in which instruments can be selected, reordered, deleted,
 * value-adjusted and nudged by keyboard commands, while Convert collapses the border, grabber and
 * SBody regions that a hit test reports into IBody. HandleCommandMessage maps command strings to
 * ModeBase operations. QueryHitPointEx walks the top-level instruments through
 * QueryHitPointRecursive and the QueryInstrument override, then scans the selection tree for
 * resize borders under the point. The moveAndResizeModeEnabled flag and currentResizeBorder are
 * shared state. While the flag is set, a move cursor outlines the union of selected positions,
 * keyboard messages are claimed by this mode, and any mouse button press clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using torneTec.Common.Keyboard;

namespace torneTec.Visualization.Layouter;

[ComVisible(true), ClassInterface(ClassInterfaceType.None), Guid("8016D28E-6031-4731-917B-1414079EAD0D")]
public class LockedMode : ModeBase, ILockedMode
{
	/// <summary>
	/// Border whose ShowMoveCursor draws the move outline. ShowMoveCursor captures it from the
	/// first selected instrument and it is kept until the flag is cleared, so later selection
	/// changes reuse the same border object.
	/// </summary>
	private IResizeBorder currentResizeBorder;

	private bool moveAndResizeModeEnabled;

	[CLSCompliant(false)]
	public override IKeyboardContext Context
	{
		get
		{
			// With a non-empty selection, a fresh context is built on every read and parented to
			// the base context. With no container or an empty selection, the base context is
			// returned as it is.
			if (Container_Int != null && Container_Int.Selection.Count != 0)
			{
				IKeyboardContext context = new KeyboardContext();
				context.SetContextID(KeyboardContextUipMixedInstrumentSelected);
				context.SetParent(base.Context);
				return context;
			}
			return base.Context;
		}
	}

	public override bool MoveAndResizeModeEnabled
	{
		get
		{
			return moveAndResizeModeEnabled;
		}
		set
		{
			// Setting the current value again does nothing, so the outline is not drawn or hidden
			// twice.
			if (moveAndResizeModeEnabled != value)
			{
				moveAndResizeModeEnabled = value;
				if (value)
				{
					// Turning the flag on with nothing selected only records it; the outline
					// appears on a later ShowMoveCursor call, such as after SelectNextInstrument.
					if (Container_Int != null && Container_Int.Selection.Count != 0)
					{
						ShowMoveCursor();
					}
				}
				else if (currentResizeBorder != null)
				{
					// Forgetting the border lets the next ShowMoveCursor capture one from the
					// selection current at that time.
					currentResizeBorder.HideMoveCursor();
					currentResizeBorder = null;
				}
			}
		}
	}

	/// <summary>
	/// Listed commands are consumed by returning true unless they defer to the base; unknown
	/// commands go to ModeBase. Move commands pass a one-unit x or y offset with region None. Scale
	/// commands pass zero offsets and a region/direction pair, for example VerticalScaleUp sends
	/// SBottom with direction STop.
	/// </summary>
	public override bool HandleCommandMessage(string command)
	{
		switch (command)
		{
		// The toggle is consumed without changing the flag, so in this mode the flag can only be
		// turned on by setting MoveAndResizeModeEnabled elsewhere.
		case "Visualization.UipBase.MoveAndResizeModeToggle":
			return true;
		case "Visualization.UipBase.InstrumentSendToBack":
			ChangeSelectedInstrumentZOrder(front: false);
			return true;
		case "Visualization.UipBase.InstrumentBringToFront":
			ChangeSelectedInstrumentZOrder(front: true);
			return true;
		case "Visualization.UipBase.InstrumentDelete":
			// Clearing the flag first hides the outline and drops currentResizeBorder before the
			// instruments it came from are removed.
			MoveAndResizeModeEnabled = false;
			RemoveAllSelectedInstruments();
			return true;
		case "Visualization.UipBase.InstrumentAdjustValueAddSub":
			CallAdjustValueDialog(AdjustValueType.Add);
			return true;
		case "Visualization.UipBase.InstrumentAdjustValueMul":
			CallAdjustValueDialog(AdjustValueType.Multiply);
			return true;
		case "Visualization.UipBase.InstrumentAdjustValueDiv":
			CallAdjustValueDialog(AdjustValueType.Divide);
			return true;
		case "Visualization.UipBase.InstrumentAdjustValueSet":
			CallAdjustValueDialog(AdjustValueType.Assign);
			return true;
		case "Visualization.UipBase.InstrumentVerticalScaleDown":
			ModifySelectedInstrumentPosition(0, 0, 0, 0, InstrRegionType.SBottom, InstrRegionType.SBottom);
			return true;
		case "Visualization.UipBase.InstrumentVerticalScaleUp":
			ModifySelectedInstrumentPosition(0, 0, 0, 0, InstrRegionType.SBottom, InstrRegionType.STop);
			return true;
		case "Visualization.UipBase.InstrumentHorizontalScaleDown":
			ModifySelectedInstrumentPosition(0, 0, 0, 0, InstrRegionType.SRight, InstrRegionType.SLeft);
			return true;
		case "Visualization.UipBase.InstrumentHorizontalScaleUp":
			ModifySelectedInstrumentPosition(0, 0, 0, 0, InstrRegionType.SRight, InstrRegionType.SRight);
			return true;
		case "Visualization.UipBase.InstrumentMoveDown":
			ModifySelectedInstrumentPosition(0, 1, 0, 0, InstrRegionType.None, InstrRegionType.SBottom);
			return true;
		case "Visualization.UipBase.InstrumentMoveUp":
			ModifySelectedInstrumentPosition(0, -1, 0, 0, InstrRegionType.None, InstrRegionType.STop);
			return true;
		case "Visualization.UipBase.InstrumentMoveLeft":
			ModifySelectedInstrumentPosition(-1, 0, 0, 0, InstrRegionType.None, InstrRegionType.SLeft);
			return true;
		case "Visualization.UipBase.InstrumentMoveRight":
			ModifySelectedInstrumentPosition(1, 0, 0, 0, InstrRegionType.None, InstrRegionType.SRight);
			return true;
		case "Visualization.UipBase.AbortAction":
			// An abort first leaves move-and-resize mode; only when that mode is already off does
			// the base handle it.
			if (MoveAndResizeModeEnabled)
			{
				MoveAndResizeModeEnabled = false;
			}
			else
			{
				return base.HandleCommandMessage(command);
			}
			return true;
		case "Visualization.UipBase.SelectAllInstruments":
			// While the flag is set, the command is consumed without selecting anything; otherwise
			// the base result is returned.
			return MoveAndResizeModeEnabled || base.HandleCommandMessage(command);
		case "Visualization.UipBase.SelectNextInstrument":
			// After the selection moves, the outline is redrawn around the new selection, still
			// through the border held in currentResizeBorder.
			TabSelectElement(forward: true);
			if (MoveAndResizeModeEnabled)
			{
				ShowMoveCursor();
			}
			return true;
		case "Visualization.UipBase.SelectPrevInstrument":
			TabSelectElement(forward: false);
			if (MoveAndResizeModeEnabled)
			{
				ShowMoveCursor();
			}
			return true;
		default:
			return base.HandleCommandMessage(command);
		}
	}

	/// <summary>
	/// Every border, grabber and SBody region becomes IBody and any other region is left as it is,
	/// so a hit on a resize handle is treated like a hit on the body.
	/// </summary>
	protected override void Convert(InstrumentCore instrument, ref InstrRegionType instrumentRegion)
	{
		switch (instrumentRegion)
		{
		case InstrRegionType.SBottom:
		case InstrRegionType.STop:
		case InstrRegionType.SLeft:
		case InstrRegionType.SRight:
		case InstrRegionType.SBR:
		case InstrRegionType.STR:
		case InstrRegionType.STL:
		case InstrRegionType.SBL:
		case InstrRegionType.IGrabber:
		case InstrRegionType.SBody:
			instrumentRegion = InstrRegionType.IBody;
			break;
		}
	}

	protected internal override IExtendedDropTarget CreateContainerDropTarget()
	{
		return new ContainerDropTargetLockedMode();
	}

	/// <summary>
	/// The outline is hidden before the base moves or scales the selection and redrawn afterwards
	/// around the new union of positions. Control.Update then repaints the invalidated parts of the
	/// container window at once.
	/// </summary>
	protected internal override void ModifySelectedInstrumentPosition(int x, int y, int height, int width, InstrRegionType region, InstrRegionType direction)
	{
		if (MoveAndResizeModeEnabled)
		{
			currentResizeBorder?.HideMoveCursor();
		}
		base.ModifySelectedInstrumentPosition(x, y, height, width, region, direction);
		if (MoveAndResizeModeEnabled)
		{
			ShowMoveCursor();
		}
		((Control)Container_Int.ContainerWindow).Update();
	}

	protected internal override void ProcessKeyboardMessage(object sender, ref IMessageEventArgs e)
	{
		if (MoveAndResizeModeEnabled)
		{
			// While the flag is set, every keyboard message is claimed by this mode and marked not
			// handled, and base keyboard processing is skipped.
			e.Receiver = this;
			e.MessageNotHandled = true;
		}
		else
		{
			base.ProcessKeyboardMessage(sender, ref e);
		}
	}

	protected override bool ProcessMessage(object sender, ref IMessageEventArgs e)
	{
		// Any message carrying a mouse button ends move-and-resize mode before the base processes
		// it.
		if (e.MouseButton != MouseButtons.None)
		{
			MoveAndResizeModeEnabled = false;
		}
		return base.ProcessMessage(sender, ref e);
	}

	protected internal override IMessageProcessing QueryHitPointEx(Point point, out InstrRegionType region)
	{
		region = InstrRegionType.None;
		// Resize borders are considered only when no drag, rubber band or instrument-selector item
		// is active.
		bool considerResizeBorder = !StateReference.DraggingInsideContainer && !StateReference.DragStarted && StateReference.CurrentRubberBand == null && !InstrumentSelectorItemSelected;
		IMessageProcessing message = QueryHitPointRecursive(Container_Int.ToplevelInstruments, point, considerResizeBorder, ref region);
		InstrumentCore ic = (InstrumentCore)message;
		if (considerResizeBorder)
		{
			// Unlike mixed mode, a null hit keeps considerResizeBorder, so with nothing under the point the
			// borders of selected instruments can still match.
			if (ic != null && !ic.IsSelected())
			{
				considerResizeBorder = false;
			}
			else if (InstrumentationProcessControl != null)
			{
				considerResizeBorder = InstrumentationProcessControl.IsResizingAllowed(ic);
			}
		}
		if (!IsResizeBorderRegion(region))
		{
			// Stab returns the selection-tree entries at the point's X, and they are tried from
			// last to first. The first entry other than the direct hit whose border reports a
			// resize region at the point replaces both the returned instrument and the region.
			List<InstrumentCore> list = Container_Int.SelectionTree.Stab(point.X, point.X);
			for (int i = list.Count - 1; i >= 0; i--)
			{
				InstrumentCore instrumentCore = list[i];
				if (ic != instrumentCore && considerResizeBorder && instrumentCore.ResizeBorder != null)
				{
					InstrRegionType borderRegion = instrumentCore.ResizeBorder.QueryHitPoint(point, insideOnly: true);
					if (IsResizeBorderRegion(borderRegion))
					{
						region = borderRegion;
						ic = instrumentCore;
						message = ic;
						break;
					}
				}
			}
		}
		if (message != null)
		{
			// Convert runs only for a hit, so a border region taken from the scan above is also
			// turned into IBody.
			Convert(ic, ref region);
		}
		return message;
	}

	/// <summary>
	/// Deleted instruments never match. Children are searched first with borders off, so a child
	/// hit wins over its parent and nested instruments yield no border region. Only a top-level
	/// instrument consults its resize border, and only while the mouse is not captured.
	/// </summary>
	protected override InstrumentCore QueryInstrument(InstrumentCore ic, Point point, bool considerResizeBorder, ref InstrRegionType region)
	{
		InstrumentCore instrumentCore = null;
		if (ic.IsDeleted)
		{
			return null;
		}
		if (ic.Childs != null)
		{
			instrumentCore = QueryHitPointRecursive(ic.Childs, point, considerResizeBorder: false, ref region);
		}
		if (instrumentCore == null)
		{
			if (considerResizeBorder && ic.Parent == null && !StateReference.MouseCaptured)
			{
				IResizeBorder resizeBorder = ic.ResizeBorder;
				if (resizeBorder != null)
				{
					region = resizeBorder.QueryHitPoint(point, insideOnly: false);
					// An unselected instrument that needs a grabber counts only an SBody hit.
					// Otherwise the border is queried again with insideOnly set, and that second
					// answer is kept.
					if (ic.NeedsGrabber() && !ic.IsSelected() && region != InstrRegionType.SBody)
					{
						region = InstrRegionType.None;
					}
					else
					{
						region = resizeBorder.QueryHitPoint(point, insideOnly: true);
					}
				}
			}
			// Without a border region, the client rectangle decides whether the instrument's own
			// hit test is asked; a final None or Undefined means no match.
			switch (region)
			{
			case InstrRegionType.None:
			case InstrRegionType.Undefined:
				if (ic.ClientPosition.Contains(point))
				{
					region = ic.QueryHitPointEx(point);
				}
				break;
			}
			if (InstrRegionType.None != region && InstrRegionType.Undefined != region)
			{
				instrumentCore = ic;
			}
		}
		return instrumentCore;
	}

	private void ShowMoveCursor()
	{
		// Starts from the position of the item at index 0 and unions in each later selected
		// position, e.g. (0,0,10,10) and (20,5,10,10) give (0,0,30,15). Nothing is shown unless
		// some border has been captured.
		Rectangle rectangle = default(Rectangle);
		for (int i = 0; i < Container_Int.Selection.Count; i++)
		{
			if (Container_Int.Selection.GetItem(i) is InstrumentCore instrumentCore)
			{
				if (currentResizeBorder == null)
				{
					currentResizeBorder = instrumentCore.ResizeBorder;
				}
				rectangle = ((i != 0) ? Rectangle.Union(rectangle, instrumentCore.Position) : instrumentCore.Position);
			}
		}
		currentResizeBorder?.ShowMoveCursor(rectangle, InstrRegionType.None);
	}
}
