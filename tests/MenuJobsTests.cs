/*
 * These tests drive the pane's context menus end to end. Menus simulates a right-click through
 * TestHost and finds the single visible ContextMenuStrip in ToolStripManager's private list. It
 * then closes that menu and lets a test click an item by name. Modal dialogs are handled by arming
 * Menus.OnForm or Menus.Enter before the click, because a timer polls the open forms while the
 * modal loop runs. Each fact builds a fresh TestHost, adds instruments at fixed rectangles and
 * clicks inside or outside them. It then checks the layout, clipboard, variable, notifier and undo
 * state.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter;
using Xunit;

namespace UipBase.Tests
{
	/// <summary>
	/// Static so that Item can be an extension on ToolStrip, letting tests chain
	/// Open(...).Item(name).
	/// </summary>
	internal static class Menus
	{
		/// <summary>Right-clicks at a client point as the pane does and returns the menu the mode shows.</summary>
		public static ContextMenuStrip Open(TestHost host, int x, int y)
		{
			// PointToScreen turns the client point into screen coordinates, so the cursor sits
			// over the same spot the mouse events name.
			Cursor.Position = host.Window.PointToScreen(new Point(x, y));
			// Three events go to the host in this fixed order at the same point, the last with no
			// button; the menu must be visible when the last call returns because Shown is read
			// straight after.
			host.Mouse(516, x, y, MouseButtons.Right);
			host.Mouse(517, x, y, MouseButtons.Right);
			host.Mouse(123, x, y, MouseButtons.None);
			// Single throws when no plain menu is visible or when more than one is, so a click
			// that opened nothing fails here.
			var menu = Shown().Single();
			// Closing hides the menu but keeps its items usable for PerformClick, and it keeps a
			// later Open from seeing two visible menus.
			menu.Close();
			return menu;
		}

		/// <summary>
		/// Reads the private static list of WeakReferences by reflection; collected targets come
		/// back null and OfType drops them, and the exact-type test skips derived strip types.
		/// </summary>
		private static ContextMenuStrip[] Shown() =>
			((IList)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
			.Cast<WeakReference>().Select(w => w.Target).OfType<ContextMenuStrip>().Where(m => m.Visible && m.GetType() == typeof(ContextMenuStrip)).ToArray();

		/// <summary>The item named name or "toolStripMenuItem" + name, searched depth first; null when removed.</summary>
		public static ToolStripMenuItem Item(this ToolStrip menu, string name) =>
			menu.Items.OfType<ToolStripMenuItem>().Select(i => i.Name == name || i.Name == "toolStripMenuItem" + name ? i : i.HasDropDownItems ? Item(i.DropDown, name) : null).FirstOrDefault(i => i != null);

		/// <summary>
		/// Item returns null for a removed item, so clicking a name the menu lacks throws and fails
		/// the test.
		/// </summary>
		public static void Click(TestHost host, int x, int y, string name) => Open(host, x, y).Item(name).PerformClick();

		/// <summary>A form's caption and, for a message box, its message.</summary>
		public static string Text(Form f) =>
			f.Text + "|" + f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(f);

		/// <summary>Types text into the adjust-value dialog and presses OK once it opens.</summary>
		public static void Enter(string text) => OnForm(f => f.AcceptButton != null && f.Controls.OfType<TextBox>().Any(), f =>
		{
			// Single requires exactly one TextBox on the matched dialog.
			f.Controls.OfType<TextBox>().Single().Text = text;
			// Runs inside the dialog's modal loop, so the caller's blocking click returns only
			// after OK closes it.
			f.AcceptButton.PerformClick();
		});

		/// <summary>Acts on the first open form that matches once a modal loop runs (gives up after 10 s).</summary>
		public static void OnForm(Func<Form, bool> match, Action<Form> act)
		{
			// A Windows Forms timer ticks on the UI thread's message loop, so it also fires while
			// a modal ShowDialog loop pumps; 50 ms times 200 ticks gives the 10 s limit.
			var timer = new Timer { Interval = 50 };
			// Counted only on ticks where no form matched.
			int ticks = 0;
			timer.Tick += (s, e) =>
			{
				Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
				if (f != null || ++ticks > 200)
				{
					// The timer stops before act because act may run its own modal loop, and a
					// live timer would tick inside it and act on the same form again.
					timer.Stop();
				}
				if (f != null)
				{
					act(f);
				}
			};
			// Start returns at once, so OnForm must be armed before the call that opens the
			// dialog.
			timer.Start();
		}
	}

	public class MenuJobsTests
	{
		/// <summary>
		/// Joins connected variable names in connection order; an instrument with none gives "",
		/// which several asserts compare against.
		/// </summary>
		private static string Names(InstrumentCore ic) =>
			string.Join(",", ((IConnectableInstrument)ic).ConnectionObject.ConnectedVariables.Select(v => v.Name));

		/// <summary>Job 5: the items of an instrument's context menu.</summary>
		[Fact]
		public void InstrumentMenu()
		{
			using var host = new TestHost();
			// A spans x 10 to 60 and B x 100 to 150, so clicks at x 30 land on A and at x 120 on
			// B.
			var a = host.Add("A", new Rectangle(10, 10, 50, 50), host.Var("Speed"));
			var b = host.Add("B", new Rectangle(100, 10, 50, 50), host.Var("Counter"));
			Menus.Click(host, 30, 30, "SelectInVarBrowser");
			Assert.Equal(new[] { host.Var("Speed") }, host.Variables.SelectedVariables);
			// Copying A's Speed and pasting it onto B appends it after B's own Counter, giving
			// "Counter,Speed".
			Menus.Click(host, 30, 30, "CopyVariables");
			Menus.Click(host, 120, 30, "PasteVariables");
			Assert.Equal("Counter,Speed", Names(b));
			// Armed before the AddVariables click because that dialog blocks; it picks Enabled and
			// confirms.
			Menus.OnForm(f => f is AddVariableDialog, f =>
			{
				((AddVariableDialog)f).VariableList.SelectedItem = host.Var("Enabled");
				((AddVariableDialog)f).OkButton.PerformClick();
			});
			((InstrumentAttributes)b.InstrumentAttributes).SupportedMainVariable = null;
			Menus.Click(host, 120, 30, "AddVariables");
			Assert.Equal("Counter,Speed,Enabled", Names(b));
			// Adding is bracketed by exactly one Start/End pair in the notifier.
			Assert.Equal(new[] { "Start Add", "End Add" }, host.Notifier.Records);
			// Cutting empties B and puts all three of its variables on the clipboard.
			Menus.Click(host, 120, 30, "CutVariables");
			Assert.Equal("", Names(b));
			Assert.Equal(3, VariableHelpers.GetVarInfosFromClipboard().Count);
			Menus.Click(host, 30, 30, "VariablesDelete");
			Assert.Equal("", Names(a));
			// Pastes the three cut variables back onto B, so the type change below carries them
			// over.
			Menus.Click(host, 120, 30, "PasteVariables");
			// ChangeTo builds a Gauge in B's place, keeping B's variables and position and taking
			// the first free name, "Gauge 1".
			Menus.Open(host, 120, 30).Item("ChangeTo").DropDownItems["Gauge"].PerformClick();
			// Index 1 shows that the new instrument keeps B's place in the top-level order.
			var changed = (InstrumentCore)host.Layout.ToplevelInstruments.Cast<object>().ElementAt(1);
			Assert.Equal(("Gauge 1", "Counter,Speed,Enabled", b.ClientPosition), (changed.Name, Names(changed), changed.ClientPosition));
			// CopyToInstrument appends a new Gauge named "Gauge 2" because "Gauge 1" exists, with
			// the same variables; its location is checked exactly.
			Menus.Open(host, 120, 30).Item("CopyToInstrument").DropDownItems["Gauge"].PerformClick();
			var copy = host.Layout.ToplevelInstruments.OfType<InstrumentCore>().Last();
			Assert.Equal(("Gauge 2", "Counter,Speed,Enabled", new Point(72, -18)), (copy.Name, Names(copy), copy.ClientPosition.Location));
			Menus.Click(host, 30, 30, "InstrumentScript");
			Menus.Click(host, 30, 30, "Events");
			Assert.NotNull(a.InstrumentScript);
			Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text == "Script - A");
			Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text == "Events - A");
			// All three instruments are selected so that the group created next covers them all.
			host.Mode.HandleCommandMessage("Visualization.UipBase.SelectAllInstruments");
			string shown = null;
			// Captures caption and message of the confirmation form, then closes it so the click
			// returns.
			Menus.OnForm(f => f.Text == "Connection Assignment", f => { shown = Menus.Text(f); f.Close(); });
			Menus.Click(host, 30, 30, "CreateConnectionAssignmentGroup");
			// The message lists the selected instruments in the order Gauge 2, Gauge 1, A.
			Assert.EndsWith("group: Gauge 2, Gauge 1, A", shown);
			// With everything selected, Copy then Delete empties the layout while the selection
			// stays on the clipboard.
			Menus.Click(host, 30, 30, "Copy");
			Menus.Click(host, 30, 30, "Delete");
			Assert.Equal(0, host.Layout.ToplevelInstruments.Count);
			Assert.NotNull(ClipboardDataHelper.GetInstrumentSelectionFromClipboard());
		}

		/// <summary>Job 6: Group puts the selection into one group, Ungroup dissolves it.</summary>
		[Fact]
		public void GroupAndUngroup()
		{
			using var host = new TestHost();
			var a = host.Add("A", new Rectangle(10, 10, 50, 50));
			var b = host.Add("B", new Rectangle(100, 10, 50, 50));
			// Both instruments are selected so that Group takes the pair.
			host.Mode.HandleCommandMessage("Visualization.UipBase.SelectAllInstruments");
			Menus.Click(host, 30, 30, "Group");
			// Single asserts that the group replaced A and B at top level.
			var group = Assert.IsType<GroupInstrumentCore>(Assert.Single(host.Layout.ToplevelInstruments.Cast<object>()));
			// Children keep their original order A, B.
			Assert.Equal(new[] { a, b }, group.Childs.Cast<InstrumentCore>());
			var menu = Menus.Open(host, 30, 30);
			// Group is removed from the menu when the clicked selection is already a group.
			Assert.Null(menu.Item("Group"));
			menu.Item("Ungroup").PerformClick();
			// Ungroup puts A and B back at top level in the same order.
			Assert.Equal(new[] { a, b }, host.Layout.ToplevelInstruments.Cast<InstrumentCore>());
		}

		/// <summary>Job 7: Properties brings the host's property grid to the front (general or instrument item).</summary>
		[Fact]
		public void Properties()
		{
			using var host = new TestHost();
			var a = host.Add("A", new Rectangle(10, 10, 50, 50));
			// Index 0 is the front of the z-order, so the grid starts at index 1, behind the
			// window.
			host.Form.Controls.Add(host.PropertyGrid);
			Assert.Equal(1, host.Form.Controls.GetChildIndex(host.PropertyGrid));
			// The point (300, 300) hits no instrument, so the general Properties item is shown and
			// moves the grid to index 0.
			Menus.Click(host, 300, 300, "Properties");
			Assert.Equal(0, host.Form.Controls.GetChildIndex(host.PropertyGrid));
			// Moves the window back to the front so the next check shows that the instrument item
			// brings the grid forward again.
			host.Window.BringToFront();
			var menu = Menus.Open(host, 30, 30);
			// Over an instrument the general item is removed and InstrumentProperties is offered
			// instead.
			Assert.Null(menu.Item("Properties"));
			menu.Item("InstrumentProperties").PerformClick();
			Assert.Equal(0, host.Form.Controls.GetChildIndex(host.PropertyGrid));
			Assert.Equal(new object[] { a }, host.PropertyGrid.SelectedObjects);
		}

		/// <summary>Job 8: Adjust Values submenu and the host's value-write menu change the connected variables.</summary>
		[Fact]
		public void AdjustValues()
		{
			using var host = new TestHost();
			host.Add("A", new Rectangle(10, 10, 50, 50), host.Var("Speed"), host.Var("Counter"));
			// Armed before the click because the value dialog is modal; it enters 2.
			Menus.Enter("2");
			Menus.Open(host, 30, 30).Item("toolStripMenuAdd").PerformClick();
			// Adding 2 takes Speed from 12.5 to 14.5 and Counter from 3 to 5.
			Assert.Equal((14.5, 5), (host.Var("Speed").Value, host.Var("Counter").Value));
			// The value-write menu comes from the service provider, independent of any click, and
			// lists the four operations in this order.
			var menu = ServiceProvider.GetServiceFromServiceProvider<IValueWriteContextMenuProvider>().GetMenu();
			Assert.Equal(new[] { "toolStripMenuAdd", "toolStripMenuMultiply", "toolStripMenuDivide", "toolStripMenuAssign" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Name));
			Menus.Enter("3");
			// Items[1] is Multiply: 14.5 × 3 = 43.5 and 5 × 3 = 15.
			menu.Items[1].PerformClick();
			Assert.Equal((43.5, 15), (host.Var("Speed").Value, host.Var("Counter").Value));
		}

		/// <summary>Job 9: the layout menu pastes at the clicked point plus the scroll offset.</summary>
		[Fact]
		public void LayoutMenu()
		{
			using var host = new TestHost();
			host.Add("A", new Rectangle(10, 10, 50, 50), host.Var("Speed"));
			// An instrument at y 2000 makes the content taller than the window so that a vertical
			// scroll offset can be applied.
			host.Add("Far", new Rectangle(10, 2000, 50, 50));
			host.Form.PerformLayout();
			// Copies A with its Speed connection for the pastes below.
			Menus.Click(host, 30, 30, "Copy");
			((ScrollManager)host.Window.ScrollManager).ScrollOffset = new Point(0, 100);
			// Confirms the offset took effect before pasting relies on it.
			Assert.Equal(new Point(0, 100), host.Window.ScrollManager.ScrollOffset);
			// The paste lands at the click plus the offset: (200, 150) + (0, 100) = (200, 250).
			Menus.Click(host, 200, 150, "Paste_unconnectedInstr");
			var copy = host.Layout.ToplevelInstruments.OfType<InstrumentCore>().Last();
			// The unconnected paste leaves the copy with no variables.
			Assert.Equal((new Point(200, 250), ""), (copy.ClientPosition.Location, Names(copy)));
			// The connected paste keeps Speed, at (300, 150) + (0, 100) = (300, 250).
			Menus.Click(host, 300, 150, "Paste_wConnections");
			copy = host.Layout.ToplevelInstruments.OfType<InstrumentCore>().Last();
			Assert.Equal((new Point(300, 250), "Speed"), (copy.ClientPosition.Location, Names(copy)));
			// Pasting variables on empty space creates a new instrument, named "Gauge 1",
			// connected to Speed; its location is checked exactly.
			Menus.Click(host, 450, 150, "PasteVariables");
			copy = host.Layout.ToplevelInstruments.OfType<InstrumentCore>().Last();
			Assert.Equal(("Gauge 1", new Point(402, 202), "Speed"), (copy.Name, copy.ClientPosition.Location, Names(copy)));
			// With the default drop list shown, PasteVariables becomes a submenu listing Gauge,
			// Lamp and Always.
			host.Selector.ShowDefaultDropList = true;
			var list = Menus.Open(host, 450, 350).Item("PasteVariables");
			Assert.Equal(new[] { "Gauge", "Lamp", "Always" }, list.DropDownItems.OfType<ToolStripMenuItem>().Select(i => i.Text));
			// Choosing Lamp creates "Lamp 1" with the copied Speed connection.
			list.DropDownItems["Lamp"].PerformClick();
			copy = host.Layout.ToplevelInstruments.OfType<InstrumentCore>().Last();
			Assert.Equal(("Lamp 1", new Point(432, 432), "Speed"), (copy.Name, copy.ClientPosition.Location, Names(copy)));
			Assert.True(Menus.Open(host, 100, 350).Item("SwitchDataSource").HasDropDownItems);
		}

		/// <summary>Job 10: Cut puts instruments and variables on the clipboard; pasting gives copies with or without connections.</summary>
		[Fact]
		public void Clipboard()
		{
			using var host = new TestHost();
			// A covers (16, 16) to (56, 56) and B (80, 40) to (120, 80).
			host.Add("A", new Rectangle(16, 16, 40, 40), host.Var("Speed"));
			host.Add("B", new Rectangle(80, 40, 40, 40), host.Var("Counter"));
			host.Mode.HandleCommandMessage("Visualization.UipBase.SelectAllInstruments");
			Menus.Click(host, 30, 30, "Cut");
			Assert.Equal(0, host.Layout.ToplevelInstruments.Count);
			var data = ClipboardDataHelper.GetInstrumentSelectionFromClipboard();
			// The stored position is the bounding box of the cut instruments: from (16, 16) to
			// (120, 80) gives width 104 and height 64.
			Assert.Equal(new Rectangle(16, 16, 104, 64), data.GetItem(0).Position);
			Assert.Equal(new[] { "Speed", "Counter" }, VariableHelpers.GetVarInfosFromClipboard().Select(v => v.Name));
			// Passing the data object itself returns the same instance.
			Assert.Same(data, ClipboardDataHelper.GetInstrumentSelectionFromDataObject(data));
			// Builds the managed stream layout by hand: the 16-byte stamp, then the serialized
			// type, then the serialized data.
			var stream = new System.IO.MemoryStream();
			stream.Write(ClipboardDataHelper.ManagedDataStamp.ToByteArray(), 0, 16);
			new BinaryFormatter().Serialize(stream, data.GetType());
			new BinaryFormatter().Serialize(stream, data);
			stream.Position = 0;
			Assert.Equal(data.GetItem(0).Position, ClipboardDataHelper.GetInstrumentSelectionFromDataObject(stream).GetItem(0).Position);
			// Reading leaves the stream rewound to 0.
			Assert.Equal(0, stream.Position);
			// Copies keep their offset to each other: B sits 64 right and 24 down from A, so at
			// (264, 224) and (464, 224).
			host.Mode.PasteInstruments(true, "Paste", new Point(200, 200));
			host.Mode.PasteInstruments(false, "Paste", new Point(400, 200));
			var copies = host.Layout.ToplevelInstruments.Cast<InstrumentCore>();
			Assert.Equal(new[] { "A(200,200)Speed", "B(264,224)Counter", "A(400,200)", "B(464,224)" }, copies.Select(c => $"{c.Name}({c.ClientPosition.X},{c.ClientPosition.Y}){Names(c)}"));
			// Only the two copies from the latest paste end up selected.
			Assert.Equal(2, copies.Count(c => c.IsSelected()));
			// Each paste adds one undo record with the given description.
			Assert.Equal(new[] { "Paste", "Paste" }, host.Layout.UndoRecords.Cast<UndoRecord>().Select(r => r.Description).Skip(host.Layout.UndoRecords.Count - 2));
		}

		/// <summary>Job 15: a Switch Data Source entry switches the variables of one source, recorded or current, to another file, bracketed by the notifier.</summary>
		[Fact]
		public void SwitchDataSource()
		{
			using var host = new TestHost();
			// A reads Speed from run1.mf4 and B reads the current Speed, so the menu offers two
			// sources.
			var a = host.Add("A", new Rectangle(10, 10, 50, 50), host.Var("Speed", "run1.mf4"));
			var b = host.Add("B", new Rectangle(100, 10, 50, 50), host.Var("Speed"));
			// The point (300, 300) is empty space, where the layout menu carries SwitchDataSource.
			var menu = Menus.Open(host, 300, 300).Item("SwitchDataSource");
			// Texts are compared literally, including the "{0}" in the Current entry.
			Assert.Equal(new[] { "Source run1.mf4", "Source Current [{0}]", "All" }, menu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
			var targets = ((ToolStripMenuItem)menu.DropDownItems[0]).DropDownItems;
			Assert.Equal(new[] { "Target run2.mf4", "Target Current [{0}]" }, targets.Cast<ToolStripItem>().Select(i => i.Text));
			// Switches the run1 variables to run2, which changes only A.
			targets[0].PerformClick();
			((ToolStripMenuItem)menu.DropDownItems[1]).DropDownItems[0].PerformClick();
			// A now reads run2, and B was switched from Current to run1 by the preceding click.
			Assert.Equal(new[] { host.Var("Speed", "run2.mf4"), host.Var("Speed", "run1.mf4") }, new[] { a, b }.Select(i => ((IConnectableInstrument)i).ConnectionObject.ConnectedVariables.Item(0)));
			// The first switch is bracketed by one Start/End pair in the notifier.
			Assert.Equal(new[] { "Start UITriggeredModification", "End UITriggeredModification" }, host.Notifier.Records.Take(2));
		}
	}
}
