// LayoutHost: the host's part for UipBase. One window: two layouts side by side, each with an
// InstrumentationProcessControl, an EventSourceConfiguration and the mode (MixedMode, or LockedMode with
// --locked) in its Client, and the host panes that variables, instruments and other data are dragged from.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using eu.auto.common.Layouting.LibraryMgmtInterfaces;
using torneTec.Common;
using torneTec.Common.Automation.Events;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter;

namespace LayoutHost
{
	/// <summary>
	/// Main wires everything together at startup: it registers the host objects with
	/// ServiceProvider, builds layouts A and B, then builds the side panes and the menu that act on
	/// those registered objects and on whichever layout was used last.
	/// </summary>
	internal static class Program
	{
		// Host key bindings per keyboard context: key -> command string of MixedMode/LockedMode.HandleCommandMessage. The
		// commands on selected instruments belong to the InstrumentSelected context, the others to the modes' base context.
		private static readonly Dictionary<string, Dictionary<Keys, string>> Bindings = new()
		{
			["Visualization.UipMixed.InstrumentSelected"] = new()
			{
				[Keys.Left] = "Visualization.UipBase.InstrumentMoveLeft",
				[Keys.Right] = "Visualization.UipBase.InstrumentMoveRight",
				[Keys.Up] = "Visualization.UipBase.InstrumentMoveUp",
				[Keys.Down] = "Visualization.UipBase.InstrumentMoveDown",
				[Keys.Shift | Keys.Left] = "Visualization.UipBase.InstrumentHorizontalScaleDown",
				[Keys.Shift | Keys.Right] = "Visualization.UipBase.InstrumentHorizontalScaleUp",
				[Keys.Shift | Keys.Up] = "Visualization.UipBase.InstrumentVerticalScaleUp",
				[Keys.Shift | Keys.Down] = "Visualization.UipBase.InstrumentVerticalScaleDown",
				[Keys.Delete] = "Visualization.UipBase.InstrumentDelete",
				[Keys.PageUp] = "Visualization.UipBase.InstrumentBringToFront",
				[Keys.PageDown] = "Visualization.UipBase.InstrumentSendToBack",
				[Keys.F5] = "Visualization.UipBase.InstrumentAdjustValueAddSub",
				[Keys.F6] = "Visualization.UipBase.InstrumentAdjustValueMul",
				[Keys.F7] = "Visualization.UipBase.InstrumentAdjustValueDiv",
				[Keys.F8] = "Visualization.UipBase.InstrumentAdjustValueSet",
				[Keys.Control | Keys.V] = "Visualization.UipBase.PasteVariablesToInstrument",
				[Keys.Control | Keys.Add] = "Visualization.UipBase.AddVariable",
				[Keys.Control | Keys.Oemplus] = "Visualization.UipBase.AddVariable",
			},
			["Visualization.UipMixed"] = new()
			{
				[Keys.Escape] = "Visualization.UipBase.AbortAction",
				[Keys.Control | Keys.A] = "Visualization.UipBase.SelectAllInstruments",
				[Keys.Tab] = "Visualization.UipBase.SelectNextInstrument",
				[Keys.Shift | Keys.Tab] = "Visualization.UipBase.SelectPrevInstrument",
				[Keys.F2] = "Visualization.UipBase.MoveAndResizeModeToggle",
				[Keys.Control | Keys.Shift | Keys.V] = "Visualization.UipBase.PasteVariables",
			},
		};

		/// <summary>
		/// Windows Forms drag and drop and the clipboard go through OLE, which needs a
		/// single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			// Only an argument exactly equal to "--locked" counts; it picks LockedMode for both
			// layouts and sets the window title.
			bool locked = args.Contains("--locked");
			VisualizationFeatures.Full = true;

			// Variables of the stand-in variable browser: plain ones, an array, and the same two
			// signals recorded in two source files.
			var variables = new VariableAccessManager();
			// Recorded entries reuse the plain names, so AddInstruments tells them apart by
			// FileName: Var("Speed") takes the first match, the plain Speed at 12.5, while
			// Var("Speed", "run1.mf4") takes the recorded one at 10.0.
			variables.Variables.AddRange(new IVaVariableInfo[]
			{
				new VaVariableInfo("Speed", VaDataType.Double, VaVariableCharacteristicsConstants.vaScalarVariable, 12.5),
				new VaVariableInfo("Counter", VaDataType.Int, VaVariableCharacteristicsConstants.vaScalarVariable, 3),
				new VaVariableInfo("Enabled", VaDataType.Bool, VaVariableCharacteristicsConstants.vaScalarVariable, true),
				new VaVariableInfo("Message", VaDataType.String, VaVariableCharacteristicsConstants.vaScalarVariable, "hello"),
				new VaVariableInfo("Curve", VaDataType.Double, VaVariableCharacteristicsConstants.vaArrayVariable, new[] { 1.0, 2.0, 3.0 }),
				new VaRecordedVariableInfo("Speed", VaDataType.Double, 10.0, "run1.mf4"),
				new VaRecordedVariableInfo("Counter", VaDataType.Int, 1, "run1.mf4"),
				new VaRecordedVariableInfo("Speed", VaDataType.Double, 11.0, "run2.mf4"),
				new VaRecordedVariableInfo("Counter", VaDataType.Int, 2, "run2.mf4"),
			});

