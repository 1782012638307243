/*
 * Tests call a ContainerWindow's simulated drag enter, over and drop handlers. The data comes from
 * the browser's variables, from the selector's drag data or from the instruments' own drag data. A
 * context menu opened by a drop is found among the visible ContextMenuStrips that ToolStripManager
 * tracks, and then one of its items is clicked. Each test checks the layout through Describe
 * strings of name, client position and connected variables, so any change in naming, placement or
 * connection order shows up as a string mismatch. Dispose closes open menus so that a later test
 * does not pick up a leftover one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;
using UipBase.Properties;
using Xunit;

namespace UipBase.Tests
{
	internal static class Dnd
	{
		/// <summary>
		/// All also allows Scroll. Browser offers only Copy and Link, which is what these tests use
		/// for a variable drag from the browser.
		/// </summary>
		public const DragDropEffects All = DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link | DragDropEffects.Scroll;
		public const DragDropEffects Browser = DragDropEffects.Copy | DragDropEffects.Link;

		public static DragEventArgs Args(ContainerWindow w, IDataObject data, int keyState, int x, int y, DragDropEffects allowed, DragDropEffects effect = DragDropEffects.None)
		{
			Point s = w.PointToScreen(new Point(x, y));
			// The cursor and the event both get the screen point of client point x,y, so code that
			// reads either one sees the same place.
			Cursor.Position = s;
			return new DragEventArgs(data, keyState, s.X, s.Y, allowed, effect);
		}

		/// <summary>
		/// keyState uses the WinForms bits: 1 for the left button, 2 for the right button and 4 for
		/// Shift. The method returns the effect the window chose, and Drop passes that effect on to
		/// the drop event.
		/// </summary>
		public static DragDropEffects Over(ContainerWindow w, IDataObject data, int keyState, int x, int y, DragDropEffects allowed = All, bool enter = true)
		{
			DragEventArgs e = Args(w, data, keyState, x, y, allowed);
			if (enter)
			{
				w.SimulateDragEnter(e);
			}
			w.SimulateDragOver(e);
			return e.Effect;
		}

		public static DragDropEffects Drop(ContainerWindow w, IDataObject data, int keyState, int x, int y, DragDropEffects allowed = All)
		{
			// The drop event starts with the effect that the over step chose.
			DragDropEffects effect = Over(w, data, keyState, x, y, allowed);
			w.SimulateDragDrop(Args(w, data, keyState, x, y, allowed, effect));
			return effect;
		}

		public static ClipboardDataContainer Variables(TestHost host, params IVaVariableInfo[] variables)
		{
			ClipboardDataContainer data = new ClipboardDataContainer();
			host.Variables.FillDataObject(new VaVariableInfos(variables), data);
			return data;
		}

		public static ClipboardDataContainer Instruments(params InstrumentCore[] instruments)
		{
			ClipboardDataContainer data = new ClipboardDataContainer();
			// Every instrument goes through the first one's container provider and its single
			// supported drag format. Single throws if that instrument offers no format or several,
			// and an empty array throws at instruments[0].
			IDragDataProviderInstrument source = instruments[0].Container.DragDataProviderInstrument;
			IDragDataMerger merger = source.CreateDragDataMerger(source.GetSupportedDragFormats(instruments[0]).Single());
			foreach (InstrumentCore instrument in instruments)
			{
				source.InsertDragData(merger, instrument);
			}
			((DragDataMerger)merger).MergeIntoDataObject(data);
			return data;
		}

		private static IEnumerable<ContextMenuStrip> Strips()
		{
			// Reads ToolStripManager's non-public static list of tool strips by reflection. The
			// visible context menus are copied out while a lock is held on that list.
			List<WeakReference> strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			lock (strips)
			{
				return strips.Select(r => r.Target).OfType<ContextMenuStrip>().Where(m => m.Visible).ToList();
			}
		}

		/// <summary>
		/// Takes the last visible context menu in that list.
		/// </summary>
		public static ContextMenuStrip Menu() => Strips().LastOrDefault();

		public static void CloseMenus() => Strips().ToList().ForEach(m => m.Close());

		public static string[] Texts(ToolStripItemCollection items) =>
			items.Cast<ToolStripItem>().Where(i => i.Available).Select(i => i.Text ?? "").ToArray();

		public static ToolStripItem Item(ToolStripItemCollection items, string text) => items.Cast<ToolStripItem>().Single(i => i.Text == text);

		public static string[] Describe(InstrumentManager layout) => layout.AllInstruments.Select(i => $"{i.Name} {i.ClientPosition.X},{i.ClientPosition.Y} "
			+ string.Join("+", ((i as IConnectableInstrument)?.ConnectionObject.ConnectedVariables ?? new VaVariableInfos())
				.Select(v => v.Name + (v is IVaRecordedVariableInfo r ? "@" + r.FileName : "")))).ToArray();
	}

	public class DropJobsTests : IDisposable
	{
		/// <summary>
		/// Closes every context menu that is still visible, because Menu would pick up any visible
		/// one.
		/// </summary>
		public void Dispose() => Dnd.CloseMenus();

		[Fact] // Job 11: variables on empty space: default instrument centred at the drop point, or the drop list
		public void Job11_DropVariablesOnLayout()
		{
			using var host = new TestHost();
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Speed")), 1, 200, 150, Dnd.Browser);
			// 152,102 is the drop point 200,150 moved 48 up and 48 left.
			Assert.Equal(new[] { "Gauge 1 152,102 Speed" }, Dnd.Describe(host.Layout));
			host.Selector.FavoriteInstruments.Add(new LibraryElement("Bar", new Size(64, 16), maxConnections: 2));
			host.Selector.ShowDefaultDropList = true;
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Speed"), host.Var("Speed", "run1.mf4"), host.Var("Speed", "run2.mf4")), 1, 400, 304, Dnd.Browser);
			ContextMenuStrip list = Dnd.Menu();
			// With ShowDefaultDropList on, the drop shows a list: the default element in bold,
			// then Bar and Lamp, then the don't-show-again item at index 5, which turns the
			// setting off.
			Assert.Equal(new[] { "Gauge", "", "Bar", "Lamp", "", Resources.TOOLSTRIP_DONT_SHOW_AGAIN }, Dnd.Texts(list.Items));
			Assert.True(list.Items[0].Font.Bold);
			list.Items[5].PerformClick();
			Assert.False(host.Selector.ShowDefaultDropList);
			list.Items[2].PerformClick();
			// Bar takes at most two connections, so three variables put two in Bar 1 and the third
			// in Bar 2. The Bars start at the drop point rather than centred on it. Bar 2 sits 72
			// pixels to the right, which is 8 more than Bar's 64-pixel width.
			Assert.Equal(new[] { "Gauge 1 152,102 Speed", "Bar 1 400,304 Speed+Speed@run1.mf4", "Bar 2 472,304 Speed@run2.mf4" }, Dnd.Describe(host.Layout));
		}

		[Fact] // Job 12: right-drops (and a right drag of an instrument) open ContextMenuAction or the instrument's items with ContextMenuDropOnInstrument; a drop on an instrument connects
		public void Job12_RightDropAndDropOnInstrument()
		{
			using var host = new TestHost();
			InstrumentCore a = host.Add("A", new Rectangle(16, 16, 64, 64), host.Var("Counter"));
			// keyState 2 makes this a right-button drop. The menu offers a submenu of elements for
			// a new instrument plus Cancel, and no instrument is created until an element is
			// clicked.
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Speed")), 2, 304, 152, Dnd.Browser);
			ContextMenuStrip menu = Dnd.Menu();
			Assert.Equal(new[] { Resources.CONNECT_VARIABLE_TO_NEW_INSTRUMENT, "", "Cancel" }, Dnd.Texts(menu.Items));
			ToolStripItemCollection dropList = ((ToolStripMenuItem)menu.Items[0]).DropDownItems;
			Assert.Equal(new[] { "Gauge", "", "Lamp", "", Resources.TOOLSTRIP_SHOW_DROPLIST_ALWAYS }, Dnd.Texts(dropList));
			dropList[0].PerformClick();
			// 40,40 lies inside A, which spans 16 to 80 on both axes. A left drop there connects
			// Speed at once, while a right drop asks first with Connect here.
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Speed")), 1, 40, 40, Dnd.Browser);
			Dnd.Drop(host.Window, Dnd.Variables(host, host.Var("Enabled")), 2, 40, 40, Dnd.Browser);
			menu = Dnd.Menu();
			Assert.Equal(new[] { "Connect here", "", "Cancel" }, Dnd.Texts(menu.Items));
			menu.Items[0].PerformClick();
			Assert.Equal(new[] { "A 16,16 Counter+Speed+Enabled", "Gauge 1 256,104 Speed" }, Dnd.Describe(host.Layout));
			a.Select();
			Dnd.Drop(host.Window, Dnd.Instruments(a), 2, 200, 200);
			menu = Dnd.Menu();
			Assert.Equal(new[] { "&Copy Here", "&Move Here", "Copy Here without Connections", "", "Cancel" }, Dnd.Texts(menu.Items));
			menu.Items[0].PerformClick();
			// Index 2 is the copy, listed after A and the Gauge, and it keeps all three of A's
			// connections.
			Assert.Equal("A 168,168 Counter+Speed+Enabled", Dnd.Describe(host.Layout)[2]);
			// A right-button mouse drag starting inside the Gauge opens the same Copy and Move
			// menu. Moving by 100,150 leaves the Gauge at 352,256.
			Assert.True(InputJobsTests.MouseDrag(host, 300, 150, 400, 300, MouseButtons.Right));
			Dnd.Item(Dnd.Menu().Items, "&Move Here").PerformClick();
			Assert.Equal("Gauge 1 352,256 Speed", Dnd.Describe(host.Layout)[1]);
		}

		[Fact] // Job 13: a library element dragged from the selector or placed by a click: one undo record each, selector cleared unless pinned
		public void Job13_PlaceLibraryElement()
		{
			using var host = new TestHost();
			host.Selector.SelectedElement = host.Gauge;
			Dnd.Drop(host.Window, host.Selector.CreateDragData(host.Gauge), 1, 304, 152, DragDropEffects.Copy);
			Assert.Equal(new[] { "Gauge 1 256,104 " }, Dnd.Describe(host.Layout));
			// Dropping the selector's drag data creates one undo record and clears the selection,
			// because it is not pinned.
			Assert.Single(host.Layout.UndoRecords);
			Assert.Null(host.Selector.SelectedElement);
			host.Selector.SelectedElement = host.Lamp;
			host.Selector.SelectionPinned = true;
			host.Click(50, 300);
			// 48,304 are the multiples of 8 nearest to the click at 50,300. With SelectionPinned
			// set, the Lamp stays selected for the next click.
			Assert.Equal("Lamp 1 48,304 ", Dnd.Describe(host.Layout)[1]);
			Assert.Equal(2, host.Layout.UndoRecords.Count);
			Assert.Same(host.Lamp, host.Selector.SelectedElement);
		}

		[Fact] // Job 14: selected instruments dragged into a second layout are copied there with their connections, with Shift moved
		public void Job14_DragInstrumentsToOtherLayout()
		{
			using var host = new TestHost();
			InstrumentCore a = host.Add("A", new Rectangle(16, 16, 64, 64), host.Var("Counter"));
			InstrumentCore b = host.Add("B", new Rectangle(96, 16, 32, 32));
			a.Select();
			b.Select(false);
			InstrumentManager other = host.NewLayout(false, out ContainerWindow window, out _);
			using Form form = new Form { Size = new Size(640, 480) };
			window.Dock = DockStyle.Fill;
			form.Controls.Add(window);
			form.Show();
			// keyState 1 alone gives Copy, so the originals stay in place. The copies keep B 80
			// pixels to the right of A, as in the source layout.
			Assert.Equal(DragDropEffects.Copy, Dnd.Drop(window, Dnd.Instruments(a, b), 1, 200, 200));
			Assert.Equal(new[] { "A 16,16 Counter", "B 96,16 " }, Dnd.Describe(host.Layout));
			Assert.Equal(new[] { "A 144,168 Counter", "B 224,168 " }, Dnd.Describe(other));
			Assert.Single(other.UndoRecords);
			// Adding 4 (Shift) turns the drag into a Move, which empties the source layout.
			// Skip(2) passes over the copies from the first drop. The new copies land 200 pixels
			// lower, matching the drop point 200 lower.
			Assert.Equal(DragDropEffects.Move, Dnd.Drop(window, Dnd.Instruments(a, b), 1 | 4, 200, 400));
			Assert.Empty(host.Layout.AllInstruments);
			Assert.Equal(new[] { "A 144,368 Counter", "B 224,368 " }, Dnd.Describe(other).Skip(2));
		}

		[Fact] // Job 16: layout-generation data gives its menu; text for the registered extractor gives a drop list whose choice gets the data
		public void Job16_OtherDrops()
		{
			using var host = new TestHost();
			host.Extractors.Items.Add(new TextDropDataExtractor(host.Gauge, host.Lamp));
			DataObject generation = new DataObject(ClipboardDataFormats.LayoutGenerationData, new List<LayoutGenerationDragDropInfo> { new LayoutGenerationDragDropInfo("2 lamps", host.Lamp, 2) });
			// Variable data with no variables is added as well, so the data object carries both
			// formats. The drop still shows the generation menu.
			host.Variables.FillDataObject(new VaVariableInfos(), generation);
			Dnd.Drop(host.Window, generation, 1, 96, 96, DragDropEffects.Copy | DragDropEffects.Move);
			ContextMenuStrip menu = Dnd.Menu();
			Assert.Equal(new[] { "2 lamps" }, Dnd.Texts(menu.Items));
			menu.Items[0].PerformClick();
			// The generation info asks for 2 lamps, placed at the drop point and 40 pixels to its
			// right.
			Assert.Equal(new[] { "Lamp 1 96,96 ", "Lamp 2 136,96 " }, Dnd.Describe(host.Layout));
			menu.Close();
			Dnd.Drop(host.Window, new DataObject(DataFormats.UnicodeText, "hello"), 1, 304, 304, DragDropEffects.Copy);
			menu = Dnd.Menu();
			Assert.Equal(new[] { "Gauge", "", "Lamp", "", Resources.TOOLSTRIP_DONT_SHOW_AGAIN }, Dnd.Texts(menu.Items));
			menu.Items[2].PerformClick();
			InstrumentCore lamp = host.Layout.AllInstruments.Last();
			// The name is Lamp 3 because CreateInstrument numbers after the highest existing "Lamp
			// n", here 2. 288,288 is the drop point 304,304 moved 16 up and left, and the chosen
			// instrument receives the dropped text.
			Assert.Equal("Lamp 3 288,288 ", Dnd.Describe(host.Layout)[2]);
			Assert.Equal("hello", lamp.DroppedData);
		}
	}
}
