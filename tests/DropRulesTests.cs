/*
 * Exercises the drag-and-drop rules of the visualization layer through a TestHost. The host
 * supplies mode, layout, window, library, selector and variable source. A Dnd helper builds data
 * objects, simulates drag-over and drop, and reads back menus and layout descriptions. Some tests
 * ask the DragAndDropManager directly which default instrument, drop list or target fits a set of
 * variables or a point. Others drive the container window end to end and check effects, right-drop
 * menu items and the instruments that result. Several tests change shared settings such as the
 * selector's ShowDefaultDropList or the static VisualizationFeatures.Full.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter;
using UipBase.Properties;
using Xunit;

namespace UipBase.Tests
{
	public class DropRulesTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a fresh instance for each test and disposes it afterwards, so any drop or
		/// right-drop menu a test left open is closed before the next test runs.
		/// </summary>
		public void Dispose() => Dnd.CloseMenus();

		/// <summary>
		/// Wraps loose variable infos in the collection type the manager methods take; with no
		/// arguments it yields an empty set, which GetDefaultInstrument answers with null.
		/// </summary>
		private static VaVariableInfos Vars(params IVaVariableInfo[] variables) => new VaVariableInfos(variables);

		[Fact] // Jobs 11/12: GetDefaultInstrument needs one default for all variables and enough connections (or an array variant)
		public void DefaultInstrument_SameDefaultAndMaxConnections()
		{
			using var host = new TestHost();
			var dm = host.Mode.DragAndDropManager;
			// Bar takes at most two connections and is made the default for Int, while the host
			// already resolves Speed to Gauge.
			LibraryElement bar = new LibraryElement("Bar", new Size(64, 16), maxConnections: 2);
			host.Library.DefaultByDataType[VaDataType.Int] = bar;
			IVaVariableInfo speed = host.Var("Speed");
			IVaVariableInfo[] ints = Enumerable.Range(0, 3).Select(i => new VaVariableInfo("I" + i, VaDataType.Int, VaVariableCharacteristicsConstants.vaScalarVariable, i)).ToArray();
			// Three Speed variables, two of them from recorded files, still resolve to Gauge.
			Assert.Same(host.Gauge, dm.GetDefaultInstrument(Vars(speed, host.Var("Speed", "run1.mf4"), host.Var("Speed", "run2.mf4"))));
			// Two ints fit Bar's limit of two connections; three exceed it and get null.
			Assert.Same(bar, dm.GetDefaultInstrument(Vars(ints[0], ints[1])));
			Assert.Null(dm.GetDefaultInstrument(Vars(ints)));
			// Mixing Speed with an Int, or Enabled with Speed, gives null because the variables
			// share no default.
			Assert.Null(dm.GetDefaultInstrument(Vars(speed, ints[0])));
			Assert.Null(dm.GetDefaultInstrument(Vars(host.Var("Enabled"), speed)));
			Assert.Null(dm.GetDefaultInstrument(Vars()));
			// Naming a required array instrument on Bar lets all three ints through despite
			// maxConnections 2.
			bar.SetRequiredArrayInstrument("Table");
			Assert.Same(bar, dm.GetDefaultInstrument(Vars(ints)));
		}

		[Fact] // Jobs 11/12: the drop list offers the default first and the favourites that fit; "Don't show again" turns ShowDefaultDropList off, "Always" (right button) sets it to its check
		public void DropList_FittingFavouritesAndToggle()
		{
			using var host = new TestHost();
			var dm = host.Mode.DragAndDropManager;
			// Text and Table keep only String as a data type, so neither fits Speed; Table also
			// accepts array variables.
			LibraryElement text = new LibraryElement("Text", new Size(96, 24));
			text.SupportedDataTypes.RemoveAll(t => t != VaDataType.String);
			LibraryElement table = new LibraryElement("Table", new Size(96, 96));
			table.SupportedDataTypes.RemoveAll(t => t != VaDataType.String);
			table.SupportedCharacteristics.Add(VaVariableCharacteristicsConstants.vaArrayVariable);
			host.Selector.FavoriteInstruments.AddRange(new[] { text, table });
			// For a Speed drop with Gauge as default, the list reads default, separator, fitting
			// favourites (only Lamp), separator and the toggle item, and any reports that
			// something can be created.
			ContextMenuStrip list = dm.GetDropList(host.Gauge, Vars(host.Var("Speed")), out bool any);
			Assert.True(any);
			Assert.Equal(new[] { "Gauge", "", "Lamp", "", Resources.TOOLSTRIP_DONT_SHOW_AGAIN }, Dnd.Texts(list.Items));
			Assert.False(((ToolStripMenuItem)list.Items[4]).Checked);
			// Clicking the unchecked "Don't show again" item switches the default drop list off.
			list.Items[4].PerformClick();
			Assert.False(host.Selector.ShowDefaultDropList);
			IVaVariableInfo curve = new VaVariableInfo("Curve", VaDataType.Double, VaVariableCharacteristicsConstants.vaArrayVariable, null);
			// Without a default the first item becomes a disabled placeholder, and Table is the
			// only favourite offered for the double array Curve.
			list = dm.GetDropList(null, Vars(curve), out any);
			Assert.True(any);
			Assert.Equal(new[] { Resources.DROPLIST_NO_DEFAULT, "", "Table", "", Resources.TOOLSTRIP_DONT_SHOW_AGAIN }, Dnd.Texts(list.Items));
			Assert.False(list.Items[0].Enabled);
			IVaVariableInfo record = new VaVariableInfo("Record", VaDataType.Double, VaVariableCharacteristicsConstants.vaStructureVariable, null);
			host.Selector.ShowDefaultDropList = true;
			// RBDown marks the drag as a right-button one, which replaces the last item with
			// "Always", checked to mirror ShowDefaultDropList.
			host.Mode.StateReference.RBDown = true;
			// A structure variable fits neither a default nor any favourite, so any is false and
			// both placeholders appear.
			list = dm.GetDropList(null, Vars(record), out any);
			Assert.False(any);
			Assert.Equal(new[] { Resources.DROPLIST_NO_DEFAULT, "", Resources.DROPLIST_NO_FAVORITE, "", Resources.TOOLSTRIP_SHOW_DROPLIST_ALWAYS }, Dnd.Texts(list.Items));
			ToolStripMenuItem always = (ToolStripMenuItem)list.Items[4];
			Assert.True(always.Checked);
			// Clicking the checked item writes false back to ShowDefaultDropList.
			always.PerformClick();
			Assert.False(host.Selector.ShowDefaultDropList);
		}

		[Theory] // Jobs 11-14, 16: the effect ContainerDropTarget.OnDragOver gives each kind of drag
		[InlineData("own", 1, DragDropEffects.Move)]
		[InlineData("own", 1 | 8, DragDropEffects.Copy)]
		[InlineData("other", 1, DragDropEffects.Copy)]
		[InlineData("other", 1 | 4, DragDropEffects.Move)]
		[InlineData("variables", 1, DragDropEffects.Link)]
		[InlineData("generation", 1, DragDropEffects.Copy | DragDropEffects.Move)]
		[InlineData("text", 1, DragDropEffects.Copy | DragDropEffects.Link)]
		[InlineData("unknown", 1, DragDropEffects.None)]
		[InlineData("outside", 1, DragDropEffects.None)]
		[InlineData("reduced", 1, DragDropEffects.None)]
		public void DragOver_EffectChoice(string kind, int keyState, DragDropEffects expected)
		{
			using var host = new TestHost();
			// Registers a text extractor for Gauge so the "text" case has something to create.
			host.Extractors.Items.Add(new TextDropDataExtractor(host.Gauge));
			InstrumentCore a = host.Add("A", new Rectangle(16, 16, 64, 64));
			a.Select();
			// B lives in a second layout, so its drag comes from another window: the left button
			// alone copies and Shift (key state 4) moves, the reverse of A, where the left button
			// moves and Ctrl (8) copies.
			InstrumentManager other = host.NewLayout(false, out _, out _);
			InstrumentCore b = new InstrumentCore("B", new Rectangle(16, 16, 64, 64));
			other.AddInstrument(b);
			// Layout generation data with no entries, filled with an empty variable set, is enough
			// to get Copy or Move.
			DataObject generation = new DataObject(ClipboardDataFormats.LayoutGenerationData, new LayoutGenerationDragDropInfo[0]);
			host.Variables.FillDataObject(Vars(), generation);
			((ContentSizeManager)host.Window.ContentSizeManager).ContentSizeFixed = kind == "outside";
			((ContentSizeManager)host.Window.ContentSizeManager).FixedContentSize = new Size(100, 100);
			// For "outside" the content is fixed at 100 by 100, so the drag point 200,150 lies
			// beyond it and gets None; "reduced" gets None by turning full features off.
			VisualizationFeatures.Full = kind != "reduced";
			// Every kind not listed falls back to a Speed variable drag, so "variables", "outside"
			// and "reduced" differ only in the content size and feature settings.
			IDataObject data = kind switch
			{
				"own" => Dnd.Instruments(a),
				"other" => Dnd.Instruments(b),
				"generation" => generation,
				"text" => new DataObject(DataFormats.UnicodeText, "hello"),
				"unknown" => new DataObject("Unknown", 1),
				_ => Dnd.Variables(host, host.Var("Speed")),
			};
			Assert.Equal(expected, Dnd.Over(host.Window, data, keyState, 200, 150));
			// Full is static, so it is set back for later tests.
			VisualizationFeatures.Full = true;
		}

		[Fact] // Jobs 12/14: DetermineDropTarget and the switch of targets while dragging (StartNewDropTarget)
		public void DropTarget_DeterminedAndSwitched()
		{
			using var host = new TestHost();
			var dm = host.Mode.DragAndDropManager;
			// A spans 16..80 and C spans 200..264, both holding Counter; only C accepts connection
			// assignment.
			InstrumentCore a = host.Add("A", new Rectangle(16, 16, 64, 64), host.Var("Counter"));
			ConnectableInstrument c = (ConnectableInstrument)host.Add("C", new Rectangle(200, 16, 64, 64), host.Var("Counter"));
			c.ConnectionAssignmentEnabled = true;
			a.Select();
			ClipboardDataContainer speed = Dnd.Variables(host, host.Var("Speed"));
			DragEventArgs variables = Dnd.Args(host.Window, speed, 1, 0, 0, Dnd.Browser);
			DragEventArgs instruments = Dnd.Args(host.Window, Dnd.Instruments(a), 1, 0, 0, Dnd.All);
			// The point 40,40 lies in A, and 150,150 lies in empty space, which makes the
			// container itself the target.
			Assert.Same(a, dm.DetermineDropTarget(new Point(40, 40), variables));
			Assert.Same(dm.ContainerDropTarget, dm.DetermineDropTarget(new Point(150, 150), variables));
			// Over C a variable drag gets a ConnectionAssignmentManager wrapping C, while an
			// instrument drag gets C itself.
			Assert.Same(c, ((ConnectionAssignmentManager)dm.DetermineDropTarget(new Point(220, 40), variables)).Target);
			Assert.Same(c, dm.DetermineDropTarget(new Point(220, 40), instruments));
			// Dnd.Over enters at 40,40 and makes A the current target; the next call moves without
			// a new enter, and the target switches to the container.
			Assert.Equal(DragDropEffects.Link, Dnd.Over(host.Window, speed, 1, 40, 40, Dnd.Browser));
			Assert.Same(a, dm.CurrentDropTarget);
			Assert.Equal(DragDropEffects.Link, Dnd.Over(host.Window, speed, 1, 150, 150, Dnd.Browser, enter: false));
			Assert.Same(dm.ContainerDropTarget, dm.CurrentDropTarget);
			// Dragging A over C gives Move, and the current target stays the container.
			Assert.Equal(DragDropEffects.Move, Dnd.Over(host.Window, instruments.Data, 1, 220, 40));
			Assert.Same(dm.ContainerDropTarget, dm.CurrentDropTarget);
			// Dropping Speed on C appends it to C's connections; index 1 is C because A was added
			// first.
			Dnd.Drop(host.Window, speed, 1, 220, 40, Dnd.Browser);
			Assert.Equal("C 200,16 Counter+Speed", Dnd.Describe(host.Layout)[1]);
		}

		[Fact] // Job 12: Move here, Copy here without connections and both Cancel items of the right-drop menus
		public void RightDropMenus_MoveCopyWithoutConnectionsCancel()
		{
			using var host = new TestHost();
			InstrumentCore a = host.Add("A", new Rectangle(16, 16, 64, 64), host.Var("Counter"));
			a.Select();
			// Key state 2 is the right button, so the drop opens a menu instead of acting.
			Dnd.Drop(host.Window, Dnd.Instruments(a), 2, 200, 200);
			Dnd.Item(Dnd.Menu().Items, "&Move Here").PerformClick();
			// 168,168 is 200 minus 32, half of A's 64-pixel size, so the drop point becomes the
			// instrument's centre; the move leaves a single undo record.
			Assert.Equal(new[] { "A 168,168 Counter" }, Dnd.Describe(host.Layout));
			Assert.Equal(Resources.UNDO_InstrumentMove, ((UndoRecord)host.Layout.UndoRecords.Single()).Description);
			Dnd.Drop(host.Window, Dnd.Instruments(a), 2, 400, 200);
			// The copy at 400,200 lands at 368,168 with no variables, hence the empty connection
			// list in its description.
			Dnd.Item(Dnd.Menu().Items, "Copy Here without Connections").PerformClick();
			Dnd.Drop(host.Window, Dnd.Instruments(a), 2, 400, 400);
			// Both Cancel items, after an instrument drop and after a variable drop, leave the
			// layout as it was.
			Dnd.Item(Dnd.Menu().Items, "Cancel").PerformClick();
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Speed")), 2, 200, 200, Dnd.Browser);
			Dnd.Item(Dnd.Menu().Items, "Cancel").PerformClick();
			Assert.Equal(new[] { "A 168,168 Counter", "A 368,168 " }, Dnd.Describe(host.Layout));
		}

		[Fact] // Jobs 11/16: drops the host takes (DataDropped, InapplicableVarInfosDropped) or nothing fits create nothing; else DROP_NO_DEFAULT
		public void Drops_TakenByHostOrUnfit_CreateNothing()
		{
			using var host = new TestHost();
			// message keeps the text of the first message box that appears; null means none was
			// shown.
			string message = null;
			using Timer timer = new Timer { Interval = 100 };
			// Every 100 ms the tick looks for an open box by caption, reads its text from the
			// non-public msgbox_text field through reflection and closes it, so a modal box cannot
			// block the test.
			timer.Tick += (s, e) =>
			{
				Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == Resources.MESSAGEBOX_CAPTION);
				message ??= box?.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(box) as string;
				box?.Close();
			};
			timer.Start();
			int inapplicable = 0;
			// The handler counts its calls and always returns true, which marks each inapplicable
			// drop as taken.
			Func<IVaVariableInfos, bool> handler = v => ++inapplicable > 0;
			host.Mode.InapplicableVarInfosDropped += handler;
			// Speed and Enabled together share no default, so with the drop list off this drop
			// goes to the handler.
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Speed"), host.Var("Enabled")), 1, 200, 150, Dnd.Browser);
			host.Selector.ShowDefaultDropList = true;
			IVaVariableInfo record = new VaVariableInfo("Record", VaDataType.Int, VaVariableCharacteristicsConstants.vaStructureVariable, null);
			// With the drop list on, a structure variable beside Speed still ends at the handler,
			// which brings the count to 2 with neither menu nor message.
			Dnd.Drop(host.Window, Dnd.Variables(host, record, host.Var("Speed")), 1, 200, 150, Dnd.Browser);
			Assert.Equal(2, inapplicable);
			Assert.Null(Dnd.Menu());
			Assert.Null(message);
			host.Mode.InapplicableVarInfosDropped -= handler;
			host.Selector.ShowDefaultDropList = false;
			// With the handler gone and the list off, Counter alone has no default, so
			// DROP_NO_DEFAULT is shown.
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Counter")), 1, 200, 150, Dnd.Browser);
			Assert.Equal(Resources.DROP_NO_DEFAULT, message);
			LibraryElement lamp = new LibraryElement("Bool lamp", new Size(32, 32));
			// The lamp no longer supports String, so dropped text fits nothing and no menu
			// appears.
			lamp.SupportedDataTypes.Remove(VaDataType.String);
			host.Extractors.Items.Add(new TextDropDataExtractor(lamp));
			Dnd.Drop(host.Window, new DataObject(DataFormats.UnicodeText, "hello"), 1, 200, 150, DragDropEffects.Copy);
			Assert.Null(Dnd.Menu());
			// A DataDropped handler returning true takes the drop before anything is created, so
			// the layout stays empty.
			host.Mode.DataDropped += d => true;
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Speed")), 1, 200, 150, Dnd.Browser);
			Assert.Empty(host.Layout.AllInstruments);
		}

		[Fact] // Jobs 11-13, 16: drop points and hit tests take the scroll offset; a pinned selector keeps its element after a drag
		public void ScrolledLayout_DropPointsAndHitTests()
		{
			using var host = new TestHost();
			// An instrument at 1600,1200 makes the content large enough for an 80,40 scroll offset
			// to stick, which the next assert confirms.
			host.Add("Far", new Rectangle(1600, 1200, 32, 32));
			host.Layout.FinishCreatingInstruments();
			((ScrollManager)host.Window.ScrollManager).ScrollOffset = new Point(80, 40);
			Assert.Equal(new Point(80, 40), host.Window.ScrollManager.ScrollOffset);
			// Speed becomes Gauge 1 at 232,142: 200+80 and 150+40 give the content point 280,190,
			// and the gauge is centred on it, 48 pixels back on each axis.
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Speed")), 1, 200, 150, Dnd.Browser);
			((ConnectableInstrument)host.Layout.AllInstruments.Last()).ConnectionAssignmentEnabled = true;
			// With assignment enabled, Enabled dropped at the same point joins Gauge 1 instead of
			// creating an instrument.
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Enabled")), 1, 200, 150, Dnd.Browser);
			// A right drop of Counter there offers "Connect here", which adds it as the third
			// connection.
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Counter")), 2, 200, 150, Dnd.Browser);
			Dnd.Item(Dnd.Menu().Items, "Connect here").PerformClick();
			host.Selector.SelectedElement = host.Lamp;
			host.Selector.SelectionPinned = true;
			// The selector's own drag data for the pinned Lamp creates Lamp 1 at 368,176, which is
			// 304+80-16 by 152+40-16, and the selection stays on Lamp.
			Dnd.Drop(host.Window, host.Selector.CreateDragData(host.Lamp), 1, 304, 152, DragDropEffects.Copy);
			Assert.Same(host.Lamp, host.Selector.SelectedElement);
			host.Selector.ShowDefaultDropList = true;
			// Two Speed variables from different files open the drop list, and item 2, the first
			// favourite after default and separator, is picked; its lamps start at 480,344, the
			// drop point plus the offset, 40 pixels apart.
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Speed", "run1.mf4"), host.Var("Speed", "run2.mf4")), 1, 400, 304, Dnd.Browser);
			Dnd.Menu().Items[2].PerformClick();
			DataObject generation = new DataObject(ClipboardDataFormats.LayoutGenerationData, new[] { new LayoutGenerationDragDropInfo("Gauge", host.Gauge, 1) });
			host.Variables.FillDataObject(Vars(), generation);
			// The generation drop at 96,96 opens a menu whose first item creates Gauge 2 with its
			// corner at 176,136, the drop point plus the offset without centring.
			Dnd.Drop(host.Window, generation, 1, 96, 96, DragDropEffects.Copy);
			Dnd.Menu().Items[0].PerformClick();
			// Skip(1) leaves out Far, the first instrument in the description.
			Assert.Equal(new[] { "Gauge 1 232,142 Speed+Enabled+Counter", "Lamp 1 368,176 ", "Lamp 2 480,344 Speed@run1.mf4", "Lamp 3 520,344 Speed@run2.mf4", "Gauge 2 176,136 " },
				Dnd.Describe(host.Layout).Skip(1));
		}
	}
}
