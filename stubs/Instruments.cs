// Stand-in for the host layout application: instruments (InstrumentCore, groups, connections, attributes, resize border, script).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using torneTec.Common;
using torneTec.Common.Automation.Events;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;

namespace torneTec.Visualization
{
	/// <summary>
	/// Models the instruments of a layout as named rectangles in layout content coordinates, kept
	/// in a parent/children tree. InstrumentCore selects and deletes itself through its layout, and
	/// takes dropped variables read through the variable access manager service, connecting them
	/// between StartConnectionModification and EndConnectionModification calls. GroupInstrumentCore
	/// derives its position from its children's union plus a margin and grabber strip; setting the
	/// position rescales the children to match. ConnectionObject keeps the connected and selected
	/// variables, drops the oldest beyond MaxConnections, and switches recorded variables between
	/// files. InstrumentResizeBorder hit-tests eight handles around an instrument.
	/// </summary>
	public interface IDragDropProvider
	{
		bool AllowChildDrag { get; }
	}

	public interface IInstrumentCore
	{
		IInstrumentList Childs { get; }
		IInstrumentCore Parent { get; }
		int UniqueID { get; }
		void Select(bool processParents);
		IInstrumentAttributes InstrumentAttributes { get; }
		bool AddVariableMultiConnections { get; }
		bool AddVariableEnabled { get; }
		void Delete();
	}

	public interface IMessageProcessing
	{
	}

	public enum InstrRegionType
	{
		None,
		Undefined,
		NoRegion,
		Instrument,
		GroupInstrument,
		ConnectionVariableBmp,
		ControlBmpRange,
		Client,
		Content,
		SBottom,
		STop,
		SLeft,
		SRight,
		SBR,
		STR,
		STL,
		SBL,
		SBody,
		IGrabber,
		IBody,
		irtLabel,
		irtRegion,
		irtBorder,
		irtGrabber,
		irtHeader,
		ircInstrumentArea,
		ircAutomationArea
	}

	public interface IResizeBorder
	{
		void HideMoveCursor();
		void ShowMoveCursor(Rectangle rect, InstrRegionType region);
		InstrRegionType QueryHitPoint(Point point, bool insideOnly);
	}

	public interface ISensitiveRegion
	{
		bool Enabled { get; set; }
	}

	public interface IInstrumentScript
	{
		void ShowEditor();
	}

	/// <summary>An instrument of a layout: a rectangle in layout content coordinates with a name.</summary>
	[Serializable]
	public class InstrumentCore : IInstrumentCore, IMessageProcessing, System.Windows.Forms.IDropTarget, IDragDataProvider, IEventSourceInformation
	{
		public const int GrabberHeight = 8;
		private static int lastUniqueId;

		private int uniqueId;
		private Rectangle clientPosition;
		private bool active = true;
		private bool deleted;
		private InstrumentScriptData script;
		internal InstrumentCore parent;
		internal readonly InstrumentList childs = new InstrumentList();
		[NonSerialized] private InstrumentManager container;
		[NonSerialized] private InstrumentResizeBorder resizeBorder;
		[NonSerialized] private InstrumentSensitiveRegion sensitiveRegion;
		[NonSerialized] private object droppedData;
		[NonSerialized] internal bool DropHighlight;

		public InstrumentCore(string name, Rectangle clientPosition)
		{
			Name = name;
			this.clientPosition = clientPosition;
			uniqueId = NewUniqueId();
			InstrumentAttributes = new InstrumentAttributes(maxConnections: 0, supportsChangeType: false);
		}

		public string Name { get; set; }
		public Color BackColor { get; set; } = Color.FromArgb(240, 244, 250);
		public Color ForeColor { get; set; } = Color.Black;
		public bool Grabber { get; set; }
		public bool AllowDrag { get; set; } = true;
		public IInstrumentAttributes InstrumentAttributes { get; set; }

		public InstrumentManager Container => container;
		public IInstrumentList Childs => childs;
		public IInstrumentCore Parent => parent;
		public int UniqueID => uniqueId;

		public bool IsDeleted => deleted || (parent != null && parent.IsDeleted);

		public bool IsActive
		{
			get { return active && !IsDeleted; }
			set { active = value; container?.Invalidate(); }
		}

