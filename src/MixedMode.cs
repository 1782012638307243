/*
 * Extends ModeBase with four features. A move-and-resize flag is switched by the toggle command
 * when resizing is allowed. An apply-properties state is read from an IApplyPropertiesProvider
 * service. Commands paste and add variables. Drag preparation lifts the selection to draggable
 * ancestors. The provider is fetched when Container is set to a non-null value and then drives
 * ApplyPropertiesEnabled, ApplyProperties, Convert and UpdateCursor. Hit testing uses the same two
 * passes as locked mode, a recursive walk over the top-level instruments and a selection-tree scan
 * for resize borders, but Convert promotes body hits to grabber hits. While the flag is set, a
 * move cursor outlines the union of selected positions and keyboard messages are claimed by this
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using torneTec.Common.Keyboard;

namespace torneTec.Visualization.Layouter;

/// <summary>
/// Mixed Mode is enabled when several instruments are selected, for example using rubber band selection.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None), Guid("45DD6923-F233-4DE2-98C4-841658AB2545")]
public class MixedMode : ModeBase, IMixedMode
{
	/// <summary>
	/// Provider for property 'AssignProperties'.
	/// </summary>
	private IApplyPropertiesProvider assignPropertiesProvider;

	/// <summary>
	/// Border used to draw the move outline; it is captured by ShowMoveCursor and released when the
	/// flag is cleared.
	/// </summary>
	private IResizeBorder currentResizeBorder;

	private bool moveAndResizeModeEnabled;

	/// <summary>
	/// Implements a destructor of class 'MixedMode'.
	/// </summary>
	[CLSCompliant(false)]
	~MixedMode()
	{
		assignPropertiesProvider = null;
	}

	/// <summary>
	/// Returns/sets reference to layout container.
	/// </summary>
	[CLSCompliant(false)]
	public override object? Container
	{
		get
		{
			return base.Container;
		}
		set
		{
			// Setting null keeps the provider fetched earlier; a non-null container replaces it
			// with the one from the service provider.
			base.Container = value;
			if (value != null)
			{
				assignPropertiesProvider = GetServiceFromServiceProvider<IApplyPropertiesProvider>();
			}
		}
	}

	/// <summary>
	/// Returns the current keyboard context. The context depends whether instruments are selected or not and whether the framework is in
	/// 'move and resize mode'.
	/// </summary>
	[CLSCompliant(false)]
	public override IKeyboardContext Context
	{
		get
		{
			// Contexts are chained from the base, to the instrument-selected context, to the move
			// context on top while move-and-resize is on. New objects are built on each read.
			if (Container_Int != null && Container_Int.Selection.Count != 0)
			{
				IKeyboardContext keyboardContext = new KeyboardContext();
				keyboardContext.SetContextID(KeyboardContextUipMixedInstrumentSelected);
				keyboardContext.SetParent(base.Context);
				if (MoveAndResizeModeEnabled)
				{
					IKeyboardContext moveContext = new KeyboardContext();
					moveContext.SetContextID(KeyboardContextUipMixedMove);
					moveContext.SetParent(keyboardContext);
					return moveContext;
				}
				return keyboardContext;
			}
			return base.Context;
		}
	}

	/// <summary>
	/// Queries or sets the whether property 'AssignProperties' is enabled or not.
	/// </summary>
	protected override bool ApplyPropertiesEnabled
	{
		get
		{
			// Checked counts only while the provider exists and is Enabled; a missing or disabled
			// provider reads as false.
			IApplyPropertiesProvider provider = assignPropertiesProvider;
			if (provider != null && provider.Enabled)
			{
				return provider.Checked;
			}
			return false;
		}
		set
		{
			// Equal values return early. Turning the state on sets both Enabled and Checked, while
			// turning it off clears only Checked and leaves Enabled as it was.
			if (value == ApplyPropertiesEnabled)
			{
				return;
			}
			if (value)
			{
				if (assignPropertiesProvider != null)
				{
					assignPropertiesProvider.Enabled = (assignPropertiesProvider.Checked = true);
				}
			}
			else
			{
				assignPropertiesProvider.Checked = false;
			}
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
			if (moveAndResizeModeEnabled == value)
			{
				return;
			}
			if (value)
			{
				// A request to turn the mode on is ignored when IsResizingAllowed(null) refuses,
				// and the flag stays false. With no selection, the flag is set without drawing an
				// outline.
				if (InstrumentationProcessControl.IsResizingAllowed(null))
				{
					moveAndResizeModeEnabled = true;
					if (Container_Int != null && Container_Int.Selection.Count != 0)
					{
						ShowMoveCursor();
					}
				}
			}
			else
			{
				// Turning the mode off hides the outline and forgets the border, so the next
				// ShowMoveCursor captures one from the selection current at that time.
				if (currentResizeBorder != null)
				{
					currentResizeBorder.HideMoveCursor();
					currentResizeBorder = null;
				}
				moveAndResizeModeEnabled = false;
			}
		}
	}

	/// <summary>
	/// Uses the same command table as locked mode, except that the toggle flips the flag here and
	/// three variable commands are added. Unknown commands go to the base.
	/// </summary>
	public override bool HandleCommandMessage(string command)
	{
		switch (command)
		{
		case "Visualization.UipBase.MoveAndResizeModeToggle":
			MoveAndResizeModeEnabled = !MoveAndResizeModeEnabled;
			return true;
		case "Visualization.UipBase.InstrumentSendToBack":
			ChangeSelectedInstrumentZOrder(front: false);
			return true;
		case "Visualization.UipBase.InstrumentBringToFront":
			ChangeSelectedInstrumentZOrder(front: true);
			return true;
		case "Visualization.UipBase.InstrumentDelete":
			// Clearing the flag before removal hides the outline and releases the border of an
			// instrument that is about to be deleted.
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
			// An abort first leaves move-and-resize mode; otherwise the base handles it.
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
			// While the flag is set, the command is consumed without selecting anything.
			if (!MoveAndResizeModeEnabled)
			{
				return base.HandleCommandMessage(command);
			}
			return true;
		case "Visualization.UipBase.SelectNextInstrument":
			// After tab selection, the outline is redrawn around the new selection through the
			// border already captured.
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
		case "Visualization.UipBase.PasteVariablesToInstrument":
			PasteVariablesOnInstrument();
			return true;
		case "Visualization.UipBase.PasteVariables":
			PasteVariablesOnLayout();
			return true;
		case "Visualization.UipBase.AddVariable":
			AddVariablesToInstrument();
			return true;
		default:
			return base.HandleCommandMessage(command);
		}
	}

	/// <summary>
	/// The base behavior runs first. Then properties are copied from the provider's Source, cast
	/// with as to InstrumentCore, onto each given instrument. With no Source, only the base step
	/// happens.
	/// </summary>
	protected override void ApplyProperties(InstrumentCore[] instruments)
	{
		base.ApplyProperties(instruments);
		if (assignPropertiesProvider.Source == null)
		{
			return;
		}
		foreach (InstrumentCore instrumentCore in instruments)
		{
			instrumentCore.ApplyProperties(assignPropertiesProvider.Source as InstrumentCore, false, false);
		}
	}

	/// <summary>
	/// The checks run in this order. With apply-properties on, every hit becomes IGrabber and the
	/// container shows the provider's cursor. With Alt as the only modifier over an unselected
	/// instrument, the hit becomes IGrabber if moving is allowed and IBody if not. Otherwise IBody
	/// is promoted to IGrabber, and IGrabber is demoted to IBody when moving is not allowed. Other
	/// regions, such as resize borders, pass through unchanged.
	/// </summary>
	protected override void Convert(InstrumentCore instrument, ref InstrRegionType instrumentRegion)
	{
		if (ApplyPropertiesEnabled)
		{
			instrumentRegion = InstrRegionType.IGrabber;
			Container_Int.ContainerWindow.SetCursor(assignPropertiesProvider.Cursor);
		}
		else if (Control.ModifierKeys == Keys.Alt && !instrument.IsSelected())
		{
			instrumentRegion = ((!InstrumentationProcessControl.IsMovingAllowed(null)) ? InstrRegionType.IBody : InstrRegionType.IGrabber);
		}
		else if (instrumentRegion == InstrRegionType.IBody)
		{
			instrumentRegion = InstrRegionType.IGrabber;
		}
		else if (instrumentRegion == InstrRegionType.IGrabber && !InstrumentationProcessControl.IsMovingAllowed(null))
		{
			instrumentRegion = InstrRegionType.IBody;
		}
	}

	/// <summary>
	/// The outline is hidden before the base changes positions and redrawn around the new union
	/// afterwards; Update then repaints the container window at once.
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

	protected override void OnBeforeDragStart(InstrumentCore mouseOverInstrument)
	{
		base.OnBeforeDragStart(mouseOverInstrument);
		InstrumentCore instrumentCore = null;
		// An unselected instrument under the mouse joins the selection without selecting its
		// parents.
		if (mouseOverInstrument != null && !mouseOverInstrument.IsSelected())
		{
			mouseOverInstrument.Select(processParents: false);
		}
		InstrumentCore[] selection = Container_Int.Selection.ToArray();
		// Collects each distinct parent of the selected items; a top-level item adds null.
		List<InstrumentCore> ancestors = new List<InstrumentCore>();
		foreach (InstrumentCore selected in selection)
		{
			instrumentCore = selected.Parent as InstrumentCore;
			if (!ancestors.Contains(instrumentCore))
			{
				ancestors.Add(instrumentCore);
			}
		}
		if (ancestors.Count > 1)
		{
			// Each round walks every candidate up its parent chain, recording UniqueIDs, and keeps
			// each ancestor reached a second time; rounds repeat until at most one remains.
			// Example: A under P and B under Q, with P and Q under R. Walking P records P and R,
			// and walking Q records Q and then meets R again, leaving only R.
			while (ancestors.Count > 1)
			{
				InstrumentCore[] candidates = ancestors.ToArray();
				ancestors.Clear();
				Dictionary<int, InstrumentCore> dictionary = new Dictionary<int, InstrumentCore>();
				for (int i = 0; i < candidates.Length; i++)
				{
					for (instrumentCore = candidates[i]; instrumentCore != null; instrumentCore = instrumentCore.Parent as InstrumentCore)
					{
						if (!dictionary.ContainsKey(instrumentCore.UniqueID))
						{
							dictionary.Add(instrumentCore.UniqueID, instrumentCore);
							continue;
						}
						if (!ancestors.Contains(instrumentCore))
						{
							ancestors.Add(instrumentCore);
						}
						break;
					}
				}
			}
		}
		// If the walks find no repeated ancestor, as with one top-level item and one nested under
		// a top-level parent, the list ends empty and instrumentCore is left null.
		if (ancestors.Count == 1)
		{
			instrumentCore = ancestors[0];
		}
		// A selected item that is not directly under the common ancestor is replaced by its
		// parent, which is selected while its children are deselected. instrumentCore is not reset
		// between items, so later items continue the climb from where the previous one stopped.
		foreach (InstrumentCore selected in selection)
		{
			InstrumentCore dragItem = selected;
			if (dragItem.Parent != null && dragItem.Parent != instrumentCore)
			{
				dragItem.Parent?.Select(processParents: true);
				DeselectChildren(dragItem.Parent?.Childs);
				dragItem = dragItem.Parent as InstrumentCore;
			}
			// Climbing from the common ancestor, each ancestor that is not an IDragDropProvider
			// allowing child drags is selected in place of its children. The climb stops at one
			// that allows child drags once the current drag item is draggable and permitted by
			// InstrumentationProcessControl.
			while (instrumentCore != null)
			{
				if (!(instrumentCore is IDragDropProvider dragDropProvider))
				{
					instrumentCore.Select(processParents: true);
					DeselectChildren(instrumentCore.Childs);
					dragItem = instrumentCore;
					instrumentCore = instrumentCore.Parent as InstrumentCore;
				}
				else if (!dragDropProvider.AllowChildDrag)
				{
					instrumentCore.Select(processParents: true);
					DeselectChildren(instrumentCore.Childs);
					dragItem = instrumentCore;
					instrumentCore = instrumentCore.Parent as InstrumentCore;
				}
				else
				{
					if (dragItem != null && dragItem.IsAllowDrag && InstrumentationProcessControl.IsInstrumentDragAllowed(dragItem))
					{
						break;
					}
					instrumentCore.Select(processParents: true);
					DeselectChildren(instrumentCore.Childs);
					dragItem = instrumentCore;
					instrumentCore = instrumentCore.Parent as InstrumentCore;
				}
			}
		}
	}

	protected internal override void ProcessKeyboardMessage(object sender, ref IMessageEventArgs e)
	{
		if (MoveAndResizeModeEnabled)
		{
			// While the flag is set, every keyboard message is claimed by this mode and marked not
			// handled, and base processing is skipped.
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
		// Any mouse button ends move-and-resize mode before the base sees the message.
		if (e.MouseButton != MouseButtons.None)
		{
			MoveAndResizeModeEnabled = false;
		}
		return base.ProcessMessage(sender, ref e);
	}

	protected internal override IMessageProcessing QueryHitPointEx(Point point, out InstrRegionType region)
	{
		region = InstrRegionType.None;
		// Unlike locked mode, resize borders are also ruled out from the start when
		// IsResizingAllowed(null) refuses.
		bool considerResizeBorder = !StateReference.DraggingInsideContainer && !StateReference.DragStarted && StateReference.CurrentRubberBand == null && !InstrumentSelectorItemSelected && InstrumentationProcessControl.IsResizingAllowed(null);
		IMessageProcessing message = QueryHitPointRecursive(Container_Int.ToplevelInstruments, point, considerResizeBorder, ref region);
		InstrumentCore ic = (InstrumentCore)message;
		if (considerResizeBorder)
		{
			// A miss, or a hit on an unselected instrument, disables the border scan below. So
			// borders of other selected instruments count only when the point is on a selected
			// one.
			if (ic == null || !ic.IsSelected())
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
			// Later Stab entries are tried first; the first border region found replaces both the
			// hit instrument and the region.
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
			Convert(ic, ref region);
		}
		return message;
	}

	/// <summary>
	/// Over empty space or a grabber with apply-properties on, the provider's cursor replaces the
	/// base choice. For every other region, or with apply-properties off, the base picks the
	/// cursor.
	/// </summary>
	protected internal override void UpdateCursor(InstrumentCore ic, InstrRegionType region, Point mousePos)
	{
		bool overEmptyOrGrabber;
		switch (region)
		{
		case InstrRegionType.None:
		case InstrRegionType.IGrabber:
			overEmptyOrGrabber = true;
			break;
		default:
			overEmptyOrGrabber = false;
			break;
		}
		if (overEmptyOrGrabber && ApplyPropertiesEnabled)
		{
			UpdateCursor(assignPropertiesProvider.Cursor);
			return;
		}
		base.UpdateCursor(ic, region, mousePos);
	}

	private void ShowMoveCursor()
	{
		// Unions the positions of all selected instruments, starting from index 0, and shows the
		// move cursor around them through the border captured first.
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