			// Instrument library: defaults per data type / characteristic, favourites, one custom category.
			var gauge = new LibraryElement("Gauge", new Size(96, 96));
			var display = new LibraryElement("Display", new Size(120, 32));
			// With maxConnections 1, CreateMultipleAutoLayoutedInstruments gives each variable its
			// own lamp: dropping three Bool variables makes share 1, so the loop runs for i = 0,
			// 1, 2 and places three lamps, each 32 plus GridSize pixels right of the previous one.
			var lamp = new LibraryElement("Lamp", new Size(32, 32), maxConnections: 1);
			var text = new LibraryElement("Text", new Size(160, 32));
			var table = new LibraryElement("Table", new Size(200, 120));
			table.SupportedCharacteristics.Add(VaVariableCharacteristicsConstants.vaArrayVariable);
			// Label is created with connectable: false; it is still listed in the instrument pane
			// below.
			var label = new LibraryElement("Label", new Size(120, 24), connectable: false);
			var bigGauge = new LibraryElement("Big gauge", new Size(160, 160));
			var library = new LibraryManager();
			library.DefaultByDataType[VaDataType.Double] = gauge;
			library.DefaultByDataType[VaDataType.Int] = display;
			library.DefaultByDataType[VaDataType.Bool] = lamp;
			library.DefaultByDataType[VaDataType.String] = text;
			library.DefaultByCharacteristics[VaVariableCharacteristicsConstants.vaArrayVariable] = table;
			var selector = new InstrumentSelector();
			// Favourites feed the variable drop list, which offers the default instrument plus
			// those favourites that support the dragged variables.
			selector.FavoriteInstruments.AddRange(new ILibraryElement[] { gauge, display });
			selector.CustomCategories.Add(new InstrumentLibrary("My instruments", bigGauge));

			// The Checked and Source of this provider are kept in step with applyBox by the
			// handlers further down.
			var applyProperties = new ApplyPropertiesProvider { Enabled = true };
			var extractors = new DropDataExtractorCollection();
			// The layouts find this collection through the IDropDataExtractorCollection service;
			// the dragText label below produces the text data it handles.
			extractors.Items.Add(new TextDropDataExtractor(text, display));
			var propertyGrid = new PropertyGrid { Dock = DockStyle.Fill };

			// These services are registered once and shared by both layouts; only
			// IValueWriteContextMenuProvider is registered again later, whenever a layout pane
			// gets focus.
			ServiceProvider.AddService<IVaVariableAccessManager>(variables);
			ServiceProvider.AddService<ILibraryManager>(library);
			ServiceProvider.AddService<IInstrumentSelector>(selector);
			ServiceProvider.AddService<IApplyPropertiesProvider>(applyProperties);
			ServiceProvider.AddService<IConnectionModificationNotifier>(new ConnectionModificationNotifier());
			ServiceProvider.AddService<IDropDataExtractorCollection>(extractors);
			ServiceProvider.AddService<PropertyGrid>(propertyGrid);