		public bool IsAllowDrag => AllowDrag && IsActive;

		public virtual Rectangle ClientPosition
		{
			get { return clientPosition; }
			set
			{
				if (clientPosition == value)
				{
					return;
				}
				container?.RecordPositionChange(this);
				clientPosition = value;
				container?.Invalidate();
			}
		}

		public Rectangle Position => ClientPosition;

		public IResizeBorder ResizeBorder => resizeBorder ??= new InstrumentResizeBorder(this);

		/// <summary>The resize border if it was ever used (null otherwise); the pane paints its move cursor.</summary>
		internal InstrumentResizeBorder ResizeBorderIfCreated => resizeBorder;

		public ISensitiveRegion SensitiveRegion => sensitiveRegion ??= new InstrumentSensitiveRegion(this);

		internal bool SensitiveRegionEnabled => sensitiveRegion != null && sensitiveRegion.Enabled;

		public InstrumentCore InstrumentDropParent => parent;

		public virtual bool AddVariableMultiConnections
		{
			get
			{
				int max = InstrumentAttributes?.MaxConnections ?? 0;
				return max == -1 || max > 1;
			}
		}

		public virtual bool AddVariableEnabled => false;

		public IInstrumentScript InstrumentScript => script;

		public string ScriptText
		{
			get { return script?.Text; }
			set
			{
				InitializeInstrumentScript(true, false);
				script.Text = value;
			}
		}

		/// <summary>The data of the last drop that carried no variables (for example from an IDropDataExtractor).</summary>
		public object DroppedData => droppedData;

		public bool IsSelected()
		{
			return container != null && container.SelectionInternal.Contains(this);
		}

		void IInstrumentCore.Select(bool processParents)
		{
			Select(true, processParents);
		}

		/// <summary>Adds the instrument to its layout's selection (others stay selected). primary puts it first;
		/// processParents deselects its selected ancestors, since a selection never holds an instrument and its parent.</summary>
		public void Select(bool primary = true, bool processParents = true)
		{
			if (container == null || IsDeleted)
			{
				return;
			}
			if (processParents)
			{
				for (InstrumentCore p = parent; p != null; p = p.parent)
				{
					container.SelectionInternal.Deselect(p);
				}
			}
			container.SelectionInternal.Select(this, primary);
		}

		public void Deselect()
		{
			container?.SelectionInternal.Deselect(this);
		}

		/// <summary>Removes the instrument (and its children) from its layout.</summary>
		public void Delete()
		{
			if (deleted)
			{
				return;
			}
			InstrumentManager layout = container;
			foreach (InstrumentCore ic in SelfAndDescendants())
			{
				ic.Deselect();
				ic.HideOwnMoveCursor();
			}
			if (parent != null)
			{
				parent.childs.Remove(this);
			}
			else
			{
				layout?.RemoveToplevel(this);
			}
			layout?.RecordDeletion(this);
			deleted = true;
			layout?.Invalidate();
		}

		public virtual bool NeedsGrabber()
		{
			return Grabber;
		}

		/// <summary>IGrabber on the grabber strip at the top (when the instrument has one), IBody elsewhere inside, None outside.</summary>
		public virtual InstrRegionType QueryHitPointEx(Point point)
		{
			Rectangle r = ClientPosition;
			if (!r.Contains(point))
			{
				return InstrRegionType.None;
			}
			if (NeedsGrabber() && point.Y < r.Top + GrabberHeight)
			{
				return InstrRegionType.IGrabber;
			}
			return InstrRegionType.IBody;
		}

		/// <summary>What a drag started at point carries: a connectable instrument's selected variables, else the instrument.</summary>
		public IDragDataProvider[] GetContextRelatedDragDataProvider(Point point)
		{
			if (!ClientPosition.Contains(point))
			{
				return new IDragDataProvider[0];
			}
			if (this is IConnectableInstrument connectable)
			{
				return new IDragDataProvider[] { new VariableDragDataProvider(connectable.ConnectionObject.SelectedVariables) };
			}
			return new IDragDataProvider[] { this };
		}

