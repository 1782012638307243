// Stand-in for the host layout application: the layout (InstrumentManager), its pane (ContainerWindow), selection, client components, undo and serialization.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using torneTec.Common.UndoService;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;

namespace torneTec.Visualization
{
	public interface IClientComponent
	{
		object InstrumentManager { get; set; }
	}

	public interface IClientComponentCollection
	{
		int Count { get; }
		void AddComponent(object component);
		void RemoveComponent(int index);
		object Component(int index);
		T Component<T>() where T : class;
	}

	public interface IContainerWindow
	{
		IRubberband CreateRubberband();
		ITransparentWindow TransparentWindow { get; }
		IScrollManager ScrollManager { get; }
		void SetCursor(Cursor cursor);
	}

	public interface IContainerWindowPosition2 : IContainerWindow
	{
		IContentSizeManager ContentSizeManager { get; }
		Size ContentSize { get; }
	}

	public interface IContentSizeManager
	{
		bool ContentSizeFixed { get; }
	}

	public interface IScrollManager
	{
		Point ScrollOffset { get; }
	}

	public interface ITransparentWindow
	{
		bool AllowInvalidate { get; set; }
	}

	public interface IRubberband
	{
		Rectangle Bounds { get; set; }
		bool Enabled { get; set; }
	}

	public interface ISelectionTree
	{
		List<InstrumentCore> Stab(int from, int to);
	}

	public interface IUserInputProcessor
	{
		bool OnMessage(object sender, ref IMessageEventArgs e);
		bool HandleCommandMessage(string command);
	}

	public interface IMessageEventArgs
	{
		int Msg { get; }
		Point Location { get; }
		Keys KeyData { get; }
		object Receiver { get; set; }
		bool MessageNotHandled { get; set; }
		MouseButtons MouseButton { get; }
	}

	/// <summary>One mouse or keyboard message of the pane: Win32 id, client point, button, key.</summary>
	public class MessageEventArgs : IMessageEventArgs
	{
		public MessageEventArgs(int msg, Point location, MouseButtons button, Keys keyData = Keys.None)
		{
			Msg = msg;
			Location = location;
			MouseButton = button;
			KeyData = keyData;
		}

		public int Msg { get; }
		public Point Location { get; }
		public Keys KeyData { get; }
		public MouseButtons MouseButton { get; }
		public object Receiver { get; set; }
		public bool MessageNotHandled { get; set; }
	}

	public interface IConnectionSerializer
	{
	}

	/// <summary>Collects the connected variables of serialized instruments (keyed by their order in the serialized
	/// list, children after their group) and writes them to ManagedStream on Flush.</summary>
	public class ConnectionSerializer : IConnectionSerializer
	{
		// Variables are live objects of the host; the stream holds tokens that stand for them in this process.
		private static readonly List<IVaVariableInfo> knownVariables = new List<IVaVariableInfo>();
		private readonly Dictionary<int, int[]> connections = new Dictionary<int, int[]>();

		public MultiAccessStream ManagedStream { get; } = new MultiAccessStream();

		internal void Record(int order, IEnumerable<IVaVariableInfo> variables)
		{
			connections[order] = variables.Select(Token).ToArray();
		}

		public void Flush()
		{
			ManagedStream.SetLength(0);
			new BinaryFormatter().Serialize(ManagedStream, connections);
			ManagedStream.Position = 0;
		}

		/// <summary>Reads a stream written by Flush: instrument order -> its variables.</summary>
		internal static Dictionary<int, IVaVariableInfo[]> Read(Stream stream)
		{
			Dictionary<int, IVaVariableInfo[]> result = new Dictionary<int, IVaVariableInfo[]>();
			if (stream == null || (stream.CanSeek && stream.Length == 0))
			{
				return result;
			}
			if (stream.CanSeek)
			{
				stream.Position = 0;
			}
			if (new BinaryFormatter().Deserialize(stream) is Dictionary<int, int[]> tokens)
			{
				lock (knownVariables)
				{
					foreach (KeyValuePair<int, int[]> entry in tokens)
					{
						result[entry.Key] = entry.Value.Where(t => t >= 0 && t < knownVariables.Count).Select(t => knownVariables[t]).ToArray();
					}
				}
			}
			return result;
		}

		private static int Token(IVaVariableInfo variable)
		{
			lock (knownVariables)
			{
				int index = knownVariables.IndexOf(variable);
				if (index < 0)
				{
					knownVariables.Add(variable);
					index = knownVariables.Count - 1;
				}
				return index;
			}
		}
	}

	/// <summary>Undo record: the layout and the instrument that was created.</summary>
	public class InstrumentCreateObject
	{
		public InstrumentCreateObject(InstrumentManager container, IInstrumentCore instrument)
		{
			Container = container;
			Instrument = instrument;
		}

		public InstrumentManager Container { get; }
		public IInstrumentCore Instrument { get; }
	}

	/// <summary>Undo record: instruments and the positions they had when the record was made.</summary>
	public class PositionChangedObject
	{
		public PositionChangedObject(object[] instruments)
		{
			Instruments = (instruments ?? new object[0]).OfType<InstrumentCore>().ToArray();
			OldPositions = Instruments.Select(ic => ic.ClientPosition).ToArray();
		}

