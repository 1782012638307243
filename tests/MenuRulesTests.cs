/*
 * These tests pin down when menu items are enabled, disabled or removed, written per item as "+",
 * "-" or "0" by States. They also test the helpers behind the menus: adjust-value checks,
 * clipboard stream reading, data-source switching, variable collection and provider registration.
 * Add places 40×40 connectable instruments in a row at y 10, so clicks at x 20, 70 and 120 hit
 * those placed at x 10, 60 and 110. Some tests change process-wide state: the clipboard,
 * VisualizationFeatures.Full and DataObjectTransport.PasteAllowed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter;
using torneTec.Visualization.Layouter._internal;
using UipBase.Properties;
using Xunit;

namespace UipBase.Tests
{
	public class MenuRulesTests
	{
		/// <summary>
		/// Connects the named variables in the order given; with none, the instrument has nothing
		/// connected.
		/// </summary>
		private static ConnectableInstrument Add(TestHost host, string name, int x, params string[] vars)
		{
			var ic = new ConnectableInstrument(name, new Rectangle(x, 10, 40, 40));
			ic.ConnectionObject.ConnectWithVariables(new VaVariableInfos(vars.Select(v => host.Var(v))));
			host.Layout.AddInstrument(ic);
			return ic;
		}

		/// <summary>"+" enabled, "-" disabled, "0" removed, per item name.</summary>
		private static string States(ToolStrip menu, params string[] names) =>
			string.Concat(names.Select(n => menu.Item(n) is { } i ? (i.Enabled ? "+" : "-") : "0"));

		/// <summary>
		/// Fixes the character order of the States strings; for example the third character is
		/// AddVariables and the eleventh CreateConnectionAssignmentGroup.
		/// </summary>
		private static readonly string[] Items = { "Cut", "Delete", "AddVariables", "CutVariables", "CopyVariables", "PasteVariables", "VariablesDelete",
			"SelectInVarBrowser", "ChangeTo", "CopyToInstrument", "CreateConnectionAssignmentGroup", "InstrumentScript", "Events" };

		/// <summary>Job 5: each instrument menu item is enabled, disabled or removed as ContextMenuInstrument's rules say.</summary>
		[Fact]
		public void InstrumentMenuItemRules()
		{
			using var host = new TestHost();
			// P is a plain host instrument at y 60 to 100, reached by clicks at (20, 70).
			host.Add("P", new Rectangle(10, 60, 40, 40));
			Add(host, "E", 10);
			var lamp = Add(host, "L", 60, "Speed");
			lamp.InstrumentAttributes = new InstrumentAttributes(1);
			// R is reconnected to a recorded Speed from run1.mf4, which is then selected.
			var rec = Add(host, "R", 110, "Counter");
			var recorded = (ConnectionObject)rec.ConnectionObject;
			recorded.ConnectWithVariables(new VaVariableInfos { host.Var("Speed", "run1.mf4") });
			recorded.SelectVariables(new[] { host.Var("Speed", "run1.mf4") });
			// For P only Cut, Delete, InstrumentScript and Events are enabled; AddVariables and
			// CreateConnectionAssignmentGroup are removed.
			Assert.Equal("++0-------0++", States(Menus.Open(host, 20, 70), Items));
			// For E, with no variables, AddVariables is enabled and every variable item is
			// disabled.
			Assert.Equal("+++-------0++", States(Menus.Open(host, 20, 20), Items));
			// For L, the variable items are enabled except PasteVariables, and AddVariables is
			// removed.
			Assert.Equal("++0++-++++0++", States(Menus.Open(host, 70, 20), Items));
			// For R, SelectInVarBrowser is disabled for the recorded variable while the other
			// variable items stay enabled.
			Assert.Equal("+++++-+-++0++", States(Menus.Open(host, 120, 20), Items));
			Menus.Click(host, 120, 20, "CopyVariables");
			Assert.Equal("+", States(Menus.Open(host, 70, 20), "PasteVariables"));
			// With R's selection cleared, the next copy disables pasting onto L but still allows
			// it onto E.
			recorded.ClearVariableSelection();
			Menus.Click(host, 120, 20, "CopyVariables");
			Assert.Equal("-", States(Menus.Open(host, 70, 20), "PasteVariables"));
			Assert.Equal("+", States(Menus.Open(host, 20, 20), "PasteVariables"));
			// CopyToInstrument stays enabled on L after Lamp leaves the favourites.
			host.Selector.FavoriteInstruments.Remove(host.Lamp);
			Assert.Equal("+", States(Menus.Open(host, 70, 20), "CopyToInstrument"));
			host.Mode.HandleCommandMessage("Visualization.UipBase.SelectAllInstruments");
			// With everything selected, CreateConnectionAssignmentGroup is enabled, while
			// InstrumentScript and Events are removed.
			Assert.Equal("++0++-+++++00", States(Menus.Open(host, 70, 20), Items));
			host.Layout.Client.RemoveComponent(1);
			host.Mode.HandleCommandMessage("Visualization.UipBase.AbortAction");
			Assert.Equal("+0", States(Menus.Open(host, 70, 20), "InstrumentScript", "Events"));
			rec.ConnectionAssignmentEnabled = true;
			// Enabling connection assignment disables AddVariables and PasteVariables on R.
			Assert.Equal("--", States(Menus.Open(host, 120, 20), "AddVariables", "PasteVariables"));
			rec.IsActive = false;
			// On an inactive instrument, Instruments is removed and menuItemAdjustValues stays
			// enabled.
			Assert.Equal("0+", States(Menus.Open(host, 120, 20), "Instruments", "menuItemAdjustValues"));
			host.Layout.Client.RemoveComponent(0);
			host.Layout.Selection.DeselectAll();
			lamp.Select();
			((ConnectionObject)lamp.ConnectionObject).SelectVariables(new[] { host.Var("Speed") });
			// The AddVariable command reports it handled the message when only the lamp and its
			// Speed are selected.
			Assert.True(host.Mode.HandleCommandMessage("Visualization.UipBase.AddVariable"));
		}

		/// <summary>Jobs 5, 6, 9: locked mode disables cutting, deleting, connecting, grouping, pasting and switching.</summary>
		[Fact]
		public void LockedModeMenus()
		{
			using var host = new TestHost(locked: true);
			Add(host, "A", 10, "Speed");
			Add(host, "B", 60, "Counter");
			// Locked, only CopyVariables, SelectInVarBrowser, InstrumentScript and Events are
			// enabled, and CreateConnectionAssignmentGroup is removed.
			Assert.Equal("----+--+--0++", States(Menus.Open(host, 20, 20), Items));
			Menus.Click(host, 20, 20, "Copy");
			host.Mode.HandleCommandMessage("Visualization.UipBase.SelectAllInstruments");
			// Even with everything selected, locked mode removes both grouping items.
			Assert.Equal("00", States(Menus.Open(host, 20, 20), "Group", "CreateConnectionAssignmentGroup"));
			// Locked mode keeps the layout menu's paste and switch items disabled, even after a
			// Copy.
			Assert.Equal("----", States(Menus.Open(host, 300, 300), "Paste_unconnectedInstr", "Paste_wConnections", "PasteVariables", "SwitchDataSource"));
		}

		/// <summary>Job 6: Group needs a groupable selection, Ungroup a selected top-level group; without the full feature set both are off.</summary>
		[Fact]
		public void GroupMenuRules()
		{
			using var host = new TestHost();
			var a = Add(host, "A", 10, "Speed");
			var b = Add(host, "B", 60);
			Add(host, "C", 110);
			// A single unselected instrument offers neither Group nor Ungroup.
			Assert.Equal("00", States(Menus.Open(host, 20, 20), "Group", "Ungroup"));
			b.Select();
			// Grouping is done with B selected and the click on A.
			Menus.Click(host, 20, 20, "Group");
			host.Mode.HandleCommandMessage("Visualization.UipBase.SelectAllInstruments");
			// With everything selected, Group, Ungroup and Delete are all enabled.
			Assert.Equal("+++", States(Menus.Open(host, 120, 20), "Group", "Ungroup", "Delete"));
			// Without the full feature set, Group is disabled and Ungroup removed.
			VisualizationFeatures.Full = false;
			Assert.Equal("-0", States(Menus.Open(host, 120, 20), "Group", "Ungroup"));
			// Restores the process-wide flag so that later tests see the full feature set.
			VisualizationFeatures.Full = true;
			host.Mode.HandleCommandMessage("Visualization.UipBase.AbortAction");
			a.Select();
			Menus.Click(host, 20, 20, "Delete");
			// Deleting with A selected leaves only C, so the group that held A goes with it.
			Assert.Equal(new[] { "C" }, host.Layout.ToplevelInstruments.Cast<InstrumentCore>().Select(i => i.Name));
		}

		/// <summary>Job 8: adjusting is refused without numeric connected variables; an invalid entry or a divisor of 0 keeps the dialog open.</summary>
		[Fact]
		public void AdjustValueRules()
		{
			using var host = new TestHost();
			var a = Add(host, "A", 10);
			var b = Add(host, "B", 60, "Enabled");
			var c = Add(host, "C", 110, "Speed");
			string shown = null;
			// Resets shown, arms a capture for the message box and then sends the adjust command;
			// AddSub is the default.
			void Adjust(string command = "AddSub")
			{
				shown = null;
				Menus.OnForm(f => f.Text == Resources.MESSAGEBOX_CAPTION, f => { shown = Menus.Text(f); f.Close(); });
				host.Mode.HandleCommandMessage("Visualization.UipBase.InstrumentAdjustValue" + command);
			}
			Assert.Equal("-", States(Menus.Open(host, 20, 20), "toolStripMenuAdd"));
			Adjust();
			// The shown text is caption, "|", then the two messages joined by a newline.
			Assert.Equal(Resources.MESSAGEBOX_CAPTION + "|" + Resources.VARIABLE_ADJUSTMENT_NOT_POSSIBLE + Environment.NewLine + Resources.VARIABLE_ADJUSTMENT_NOT_POSSIBLE_EXTENSION_NOT_CONNECTED, shown);
			Assert.Equal("-", States(Menus.Open(host, 70, 20), "toolStripMenuAdd"));
			Adjust();
			// B's only variable, Enabled, is rejected with the extension for non-double values.
			Assert.EndsWith(Resources.VARIABLE_ADJUSTMENT_NOT_POSSIBLE_EXTENSION_DOUBLE, shown);
			Assert.Equal("+", States(Menus.Open(host, 120, 20), "toolStripMenuAdd"));
			// "x" is not a number for AddSub, and "0" is refused as a divisor.
			foreach (var (entry, command) in new[] { ("x", "AddSub"), ("0", "Div") })
			{
				Menus.Enter(entry);
				// Fires only after the error box has set shown, then cancels the value dialog that
				// stayed open.
				Menus.OnForm(f => shown != null && f.CancelButton != null && f.Controls.OfType<TextBox>().Any(), f => f.CancelButton.PerformClick());
				Adjust(command);
				Assert.EndsWith(Resources.ERROR_INVALID_ENTRY, shown);
				// Speed keeps its starting 12.5 after each refused entry.
				Assert.Equal(12.5, host.Var("Speed").Value);
			}
			c.IsActive = false;
			Adjust();
			// An inactive instrument counts as not connected, even though C has Speed.
			Assert.EndsWith(Resources.VARIABLE_ADJUSTMENT_NOT_POSSIBLE_EXTENSION_NOT_CONNECTED, shown);
		}

		/// <summary>Job 9: the layout menu's paste items follow what the clipboard holds.</summary>
		[Fact]
		public void LayoutMenuRules()
		{
			using var host = new TestHost();
			Add(host, "A", 10, "Counter");
			string[] items = { "Paste_unconnectedInstr", "Paste_wConnections", "PasteVariables" };
			// With nothing pasteable, all three paste items are disabled.
			Assert.Equal("---", States(Menus.Open(host, 300, 300), items));
			Menus.Click(host, 20, 20, "CopyVariables");
			var menu = Menus.Open(host, 300, 300);
			// Copied variables enable only PasteVariables.
			Assert.Equal("--+", States(menu, items));
			// The first drop-down entry is the no-default label.
			Assert.Equal(Resources.DROPLIST_NO_DEFAULT, menu.Item("PasteVariables").DropDownItems[0].Text);
			string format = ClipboardDataFormats.InstrumentSelectionData;
			System.Windows.Forms.Clipboard.SetDataObject(new DataObject(format, new InstrumentClipboardData(format)));
			DataObjectTransport.PasteAllowed = true;
			// Instrument data on the clipboard, with pasting allowed, enables only the unconnected
			// paste.
			Assert.Equal("+--", States(Menus.Open(host, 300, 300), items));
		}

		/// <summary>Job 15: Source entries per used file, &lt;Current&gt; for variables without a file, All for more than one source;
		/// SwitchDataSourceMenuItem maps &lt;Current&gt; to the plain variable, or to no file where there is none.</summary>
		[Fact]
		public void SwitchDataSourceRules()
		{
			using var host = new TestHost();
			var provider = new SwitchDataSourceProvider(host.Layout);
			// Flattens the provider into "source:target,target; …", with prefixes and ".mf4"
			// removed and the Current label shown as <C>.
			string Tree() => string.Join("; ", provider.DataSources.Select(d => d.Name + ":" + string.Join(",", d.Children.Select(c => c.Name))))
				.Replace(Resources.SWITCHDATASOURCE_MENU_SOURCEPREFIX, "").Replace(Resources.SWITCHDATASOURCE_MENU_TARGETPREFIX, "")
				.Replace(Resources.SWITCHDATASOURCE_MENU_CURRENT, "<C>").Replace(".mf4", "");
			// An empty layout disables the provider.
			Assert.False(provider.Enabled);
			var group = new GroupInstrumentCore("G", Rectangle.Empty);
			var child = new ConnectableInstrument("G1", new Rectangle(10, 100, 40, 40));
			child.ConnectionObject.ConnectWithVariables(new VaVariableInfos { host.Var("Speed") });
			group.AddChild(child);
			host.Layout.AddInstrument(group);
			// A group's child counts: its current Speed yields a <C> source with run1 and run2 as
			// targets.
			Assert.Equal("<C>:run1,run2", Tree());
			Assert.True(provider.SourcesUsed);
			var a = Add(host, "A", 10);
			a.ConnectionObject.ConnectWithVariables(new VaVariableInfos { host.Var("Speed", "run1.mf4"), new Placeholder() });
			// The placeholder's run9 is not listed as a source, and two sources add the All entry.
			Assert.Equal("run1:run2,<C>; <C>:run1,run2; All:run1,run2,<C>", Tree());
			group.Delete();
			// After the group is deleted, only run1 remains and SourcesUsed turns false.
			Assert.Equal("run1:run2,<C>", Tree());
			Assert.False(provider.SourcesUsed);
			var b = Add(host, "B", 60);
			b.ConnectionObject.ConnectWithVariables(new VaVariableInfos { host.Var("Speed", "run2.mf4") });
			Assert.Equal("run1:run2,<C>; run2:run1,<C>; All:run1,run2,<C>", Tree());
			// DataSources[2] is All and Children[1] its run2 target, so all three variables, the
			// placeholder included, move to run2.
			provider.DataSources[2].Children[1].SwitchTo(null, EventArgs.Empty);
			Assert.Equal(new[] { "run2.mf4", "run2.mf4", "run2.mf4" }, new[] { a, b }.SelectMany(i => i.ConnectionObject.ConnectedVariables).Select(v => ((IVaRecordedVariableInfo)v).FileName));
			// Switching run2 to Current over the top-level instruments gives plain variables for
			// both Speeds (null file) and an empty file name for the placeholder, in the order A's
			// Speed, placeholder, B's Speed.
			new SwitchDataSourceMenuItem("run2.mf4", Resources.SWITCHDATASOURCE_MENU_CURRENT, host.Layout.ToplevelInstruments).PerformClick();
			Assert.Equal(new[] { null, "", null }, new[] { a, b }.SelectMany(i => i.ConnectionObject.ConnectedVariables).Select(v => (v as IVaRecordedVariableInfo)?.FileName));
			// The data-source switch adds one Start/End pair after the two earlier records.
			Assert.Equal(new[] { "Start DataSourceSwitched", "End DataSourceSwitched" }, host.Notifier.Records.Skip(2));
		}

		/// <summary>Jobs 5, 9: variables are collected per instrument that supports a type change, groups from their children.</summary>
		[Fact]
		public void VariableHelperRules()
		{
			using var host = new TestHost();
			var group = new GroupInstrumentCore("G", Rectangle.Empty);
			foreach (string name in new[] { "Speed", "Counter" })
			{
				var child = new ConnectableInstrument(name, Rectangle.Empty);
				child.ConnectionObject.ConnectWithVariables(new VaVariableInfos { host.Var(name) });
				group.AddChild(child);
			}
			host.Layout.AddInstrument(group);
			// C connects Enabled and Speed, but only Enabled is selected.
			var c = Add(host, "C", 10, "Enabled", "Speed");
			((ConnectionObject)c.ConnectionObject).SelectVariables(new[] { host.Var("Enabled") });
			var fixedType = Add(host, "F", 60, "Counter");
			// F cannot change type, so it is left out of every collection below.
			fixedType.InstrumentAttributes = new InstrumentAttributes(supportsChangeType: false);
			object[] all = { group, host.Add("P", Rectangle.Empty), c, fixedType };
			// With both flags true, G yields its children's variables and C only its selected
			// Enabled; P and F are skipped.
			Assert.Equal(new[] { "G:Speed,Counter", "C:Enabled" }, VariableHelpers.GetVariablesForInstruments(all, true, true).Select(p => p.Key.Name + ":" + string.Join(",", p.Value.Select(v => v.Name))));
			// With both flags false, only C is returned, with all its variables.
			Assert.Equal(new[] { "C:Enabled,Speed" }, VariableHelpers.GetVariablesForInstruments(all, false, false).Select(p => p.Key.Name + ":" + string.Join(",", p.Value.Select(v => v.Name))));
			Assert.Equal(new[] { "Speed", "Counter", "Enabled" }, VariableHelpers.GetVariablesFromInstruments(all, true, true).Select(v => v.Name));
			var boolOnly = new LibraryElement("A bool", new Size(8, 8));
			// Removing Double makes this element incompatible with Speed.
			boolOnly.SupportedDataTypes.Remove(VaDataType.Double);
			var elements = new System.Collections.Generic.List<ILibraryElement> { host.Lamp, host.Gauge, boolOnly };
			// Only Gauge and Lamp take both Speed and Enabled, returned in that order.
			Assert.Equal(new[] { host.Gauge, host.Lamp }, VariableHelpers.GetCompatibleInstruments(elements, new VaVariableInfos { host.Var("Speed"), host.Var("Enabled") }));
			// The call leaves the passed list reordered as boolOnly, Gauge, Lamp.
			Assert.Equal(new ILibraryElement[] { boolOnly, host.Gauge, host.Lamp }, elements);
			// An empty variable set matches every element, while null matches none.
			Assert.Equal(elements, VariableHelpers.GetCompatibleInstruments(elements, new VaVariableInfos()));
			Assert.Empty(VariableHelpers.GetCompatibleInstruments(elements, null));
		}

		/// <summary>Job 10: a stream is read back only when it starts with the ManagedDataStamp and holds the type it names.</summary>
		[Fact]
		public void ClipboardStampRules()
		{
			var data = new InstrumentClipboardData(ClipboardDataFormats.InstrumentSelectionData);
			// Writes the 16-byte stamp followed by each part serialized in turn, then rewinds for
			// reading.
			MemoryStream Stream(Guid stamp, params object[] parts)
			{
				var stream = new MemoryStream();
				stream.Write(stamp.ToByteArray(), 0, 16);
				foreach (object part in parts)
				{
					new BinaryFormatter().Serialize(stream, part);
				}
				stream.Position = 0;
				return stream;
			}
			// Fifteen bytes are too short for the stamp.
			Assert.Null(ClipboardDataHelper.GetInstrumentSelectionFromDataObject(new MemoryStream(new byte[15])));
			var wrongStamp = Stream(Guid.NewGuid(), data.GetType(), data);
			Assert.Null(ClipboardDataHelper.GetInstrumentSelectionFromDataObject(wrongStamp));
			// A rejected stream is left at position 0.
			Assert.Equal(0, wrongStamp.Position);
			// A named type other than the data's type is refused.
			Assert.Null(ClipboardDataHelper.GetInstrumentSelectionFromDataObject(Stream(ClipboardDataHelper.ManagedDataStamp, typeof(string), data)));
			// A stamp and a type with no payload after them also return null and rewind.
			var garbage = Stream(ClipboardDataHelper.ManagedDataStamp, data.GetType());
			Assert.Null(ClipboardDataHelper.GetInstrumentSelectionFromDataObject(garbage));
			Assert.Equal(0, garbage.Position);
			// A raw byte array, not a stream, is refused.
			Assert.Null(ClipboardDataHelper.GetInstrumentSelectionFromDataObject(new byte[32]));
			Assert.Null(ClipboardDataHelper.GetInstrumentSelectionFromDataObject(Stream(ClipboardDataHelper.ManagedDataStamp, typeof(Marker), new Marker())));
			// Built staying false shows that the Marker payload was never deserialized.
			Assert.False(Marker.Built);
		}

		/// <summary>
		/// Sets the static Built flag once its deserialization callback runs.
		/// </summary>
		[Serializable]
		private sealed class Marker
		{
			public static bool Built;

			[System.Runtime.Serialization.OnDeserialized]
			private void Deserialized(System.Runtime.Serialization.StreamingContext context) => Built = true;
		}

		/// <summary>Job 10: copying a group's child copies the group; copying variables takes each instrument's selected ones.</summary>
		[Fact]
		public void CopyRules()
		{
			using var host = new TestHost();
			var a = Add(host, "A", 10, "Speed", "Counter");
			var b = Add(host, "B", 60, "Enabled", "Speed");
			((ConnectionObject)a.ConnectionObject).SelectVariables(new[] { host.Var("Counter") });
			((ConnectionObject)b.ConnectionObject).SelectVariables(new[] { host.Var("Enabled") });
			host.Mode.HandleCommandMessage("Visualization.UipBase.SelectAllInstruments");
			// With everything selected, the clipboard holds each instrument's selected variable,
			// B's Enabled before A's Counter.
			Menus.Click(host, 20, 20, "CopyVariables");
			Assert.Equal(new[] { "Enabled", "Counter" }, VariableHelpers.GetVarInfosFromClipboard().Select(v => v.Name));
			Menus.Click(host, 20, 20, "Group");
			// Selecting A, a child of the new group, then copying copies the whole group.
			a.Select();
			Menus.Click(host, 20, 20, "Copy");
			host.Mode.PasteInstruments(true, "Paste", new Point(200, 200));
			var copy = Assert.IsType<GroupInstrumentCore>(host.Layout.ToplevelInstruments.Cast<object>().Last());
			// The pasted group keeps both children in order A, B.
			Assert.Equal(new[] { "A", "B" }, copy.Childs.Cast<InstrumentCore>().Select(i => i.Name));
		}

		/// <summary>Job 8: each mode registers its value-write menu provider; removing one mode leaves another's registered.</summary>
		[Fact]
		public void ValueWriteProviderService()
		{
			using var host = new TestHost();
			// Opens a second layout whose mode registers its own provider.
			host.NewLayout(false, out _, out _);
			var second = ServiceProvider.GetServiceFromServiceProvider<IValueWriteContextMenuProvider>();
			host.Layout.Client.RemoveComponent(2);
			// Removing a component leaves the second mode's provider registered.
			Assert.Same(second, ServiceProvider.GetServiceFromServiceProvider<IValueWriteContextMenuProvider>());
		}

		/// <summary>
		/// A recorded variable named Unresolved on run9.mf4 that reports itself as a mapping not
		/// resolved to a variable; the data-source tests connect it.
		/// </summary>
		[Serializable]
		private sealed class Placeholder : VaRecordedVariableInfo, torneTec.ControlDesk.VariableAccessManager.IVariablePathSerialization
		{
			public Placeholder() : base("Unresolved", VaDataType.Double, 0.0, "run9.mf4") { }
			public bool IsMappingVariableInfo => true;
			public bool IsMappingResolvedToVariable => false;
		}
	}
}