		/// <summary>The instrument's own entries for a right-button drop: "Connect here" for variables it can take.</summary>
		public ContextMenuStrip GetContextMenuDragDrop(Point point, DragEventArgs e)
		{
			ContextMenuStrip menu = new ContextMenuStrip();
			IDataObject data = e?.Data;
			if (data != null && IsDropAllowed(data))
			{
				IVaVariableInfos variables = ReadVariables(data);
				ToolStripMenuItem connect = new ToolStripMenuItem("Connect here") { Name = "ConnectHere" };
				connect.Click += (sender, args) => ConnectDroppedVariables(variables);
				menu.Items.Add(connect);
			}
			return menu;
		}

		/// <summary>True when the data carries variables this instrument can connect.</summary>
		public bool IsDropAllowed(IDataObject data)
		{
			if (!IsActive || !(this is ConnectableInstrument connectable))
			{
				return false;
			}
			IVaVariableInfos variables = ReadVariables(data);
			return variables != null && variables.Any(connectable.Supports);
		}

		public void RestoreInvalidParent(IInstrumentCore parent)
		{
			this.parent = parent as InstrumentCore;
		}

		public void NotifyChildWindowsChanged()
		{
			container?.Invalidate();
		}

		/// <summary>Takes the size and the colours of source; the location stays.</summary>
		public void ApplyProperties(InstrumentCore source, bool a, bool b)
		{
			if (source == null || source == this)
			{
				return;
			}
			BackColor = source.BackColor;
			ForeColor = source.ForeColor;
			ClientPosition = new Rectangle(ClientPosition.Location, source.ClientPosition.Size);
			container?.Invalidate();
		}

		public void InitializeInstrumentScript(bool a, bool b)
		{
			if (script == null)
			{
				script = new InstrumentScriptData(this);
			}
		}

		public void OnDragEnter(DragEventArgs e)
		{
			OnDragOver(e);
		}

		public void OnDragOver(DragEventArgs e)
		{
			bool allowed = IsDropAllowed(e.Data);
			if (!allowed)
			{
				e.Effect = DragDropEffects.None;
			}
			else if ((e.AllowedEffect & DragDropEffects.Link) != 0)
			{
				e.Effect = DragDropEffects.Link;
			}
			else
			{
				e.Effect = e.AllowedEffect & DragDropEffects.Copy;
			}
			SetDropHighlight(allowed);
		}

		public void OnDragLeave(EventArgs e)
		{
			SetDropHighlight(false);
		}

		/// <summary>Dropped variables are connected; other data (not instruments) is kept in DroppedData.</summary>
		public void OnDragDrop(DragEventArgs e)
		{
			SetDropHighlight(false);
			IDataObject data = e.Data;
			if (data == null)
			{
				return;
			}
			IVaVariableInfos variables = ReadVariables(data);
			if (variables != null && variables.Count > 0)
			{
				ConnectDroppedVariables(variables);
				return;
			}
			string[] instrumentFormats =
			{
				ClipboardDataFormats.InstrumentSelectionData, ClipboardDataFormats.InstrumentSelectionReference,
				ClipboardDataFormats.InstrumentSelectorData, ClipboardDataFormats.LibraryElementData
			};
			string format = data.GetFormats().FirstOrDefault(f => !instrumentFormats.Contains(f));
			if (format != null)
			{
				droppedData = data.GetData(format);
				container?.Invalidate();
			}
		}

		internal static IVaVariableInfos ReadVariables(IDataObject data)
		{
			IVaVariableAccessManager manager = ServiceProvider.GetServiceFromServiceProvider<IVaVariableAccessManager>();
			if (manager == null || data == null)
			{
				return null;
			}
			try
			{
				return manager.GetVariableDataObject(data)?.VariableInfos;
			}
			catch (Exception)
			{
				return null;
			}
		}

		private void ConnectDroppedVariables(IVaVariableInfos variables)
		{
			if (!(this is IConnectableInstrument connectable) || variables == null)
			{
				return;
			}
			IConnectionModificationNotifier notifier = ServiceProvider.GetServiceFromServiceProvider<IConnectionModificationNotifier>();
			notifier?.StartConnectionModification(ConnectionModificationType.Add);
			connectable.ConnectionObject.ConnectWithVariables(variables);
			notifier?.EndConnectionModification(ConnectionModificationType.Add);
		}

