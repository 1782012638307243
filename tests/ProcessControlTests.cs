/*
 * Exercises the rules of InstrumentationProcessControl against a TestHost layout, once in mixed
 * mode and once in locked mode. Setup builds a connectable instrument A bound to Speed and a group
 * G that holds C and D. Each test reads the rules' answers directly, then checks how they change
 * after clicks, selection, a command sent to the mode, or the static VisualizationFeatures.Full
 * switch. Because that switch is shared, each new TestHost sets it back to true.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter;
using Xunit;

namespace UipBase.Tests
{
	public class ProcessControlTests
	{
		/// <summary>
		/// A goes through TestHost.Add with a variable, so it becomes a ConnectableInstrument,
		/// which PasteRules casts. G starts with an empty rectangle, and both children are added
		/// before the group joins the layout. A spans 16..64 on both axes, so the point (30,30)
		/// that the tests click falls on A.
		/// </summary>
		private static (TestHost, InstrumentCore, GroupInstrumentCore, InstrumentCore) Setup(bool locked)
		{
			var host = new TestHost(locked);
			var a = host.Add("A", new Rectangle(16, 16, 48, 48), host.Var("Speed"));
			var g = new GroupInstrumentCore("G", Rectangle.Empty);
			var c = new InstrumentCore("C", new Rectangle(20, 120, 40, 40));
			g.AddChild(c);
			g.AddChild(new InstrumentCore("D", new Rectangle(100, 120, 40, 40)));
			host.Layout.AddInstrument(g);
			return (host, a, g, c);
		}

		/// <summary>
		/// Packs the given variables into a clipboard container through the variable manager, as a
		/// drag source would, and wraps it in DragEventArgs at (0,0). With no variables the data
		/// carries an empty set, which DropRules uses as its refused case.
		/// </summary>
		private static DragEventArgs Drag(TestHost host, params IVaVariableInfo[] variables)
		{
			var data = new ClipboardDataContainer();
			host.Variables.FillDataObject(new VaVariableInfos(variables), data);
			return new DragEventArgs(data, 1, 0, 0, DragDropEffects.All, DragDropEffects.None);
		}

		[Fact] // Job 18: the rules answer from the installed mode, the selection and VisualizationFeatures.Full
		public void Job18_AnswersFollowModeSelectionAndFeatures()
		{
			var (host, a, g, c) = Setup(locked: false);
			using (host)
			{
				var rules = host.Rules;
				var e = Drag(host, host.Var("Enabled"));
				// Nothing is selected yet, so both copy and cut are refused; the click at (30,30)
				// selects A and opens the full set of rules.
				Assert.False(rules.IsCopyAllowed() || rules.IsCutAllowed());
				host.Click(30, 30);
				Assert.True(rules.IsCopyAllowed() && rules.IsCutAllowed() && rules.IsDeleteAllowed(a) && rules.IsMovingAllowed(a) && rules.IsInstrumentCreatingAllowed()
					&& rules.IsVariablePasteAllowed(a) && rules.IsVariableDeleteAllowed(a) && rules.IsSwitchDataSourceAllowed() && rules.IsDropAllowed(ref e, a) && rules.IsDropAllowed(ref e, null));
				// With the feature switch off in the same host, copy, the delete asked with the
				// second argument true, and value adjustment remain. Cut, the plain delete,
				// moving, resizing, creating, variable paste, data source switching and the
				// null-target drop are all refused.
				VisualizationFeatures.Full = false;
				Assert.True(rules.IsCopyAllowed() && rules.IsDeleteAllowed(a, true) && rules.IsAdjustValuesAllowed(a));
				Assert.False(rules.IsCutAllowed() || rules.IsDeleteAllowed(a) || rules.IsMovingAllowed(a) || rules.IsMovingAllowed(null) || rules.IsResizingAllowed(null)
					|| rules.IsInstrumentCreatingAllowed() || rules.IsVariablePasteAllowed(a) || rules.IsSwitchDataSourceAllowed() || rules.IsDropAllowed(ref e, null));
			}
			(host, a, g, c) = Setup(locked: true);
			using (host)
			{
				var rules = host.Rules;
				var e = Drag(host, host.Var("Enabled"));
				// In locked mode, even with A selected, only copy, the null-target move, the
				// flagged delete and value adjustment remain. Every editing rule and both drop
				// targets, A and the layout container, are refused.
				host.Click(30, 30);
				Assert.True(rules.IsCopyAllowed() && rules.IsMovingAllowed(null) && rules.IsDeleteAllowed(a, true) && rules.IsAdjustValuesAllowed(a));
				Assert.False(rules.IsCutAllowed() || rules.IsDeleteAllowed(a) || rules.IsMovingAllowed(a) || rules.IsInstrumentCreatingAllowed() || rules.IsVariablePasteAllowed(a)
					|| rules.IsVariableDeleteAllowed(a) || rules.IsSwitchDataSourceAllowed() || rules.IsDropAllowed(ref e, a) || rules.IsDropAllowed(ref e, host.Mode.DragAndDropManager.ContainerDropTarget));
				// A process control in a layout with no mode refuses delete, move and copy. Its
				// window is disposed here because it never joins the host's form.
				var bare = new InstrumentManager();
				var alone = new InstrumentationProcessControl();
				bare.Client.AddComponent(alone);
				Assert.False(alone.IsDeleteAllowed(a) || alone.IsMovingAllowed(a) || alone.IsCopyAllowed());
				((Control)bare.ContainerWindow).Dispose();
			}
		}

		[Fact] // Job 1: selection rules: body, grabber and Ctrl decide; a group child selects its group first, the child only once the group is selected
		public void SelectionRules()
		{
			var (host, a, g, c) = Setup(locked: false);
			using (host)
			{
				var r = host.Rules;
				// Each expected string spells the answers in order through F: T for true, F for
				// false.
				InstrRegionType body = InstrRegionType.irtRegion, grabber = InstrRegionType.irtGrabber;
				// For example, A by grabber answers T but F once the third argument is true. C
				// answers F while its group is unselected, and G answers T by grabber but F by
				// body.
				Assert.Equal("TFFTF", string.Concat(new[] { r.IsSelectableByMouseDown(a, false, false, grabber, null), r.IsSelectableByMouseDown(a, false, true, grabber, null),
					r.IsSelectableByMouseDown(c, false, false, grabber, null), r.IsSelectableByMouseDown(g, false, false, grabber, null), r.IsSelectableByMouseDown(g, false, false, body, null) }.Select(F)));
				Assert.Equal("TFTT", string.Concat(new[] { r.IsSelectableByMouseClick(a, false, false, body, null), r.IsSelectableByMouseClick(c, false, false, grabber, null),
					r.IsSelectableByMouseClick(g, false, false, InstrRegionType.irtHeader, null), r.IsParentSelectableByMouseDown(c, false, false, grabber, null) }.Select(F)));
				Assert.Equal("TFFF", string.Concat(new[] { r.IsDeselectableByMouseClick(a, false, true, grabber, null), r.IsDeselectableByMouseClick(a, false, true, body, null),
					r.IsDeselectableByMouseClick(a, false, false, grabber, null), r.IsParentSelectableByMouseClick(c, false, false, body, null) }.Select(F)));
				// A child of an unselected group hands selection to that group, so the result for
				// C holds exactly G.
				Assert.Equal(new object[] { g }, r.SelectParentsInstead(c, false, false));
				Assert.True(r.SelectParentAlso(c, false, false) && r.UseMousePointAsSpanningRect(a, true, false, body, null) && r.SingleSelectInstrument(a, false, false));
				Assert.False(r.SingleSelectInstrument(a, false, true) || r.SingleSelectInstrument(c, false, false) || r.CheckChildrenForRubberbandSelection(g));
				// Once G is selected, C can be clicked and selected alone, G no longer selects on
				// mouse down, and the parent redirect stops. SelectParentsInstead then gives an
				// empty list for C and null for A, which sits outside any group.
				g.Select();
				Assert.Equal("TFFT", string.Concat(new[] { r.IsSelectableByMouseClick(c, false, false, grabber, null), r.IsSelectableByMouseDown(g, false, false, grabber, null),
					r.IsParentSelectableByMouseDown(c, false, false, grabber, null), r.SingleSelectInstrument(c, false, false) }.Select(F)));
				Assert.Empty(r.SelectParentsInstead(c, false, false));
				Assert.Null(r.SelectParentsInstead(a, false, false));
				Assert.False(r.SelectParentAlso(c, false, false));
			}
		}

		/// <summary>
		/// Maps a rule answer to the letter used in the expected strings.
		/// </summary>
		private static char F(bool b) => b ? 'T' : 'F';

		[Fact] // Jobs 3/4/18: delete rules: group children are deleted through their group (mixed mode only), locked mode refuses the user's delete
		public void DeleteRules()
		{
			var (host, a, g, c) = Setup(locked: false);
			using (host)
			{
				var r = host.Rules;
				// In mixed mode, null and group children are never directly deletable. C is
				// deleted through G, except when the second argument is true.
				Assert.False(r.IsDeleteAllowed(null) || r.IsDeleteAllowed(c) || r.IsDeleteAllowed(c, true) || r.DeleteParentInstead(a) || r.DeleteParentInstead(c, true));
				Assert.True(r.IsDeleteAllowed(g) && r.DeleteParentInstead(c) && r.DeleteParentInstead(c, false));
				// With only the child selected, deleting an element is allowed but cut is not.
				c.Select();
				Assert.True(r.IsInstrumentElementDeletingAllowed());
				Assert.False(r.IsCutAllowed());
				a.Select();
				Assert.False(r.IsInstrumentElementDeletingAllowed());
				// After A is selected too, the command deletes A, and C takes its group G with it.
				// The layout holds a single undo record for the whole deletion.
				host.Mode.HandleCommandMessage("Visualization.UipBase.InstrumentDelete");
				Assert.True(a.IsDeleted && g.IsDeleted && c.IsDeleted);
				Assert.Single(host.Layout.UndoRecords);
			}
			(host, a, g, c) = Setup(locked: true);
			using (host)
			{
				Assert.False(host.Rules.DeleteParentInstead(c) || host.Rules.IsDeleteAllowed(c, true));
				Assert.True(host.Rules.IsDeleteAllowed(a, true));
				c.Select();
				a.Select();
				// In locked mode the same selection and command leave every instrument in place,
				// even though the rule for A with the second argument true answers yes.
				host.Mode.HandleCommandMessage("Visualization.UipBase.InstrumentDelete");
				Assert.False(a.IsDeleted || g.IsDeleted || c.IsDeleted);
			}
		}

		[Fact] // Jobs 2/3/4: move rules: only top-level instruments move in mixed mode, a child moves and resizes its group there, in locked mode only nudging moves
		public void MoveRules()
		{
			var (host, a, g, c) = Setup(locked: false);
			using (host)
			{
				var r = host.Rules;
				Assert.True(r.IsMovingAllowed(a) && r.IsMovingAllowed(g) && r.MoveParentInstead(c) && r.ResizeParentInstead(c) && r.IsResizingAllowed(null));
				Assert.False(r.IsMovingAllowed(c) || r.MoveParentInstead(a) || r.ResizeParentInstead(a) || r.IsResizingAllowed(a));
				// The group's rectangle is captured before the nudge. Moving the selected child
				// right shifts G by one pixel and keeps its size, because C moves its parent
				// instead.
				Rectangle group = g.ClientPosition;
				c.Select();
				host.Mode.HandleCommandMessage("Visualization.UipBase.InstrumentMoveRight");
				Assert.Equal(new Rectangle(group.X + 1, group.Y, group.Width, group.Height), g.ClientPosition);
			}
			(host, a, g, c) = Setup(locked: true);
			using (host)
			{
				var r = host.Rules;
				Assert.False(r.IsMovingAllowed(a) || r.MoveParentInstead(c) || r.ResizeParentInstead(c));
				Rectangle group = g.ClientPosition;
				c.Select();
				// In locked mode C no longer moves its group, so the same nudge leaves G exactly
				// where it was.
				host.Mode.HandleCommandMessage("Visualization.UipBase.InstrumentMoveRight");
				Assert.Equal(group, g.ClientPosition);
			}
		}

		[Fact] // Jobs 4/11/12/18: drop rules: an instrument decides from the data outside locked mode, groups never take drops, the layout needs full features and no lock
		public void DropRules()
		{
			var (host, a, g, c) = Setup(locked: false);
			using (host)
			{
				var r = host.Rules;
				// enabled carries the Enabled variable and none carries an empty set; container is
				// the layout's own drop target.
				var enabled = Drag(host, host.Var("Enabled"));
				var none = Drag(host);
				var container = host.Mode.DragAndDropManager.ContainerDropTarget;
				Assert.True(r.IsDropAllowed(ref enabled, a) && r.IsDropAllowed(ref enabled, container) && r.IsValidDropTarget(a) && r.IsValidDropTarget(c));
				// C counts as a valid target, yet a drop on C is refused and not redirected to its
				// parent. G is never a valid target.
				Assert.False(r.IsDropAllowed(ref none, a) || r.IsDropAllowed(ref enabled, c) || r.IsValidDropTarget(g) || r.IsValidDropTarget(null) || r.UseParentAsDropTarget(c));
				// An inactive instrument refuses the drop, and switching the features off refuses
				// the container as well.
				a.IsActive = false;
				Assert.False(r.IsDropAllowed(ref enabled, a));
				VisualizationFeatures.Full = false;
				Assert.False(r.IsDropAllowed(ref enabled, container));
			}
		}

		[Fact] // Jobs 3/10/18: paste rules: instruments paste only in mixed mode after a copy, variables onto active instruments without connection assignment
		public void PasteRules()
		{
			var (host, a, g, c) = Setup(locked: false);
			using (host)
			{
				var r = host.Rules;
				// The static flag is cleared first, so IsPasteAllowed turns true only after the
				// selection has been copied to the clipboard.
				DataObjectTransport.PasteAllowed = false;
				Assert.False(r.IsPasteAllowed());
				host.Click(30, 30);
				ClipboardDataHelper.AddInstrumentSelectionToClipboard(host.Mode);
				Assert.True(r.IsPasteAllowed() && r.IsVariablePasteAllowed(a) && r.IsVariablePasteAllowed(c) && r.IsVariablePasteAllowed());
				((ConnectableInstrument)a).ConnectionAssignmentEnabled = true;
				// Enabling connection assignment on A and deactivating C each refuse variable
				// paste, as does a null target.
				c.IsActive = false;
				Assert.False(r.IsVariablePasteAllowed(a) || r.IsVariablePasteAllowed(c) || r.IsVariablePasteAllowed(null));
				VisualizationFeatures.Full = false;
				Assert.False(r.IsPasteAllowed());
			}
			(host, a, g, c) = Setup(locked: true);
			using (host)
			{
				// The static flag reads true in the new host, yet locked mode still refuses both
				// instrument and variable paste.
				Assert.True(DataObjectTransport.PasteAllowed);
				Assert.False(host.Rules.IsPasteAllowed() || host.Rules.IsVariablePasteAllowed());
			}
		}
	}
}