		public InstrumentCore[] Instruments { get; }
		public Rectangle[] OldPositions { get; }
	}

	/// <summary>One finished undo entry of a layout.</summary>
	public class UndoRecord
	{
		public UndoRecord(string description)
		{
			Description = description;
		}

		public string Description { get; }
		public List<object> Items { get; } = new List<object>();

		public override string ToString()
		{
			return Description + " (" + Items.Count + ")";
		}
	}

	/// <summary>Records what is added (explicitly, or instruments created / moved in the layout meanwhile) until StopRecording.</summary>
	public class UndoStack : IUndoStack
	{
		private readonly InstrumentManager layout;
		private bool stopped;

		internal UndoStack(InstrumentManager layout, string description)
		{
			this.layout = layout;
			Record = new UndoRecord(description);
		}

		public UndoRecord Record { get; }

		public void Add(object undoObject)
		{
			if (!stopped && undoObject != null)
			{
				Record.Items.Add(undoObject);
			}
		}

		public void StopRecording()
		{
			if (stopped)
			{
				return;
			}
			stopped = true;
			layout.EndRecording(this);
		}
	}

	public class ClientComponentCollection : IClientComponentCollection
	{
		private readonly List<object> components = new List<object>();
		private readonly InstrumentManager owner;

		internal ClientComponentCollection(InstrumentManager owner)
		{
			this.owner = owner;
		}

		public int Count => components.Count;

		public void AddComponent(object component)
		{
			components.Add(component);
			if (component is IClientComponent clientComponent)
			{
				clientComponent.InstrumentManager = owner;
			}
		}

		public void RemoveComponent(int index)
		{
			object component = components[index];
			components.RemoveAt(index);
			if (component is IClientComponent clientComponent && clientComponent.InstrumentManager == owner)
			{
				clientComponent.InstrumentManager = null;
			}
		}

		public object Component(int index)
		{
			return components[index];
		}

		public T Component<T>() where T : class
		{
			return components.OfType<T>().FirstOrDefault();
		}
	}

	public interface ISelectionList : IEnumerable
	{
		int Count { get; }
		IInstrumentCore GetItem(int index);
		Rectangle Position { get; }
		InstrumentCore[] ToArray();
		void DeselectAll();
		bool IsGroupable { get; }
		void Group();
	}

	/// <summary>Selected instruments, the primary one first.</summary>
	public class SelectionList : ISelectionList
	{
		private readonly List<InstrumentCore> items = new List<InstrumentCore>();
		private readonly InstrumentManager owner;

		public SelectionList()
		{
		}

		internal SelectionList(InstrumentManager owner)
		{
			this.owner = owner;
		}

		public event EventHandler SelectionChanged;

		public int Count => items.Count;

		public IInstrumentCore GetItem(int index)
		{
			return items[index];
		}

		/// <summary>Bounding rectangle of the selected instruments (empty when none).</summary>
		public Rectangle Position
		{
			get
			{
				Rectangle bounds = Rectangle.Empty;
				for (int i = 0; i < items.Count; i++)
				{
					bounds = i == 0 ? items[i].Position : Rectangle.Union(bounds, items[i].Position);
				}
				return bounds;
			}
		}

		public InstrumentCore[] ToArray()
		{
			return items.ToArray();
		}

		/// <summary>The selected instruments in the layout's z-order (back first, children after their group).</summary>
		public InstrumentCore[] ByZOrder
		{
			get
			{
				Dictionary<InstrumentCore, int> order = new Dictionary<InstrumentCore, int>();
				foreach (InstrumentManager layout in items.Select(ic => ic.Container).Where(c => c != null).Distinct())
				{
					int n = 0;
					foreach (InstrumentCore ic in layout.AllInstruments)
					{
						order[ic] = n++;
					}
				}
				return items.Select((ic, i) => new { ic, key = order.TryGetValue(ic, out int z) ? z : int.MaxValue, i })
					.OrderBy(x => x.key).ThenBy(x => x.i).Select(x => x.ic).ToArray();
			}
		}

		public bool IsGroupable => items.Count(ic => ic.Parent == null) >= 2;

		public void Select(InstrumentCore instrument, bool primary = false)
		{
			if (instrument == null)
			{
				return;
			}
			int index = items.IndexOf(instrument);
			if (index >= 0 && !(primary && index > 0))
			{
				return;
			}
			if (index >= 0)
			{
				items.RemoveAt(index);
			}
			if (primary)
			{
				items.Insert(0, instrument);
			}
			else
			{
				items.Add(instrument);
			}
			Changed();
		}

		public void Deselect(InstrumentCore instrument)
		{
			if (items.Remove(instrument))
			{
				Changed();
			}
		}

		public bool Contains(InstrumentCore instrument)
		{
			return items.Contains(instrument);
		}

		public void DeselectAll()
		{
			if (items.Count > 0)
			{
				items.Clear();
				Changed();
			}
		}