		private void SetDropHighlight(bool on)
		{
			if (DropHighlight != on)
			{
				DropHighlight = on;
				container?.Invalidate();
			}
		}

		private void HideOwnMoveCursor()
		{
			resizeBorder?.HideMoveCursor();
		}

		internal IEnumerable<InstrumentCore> SelfAndDescendants()
		{
			yield return this;
			foreach (InstrumentCore child in childs.Items.ToArray())
			{
				foreach (InstrumentCore ic in child.SelfAndDescendants())
				{
					yield return ic;
				}
			}
		}

		/// <summary>Puts the instrument (and its children) into a layout; used when it is added or pasted.</summary>
		internal void Attach(InstrumentManager layout)
		{
			foreach (InstrumentCore ic in SelfAndDescendants())
			{
				ic.container = layout;
				ic.deleted = false;
			}
		}

		/// <summary>Gives the instrument and its children new unique IDs (a pasted copy is a new instrument).</summary>
		internal void AssignNewUniqueIds()
		{
			foreach (InstrumentCore ic in SelfAndDescendants())
			{
				ic.uniqueId = NewUniqueId();
			}
		}

		private static int NewUniqueId()
		{
			return System.Threading.Interlocked.Increment(ref lastUniqueId);
		}

		public override string ToString()
		{
			return Name + " #" + uniqueId;
		}
	}

	/// <summary>A group: its children are top-level instruments put together; its position is theirs plus a frame with a grabber strip.</summary>
	[Serializable]
	public class GroupInstrumentCore : InstrumentCore, IGroupInstrumentCore
	{
		private const int Margin = 4;

		public GroupInstrumentCore(string name, Rectangle clientPosition) : base(name, clientPosition)
		{
			Grabber = true;
			InstrumentAttributes = null;
			BackColor = Color.Transparent;
			ForeColor = Color.DimGray;
		}

		public bool IsValid => !IsDeleted && childs.Count > 0;

		public bool IsLayoutDragged { get; set; }

		/// <summary>Union of the children plus the frame; setting it moves and scales the children with it.</summary>
		public override Rectangle ClientPosition
		{
			get
			{
				if (childs.Count == 0)
				{
					return base.ClientPosition;
				}
				return Outer(ChildBounds());
			}
			set
			{
				if (childs.Count > 0)
				{
					Rectangle oldInner = ChildBounds();
					Rectangle newInner = Inner(value);
					foreach (InstrumentCore child in childs.Items.ToArray())
					{
						child.ClientPosition = Map(child.ClientPosition, oldInner, newInner);
					}
				}
				base.ClientPosition = value;
			}
		}

		public void AddChild(InstrumentCore child)
		{
			if (child == null || child == this)
			{
				return;
			}
			if (child.parent != null)
			{
				child.parent.childs.Remove(child);
			}
			else
			{
				child.Container?.RemoveToplevel(child);
			}
			child.parent = this;
			childs.Add(child);
			if (Container != null)
			{
				child.Attach(Container);
			}
			Container?.Invalidate();
		}

		/// <summary>Puts the children back where the group was (same z-order place, same parent) and removes the group.</summary>
		public void Ungroup()
		{
			InstrumentManager layout = Container;
			if (layout == null || IsDeleted)
			{
				return;
			}
			bool wasSelected = IsSelected();
			InstrumentCore[] children = childs.Items.ToArray();
			Deselect();
			List<InstrumentCore> list = parent != null ? parent.childs.Items : layout.ToplevelList.Items;
			int index = list.IndexOf(this);
			list.Remove(this);
			foreach (InstrumentCore child in children)
			{
				child.parent = parent;
				list.Insert(index++, child);
			}
			childs.Items.Clear();
			Delete();
			if (wasSelected)
			{
				foreach (InstrumentCore child in children)
				{
					child.Select(false, true);
				}
			}
			layout.Invalidate();
		}

		private Rectangle ChildBounds()
		{
			return Bounds(childs.Items);
		}

		private static Rectangle Bounds(IEnumerable<InstrumentCore> instruments)
		{
			Rectangle bounds = Rectangle.Empty;
			bool first = true;
			foreach (InstrumentCore ic in instruments)
			{
				bounds = first ? ic.ClientPosition : Rectangle.Union(bounds, ic.ClientPosition);
				first = false;
			}
			return bounds;
		}

