/*
 * Drives the mixed and locked editing modes through the container window as user input would, with
 * mouse messages, keys and real drags. Keys reach the mode's commands only through the
 * KeyNotHandled hook that Bind installs. Modal dialogs a command opens are answered by the polling
 * timer from Answer. MouseDrag lets the mode start a drag and finishes it from queued steps. Hit
 * and Sel turn hit tests and the selection into strings for the assertions, and each test builds
 * its own TestHost and reads back positions, selection, connected values and keyboard contexts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using torneTec.Common.Keyboard;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter;
using Xunit;

namespace UipBase.Tests
{
	public class InputJobsTests
	{
		/// <summary>
		/// Maps each key combination to a bare command name; Bind prefixes it with
		/// "Visualization.UipBase." before passing it to the mode.
		/// </summary>
		private static readonly Dictionary<Keys, string> Bindings = new Dictionary<Keys, string>
		{
			[Keys.Left] = "InstrumentMoveLeft", [Keys.Right] = "InstrumentMoveRight", [Keys.Up] = "InstrumentMoveUp", [Keys.Down] = "InstrumentMoveDown",
			[Keys.Shift | Keys.Left] = "InstrumentHorizontalScaleDown", [Keys.Shift | Keys.Right] = "InstrumentHorizontalScaleUp",
			[Keys.Shift | Keys.Up] = "InstrumentVerticalScaleUp", [Keys.Shift | Keys.Down] = "InstrumentVerticalScaleDown",
			[Keys.Delete] = "InstrumentDelete", [Keys.Escape] = "AbortAction", [Keys.Control | Keys.A] = "SelectAllInstruments",
			[Keys.Tab] = "SelectNextInstrument", [Keys.Shift | Keys.Tab] = "SelectPrevInstrument",
			[Keys.PageUp] = "InstrumentBringToFront", [Keys.PageDown] = "InstrumentSendToBack", [Keys.F2] = "MoveAndResizeModeToggle",
			[Keys.F5] = "InstrumentAdjustValueAddSub", [Keys.F6] = "InstrumentAdjustValueMul", [Keys.F7] = "InstrumentAdjustValueDiv",
			[Keys.F8] = "InstrumentAdjustValueSet", [Keys.Control | Keys.V] = "PasteVariablesToInstrument",
			[Keys.Control | Keys.Shift | Keys.V] = "PasteVariables", [Keys.Control | Keys.Add] = "AddVariable",
		};

		/// <summary>
		/// Only keys listed in Bindings are handled, and only as far as HandleCommandMessage
		/// reports success; any other key stays unhandled.
		/// </summary>
		private static void Bind(TestHost host) => host.Window.KeyNotHandled += (s, e) =>
		{
			if (Bindings.TryGetValue(e.KeyData, out string command))
			{
				e.Handled = host.Mode.HandleCommandMessage("Visualization.UipBase." + command);
			}
		};

		/// <summary>
		/// Names joined by commas in the selection's own order; the empty string means nothing is
		/// selected.
		/// </summary>
		private static string Sel(TestHost host) => string.Join(",", host.Layout.Selection.ToArray().Select(i => i.Name));

		/// <summary>
		/// Sends the button-down and button-up messages at one point with the given modifiers,
		/// unlike host.Click, so Ctrl+click can be tested.
		/// </summary>
		private static void Click(TestHost host, int x, int y, Keys modifiers)
		{
			host.Window.DispatchMessage(513, new Point(x, y), MouseButtons.Left, modifiers);
			host.Window.DispatchMessage(514, new Point(x, y), MouseButtons.Left, modifiers);
		}

		/// <summary>Answers the next modal dialog: the adjust-value box gets the text, the add-variable dialog picks the variable.</summary>
		private static Timer Answer(string text, IVaVariableInfo variable = null)
		{
			var timer = new Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				// Polls every 50 ms until a modal form is open and takes the newest one.
				Form f = Application.OpenForms.Cast<Form>().LastOrDefault(o => o.Modal);
				if (f == null)
				{
					return;
				}
				// Disposing the timer on the first hit answers exactly one dialog; the caller's
				// using also disposes it if no dialog ever appeared.
				timer.Dispose();
				if (f is AddVariableDialog add)
				{
					add.VariableList.SelectedItem = variable;
					add.OkButton.PerformClick();
					return;
				}
				// Any other modal form is expected to hold exactly one text box, which gets the
				// text before its accept button is clicked.
				f.Controls.OfType<TextBox>().Single().Text = text;
				((Button)f.AcceptButton).PerformClick();
			};
			timer.Start();
			return timer;
		}

		/// <summary>Left (or right) drag as the pane sends it; a drag the mode starts is dropped at (x2,y2) with the data object Mono's DragEnter hands over, button held (Mono: KeyState 0).</summary>
		internal static bool MouseDrag(TestHost host, int x1, int y1, int x2, int y2, MouseButtons button = MouseButtons.Left)
		{
			// right is 1 for a right drag; it makes the key state 2 instead of 1 and shifts both
			// button message numbers by 3.
			int right = button == MouseButtons.Right ? 1 : 0;
			ContainerWindow w = host.Window;
			IDataObject data = null;
			bool started = false, dropped = false, finished = false;
			int steps = 0;
			// Only the first DragEnter's data object is kept, since the simulated drop must hand
			// that one back.
			DragEventHandler enter = (s, e) => data ??= e.Data;
			// Once the simulated drop has happened, the drag loop is told to cancel so that it
			// returns.
			QueryContinueDragEventHandler query = (s, e) => e.Action = dropped ? DragAction.Cancel : e.Action;
			Action step = null;
			// Each step runs on the UI thread and is re-queued 30 ms later through Task.Delay and
			// BeginInvoke until finished is set, so steps keep running while the drag loop pumps
			// messages.
			step = () =>
			{
				if (finished)
				{
					return;
				}
				// started latches to true once a drag is seen, and it becomes the method's result.
				started |= DragDataManager.IsDragging;
				// Drops once data has arrived; after 100 steps without data it only marks the drop
				// as done, so a drag that never entered the window is not dropped.
				if (!dropped && (data != null || ++steps > 100))
				{
					Point p = w.PointToScreen(new Point(x2, y2));
					Cursor.Position = p;
					// The point is converted to screen coordinates because DragEventArgs carries
					// screen points.
					var e = new DragEventArgs(data, 1 + right, p.X, p.Y, DragDropEffects.All, DragDropEffects.None);
					if (data != null)
					{
						w.SimulateDragOver(e);
						w.SimulateDragDrop(e);
					}
					dropped = true;
				}
				// After 200 steps, a drag still running is ended by posting message 0x202 to the
				// window through the non-public XplatUI.PostMessage, found by reflection.
				if (++steps > 200 && DragDataManager.IsDragging)
				{
					Type msg = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg");
					typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic, null,
						new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null).Invoke(null, new object[] { w.Handle, Enum.ToObject(msg, 0x202), IntPtr.Zero, IntPtr.Zero });
				}
				// Nudging the cursor by one pixel every other step keeps mouse moves coming, so
				// the drag loop keeps querying QueryContinueDrag.
				Cursor.Position = w.PointToScreen(new Point(x2 + steps % 2, y2));
				Task.Delay(30).ContinueWith(t => { if (!finished) w.BeginInvoke(step); });
			};
			w.DragEnter += enter;
			w.QueryContinueDrag += query;
			// The first step is queued before the button goes down, so it runs from the message
			// loop the drag starts.
			w.BeginInvoke(step);
			// Button down at the start, one move to the target, then button up there; for a right
			// drag 513 and 514 become 516 and 517.
			host.Mouse(513 + 3 * right, x1, y1, button);
			host.Mouse(512, x2, y2, button);
			host.Mouse(514 + 3 * right, x2, y2, button);
			// DoEvents runs what is still queued before finished stops further steps and the
			// handlers are removed.
			Application.DoEvents();
			finished = true;
			w.DragEnter -= enter;
			w.QueryContinueDrag -= query;
			return started;
		}

		[Fact] // Job 1: click, Ctrl+click, click on empty space and rubber band select as the rules say; a group child's click selects its group
		public void Job1_Select()
		{
			using var host = new TestHost();
			var a = host.Add("A", new Rectangle(10, 10, 50, 50));
			var b = host.Add("B", new Rectangle(100, 10, 50, 50), host.Var("Speed"));
			// G's own rectangle is empty; its children C1 and C2 sit at y 120.
			var g = new GroupInstrumentCore("G", Rectangle.Empty);
			g.AddChild(new InstrumentCore("C1", new Rectangle(20, 120, 40, 40)));
			g.AddChild(new InstrumentCore("C2", new Rectangle(100, 120, 40, 40)));
			host.Layout.AddInstrument(g);
			host.Click(30, 30);
			Assert.Equal("A", Sel(host));
			host.Click(120, 30);
			Assert.Equal("B", Sel(host));
			// Ctrl+click adds A to B, and a second Ctrl+click on B removes B again.
			Click(host, 30, 30, Keys.Control);
			Assert.Equal("A,B", Sel(host));
			Click(host, 120, 30, Keys.Control);
			Assert.Equal("A", Sel(host));
			host.Click(300, 300);
			Assert.Equal("", Sel(host));
			// The band from 5,5 to 200,100 covers A and B but not the children at y 120; the names
			// are sorted before comparing so the selection order does not matter.
			host.Drag(5, 5, 200, 100);
			Assert.Equal("A,B", string.Join(",", Sel(host).Split(',').OrderBy(n => n)));
			host.Click(300, 300);
			// Clicking C1 selects the group rather than the child.
			host.Click(40, 140);
			Assert.Same(g, host.Layout.Selection.GetItem(0));
			host.Click(300, 300);
			// 80,110 lies outside both children, between them and 10 pixels above, yet it still
			// selects G.
			host.Click(80, 110);
			Assert.Equal("G", Sel(host));
		}

		[Fact] // Job 2: dragging a selected instrument moves it through DragAndDropManager.StartDrag and ContainerDropTarget, a resize handle resizes it; snapped, one undo entry each
		public void Job2_MoveAndResizeWithMouse()
		{
			using var host = new TestHost();
			var a = host.Add("A", new Rectangle(16, 16, 48, 48));
			host.Click(30, 30);
			// Grabbing at 30,30 and dropping at 75,63 moves A by 45,33 to 61,49, which snapping
			// turns into 64,48.
			Assert.True(MouseDrag(host, 30, 30, 75, 63));
			Assert.Equal(new Rectangle(64, 48, 48, 48), a.ClientPosition);
			Assert.Single(host.Layout.UndoRecords);
			host.Click(80, 60);
			// The resize handle sits at A's new bottom-right corner 112,96; dragging it to 139,111
			// ends at right edge 136 and bottom 112, a size of 72 by 64.
			host.Drag(112, 96, 139, 111);
			Assert.Equal(new Rectangle(64, 48, 72, 64), a.ClientPosition);
			Assert.Equal(2, host.Layout.UndoRecords.Count);
		}

		[Theory] // Job 3: each key the host binds reaches its command of MixedMode.HandleCommandMessage through KeyNotHandled
		[InlineData(Keys.Right, "B:96,16,48,48 A*:17,16,48,48 Speed=12.5 C:176,16,48,48")]
		[InlineData(Keys.Left, "B:96,16,48,48 A*:15,16,48,48 Speed=12.5 C:176,16,48,48")]
		[InlineData(Keys.Down, "B:96,16,48,48 A*:16,17,48,48 Speed=12.5 C:176,16,48,48")]
		[InlineData(Keys.Up, "B:96,16,48,48 A*:16,15,48,48 Speed=12.5 C:176,16,48,48")]
		[InlineData(Keys.Shift | Keys.Right, "B:96,16,48,48 A*:16,16,49,48 Speed=12.5 C:176,16,48,48")]
		[InlineData(Keys.Shift | Keys.Left, "B:96,16,48,48 A*:16,16,47,48 Speed=12.5 C:176,16,48,48")]
		[InlineData(Keys.Shift | Keys.Down, "B:96,16,48,48 A*:16,16,48,49 Speed=12.5 C:176,16,48,48")]
		[InlineData(Keys.Shift | Keys.Up, "B:96,16,48,48 A*:16,16,48,47 Speed=12.5 C:176,16,48,48")]
		[InlineData(Keys.Delete, "B:96,16,48,48 C:176,16,48,48")]
		[InlineData(Keys.Escape, "B:96,16,48,48 A:16,16,48,48 Speed=12.5 C:176,16,48,48")]
		[InlineData(Keys.Control | Keys.A, "B*:96,16,48,48 A*:16,16,48,48 Speed=12.5 C*:176,16,48,48")]
		[InlineData(Keys.Tab, "B:96,16,48,48 A:16,16,48,48 Speed=12.5 C*:176,16,48,48")]
		[InlineData(Keys.Shift | Keys.Tab, "B*:96,16,48,48 A:16,16,48,48 Speed=12.5 C:176,16,48,48")]
		[InlineData(Keys.PageUp, "B:96,16,48,48 C:176,16,48,48 A*:16,16,48,48 Speed=12.5")]
		[InlineData(Keys.PageDown, "A*:16,16,48,48 Speed=12.5 B:96,16,48,48 C:176,16,48,48")]
		[InlineData(Keys.F2, "B:96,16,48,48 A*:16,16,48,48 Speed=12.5 C:176,16,48,48 move")]
		[InlineData(Keys.F5, "B:96,16,48,48 A*:16,16,48,48 Speed=14.5 C:176,16,48,48")]
		[InlineData(Keys.F6, "B:96,16,48,48 A*:16,16,48,48 Speed=25 C:176,16,48,48")]
		[InlineData(Keys.F7, "B:96,16,48,48 A*:16,16,48,48 Speed=6.25 C:176,16,48,48")]
		[InlineData(Keys.F8, "B:96,16,48,48 A*:16,16,48,48 Speed=2 C:176,16,48,48")]
		[InlineData(Keys.Control | Keys.V, "B:96,16,48,48 A*:16,16,48,48 Speed=12.5 Enabled=True C:176,16,48,48")]
		[InlineData(Keys.Control | Keys.Shift | Keys.V, "B:96,16,48,48 A*:16,16,48,48 Speed=12.5 C:176,16,48,48 Lamp 1:104,104,32,32 Enabled=True")]
		[InlineData(Keys.Control | Keys.Add, "B:96,16,48,48 A*:16,16,48,48 Speed=12.5 Counter=3 C:176,16,48,48")]
		public void Job3_KeyboardCommands(Keys key, string expected)
		{
			using var host = new TestHost();
			Bind(host);
			// Top-level order is B, A, C; only A holds a variable, Speed, which starts at 12.5 as
			// the unchanged cases show.
			host.Add("B", new Rectangle(96, 16, 48, 48));
			host.Add("A", new Rectangle(16, 16, 48, 48), host.Var("Speed"));
			host.Add("C", new Rectangle(176, 16, 48, 48));
			var clip = new DataObject();
			host.Variables.FillDataObject(new VaVariableInfos(new[] { host.Var("Enabled") }), clip);
			// The clipboard carries Enabled for both paste commands.
			Clipboard.SetDataObject(clip, true);
			host.Click(30, 30);
			// Every value command gets the answer 2 and add-variable gets Counter: F5 adds to
			// 14.5, F6 multiplies to 25, F7 divides to 6.25 and F8 sets 2.
			using var answer = Answer("2", host.Var("Counter"));
			// Ctrl+Shift+V centres its new 32-pixel Lamp 1 on the cursor, so 120-16 gives 104,104.
			Cursor.Position = host.Window.PointToScreen(new Point(120, 120));
			Assert.True(host.Window.DispatchKey(key));
			// Each instrument prints its name, a star when selected, its client rectangle and its
			// connected variables with values, in top-level order, so PageUp and PageDown show as
			// A moving to the end or to the start.
			string state = string.Join(" ", host.Layout.ToplevelInstruments.Cast<InstrumentCore>().Select(i =>
				$"{i.Name}{(i.IsSelected() ? "*" : "")}:{i.ClientPosition.X},{i.ClientPosition.Y},{i.ClientPosition.Width},{i.ClientPosition.Height}"
				+ string.Concat((i as ConnectableInstrument)?.ConnectionObject.ConnectedVariables.Select(v => $" {v.Name}={v.Value}") ?? new string[0])));
			Assert.Equal(expected, state + (host.Mode.MoveAndResizeModeEnabled ? " move" : ""));
		}

		[Fact] // Job 4: locked mode: no move or resize by pointer, no delete, no drop; ordering, value adjustment and nudging work
		public void Job4_LockedMode()
		{
			using var host = new TestHost(locked: true);
			Bind(host);
			var a = (ConnectableInstrument)host.Add("A", new Rectangle(16, 16, 48, 48), host.Var("Speed"));
			host.Add("B", new Rectangle(96, 16, 48, 48));
			host.Click(30, 30);
			Assert.Equal("A", Sel(host));
			// In locked mode no drag starts, and grabbing the corner at 64,64 does not resize.
			Assert.False(MouseDrag(host, 30, 30, 75, 63));
			host.Drag(64, 64, 91, 83);
			Assert.Equal(new Rectangle(16, 16, 48, 48), a.ClientPosition);
			host.Window.DispatchKey(Keys.Delete);
			host.Window.DispatchKey(Keys.F2);
			Assert.False(a.IsDeleted || host.Mode.MoveAndResizeModeEnabled);
			var drag = new ClipboardDataContainer();
			host.Variables.FillDataObject(new VaVariableInfos(new[] { host.Var("Enabled") }), drag);
			// A variable drag at 200,200 is refused with effect None, and no third instrument
			// appears.
			Point p = host.Window.PointToScreen(new Point(200, 200));
			var e = new DragEventArgs(drag, 1, p.X, p.Y, DragDropEffects.All, DragDropEffects.None);
			host.Window.SimulateDragEnter(e);
			host.Window.SimulateDragOver(e);
			host.Window.SimulateDragDrop(e);
			Assert.Equal((DragDropEffects.None, 2), (e.Effect, host.Layout.ToplevelInstruments.Count));
			// PageUp brings A to the front, Right nudges it to 17 and F8 with answer 2 sets Speed,
			// so these commands still work while locked.
			host.Window.DispatchKey(Keys.PageUp);
			host.Window.DispatchKey(Keys.Right);
			using (Answer("2"))
			{
				host.Window.DispatchKey(Keys.F8);
			}
			Assert.Equal(new[] { "B", "A" }, host.Layout.ToplevelInstruments.Cast<InstrumentCore>().Select(i => i.Name));
			Assert.Equal(new Rectangle(17, 16, 48, 48), a.ClientPosition);
			Assert.Equal(2.0, host.Var("Speed").Value);
		}

		[Fact] // Job 17: with the apply-properties tool on, the cursor is the provider's and a clicked instrument takes the source's properties
		public void Job17_ApplyProperties()
		{
			using var host = new TestHost();
			var source = host.Add("S", new Rectangle(16, 16, 80, 40));
			source.BackColor = Color.Red;
			var t = host.Add("T", new Rectangle(120, 16, 48, 48));
			// The tool copies from S, which is red and 80 by 40.
			host.ApplyProperties.Source = source;
			host.ApplyProperties.Checked = true;
			// Moves over T and over empty space both show the tool's cursor.
			host.Mouse(512, 130, 30, MouseButtons.None);
			Assert.Same(host.ApplyProperties.Cursor, host.Window.Cursor);
			host.Mouse(512, 300, 300, MouseButtons.None);
			Assert.Same(host.ApplyProperties.Cursor, host.Window.Cursor);
			// The click copies colour and size to T but keeps T's position 120,16, and it selects
			// T.
			host.Click(130, 30);
			Assert.Equal((Color.Red, new Rectangle(120, 16, 80, 40), "T"), (t.BackColor, t.ClientPosition, Sel(host)));
			host.ApplyProperties.Checked = false;
			host.Mouse(512, 300, 300, MouseButtons.None);
			Assert.Same(Cursors.Default, host.Window.Cursor);
			// With the tool off, T's new blue colour survives a click.
			t.BackColor = Color.Blue;
			host.Click(130, 30);
			Assert.Equal(Color.Blue, t.BackColor);
		}

		[Fact] // Jobs 2/3: Escape while a resize runs ends it in the mode (ProcessKeyboardMessage) instead of reaching the host's AbortAction
		public void Escape_EndsRunningResize()
		{
			using var host = new TestHost();
			Bind(host);
			var a = host.Add("A", new Rectangle(16, 16, 48, 48));
			host.Click(30, 30);
			// Pressing at 64,64, A's bottom-right corner, starts a resize that is carried to 90,90
			// before Escape.
			host.Mouse(513, 64, 64);
			host.Mouse(512, 90, 90);
			// DispatchKey returns true because the mode consumed Escape; the release afterwards
			// leaves A at its old rectangle and still selected.
			Assert.True(host.Window.DispatchKey(Keys.Escape));
			host.Mouse(514, 90, 90);
			Assert.Equal((new Rectangle(16, 16, 48, 48), "A"), (a.ClientPosition, Sel(host)));
		}

		private static string Hit(TestHost host, int x, int y)
		{
			// Returns "-" when no instrument is hit, else the name and the region type.
			var ic = host.Mode.QueryHitPointEx(new Point(x, y), out InstrRegionType region) as InstrumentCore;
			return ic == null ? "-" : ic.Name + " " + region;
		}

		[Fact] // Jobs 1/2/17: MixedMode.QueryHitPointEx: handles and frame of selected instruments resize, bodies and grabbers drag; no borders while banding, placing or without full features
		public void HitTest_MixedMode()
		{
			using var host = new TestHost();
			host.Add("A", new Rectangle(16, 16, 48, 48));
			host.Add("B", new Rectangle(96, 16, 48, 48));
			var g = new GroupInstrumentCore("G", Rectangle.Empty);
			g.AddChild(new InstrumentCore("C", new Rectangle(20, 120, 40, 40)));
			host.Layout.AddInstrument(g);
			host.Click(30, 30);
			// The points are inside A, A's bottom-right corner, just right of A's edge at 64,
			// inside B, just right of B, above the group's child and inside child C.
			string Hits() => string.Join("|", Hit(host, 40, 40), Hit(host, 64, 64), Hit(host, 66, 20), Hit(host, 110, 30), Hit(host, 146, 40), Hit(host, 30, 110), Hit(host, 40, 140));
			// Only the selected A offers resize regions; beside unselected B there is no hit.
			Assert.Equal("A IGrabber|A SBR|A SRight|B IGrabber|-|G IGrabber|C IGrabber", Hits());
			// While a band from 300,300 is being dragged, A's corner gives no hit.
			host.Mouse(513, 300, 300);
			host.Mouse(512, 200, 200);
			Assert.Equal("-", Hit(host, 64, 64));
			host.Mouse(514, 200, 200);
			host.Click(30, 30);
			// Selecting a library element for placing also removes the corner hit.
			host.Selector.SelectedElement = host.Gauge;
			Assert.Equal("-", Hit(host, 64, 64));
			host.Selector.SelectedElement = null;
			// Without full features the resize regions vanish, and the point above the child hits
			// G as body instead of grabber.
			VisualizationFeatures.Full = false;
			Assert.Equal("A IGrabber|-|-|B IGrabber|-|G IBody|C IGrabber", Hits());
		}

		[Fact] // Job 4: LockedMode.QueryHitPointEx reduces every hit to the body; children are found before their group, the frame of a selection is no hit
		public void HitTest_LockedMode()
		{
			using var host = new TestHost(locked: true);
			host.Add("A", new Rectangle(16, 16, 48, 48));
			host.Add("B", new Rectangle(96, 16, 48, 48));
			var g = new GroupInstrumentCore("G", Rectangle.Empty);
			g.AddChild(new InstrumentCore("C", new Rectangle(20, 120, 40, 40)));
			host.Layout.AddInstrument(g);
			host.Click(30, 30);
			// Every hit is IBody, including A's corner 64,64 and B's corner 96,16; 66,20 beside
			// the selected A and 14,130 left of C give no hit.
			Assert.Equal("A IBody|A IBody|-|B IBody|B IBody|G IBody|C IBody|-", string.Join("|", Hit(host, 40, 40), Hit(host, 64, 64),
				Hit(host, 66, 20), Hit(host, 110, 30), Hit(host, 96, 16), Hit(host, 30, 110), Hit(host, 40, 140), Hit(host, 14, 130)));
		}

		[Fact] // Jobs 3/4: move-and-resize mode frames the selection, needs resizing allowed in mixed mode, passes keys to the host, ends on Esc or a mouse button; the keyboard Context follows it
		public void MoveAndResizeMode()
		{
			// Walks from the given context up through its parents and joins each context ID with a
			// trailing semicolon.
			string Ids(IKeyboardContext c)
			{
				string ids = "";
				for (var k = (KeyboardContext)c; k != null; k = (KeyboardContext)k.GetParent())
				{
					k.GetContextID(out string id);
					ids += id + ";";
				}
				return ids;
			}
			using (var host = new TestHost())
			{
				Bind(host);
				var a = host.Add("A", new Rectangle(16, 16, 48, 48));
				var b = host.Add("B", new Rectangle(96, 16, 48, 48));
				host.Add("C", new Rectangle(176, 16, 48, 48));
				// With nothing selected only the mixed-mode root context is active.
				Assert.Equal("Visualization.UipMixed;", Ids(host.Mode.Context));
				host.Click(30, 30);
				Click(host, 110, 30, Keys.Control);
				var border = (InstrumentResizeBorder)b.ResizeBorder;
				host.Window.DispatchKey(Keys.F2);
				// F2 frames A and B together, from 16,16 to 144,64, a rectangle of 128 by 48 shown
				// on B's border.
				Assert.Equal((true, new Rectangle(16, 16, 128, 48)), (border.MoveCursorVisible, border.MoveCursorRect));
				Assert.Equal("Visualization.UipMixed.Move;Visualization.UipMixed.InstrumentSelected;Visualization.UipMixed;", Ids(host.Mode.Context));
				// Right nudges the framed selection by one pixel; Ctrl+A afterwards leaves C
				// unselected.
				host.Window.DispatchKey(Keys.Right);
				host.Window.DispatchKey(Keys.Control | Keys.A);
				Assert.Equal((new Rectangle(17, 16, 128, 48), "B,A"), (border.MoveCursorRect, Sel(host)));
				// Escape ends the mode and hides the frame but keeps the selection, and the Move
				// context drops out of the chain.
				host.Window.DispatchKey(Keys.Escape);
				Assert.Equal((false, false, "B,A"), (host.Mode.MoveAndResizeModeEnabled, border.MoveCursorVisible, Sel(host)));
				Assert.Equal("Visualization.UipMixed.InstrumentSelected;Visualization.UipMixed;", Ids(host.Mode.Context));
				host.Window.DispatchKey(Keys.F2);
				// A click on empty space also ends the mode.
				host.Click(300, 300);
				Assert.False(host.Mode.MoveAndResizeModeEnabled || border.MoveCursorVisible);
				// Without full features a request to enable the mode is refused.
				VisualizationFeatures.Full = false;
				host.Mode.MoveAndResizeModeEnabled = true;
				Assert.False(host.Mode.MoveAndResizeModeEnabled);
			}
			using (var host = new TestHost(locked: true))
			{
				var a = host.Add("A", new Rectangle(16, 16, 48, 48));
				host.Click(30, 30);
				// In locked mode the mode can be switched on from code, a move command shifts the
				// frame to 16,17 and the context chain has no Move entry.
				host.Mode.MoveAndResizeModeEnabled = true;
				host.Mode.HandleCommandMessage("Visualization.UipBase.InstrumentMoveDown");
				Assert.Equal((true, new Rectangle(16, 17, 48, 48)), (((InstrumentResizeBorder)a.ResizeBorder).MoveCursorVisible, ((InstrumentResizeBorder)a.ResizeBorder).MoveCursorRect));
				Assert.Equal("Visualization.UipMixed.InstrumentSelected;Visualization.UipMixed;", Ids(host.Mode.Context));
			}
		}
	}
}