			// The two layouts.
			var form = new Form { Text = "LayoutHost - " + (locked ? "LockedMode" : "MixedMode"), Size = new Size(1280, 760) };
			// Two percent columns split whatever width the 280-pixel side column leaves, so at the
			// initial 1280 width each layout gets roughly 500 pixels, less borders.
			var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, CellBorderStyle = TableLayoutPanelCellBorderStyle.Single };
			grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
			grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
			grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280));
			// This starts as layout A (through the ??= below) and then follows focus; the
			// apply-properties box reads its Selection.
			InstrumentManager activeLayout = null;
			foreach (string name in new[] { "A", "B" })
			{
				var layout = new InstrumentManager();
				AddInstruments(layout, name, variables.Variables);
				layout.Client.AddComponent(new InstrumentationProcessControl());
				layout.Client.AddComponent(new EventSourceConfiguration());
				// Each layout gets its own mode instance; the key handler below captures this one.
				ModeBase mode = locked ? new LockedMode() : new MixedMode();
				layout.Client.AddComponent(mode);
				// ModeBase registers one IValueWriteContextMenuProvider per mode; the focused layout's is the registered one.
				var valueWrite = ServiceProvider.GetServiceFromServiceProvider<IValueWriteContextMenuProvider>();
				var pane = (ContainerWindow)layout.ContainerWindow;
				pane.Dock = DockStyle.Fill;
				// Registering this layout's captured provider again on focus makes the Adjust
				// values menu, which looks the service up each time it opens, act on the focused
				// layout.
				pane.Enter += (s, e) =>
				{
					activeLayout = layout;
					ServiceProvider.AddService(valueWrite);
				};
				// A key runs the first binding found along the mode's keyboard context and its parents.
				pane.KeyNotHandled += (s, e) =>
				{
					// The walk stops when the context has no parent or the parent is not a
					// KeyboardContext; for example, Escape with an instrument selected finds
					// nothing in the InstrumentSelected table and, if the parent context is
					// Visualization.UipMixed, runs AbortAction there.
					for (var context = mode.Context as KeyboardContext; context != null; context = context.GetParent() as KeyboardContext)
					{
						context.GetContextID(out string id);
						// KeyData includes the modifier bits, so Shift+Left matches only the Shift
						// | Keys.Left entry and never the plain Left one.
						if (Bindings.TryGetValue(id, out var keys) && keys.TryGetValue(e.KeyData, out string command))
						{
							// The first context that binds the key ends the search even if the
							// mode refuses the command, so a parent's binding for the same key is
							// not tried.
							e.Handled = mode.HandleCommandMessage(command);
							return;
						}
					}
				};
				// Panes fill the grid cells in order, so A takes column 0 and B column 1.
				grid.Controls.Add(pane);
				activeLayout ??= layout;
			}

			// Variable browser: selection follows the manager's VariableSelection both ways; dragging starts a
			// drop of the selected variables.
			var variableList = new ListBox { SelectionMode = SelectionMode.MultiExtended, Height = 150, Anchor = AnchorStyles.Left | AnchorStyles.Right };
			// The list holds the variable objects themselves; the SelectionChanged handler locates
			// them again with IndexOf.
			variableList.Items.AddRange(variables.Variables.ToArray());
			// Without this guard, ClearSelected and SetSelected in the SelectionChanged handler
			// would raise SelectedIndexChanged and push a half-rebuilt selection back to the
			// manager in the middle of the update.
			bool syncing = false;
			variableList.SelectedIndexChanged += (s, e) =>
			{
				if (!syncing)
				{
					variables.SelectVariables(new VaVariableInfos(variableList.SelectedItems.Cast<IVaVariableInfo>()));
				}
			};
			variables.SelectionChanged += (s, e) =>
			{
				syncing = true;
				variableList.ClearSelected();
				foreach (IVaVariableInfo v in variables.SelectedVariables)
				{
					variableList.SetSelected(variableList.Items.IndexOf(v), true);
				}
				syncing = false;
			};
			variableList.MouseDown += (s, e) =>
			{
				int i = variableList.IndexFromPoint(e.Location);
				// A right-click on an unselected item makes it the only selection; a right-click
				// on an already selected item keeps the whole multi-selection.
				if (e.Button == MouseButtons.Right && i >= 0 && !variableList.GetSelected(i))
				{
					variableList.ClearSelected();
					variableList.SetSelected(i, true);
				}
			};
			DragSource(variableList, DragDropEffects.Copy | DragDropEffects.Link, () =>
			{
				// Returning null makes DragSource skip the drag entirely.
				if (variableList.SelectedItems.Count == 0)
				{
					return null;
				}
				var data = new ClipboardDataContainer();
				variables.FillDataObject(new VaVariableInfos(variableList.SelectedItems.Cast<IVaVariableInfo>()), data);
				return data;
			});

			// Instrument selector: select an element and click on a layout, or drag it onto a layout.
			var elementList = new ListBox { Height = 130, FormattingEnabled = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
			elementList.Items.AddRange(new object[] { gauge, display, lamp, text, table, label, bigGauge });
			// Only the display text changes: a favourite gets "  (favourite)" appended and
			// bigGauge gets "  (My instruments)".
			elementList.Format += (s, e) => e.Value = ((ILibraryElement)e.ListItem).DisplayName
				+ (selector.FavoriteInstruments.Contains((ILibraryElement)e.ListItem) ? "  (favourite)" : "")
				+ (e.ListItem == bigGauge ? "  (My instruments)" : "");
			elementList.SelectedIndexChanged += (s, e) => selector.SelectedElement = (ILibraryElement)elementList.SelectedItem;
			// SelectedIndex -1 clears the list; an element that is not in the list also gives
			// IndexOf -1.
			Action showSelected = () => elementList.SelectedIndex = selector.SelectedElement == null ? -1 : elementList.Items.IndexOf(selector.SelectedElement);
			selector.SelectedElementChanged += (s, e) => showSelected();
			// showSelected runs after every drag, so the list shows whatever SelectedElement is
			// once the drop has finished, including none.
			DragSource(elementList, DragDropEffects.Copy, () => elementList.SelectedItem is ILibraryElement el ? selector.CreateDragData(el) : null, showSelected);
			var pinned = new CheckBox { Text = "Pinned", AutoSize = true };
			pinned.CheckedChanged += (s, e) => selector.SelectionPinned = pinned.Checked;
			var showDropList = new CheckBox { Text = "Show drop list (ShowDefaultDropList)", AutoSize = true };
			showDropList.CheckedChanged += (s, e) => selector.ShowDefaultDropList = showDropList.Checked;

			// Apply-properties tool: the first selected instrument of the last used layout is the source.
			var applyBox = new CheckBox { Text = "Apply properties of the selected instrument", AutoSize = true };
			applyBox.CheckedChanged += (s, e) =>
			{
				// If the box is checked while activeLayout has nothing selected, Source becomes
				// null even though Checked is set to true.
				applyProperties.Source = applyBox.Checked && activeLayout.Selection.Count > 0 ? activeLayout.Selection.GetItem(0) : null;
				applyProperties.Checked = applyBox.Checked;
			};
			// On each idle pass the boxes pull their state back from the provider and selector. If
			// the provider clears its own Checked, applyBox turns unchecked, its CheckedChanged
			// handler runs and resets Source to null.
			Application.Idle += (s, e) =>
			{
				applyBox.Checked = applyProperties.Checked;
				showDropList.Checked = selector.ShowDefaultDropList;
			};

			// Other drop sources: a text for the registered IDropDataExtractor, a layout-generation entry.
			var textBox = new TextBox { Text = "some text", Anchor = AnchorStyles.Left | AnchorStyles.Right };
			var dragText = new Label { Text = "[drag] the text above onto a layout", AutoSize = true, BorderStyle = BorderStyle.FixedSingle };
			// The text is read when the drag starts, so later edits to the box do not change a
			// drag already in progress.
			DragSource(dragText, DragDropEffects.Copy, () => new DataObject(DataFormats.UnicodeText, textBox.Text));
			var dragGeneration = new Label { Text = "[drag] layout generation: 3 gauges / 2 displays", AutoSize = true, BorderStyle = BorderStyle.FixedSingle };
			DragSource(dragGeneration, DragDropEffects.Copy | DragDropEffects.Move, () =>
			{
				// Each entry becomes one item of the drop list the layout shows, and that item
				// generates the entry at the drop point.
				var data = new DataObject(ClipboardDataFormats.LayoutGenerationData, new List<LayoutGenerationDragDropInfo>
				{
					new LayoutGenerationDragDropInfo("3 gauges", gauge, 3),
					new LayoutGenerationDragDropInfo("2 displays", display, 2),
				});
				// ContainerDropTarget takes the layout-generation path only for data that also holds an
				// (empty) variable description.
				variables.FillDataObject(new VaVariableInfos(), data);
				return data;
			});

			// The grid has a panel of its own, so that its BringToFront (Properties) leaves the other cells in place.
			var propertyPanel = new Panel { Dock = DockStyle.Fill };
			propertyPanel.Controls.Add(propertyGrid);
			var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
			foreach (Control c in new Control[]
			{
				new Label { Text = "Variables", AutoSize = true }, variableList,
				new Label { Text = "Instruments", AutoSize = true }, elementList, pinned, showDropList,
				applyBox, textBox, dragText, dragGeneration, propertyPanel,
			})
			{
				host.Controls.Add(c);
				// Only propertyPanel takes a percent row, so it gets all the height left over; for
				// AutoSize rows the 100 has no effect.
				host.RowStyles.Add(new RowStyle(c == propertyPanel ? SizeType.Percent : SizeType.AutoSize, 100));
			}
			// This is the third control added to the grid, so it lands in the 280-pixel column.
			grid.Controls.Add(host);

			// Menu with the registered IValueWriteContextMenuProvider's menu.
			var adjust = new ToolStripMenuItem("Adjust values");
			// The placeholder gives the item a drop-down to open; every opening replaces it.
			adjust.DropDownItems.Add("(none)");
			adjust.DropDownOpening += (s, e) =>
			{
				adjust.DropDownItems.Clear();
				ContextMenuStrip menu = ServiceProvider.GetServiceFromServiceProvider<IValueWriteContextMenuProvider>()?.GetMenu();
				// Moving a ToolStripItem into another collection takes it out of its old owner, so
				// the loop runs backwards with Insert(0) to keep indexes valid and the order
				// intact: for X, Y, Z it inserts Z, then Y, then X.
				for (int i = (menu?.Items.Count ?? 0) - 1; i >= 0; i--)
				{
					adjust.DropDownItems.Insert(0, menu.Items[i]);
				}
				// The list is empty when no provider is registered or its menu has no items.
				if (adjust.DropDownItems.Count == 0)
				{
					adjust.DropDownItems.Add(new ToolStripMenuItem("(nothing to adjust)") { Enabled = false });
				}
			};
			var menuStrip = new MenuStrip();
			menuStrip.Items.Add(adjust);

			form.Controls.Add(grid);
			form.Controls.Add(menuStrip);
			form.MainMenuStrip = menuStrip;
			// Application.Run blocks until the form is closed.
			Application.Run(form);
		}

		// A few instruments: plain ones, a group, connectable ones with variables, two recorded from two
		// source files.
		private static void AddInstruments(InstrumentManager layout, string name, IList<IVaVariableInfo> variables)
		{
			// First throws InvalidOperationException when nothing matches. A null file matches
			// only entries whose FileName comes out null, which includes every variable that is
			// not an IVaRecordedVariableInfo.
			IVaVariableInfo Var(string n, string file = null) =>
				variables.First(v => v.Name == n && (v as IVaRecordedVariableInfo)?.FileName == file);
			// The layout gets the instrument already connected to the given variables.
			InstrumentCore Connected(string n, Rectangle r, params IVaVariableInfo[] vars)
			{
				var ic = new ConnectableInstrument(n, r);
				ic.ConnectionObject.ConnectWithVariables(new VaVariableInfos(vars));
				return ic;
			}

			layout.AddInstrument(new InstrumentCore(name + " Label", new Rectangle(16, 16, 120, 24)));
			layout.AddInstrument(Connected(name + " Speed", new Rectangle(16, 56, 96, 96), Var("Speed")));
			layout.AddInstrument(Connected(name + " Counter", new Rectangle(128, 56, 120, 32), Var("Counter")));
			// Each layout gets one recorded signal from each source file: Speed from run1.mf4 and
			// Counter from run2.mf4.
			layout.AddInstrument(Connected(name + " Speed rec", new Rectangle(16, 168, 96, 96), Var("Speed", "run1.mf4")));
			layout.AddInstrument(Connected(name + " Counter rec", new Rectangle(128, 168, 120, 32), Var("Counter", "run2.mf4")));
			// Both children's rectangles lie inside the group's 16 to 256 by 280 to 344.
			var group = new GroupInstrumentCore(name + " Group", new Rectangle(16, 280, 240, 64));
			group.AddChild(new InstrumentCore(name + " Caption", new Rectangle(24, 288, 96, 24)));
			group.AddChild(Connected(name + " Lamp", new Rectangle(136, 288, 96, 32), Var("Enabled")));
			layout.AddInstrument(group);
		}

		// Starts a drag of data() (when not null) once the mouse moves with a button held; dropped() runs after it.
		private static void DragSource(Control control, DragDropEffects effects, Func<object> data, Action dropped = null)
		{
			// Each control gets its own down point, captured by its two handlers.
			Point down = Point.Empty;
			control.MouseDown += (s, e) => down = e.Location;
			control.MouseMove += (s, e) =>
			{
				Size drag = SystemInformation.DragSize;
				// The && order means data() is called only once the move exceeds DragSize while a
				// button is held; with a 4 by 4 DragSize, a 5-pixel move starts the drag. A null
				// result starts nothing.
				if (e.Button != MouseButtons.None && (Math.Abs(e.X - down.X) > drag.Width || Math.Abs(e.Y - down.Y) > drag.Height) && data() is object d)
				{
					// DoDragDrop returns only when the drop or cancel is finished, so dropped runs
					// afterwards.
					control.DoDragDrop(d, effects);
					dropped?.Invoke();
				}
			};
		}
	}
}