		private static Rectangle Outer(Rectangle inner)
		{
			return Rectangle.FromLTRB(inner.Left - Margin, inner.Top - Margin - GrabberHeight, inner.Right + Margin, inner.Bottom + Margin);
		}

		private static Rectangle Inner(Rectangle outer)
		{
			return Rectangle.FromLTRB(outer.Left + Margin, outer.Top + Margin + GrabberHeight,
				Math.Max(outer.Left + Margin + 1, outer.Right - Margin), Math.Max(outer.Top + Margin + GrabberHeight + 1, outer.Bottom - Margin));
		}

		private static Rectangle Map(Rectangle r, Rectangle from, Rectangle to)
		{
			double sx = from.Width > 0 ? (double)to.Width / from.Width : 1.0;
			double sy = from.Height > 0 ? (double)to.Height / from.Height : 1.0;
			int left = to.Left + (int)Math.Round((r.Left - from.Left) * sx);
			int top = to.Top + (int)Math.Round((r.Top - from.Top) * sy);
			int right = to.Left + (int)Math.Round((r.Right - from.Left) * sx);
			int bottom = to.Top + (int)Math.Round((r.Bottom - from.Top) * sy);
			return Rectangle.FromLTRB(left, top, Math.Max(left + 1, right), Math.Max(top + 1, bottom));
		}
	}

	/// <summary>The eight resize handles around an instrument and its keyboard move cursor.</summary>
	public class InstrumentResizeBorder : IResizeBorder
	{
		public const int HandleSize = 7;
		private readonly InstrumentCore owner;

		public InstrumentResizeBorder(InstrumentCore owner)
		{
			this.owner = owner;
		}

		public bool MoveCursorVisible { get; private set; }
		public Rectangle MoveCursorRect { get; private set; }
		public InstrRegionType MoveCursorRegion { get; private set; }

		public void ShowMoveCursor(Rectangle rect, InstrRegionType region)
		{
			MoveCursorVisible = true;
			MoveCursorRect = rect;
			MoveCursorRegion = region;
			owner.Container?.Invalidate();
		}

		public void HideMoveCursor()
		{
			if (MoveCursorVisible)
			{
				MoveCursorVisible = false;
				owner.Container?.Invalidate();
			}
		}

		/// <summary>S* for the eight handles, SBody inside the instrument; with insideOnly false the frame band around the
		/// instrument also counts as the nearest edge or corner. None elsewhere.</summary>
		public InstrRegionType QueryHitPoint(Point point, bool insideOnly)
		{
			Rectangle r = owner.Position;
			foreach (KeyValuePair<InstrRegionType, Rectangle> handle in Handles(r))
			{
				if (handle.Value.Contains(point))
				{
					return handle.Key;
				}
			}
			if (r.Contains(point))
			{
				return InstrRegionType.SBody;
			}
			Rectangle band = r;
			band.Inflate(HandleSize / 2 + 1, HandleSize / 2 + 1);
			if (insideOnly || !band.Contains(point))
			{
				return InstrRegionType.None;
			}
			bool left = point.X < r.Left, right = point.X >= r.Right, top = point.Y < r.Top, bottom = point.Y >= r.Bottom;
			if (top)
			{
				return left ? InstrRegionType.STL : right ? InstrRegionType.STR : InstrRegionType.STop;
			}
			if (bottom)
			{
				return left ? InstrRegionType.SBL : right ? InstrRegionType.SBR : InstrRegionType.SBottom;
			}
			return left ? InstrRegionType.SLeft : InstrRegionType.SRight;
		}

		/// <summary>The eight handle squares centred on the corners and edge midpoints of r.</summary>
		public static IEnumerable<KeyValuePair<InstrRegionType, Rectangle>> Handles(Rectangle r)
		{
			int midX = r.Left + r.Width / 2, midY = r.Top + r.Height / 2;
			yield return Handle(InstrRegionType.STL, r.Left, r.Top);
			yield return Handle(InstrRegionType.STop, midX, r.Top);
			yield return Handle(InstrRegionType.STR, r.Right, r.Top);
			yield return Handle(InstrRegionType.SRight, r.Right, midY);
			yield return Handle(InstrRegionType.SBR, r.Right, r.Bottom);
			yield return Handle(InstrRegionType.SBottom, midX, r.Bottom);
			yield return Handle(InstrRegionType.SBL, r.Left, r.Bottom);
			yield return Handle(InstrRegionType.SLeft, r.Left, midY);
		}