		/// <summary>Makes one GroupInstrumentCore of the selected top-level instruments and selects it.</summary>
		public void Group()
		{
			if (!IsGroupable || owner == null)
			{
				return;
			}
			InstrumentCore[] members = ByZOrder.Where(ic => ic.Parent == null && ic.Container == owner).ToArray();
			int index = members.Max(ic => owner.ToplevelList.Items.IndexOf(ic)) - (members.Length - 1);
			GroupInstrumentCore group = new GroupInstrumentCore("Group " + (owner.AllInstruments.OfType<GroupInstrumentCore>().Count() + 1), members[0].ClientPosition);
			DeselectAll();
			foreach (InstrumentCore member in members)
			{
				group.AddChild(member);
			}
			owner.InsertToplevel(group, Math.Max(0, index));
			group.Select(true, true);
		}

		public IEnumerator GetEnumerator()
		{
			return items.ToArray().GetEnumerator();
		}

		public IInstrumentCore Find(int uniqueId)
		{
			return items.FirstOrDefault(ic => ic.UniqueID == uniqueId);
		}

		protected void AddElement(InstrumentCore instrument)
		{
			if (instrument != null && !items.Contains(instrument))
			{
				items.Add(instrument);
			}
		}

		private void Changed()
		{
			owner?.Invalidate();
			SelectionChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>Finds selected instruments by their horizontal span (the resize handles included).</summary>
	public class SelectionTree : ISelectionTree
	{
		private readonly SelectionList selection;

		internal SelectionTree(SelectionList selection)
		{
			this.selection = selection;
		}

		/// <summary>Selected instruments (z-order, back first) whose span covers from..to.</summary>
		public List<InstrumentCore> Stab(int from, int to)
		{
			int margin = InstrumentResizeBorder.HandleSize / 2 + 1;
			int low = Math.Min(from, to), high = Math.Max(from, to);
			return selection.ByZOrder.Where(ic => ic.Position.Left - margin <= low && high <= ic.Position.Right + margin).ToList();
		}
	}

	/// <summary>A layout: its instruments in z-order, selection, client components, pane and undo entries.</summary>
	public class InstrumentManager : IInstrumentManager
	{
		private readonly InstrumentList toplevel = new InstrumentList();
		private readonly SelectionList selection;
		private readonly ClientComponentCollection client;
		private readonly ContainerWindow window;
		private readonly List<UndoStack> recording = new List<UndoStack>();

		public InstrumentManager()
		{
			selection = new SelectionList(this);
			SelectionTree = new SelectionTree(selection);
			client = new ClientComponentCollection(this);
			window = new ContainerWindow(this);
		}

		public event EventHandler CreatedInstrumentReadyForVarDrop;

		public int GridSize { get; set; } = 8;
		public IDragDataProviderInstrument DragDataProviderInstrument { get; set; }
		public ISelectionList Selection => selection;
		public IContainerWindow ContainerWindow => window;
		public IClientComponentCollection Client => client;
		public IInstrumentList ToplevelInstruments => toplevel;
		public ISelectionTree SelectionTree { get; }
		public bool AllowWindowLayering { get; set; } = true;
		public bool AllowUpdateSortPos { get; set; } = true;
		public bool UseUndoStack { get; set; } = true;
		public bool DragStarted { get; set; }
		public bool WindowUpdateEnabled { get; private set; } = true;

		/// <summary>Finished undo entries (UndoRecord), oldest first.</summary>
		public List<object> UndoRecords { get; } = new List<object>();

		/// <summary>Every instrument, depth first in z-order (back first), children after their group.</summary>
		public IEnumerable<InstrumentCore> AllInstruments => toplevel.Items.ToArray().SelectMany(ic => ic.SelfAndDescendants());

		internal SelectionList SelectionInternal => selection;
		internal InstrumentList ToplevelList => toplevel;

		/// <summary>Adds an instrument at top level in front; raises CreatedInstrumentReadyForVarDrop with it.</summary>
		public void AddInstrument(InstrumentCore ic)
		{
			InsertToplevel(ic, toplevel.Count);
			RecordCreation(ic);
			CreatedInstrumentReadyForVarDrop?.Invoke(ic, EventArgs.Empty);
		}

		internal void InsertToplevel(InstrumentCore ic, int index)
		{
			if (ic == null)
			{
				return;
			}
			if (ic.parent != null)
			{
				ic.parent.childs.Remove(ic);
				ic.parent = null;
			}
			if (ic.Container != null && ic.Container != this)
			{
				ic.Deselect();
				ic.Container.RemoveToplevel(ic);
			}
			toplevel.Remove(ic);
			toplevel.Items.Insert(Math.Min(Math.Max(0, index), toplevel.Count), ic);
			ic.Attach(this);
			Invalidate();
		}

		internal void RemoveToplevel(InstrumentCore ic)
		{
			if (toplevel.Remove(ic))
			{
				Invalidate();
			}
		}

		/// <summary>Brings an instrument to the front or sends it to the back among its siblings.</summary>
		public void ChangeZOrder(InstrumentCore ic, bool front)
		{
			if (ic == null)
			{
				return;
			}
			List<InstrumentCore> list = ic.parent != null ? ic.parent.childs.Items : toplevel.Items;
			if (list.Remove(ic))
			{
				list.Insert(front ? list.Count : 0, ic);
				Invalidate();
			}
		}

		public void Invalidate()
		{
			window.RequestRepaint();
		}

		public void ApplyWindowLayering(Rectangle rect)
		{
			if (AllowWindowLayering)
			{
				Rectangle client = rect;
				client.Offset(-window.ScrollManager.ScrollOffset.X, -window.ScrollManager.ScrollOffset.Y);
				client.Inflate(InstrumentResizeBorder.HandleSize, InstrumentResizeBorder.HandleSize);
				window.Invalidate(client);
			}
		}

		public void EnableWindowUpdate()
		{
			WindowUpdateEnabled = true;
			Invalidate();
		}

		/// <summary>The selection has moved by offset; positions are read live, so only the pane is updated.</summary>
		public void UpdateSelectionInstrumentPosition(Size offset)
		{
			Invalidate();
		}

		public void FinishCreatingInstruments()
		{
			window.UpdateContentSize();
			Invalidate();
		}

		/// <summary>Starts an undo entry (null when UseUndoStack is off).</summary>
		public IUndoStack StartUndoStack(string description)
		{
			if (!UseUndoStack)
			{
				return null;
			}
			UndoStack stack = new UndoStack(this, description);
			recording.Add(stack);
			return stack;
		}

		internal void EndRecording(UndoStack stack)
		{
			recording.Remove(stack);
			if (stack.Record.Items.Count > 0)
			{
				UndoRecords.Add(stack.Record);
			}
		}

		private UndoStack ActiveRecording => UseUndoStack && recording.Count > 0 ? recording[recording.Count - 1] : null;

		/// <summary>A deleted instrument is its own undo item.</summary>
		internal void RecordDeletion(InstrumentCore ic)
		{
			ActiveRecording?.Add(ic);
		}

		private void RecordCreation(InstrumentCore ic)
		{
			ActiveRecording?.Add(new InstrumentCreateObject(this, ic));
		}

		/// <summary>Called before an instrument's position changes: the open undo entry keeps its first old position.</summary>
		internal void RecordPositionChange(InstrumentCore ic)
		{
			UndoStack stack = ActiveRecording;
			if (stack == null || stack.Record.Items.Any(o => (o is PositionChangedObject p && p.Instruments.Contains(ic)) || (o is InstrumentCreateObject c && c.Instrument == ic)))
			{
				return;
			}
			stack.Add(new PositionChangedObject(new object[] { ic }));
		}

		/// <summary>Writes the instruments (BinaryFormatter) to the stream; a ConnectionSerializer in Client gets their
		/// connected variables keyed by the instruments' order (each followed by its children).</summary>
		public void SerializeList(InstrumentCore[] list, ref MultiAccessStream stream)
		{
			if (stream == null)
			{
				stream = new MultiAccessStream();
			}
			list = list ?? new InstrumentCore[0];
			new BinaryFormatter().Serialize(stream, list);
			ConnectionSerializer serializer = client.Component<ConnectionSerializer>();
			if (serializer != null)
			{
				List<InstrumentCore> flat = Flatten(list);
				for (int i = 0; i < flat.Count; i++)
				{
					if (flat[i] is ConnectableInstrument connectable)
					{
						serializer.Record(i, connectable.ConnectedList);
					}
				}
			}
		}

		/// <summary>Reads instruments written by SerializeList and adds them as new instruments (new unique IDs) at top
		/// level in front; their connections come back only from a connection stream. Returns the added instruments.</summary>
		public InstrumentCore[] DeserializeList(Stream stream, Stream connectionStream)
		{
			if (stream == null)
			{
				return new InstrumentCore[0];
			}
			if (stream.CanSeek && stream.Position >= stream.Length)
			{
				stream.Position = 0;
			}
			BinaryFormatter formatter = new BinaryFormatter();
			InstrumentCore[] list = null;
			while (!stream.CanSeek || stream.Position < stream.Length)
			{
				object read;
				try
				{
					read = formatter.Deserialize(stream);
				}
				catch (SerializationException)
				{
					break;
				}
				if (read is InstrumentCore[] instruments)
				{
					list = instruments;
				}
				if (!stream.CanSeek)
				{
					break;
				}
			}
			if (list == null)
			{
				return new InstrumentCore[0];
			}
			HashSet<InstrumentCore> all = new HashSet<InstrumentCore>(list.Where(ic => ic != null));
			List<InstrumentCore> added = new List<InstrumentCore>();
			foreach (InstrumentCore ic in list)
			{
				if (ic == null || added.Contains(ic) || (ic.parent != null && all.Contains(ic.parent)))
				{
					continue;
				}
				ic.parent = null;
				ic.AssignNewUniqueIds();
				AddInstrument(ic);
				added.Add(ic);
			}
			if (connectionStream != null)
			{
				List<InstrumentCore> flat = Flatten(list);
				foreach (KeyValuePair<int, IVaVariableInfo[]> entry in ConnectionSerializer.Read(connectionStream))
				{
					if (entry.Key < flat.Count && flat[entry.Key] is IConnectableInstrument connectable)
					{
						connectable.ConnectionObject.ConnectWithVariables(new VaVariableInfos(entry.Value));
					}
				}
			}
			Invalidate();
			return added.ToArray();
		}

		private static List<InstrumentCore> Flatten(IEnumerable<InstrumentCore> list)
		{
			return list.Where(ic => ic != null).SelectMany(ic => ic.SelfAndDescendants()).ToList();
		}

		/// <summary>Replaces each instrument by a new one of the target element: same place (position, z-order, parent),
		/// same variables, same selection state.</summary>
		public void ChangeType(InstrumentCore[] instruments, ILibraryElement target)
		{
			if (instruments == null || target == null)
			{
				return;
			}
			IUndoStack undo = StartUndoStack("Change type");
			foreach (InstrumentCore old in instruments.Where(ic => ic != null && !ic.IsDeleted))
			{
				Rectangle rect = old.ClientPosition;
				IVaVariableInfos variables = (old as IConnectableInstrument)?.ConnectionObject.ConnectedVariables;
				bool wasSelected = old.IsSelected();
				object result = target.CreateInstrument(this, rect);
				InstrumentCore created = result as InstrumentCore ?? (result as IEnumerable)?.OfType<InstrumentCore>().FirstOrDefault();
				if (created == null || created == old)
				{
					continue;
				}
				PutInPlaceOf(created, old);
				created.ClientPosition = rect;
				if (variables != null && created is IConnectableInstrument connectable)
				{
					connectable.ConnectionObject.ConnectWithVariables(variables);
				}
				old.Delete();
				if (wasSelected)
				{
					created.Select(false, true);
				}
			}
			undo?.StopRecording();
			Invalidate();
		}

		private void PutInPlaceOf(InstrumentCore created, InstrumentCore old)
		{
			if (created.parent != null)
			{
				created.parent.childs.Remove(created);
			}
			else
			{
				created.Container?.RemoveToplevel(created);
			}
			List<InstrumentCore> list = old.parent != null ? old.parent.childs.Items : toplevel.Items;
			list.Insert(Math.Max(0, list.IndexOf(old)), created);
			created.parent = old.parent;
			created.Attach(this);
		}
	}

	/// <summary>The rubber band of the pane (client coordinates).</summary>
	public class Rubberband : IRubberband
	{
		private readonly ContainerWindow window;
		private Rectangle bounds;
		private bool enabled;

		internal Rubberband(ContainerWindow window)
		{
			this.window = window;
		}

		public Rectangle Bounds
		{
			get { return bounds; }
			set
			{
				bounds = value;
				if (enabled)
				{
					window.Invalidate();
				}
			}
		}

		public bool Enabled
		{
			get { return enabled; }
			set
			{
				enabled = value;
				window.SetRubberbandVisible(this, value);
			}
		}

		/// <summary>Bounds with a positive width and height.</summary>
		public Rectangle Normalized => Rectangle.FromLTRB(Math.Min(bounds.Left, bounds.Right), Math.Min(bounds.Top, bounds.Bottom),
			Math.Max(bounds.Left, bounds.Right), Math.Max(bounds.Top, bounds.Bottom));
	}

	public class ScrollManager : IScrollManager
	{
		private readonly ScrollableControl window;

		internal ScrollManager(ScrollableControl window)
		{
			this.window = window;
		}

		/// <summary>Content point shown at the pane's top-left corner.</summary>
		public Point ScrollOffset
		{
			get { return new Point(-window.AutoScrollPosition.X, -window.AutoScrollPosition.Y); }
			set { window.AutoScrollPosition = value; window.Invalidate(); }
		}
	}

	public class ContentSizeManager : IContentSizeManager
	{
		public bool ContentSizeFixed { get; set; }
		public Size FixedContentSize { get; set; } = new Size(1000, 800);
	}

	public class TransparentWindow : ITransparentWindow
	{
		private readonly ContainerWindow window;
		private bool allowInvalidate = true;

		internal TransparentWindow(ContainerWindow window)
		{
			this.window = window;
		}

		public bool AllowInvalidate
		{
			get { return allowInvalidate; }
			set
			{
				allowInvalidate = value;
				if (value)
				{
					window.RequestRepaint();
				}
			}
		}
	}

	/// <summary>The layout pane: paints the instruments, the selection, rubber bands and drag images, and hands every
	/// mouse and keyboard message to the layout's IUserInputProcessor.</summary>
	public class ContainerWindow : ScrollableControl, IContainerWindowPosition2
	{
		private const int WM_KILLFOCUS = 8, WM_CONTEXTMENU = 123, WM_KEYDOWN = 256, WM_KEYUP = 257, WM_CHAR = 258,
			WM_SYSKEYDOWN = 260, WM_SYSKEYUP = 261, WM_MOUSEMOVE = 512, WM_LBUTTONDOWN = 513, WM_LBUTTONUP = 514,
			WM_LBUTTONDBLCLK = 515, WM_RBUTTONDOWN = 516, WM_RBUTTONUP = 517, WM_RBUTTONDBLCLK = 518,
			WM_MBUTTONDOWN = 519, WM_MBUTTONUP = 520, WM_MBUTTONDBLCLK = 521;

		private readonly List<Rubberband> rubberbands = new List<Rubberband>();
		private readonly TransparentWindow transparentWindow;
		private readonly Timer valueTimer;
		private string shownValues = string.Empty;
		private int lastDragKeyState;
		private int mouseDispatchDepth;
		private bool dragOverPane;

		public ContainerWindow(InstrumentManager layout)
		{
			Layout = layout;
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
				ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, true);
			DoubleBuffered = true;
			AutoScroll = true;
			AllowDrop = true;
			TabStop = true;
			BackColor = Color.White;
			ScrollManager = new ScrollManager(this);
			ContentSizeManager = new ContentSizeManager();
			transparentWindow = new TransparentWindow(this);
			// Variable values change outside the layout (the adjust-values job writes them): repaint when they do.
			valueTimer = new Timer { Interval = 300 };
			valueTimer.Tick += (sender, e) => RepaintIfValuesChanged();
			valueTimer.Start();
		}

		public InstrumentManager Layout { get; }

		/// <summary>Key downs the mode did not handle (or all when no mode is installed); the host's key bindings.</summary>
		public event KeyEventHandler KeyNotHandled;

		public IScrollManager ScrollManager { get; }
		public IContentSizeManager ContentSizeManager { get; }
		public ITransparentWindow TransparentWindow => transparentWindow;

		public Size ContentSize
		{
			get
			{
				if (ContentSizeManager is ContentSizeManager manager && manager.ContentSizeFixed)
				{
					return manager.FixedContentSize;
				}
				Size extent = InstrumentExtent();
				Point offset = ScrollManager.ScrollOffset;
				return new Size(Math.Max(extent.Width, ClientSize.Width + offset.X), Math.Max(extent.Height, ClientSize.Height + offset.Y));
			}
		}

		public IRubberband CreateRubberband()
		{
			return new Rubberband(this);
		}

		public void SetCursor(Cursor cursor)
		{
			Cursor = cursor ?? Cursors.Default;
		}

		/// <summary>Hands one message to the installed mode, as the pane does for real input; true when it was handled.</summary>
		public bool DispatchMessage(int msg, Point clientPoint, MouseButtons button, Keys keyData = Keys.None)
		{
			IUserInputProcessor processor = Layout.Client.Component<IUserInputProcessor>();
			if (processor == null)
			{
				return false;
			}
			IMessageEventArgs args = new MessageEventArgs(msg, clientPoint, button, keyData);
			return processor.OnMessage(this, ref args);
		}

		/// <summary>A key down as the pane handles it: to the mode, then to KeyNotHandled; true when someone handled it.</summary>
		public bool DispatchKey(Keys keyData)
		{
			KeyEventArgs e = new KeyEventArgs(keyData);
			HandleKeyDown(e);
			return e.Handled;
		}

		public void SimulateDragEnter(DragEventArgs e) => OnDragEnter(e);
		public void SimulateDragOver(DragEventArgs e) => OnDragOver(e);
		public void SimulateDragDrop(DragEventArgs e) => OnDragDrop(e);
		public void SimulateDragLeave() => OnDragLeave(EventArgs.Empty);

		// Mono hands drag events KeyState 0 even while a button is held; the drop code reads the buttons and
		// modifier keys from KeyState, so the pane fills it in (a drop keeps the state of the last drag over).
		protected override void OnDragEnter(DragEventArgs e)
		{
			dragOverPane = true;
			RaiseWithKeyState(e, false, base.OnDragEnter);
		}

		protected override void OnDragOver(DragEventArgs e)
		{
			dragOverPane = true;
			RaiseWithKeyState(e, false, base.OnDragOver);
		}

		protected override void OnDragDrop(DragEventArgs e)
		{
			try
			{
				RaiseWithKeyState(e, true, base.OnDragDrop);
			}
			finally
			{
				dragOverPane = false;
			}
		}

		protected override void OnDragLeave(EventArgs e)
		{
			dragOverPane = false;
			base.OnDragLeave(e);
		}

		private void RaiseWithKeyState(DragEventArgs e, bool drop, Action<DragEventArgs> raise)
		{
			if (e.KeyState != 0)
			{
				lastDragKeyState = e.KeyState;
				raise(e);
				return;
			}
			int state = drop ? lastDragKeyState : KeyStateNow();
			lastDragKeyState = state;
			DragEventArgs filled = new DragEventArgs(e.Data, state, e.X, e.Y, e.AllowedEffect, e.Effect);
			raise(filled);
			e.Effect = filled.Effect;
		}

		private static int KeyStateNow()
		{
			MouseButtons buttons = MouseButtons;
			Keys modifiers = ModifierKeys;
			return ((buttons & MouseButtons.Left) != 0 ? 1 : 0) | ((buttons & MouseButtons.Right) != 0 ? 2 : 0) |
				((modifiers & Keys.Shift) != 0 ? 4 : 0) | ((modifiers & Keys.Control) != 0 ? 8 : 0) |
				((buttons & MouseButtons.Middle) != 0 ? 16 : 0) | ((modifiers & Keys.Alt) != 0 ? 32 : 0);
		}

		internal void SetRubberbandVisible(Rubberband band, bool visible)
		{
			rubberbands.Remove(band);
			if (visible)
			{
				rubberbands.Add(band);
			}
			Invalidate();
		}

		/// <summary>Repaint (unless TransparentWindow.AllowInvalidate is off) with the scroll range fitted to the content.</summary>
		internal void RequestRepaint()
		{
			if (!transparentWindow.AllowInvalidate || IsDisposed)
			{
				return;
			}
			UpdateContentSize();
			Invalidate();
		}

		internal void UpdateContentSize()
		{
			Size size = ContentSizeManager is ContentSizeManager manager && manager.ContentSizeFixed ? manager.FixedContentSize : InstrumentExtent();
			if (AutoScrollMinSize != size)
			{
				AutoScrollMinSize = size;
			}
		}

		private Size InstrumentExtent()
		{
			int right = 0, bottom = 0;
			foreach (InstrumentCore ic in Layout.ToplevelList.Items)
			{
				right = Math.Max(right, ic.ClientPosition.Right);
				bottom = Math.Max(bottom, ic.ClientPosition.Bottom);
			}
			return new Size(right + 40, bottom + 40);
		}

		private Point MouseClientPoint => PointToClient(MousePosition);

		protected override bool IsInputKey(Keys keyData)
		{
			return true;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (!Focused)
			{
				Focus();
			}
			bool doubleClick = e.Clicks >= 2;
			switch (e.Button)
			{
				case MouseButtons.Left:
					DispatchMouse(doubleClick ? WM_LBUTTONDBLCLK : WM_LBUTTONDOWN, e);
					break;
				case MouseButtons.Right:
					DispatchMouse(doubleClick ? WM_RBUTTONDBLCLK : WM_RBUTTONDOWN, e);
					break;
				case MouseButtons.Middle:
					DispatchMouse(doubleClick ? WM_MBUTTONDBLCLK : WM_MBUTTONDOWN, e);
					break;
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			switch (e.Button)
			{
				case MouseButtons.Left:
					DispatchMouse(WM_LBUTTONUP, e);
					break;
				case MouseButtons.Right:
					DispatchMouse(WM_RBUTTONUP, e);
					DispatchMouse(WM_CONTEXTMENU, e);
					break;
				case MouseButtons.Middle:
					DispatchMouse(WM_MBUTTONUP, e);
					break;
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			DispatchMouse(WM_MOUSEMOVE, e);
		}

		/// <summary>Mouse messages go to the mode with the modifier keys (as Win32's MK_SHIFT/MK_CONTROL). None while the
		/// mode is still handling one (a drag started from it runs a modal loop that Mono feeds with mouse messages,
		/// Windows does not) or while a drag is over the pane.</summary>
		private void DispatchMouse(int msg, MouseEventArgs e)
		{
			if (mouseDispatchDepth > 0 || dragOverPane)
			{
				return;
			}
			mouseDispatchDepth++;
			try
			{
				DispatchMessage(msg, e.Location, e.Button, ModifierKeys);
			}
			finally
			{
				mouseDispatchDepth--;
			}
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			DispatchMessage(WM_KILLFOCUS, MouseClientPoint, MouseButtons.None);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (!e.Handled)
			{
				HandleKeyDown(e);
			}
		}

		private void HandleKeyDown(KeyEventArgs e)
		{
			bool handled = DispatchMessage(e.Alt ? WM_SYSKEYDOWN : WM_KEYDOWN, MouseClientPoint, MouseButtons.None, e.KeyData);
			if (!handled)
			{
				KeyNotHandled?.Invoke(this, e);
				handled = e.Handled;
			}
			e.Handled = handled;
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
			DispatchMessage(e.Alt ? WM_SYSKEYUP : WM_KEYUP, MouseClientPoint, MouseButtons.None, e.KeyData);
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			DispatchMessage(WM_CHAR, MouseClientPoint, MouseButtons.None, (Keys)e.KeyChar);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				valueTimer.Dispose();
			}
			base.Dispose(disposing);
		}

		private void RepaintIfValuesChanged()
		{
			string values = string.Join("|", Layout.AllInstruments.OfType<ConnectableInstrument>()
				.SelectMany(ci => ci.ConnectedList).Select(v => v.Name + "=" + v.Value + (v is IVaRecordedVariableInfo r ? "@" + r.FileName : string.Empty)));
			if (values != shownValues)
			{
				shownValues = values;
				Invalidate();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.None;
			Point offset = ScrollManager.ScrollOffset;
			g.TranslateTransform(-offset.X, -offset.Y);
			foreach (InstrumentCore ic in Layout.AllInstruments)
			{
				PaintInstrument(g, ic);
			}
			InstrumentCore[] selected = Layout.SelectionInternal.ToArray();
			for (int i = 0; i < selected.Length; i++)
			{
				PaintSelectionFrame(g, selected[i].Position, i == 0 ? Color.RoyalBlue : Color.DimGray, i == 0 ? Color.RoyalBlue : Color.White);
			}
			foreach (InstrumentCore ic in Layout.AllInstruments)
			{
				InstrumentResizeBorder border = ic.ResizeBorderIfCreated;
				if (border != null && border.MoveCursorVisible)
				{
					PaintMoveCursor(g, border);
				}
			}
			g.ResetTransform();
			foreach (Rubberband band in rubberbands)
			{
				using (Pen pen = new Pen(Color.Black) { DashStyle = DashStyle.Dot })
				{
					g.DrawRectangle(pen, band.Normalized);
				}
			}
			DragImage.PaintAll(Layout, g);
			base.OnPaint(e);
		}

		private void PaintInstrument(Graphics g, InstrumentCore ic)
		{
			Rectangle r = ic.ClientPosition;
			if (r.Width <= 0 || r.Height <= 0)
			{
				return;
			}
			if (ic is GroupInstrumentCore)
			{
				using (Pen pen = new Pen(ic.ForeColor) { DashStyle = DashStyle.Dash })
				using (Brush strip = new SolidBrush(Color.Gainsboro))
				{
					g.FillRectangle(strip, r.X, r.Y, r.Width, InstrumentCore.GrabberHeight);
					g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
				}
				return;
			}
			using (Brush back = new SolidBrush(ic.IsActive ? ic.BackColor : Color.LightGray))
			{
				g.FillRectangle(back, r);
			}
			bool highlight = ic.DropHighlight || ic.SensitiveRegionEnabled;
			using (Pen frame = new Pen(highlight ? Color.DarkOrange : ic.ForeColor, highlight ? 3 : 1))
			{
				g.DrawRectangle(frame, r.X, r.Y, r.Width - 1, r.Height - 1);
			}
			int top = r.Y + 2;
			if (ic.NeedsGrabber())
			{
				using (Brush strip = new SolidBrush(Color.Silver))
				{
					g.FillRectangle(strip, r.X + 1, r.Y + 1, r.Width - 2, InstrumentCore.GrabberHeight);
				}
				top += InstrumentCore.GrabberHeight;
			}
			Region oldClip = g.Clip;
			g.SetClip(r, CombineMode.Intersect);
			using (Font bold = new Font(Font, FontStyle.Bold))
			using (Brush text = new SolidBrush(ic.ForeColor))
			{
				g.DrawString(ic.Name ?? string.Empty, bold, text, r.X + 3, top);
				top += bold.Height;
				if (ic is ConnectableInstrument connectable)
				{
					IList<IVaVariableInfo> selectedVariables = connectable.ExplicitlySelectedList;
					foreach (IVaVariableInfo variable in connectable.ConnectedList)
					{
						string line = (selectedVariables.Contains(variable) ? "> " : string.Empty) + variable.Name + " = " + FormatValue(variable.Value);
						if (variable is IVaRecordedVariableInfo recorded && !string.IsNullOrEmpty(recorded.FileName))
						{
							line += "  [" + recorded.FileName + "]";
						}
						g.DrawString(line, Font, text, r.X + 3, top);
						top += Font.Height;
					}
				}
				if (ic.DroppedData != null)
				{
					g.DrawString("data: " + ic.DroppedData, Font, text, r.X + 3, top);
				}
			}
			g.Clip = oldClip;
		}

		private static string FormatValue(object value)
		{
			if (value is double d)
			{
				return d.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
			}
			if (value is float f)
			{
				return f.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
			}
			return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "-";
		}

		private static void PaintSelectionFrame(Graphics g, Rectangle r, Color frameColor, Color handleFill)
		{
			using (Pen pen = new Pen(frameColor) { DashStyle = DashStyle.Dash })
			{
				g.DrawRectangle(pen, r.X - 1, r.Y - 1, r.Width + 1, r.Height + 1);
			}
			using (Brush fill = new SolidBrush(handleFill))
			using (Pen border = new Pen(frameColor))
			{
				foreach (KeyValuePair<InstrRegionType, Rectangle> handle in InstrumentResizeBorder.Handles(r))
				{
					g.FillRectangle(fill, handle.Value);
					g.DrawRectangle(border, handle.Value.X, handle.Value.Y, handle.Value.Width - 1, handle.Value.Height - 1);
				}
			}
		}

		private static void PaintMoveCursor(Graphics g, InstrumentResizeBorder border)
		{
			Rectangle r = border.MoveCursorRect;
			using (Pen pen = new Pen(Color.Crimson, 2) { DashStyle = DashStyle.Dash })
			{
				g.DrawRectangle(pen, r.X - 2, r.Y - 2, r.Width + 3, r.Height + 3);
			}
			foreach (KeyValuePair<InstrRegionType, Rectangle> handle in InstrumentResizeBorder.Handles(r))
			{
				using (Brush fill = new SolidBrush(handle.Key == border.MoveCursorRegion ? Color.Gold : Color.Crimson))
				{
					g.FillRectangle(fill, handle.Value);
				}
			}
		}
	}
}

namespace torneTec.Visualization.Instruments
{
	public interface IInstrumentList : IEnumerable
	{
		int Count { get; }
	}

	public interface IInstrumentManager
	{
		IInstrumentList ToplevelInstruments { get; }
		ISelectionList Selection { get; }
		IContainerWindow ContainerWindow { get; }
	}

	/// <summary>Instruments in z-order, back first.</summary>
	[Serializable]
	public class InstrumentList : IInstrumentList
	{
		internal readonly List<InstrumentCore> Items = new List<InstrumentCore>();

		public int Count => Items.Count;

		public InstrumentCore this[int index] => Items[index];

		public IEnumerator GetEnumerator()
		{
			return Items.ToArray().GetEnumerator();
		}

		internal void Add(InstrumentCore ic)
		{
			if (!Items.Contains(ic))
			{
				Items.Add(ic);
			}
		}

		internal bool Remove(InstrumentCore ic)
		{
			return Items.Remove(ic);
		}
	}
}