		private static KeyValuePair<InstrRegionType, Rectangle> Handle(InstrRegionType region, int x, int y)
		{
			return new KeyValuePair<InstrRegionType, Rectangle>(region, new Rectangle(x - HandleSize / 2, y - HandleSize / 2, HandleSize, HandleSize));
		}
	}

	/// <summary>Marks an instrument as the sensitive (highlighted) drop region.</summary>
	public class InstrumentSensitiveRegion : ISensitiveRegion
	{
		private readonly InstrumentCore owner;
		private bool enabled;

		public InstrumentSensitiveRegion(InstrumentCore owner)
		{
			this.owner = owner;
		}

		public bool Enabled
		{
			get { return enabled; }
			set
			{
				enabled = value;
				owner.Container?.Invalidate();
			}
		}
	}

	/// <summary>An instrument's script text; ShowEditor opens a plain text window on it.</summary>
	[Serializable]
	public class InstrumentScriptData : IInstrumentScript
	{
		private readonly InstrumentCore owner;

		public InstrumentScriptData(InstrumentCore owner)
		{
			this.owner = owner;
			Text = "' Script of " + owner.Name + Environment.NewLine;
		}

		public string Text { get; set; }

		public void ShowEditor()
		{
			Form editor = new Form { Text = "Script - " + owner.Name, Size = new Size(420, 300), StartPosition = FormStartPosition.CenterScreen };
			TextBox box = new TextBox
			{
				Multiline = true,
				ScrollBars = ScrollBars.Both,
				AcceptsReturn = true,
				AcceptsTab = true,
				Dock = DockStyle.Fill,
				Font = new Font(FontFamily.GenericMonospace, 9f),
				Text = Text
			};
			box.TextChanged += (sender, e) => Text = box.Text;
			editor.Controls.Add(box);
			editor.Show();
		}
	}
}

namespace torneTec.Visualization.Instruments
{
	/// <summary>An instrument that connects variables.</summary>
	[Serializable]
	public class ConnectableInstrument : InstrumentCore, IConnectableInstrument
	{
		private readonly ConnectionObject connections;

		public ConnectableInstrument(string name, Rectangle clientPosition) : base(name, clientPosition)
		{
			connections = new ConnectionObject(this);
			InstrumentAttributes = new InstrumentAttributes();
		}

		public IConnectionObject ConnectionObject => connections;

		public bool ConnectionAssignmentEnabled { get; set; }

		public bool IsConnectionAssignmentEnabled()
		{
			return ConnectionAssignmentEnabled;
		}

		public override bool AddVariableEnabled
		{
			get
			{
				int max = InstrumentAttributes?.MaxConnections ?? 0;
				return IsActive && (max == -1 || connections.Connected.Count < max);
			}
		}

		/// <summary>The connected variables in order (no copy; for painting and serialization).</summary>
		internal IList<IVaVariableInfo> ConnectedList => connections.Connected;

		internal IList<IVaVariableInfo> ExplicitlySelectedList => connections.Selected;

		internal bool Supports(IVaVariableInfo variable)
		{
			return variable != null && Allows(InstrumentAttributes as InstrumentAttributes, variable, false);
		}

		internal bool SupportsAsMain(IVaVariableInfo variable)
		{
			return variable != null && Allows(InstrumentAttributes as InstrumentAttributes, variable, true);
		}

		private static bool Allows(InstrumentAttributes attributes, IVaVariableInfo variable, bool asMain)
		{
			if (attributes == null)
			{
				return true;
			}
			IEnumerable<VaVariableCharacteristicsConstants> characteristics = attributes.SupportedVariableCharacteristics?.VariableCharacteristics;
			if (asMain && attributes.SupportedMainVariable?.VariableCharacteristics?.Any() == true)
			{
				characteristics = attributes.SupportedMainVariable.VariableCharacteristics;
			}
			bool characteristicOk = characteristics == null || characteristics.Contains(variable.VariableCharacteristics);
			return characteristicOk && attributes.IsDataTypeSupported(variable.DataType);
		}
	}

	/// <summary>The variable connections of a connectable instrument. The variables are not serialized with the
	/// instrument; they travel through the ConnectionSerializer.</summary>
	[Serializable]
	public class ConnectionObject : IConnectionObject
	{
		private readonly ConnectableInstrument owner;
		[NonSerialized] private List<IVaVariableInfo> connected;
		[NonSerialized] private List<IVaVariableInfo> selected;

		public ConnectionObject(ConnectableInstrument owner)
		{
			this.owner = owner;
		}

		internal List<IVaVariableInfo> Connected => connected ??= new List<IVaVariableInfo>();
		internal List<IVaVariableInfo> Selected => selected ??= new List<IVaVariableInfo>();

		/// <summary>A new collection on each call (callers add to it or empty it).</summary>
		public IVaVariableInfos ConnectedVariables => new VaVariableInfos(Connected);

		/// <summary>The variables selected in the instrument; all connected ones when none is selected explicitly.</summary>
		public IVaVariableInfos SelectedVariables => new VaVariableInfos(Selected.Count > 0 ? Selected : Connected);

		public void SelectVariables(IEnumerable<IVaVariableInfo> variables)
		{
			Selected.Clear();
			if (variables != null)
			{
				Selected.AddRange(variables.Where(v => Connected.Contains(v)).Distinct());
			}
			owner.Container?.Invalidate();
		}

		public void ClearVariableSelection()
		{
			SelectVariables(null);
		}

		/// <summary>Connects the supported variables not yet connected; beyond MaxConnections the oldest connections go.</summary>
		public void ConnectWithVariables(IVaVariableInfos variables)
		{
			if (variables == null)
			{
				return;
			}
			foreach (IVaVariableInfo variable in variables.ToList())
			{
				if (!Connected.Contains(variable) && owner.Supports(variable))
				{
					Connected.Add(variable);
				}
			}
			int max = owner.InstrumentAttributes?.MaxConnections ?? -1;
			while (max >= 0 && Connected.Count > max)
			{
				Selected.Remove(Connected[0]);
				Connected.RemoveAt(0);
			}
			owner.Container?.Invalidate();
		}

		public bool VariablesAreSupportedAsMainVariable(IVaVariableInfos variables)
		{
			if (variables == null || variables.Count == 0)
			{
				return false;
			}
			int max = owner.InstrumentAttributes?.MaxConnections ?? -1;
			return (max == -1 || variables.Count <= max) && variables.All(owner.SupportsAsMain);
		}

		public void DisconnectSelectedVariables()
		{
			List<IVaVariableInfo> toRemove = Selected.Count > 0 ? Selected.ToList() : Connected.ToList();
			foreach (IVaVariableInfo variable in toRemove)
			{
				Connected.Remove(variable);
			}
			Selected.Clear();
			owner.Container?.Invalidate();
		}

		/// <summary>Switches every recorded variable to the target file; an empty target switches nothing.</summary>
		public void SwitchVariables(string target)
		{
			if (string.IsNullOrEmpty(target))
			{
				return;
			}
			foreach (VaRecordedVariableInfo recorded in Connected.OfType<VaRecordedVariableInfo>().ToList())
			{
				Switch(recorded, target);
			}
			owner.Container?.Invalidate();
		}

		/// <summary>Switches the variables of file source (empty = the current data) to target (empty = current).
		/// As in src's SwitchDataSourceProvider, a plain variable, or a recorded one without a file or with
		/// VaVariableCharacteristicRecordedSignal, belongs to the current data.</summary>
		public void SwitchVariables(string source, string target)
		{
			foreach (IVaVariableInfo variable in Connected.ToList())
			{
				IVaRecordedVariableInfo recorded = variable as IVaRecordedVariableInfo;
				string current = recorded == null || variable.VariableCharacteristics == VaVariableCharacteristicsConstants.VaVariableCharacteristicRecordedSignal
					? string.Empty : recorded.FileName ?? string.Empty;
				if (current == (source ?? string.Empty))
				{
					Switch(variable, target ?? string.Empty);
				}
			}
			owner.Container?.Invalidate();
		}

		/// <summary>Connects the browser's variable of the same name in target (recorded in that file, plain for the current
		/// data; a new recorded one if it has none) in place of variable; the shared variable itself keeps its file.</summary>
		private void Switch(IVaVariableInfo variable, string target)
		{
			IVaVariableInfo replacement = (ServiceProvider.GetServiceFromServiceProvider<IVaVariableAccessManager>() as VariableAccessManager)?.Variables
				.FirstOrDefault(v => v.Name == variable.Name && (v as IVaRecordedVariableInfo)?.FileName == (target.Length == 0 ? null : target))
				?? new VaRecordedVariableInfo(variable.Name, variable.DataType, variable.Value, target);
			Connected[Connected.IndexOf(variable)] = replacement;
			if (Selected.Contains(variable))
			{
				Selected[Selected.IndexOf(variable)] = replacement;
			}
		}
	}

	public interface IConnectableInstrument
	{
		IConnectionObject ConnectionObject { get; }
		bool IsConnectionAssignmentEnabled();
	}

	public interface IConnectionObject
	{
		IVaVariableInfos ConnectedVariables { get; }
		IVaVariableInfos SelectedVariables { get; }
		void SwitchVariables(string target);
		void SwitchVariables(string source, string target);
		void ConnectWithVariables(IVaVariableInfos variables);
		bool VariablesAreSupportedAsMainVariable(IVaVariableInfos variables);
		void DisconnectSelectedVariables();
	}

	public interface IGroupInstrumentCore
	{
	}

	public interface IInstrumentAttributes
	{
		bool SupportsChangeType { get; }
		int MaxConnections { get; }
	}

	/// <summary>What an instrument can connect: -1 = any number of connections; null sets = every characteristic / data type.</summary>
	[Serializable]
	public class InstrumentAttributes : IInstrumentAttributes
	{
		private readonly List<int> supportedDataTypes;

		public InstrumentAttributes(int maxConnections = -1, bool supportsChangeType = true,
			IEnumerable<VaVariableCharacteristicsConstants> mainVariable = null,
			IEnumerable<VaVariableCharacteristicsConstants> characteristics = null,
			IEnumerable<int> dataTypes = null)
		{
			MaxConnections = maxConnections;
			SupportsChangeType = supportsChangeType;
			SupportedVariableCharacteristics = new VariableCharacteristicsSet(characteristics ?? AllCharacteristics());
			SupportedMainVariable = new VariableCharacteristicsSet(mainVariable ?? SupportedVariableCharacteristics.VariableCharacteristics);
			supportedDataTypes = dataTypes?.ToList();
		}

		public bool SupportsChangeType { get; }
		public int MaxConnections { get; }
		public IVariableCharacteristicsSet SupportedMainVariable { get; set; }
		public IVariableCharacteristicsSet SupportedVariableCharacteristics { get; }

		/// <summary>The supported data types; null = all.</summary>
		public IEnumerable<int> SupportedDataTypes => supportedDataTypes;

		public bool IsDataTypeSupported(int dataType)
		{
			return supportedDataTypes == null || supportedDataTypes.Contains(dataType);
		}

		private static IEnumerable<VaVariableCharacteristicsConstants> AllCharacteristics()
		{
			return Enum.GetValues(typeof(VaVariableCharacteristicsConstants)).Cast<VaVariableCharacteristicsConstants>();
		}
	}

	public interface IVariableCharacteristicsSet
	{
		IEnumerable<VaVariableCharacteristicsConstants> VariableCharacteristics { get; }
	}

	[Serializable]
	public class VariableCharacteristicsSet : IVariableCharacteristicsSet
	{
		private readonly List<VaVariableCharacteristicsConstants> items;

		public VariableCharacteristicsSet(IEnumerable<VaVariableCharacteristicsConstants> characteristics)
		{
			items = characteristics?.Distinct().ToList() ?? new List<VaVariableCharacteristicsConstants>();
		}

		public IEnumerable<VaVariableCharacteristicsConstants> VariableCharacteristics => items;
	}
}

namespace torneTec.Visualization.Instruments.ArrayInstruments
{
	public interface IArrayInstrument
	{
	}
}
