// Stand-in for the host layout application: drag and drop (data formats and containers, drag data managers and mergers, drag image, drop extractors, connection assignment).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;

namespace torneTec.Visualization
{
	/// <summary>
	/// Connection assignment: an instrument whose IsConnectionAssignmentEnabled() is true receives drops
	/// through this wrapper, which hands every drag call on to the wrapped target.
	/// </summary>
	public class ConnectionAssignmentManager : System.Windows.Forms.IDropTarget
	{
		private ConnectionAssignmentManager(System.Windows.Forms.IDropTarget target)
		{
			Target = target;
		}

		public System.Windows.Forms.IDropTarget Target { get; }

		public static bool IsAssignmentPossible(System.Windows.Forms.IDropTarget target)
		{
			return target is IConnectableInstrument instrument && instrument.IsConnectionAssignmentEnabled();
		}

		public static System.Windows.Forms.IDropTarget Create(System.Windows.Forms.IDropTarget target)
		{
			return target == null || target is ConnectionAssignmentManager ? target : new ConnectionAssignmentManager(target);
		}

		public static bool IsConfigureConnectionAssignmentGroupPossible(ISelectionList selection)
		{
			return ConnectableInstruments(selection).Count >= 2;
		}

		public static void ConfigureConnectionAssignmentGroup(ISelectionList selection)
		{
			var names = ConnectableInstruments(selection).Select(i => i.Name);
			MessageBox.Show("Connection assignment group: " + string.Join(", ", names), "Connection Assignment");
		}

		private static List<InstrumentCore> ConnectableInstruments(ISelectionList selection)
		{
			return selection?.ToArray()?.Where(i => i is IConnectableInstrument).ToList() ?? new List<InstrumentCore>();
		}

		public void OnDragDrop(DragEventArgs e) { Target.OnDragDrop(e); }
		public void OnDragEnter(DragEventArgs e) { Target.OnDragEnter(e); }
		public void OnDragLeave(EventArgs e) { Target.OnDragLeave(e); }
		public void OnDragOver(DragEventArgs e) { Target.OnDragOver(e); }
	}

	public static class DataObjectTransport
	{
		/// <summary>True while the clipboard holds instruments that may be pasted.</summary>
		public static bool PasteAllowed { get; set; }
	}
}

namespace torneTec.Visualization.DragAndDrop
{
	/// <summary>The data object of every drag the host starts; under Mono the drop handlers get this object back.</summary>
	public class ClipboardDataContainer : DataObject, IClipboardDataContainer
	{
		public Point DraggingStartPoint { get; set; }
		public object DraggingStartContainer { get; set; }
		public IDragSource UsedDragSource { get; set; }
	}

	public static class ClipboardDataFormats
	{
		public const string InstrumentSelectionData = "UipHost.InstrumentSelectionData";
		public const string InstrumentSelectionReference = "UipHost.InstrumentSelectionReference";
		public const string InstrumentSelectorData = "UipHost.InstrumentSelectorData";
		public const string VariableDescription = "UipHost.VariableDescription";
		public const string MeasurementVariableDescription = "UipHost.MeasurementVariableDescription";
		public const string LibraryElementData = "UipHost.LibraryElementData";
		public const string LayoutGenerationData = "UipHost.LayoutGenerationData";
	}

	/// <summary>A data object handed to COM clients (a plain DataObject here; it is also a ComTypes.IDataObject).</summary>
	public class COMDataObject : DataObject
	{
	}

	public enum DragDataAlignment
	{
		None
	}

	public static class DragDataManager
	{
		/// <summary>
		/// Collects the drag data of the providers into one ClipboardDataContainer and starts the drag.
		/// Instruments are asked through their layout's DragDataProviderInstrument for formats and
		/// mergers; VariableDragDataProviders add their variables through the variable access manager.
		/// </summary>
		public static void DoDragDrop(Control control, IDragDataProvider[] providers)
		{
			// Mono keeps delivering mouse moves to the source while a drag runs; a second drag must not start inside it.
			if (IsDragging)
			{
				return;
			}
			var container = new ClipboardDataContainer();
			var mergers = new Dictionary<string, IDragDataMerger>();
			var variables = new VaVariableInfos();
			InstrumentManager layout = null;
			foreach (var provider in providers ?? new IDragDataProvider[0])
			{
				if (provider is InstrumentCore instrument)
				{
					layout = layout ?? instrument.Container;
					var source = instrument.Container?.DragDataProviderInstrument;
					if (source == null)
					{
						continue;
					}
					foreach (var format in source.GetSupportedDragFormats(instrument) ?? new string[0])
					{
						if (!mergers.TryGetValue(format, out var merger))
						{
							merger = source.CreateDragDataMerger(format);
							if (merger == null)
							{
								continue;
							}
							mergers.Add(format, merger);
						}
						source.InsertDragData(merger, instrument);
					}
				}
				else if (provider is VariableDragDataProvider variableProvider && variableProvider.Variables != null)
				{
					variables.AddRange(variableProvider.Variables);
				}
			}
			foreach (var merger in mergers.Values)
			{
				if (merger is DragDataMerger dataMerger)
				{
					dataMerger.MergeIntoDataObject(container);
				}
				else
				{
					container.SetData(merger.Format, merger);
				}
			}
			if (variables.Count > 0)
			{
				ServiceProvider.GetServiceFromServiceProvider<IVaVariableAccessManager>()?.FillDataObject(variables, container);
			}
			if (container.DraggingStartContainer == null)
			{
				container.DraggingStartContainer = layout;
			}
			if (control == null || container.GetFormats().Length == 0)
			{
				return;
			}
			IsDragging = true;
			try
			{
				LastEffect = control.DoDragDrop(container, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link | DragDropEffects.Scroll);
				if (LastEffect != DragDropEffects.None && Type.GetType("Mono.Runtime") != null)
				{
					// Mono's X11 drag may return before the target has handled the drop message; let it arrive
					// before the caller cleans up its drag state.
					DateTime until = DateTime.UtcNow.AddMilliseconds(300);
					while (DateTime.UtcNow < until)
					{
						Application.DoEvents();
						System.Threading.Thread.Sleep(10);
					}
				}
			}
			finally
			{
				IsDragging = false;
			}
		}

		/// <summary>True while DoDragDrop runs.</summary>
		public static bool IsDragging { get; private set; }

		/// <summary>The effect the last drag of DoDragDrop ended with.</summary>
		public static DragDropEffects LastEffect { get; private set; }
	}

	/// <summary>Collects the objects of one drag format; the subclass writes them into the data object.</summary>
	public abstract class DragDataMerger : IDragDataMerger
	{
		private readonly List<object> items = new List<object>();

		public abstract string Format { get; }
		public abstract void MergeIntoDataObject(DataObject dataObject);

		/// <summary>The appended objects, as object[].</summary>
		public object Data => items.ToArray();
		public int DataCount => items.Count;
		public void Append(object data) { items.Add(data); }
	}

	/// <summary>
	/// Outline of the dragged instruments. Rectangles are relative to Position; the layout's
	/// ContainerWindow paints the enabled images of its layout with PaintAll.
	/// </summary>
	public class DragImage : IDragImage, IDisposable
	{
		private const int Gap = 8;
		private static readonly List<DragImage> painted = new List<DragImage>();

		private InstrumentManager container;
		private Rectangle[] baseRectangles = new Rectangle[0];
		private Rectangle position;
		private bool enabled;
		private int multiply = 1;

		public InstrumentManager Container { set { container = value; } }

		/// <summary>rectangles in layout coordinates; register = paint this image while it is enabled.</summary>
		public void Initialize(Rectangle[] rectangles, bool register)
		{
			rectangles = rectangles ?? new Rectangle[0];
			Rectangle bounds = rectangles.Length == 0 ? Rectangle.Empty : rectangles.Aggregate(Rectangle.Union);
			baseRectangles = rectangles.Select(r => new Rectangle(r.X - bounds.X, r.Y - bounds.Y, r.Width, r.Height)).ToArray();
			StartPosition = bounds;
			position = bounds;
			lock (painted)
			{
				if (register && !painted.Contains(this))
				{
					painted.Add(this);
				}
			}
		}

		public Rectangle Position
		{
			get => position;
			set
			{
				if (position != value)
				{
					position = value;
					if (enabled)
					{
						Invalidate();
					}
				}
			}
		}

		public Rectangle StartPosition { get; private set; }

		public bool Enabled
		{
			get => enabled;
			set
			{
				if (enabled != value)
				{
					enabled = value;
					Invalidate();
				}
			}
		}

		/// <summary>The outlines relative to Position; with MultiplyAmmount n the set is repeated n times side by side.</summary>
		public Rectangle[] Rectangles
		{
			get
			{
				int width = baseRectangles.Length == 0 ? 0 : baseRectangles.Max(r => r.Right);
				var result = new List<Rectangle>();
				for (int k = 0; k < multiply; k++)
				{
					foreach (var r in baseRectangles)
					{
						result.Add(new Rectangle(r.X + k * (width + Gap), r.Y, r.Width, r.Height));
					}
				}
				return result.ToArray();
			}
		}

		public void Invalidate()
		{
			(container?.ContainerWindow as Control)?.Invalidate();
		}

		public DragDataAlignment Mode { set { } }

		public int MultiplyAmmount
		{
			set
			{
				int n = Math.Max(1, value);
				if (n != multiply)
				{
					multiply = n;
					Invalidate();
				}
			}
		}

		public void Dispose()
		{
			Enabled = false;
			lock (painted)
			{
				painted.Remove(this);
			}
		}

		/// <summary>Paints the enabled drag images of the layout (g in client coordinates).</summary>
		public static void PaintAll(InstrumentManager layout, Graphics g)
		{
			DragImage[] images;
			lock (painted)
			{
				images = painted.Where(i => i.enabled && i.container == layout).ToArray();
			}
			using (var pen = new Pen(Color.DimGray) { DashStyle = DashStyle.Dash })
			{
				foreach (var image in images)
				{
					foreach (var r in image.Rectangles)
					{
						g.DrawRectangle(pen, r.X + image.position.X, r.Y + image.position.Y, r.Width, r.Height);
					}
				}
			}
		}
	}

	public interface IClipboardDataContainer
	{
		Point DraggingStartPoint { get; set; }
		object DraggingStartContainer { get; }
	}

	public interface IDragDataMerger
	{
		string Format { get; }
		void Append(object data);
	}

	public interface IDragDataProvider
	{

	}

	/// <summary>The layout's drag data source for instruments (src: DragAndDropManager).</summary>
	public interface IDragDataProviderInstrument
	{
		IDragDataMerger CreateDragDataMerger(string format);
		string[] GetSupportedDragFormats(object instrument);
		void InsertDragData(IDragDataMerger data, object instrument);
	}

	/// <summary>Drag data of variables (e.g. an instrument's connected variables).</summary>
	public class VariableDragDataProvider : IDragDataProvider
	{
		public VariableDragDataProvider(IVaVariableInfos variables)
		{
			Variables = variables == null ? null : new VaVariableInfos(variables);
		}

		public IVaVariableInfos Variables { get; }
	}

	public interface IDragImage
	{
		Rectangle Position { get; set; }
		Rectangle StartPosition { get; }
		bool Enabled { get; set; }
		Rectangle[] Rectangles { get; }
		void Invalidate();
		DragDataAlignment Mode { set; }
		int MultiplyAmmount { set; }
	}

	public interface IDropDataExtractor
	{
		bool ISupported(DataObject data);
		List<ILibraryElement> GetLibraryElements(DataObject data);
	}

	public interface IDropDataExtractorCollection
	{
		IEnumerable<IDropDataExtractor> Items { get; }
	}

	public class DropDataExtractorCollection : IDropDataExtractorCollection
	{
		public List<IDropDataExtractor> Items { get; } = new List<IDropDataExtractor>();

		IEnumerable<IDropDataExtractor> IDropDataExtractorCollection.Items => Items;
	}

	/// <summary>Accepts dropped text and offers the given elements that take string values.</summary>
	public class TextDropDataExtractor : IDropDataExtractor
	{
		public TextDropDataExtractor(params ILibraryElement[] elements)
		{
			Elements = new List<ILibraryElement>(elements ?? new ILibraryElement[0]);
		}

		public List<ILibraryElement> Elements { get; }

		public bool ISupported(DataObject data)
		{
			return data != null && (data.GetDataPresent(DataFormats.UnicodeText) || data.GetDataPresent(DataFormats.Text)
				|| data.GetDataPresent(DataFormats.StringFormat));
		}

		public List<ILibraryElement> GetLibraryElements(DataObject data)
		{
			return ISupported(data) ? Elements.Where(e => e.IsDataTypeSupported(VaDataType.String)).ToList() : new List<ILibraryElement>();
		}
	}

	public interface IInstrumentClipboardData
	{
		int Count { get; }
		IInstrumentData GetItem(int index);
	}

	public interface IInstrumentData
	{
		Stream ManagedStream { get; }
		Rectangle Position { get; }
	}

	/// <summary>Serialized instruments (or library elements) of one format, with their connections.</summary>
	[Serializable]
	public class InstrumentClipboardData : IInstrumentClipboardData
	{
		private readonly List<InstrumentData> items = new List<InstrumentData>();
		private byte[] connectionBytes;
		[NonSerialized] private MultiAccessStream connectionStream;

		public InstrumentClipboardData(string format)
		{
			Format = format;
		}

		public string Format { get; }

		/// <summary>A copy of the stream given (read from its start); the same stream object on every get.</summary>
		public Stream ConnectionStream
		{
			get
			{
				if (connectionStream == null && connectionBytes != null)
				{
					connectionStream = new MultiAccessStream(connectionBytes);
				}
				return connectionStream;
			}
			set
			{
				connectionBytes = MultiAccessStream.ReadAll(value);
				connectionStream = null;
			}
		}

		public void AddItem(InstrumentData data) { items.Add(data); }
		public IInstrumentData GetItem(int index) { return items[index]; }
		public int Count => items.Count;
	}

	[Serializable]
	public class InstrumentData : IInstrumentData
	{
		private readonly byte[] bytes;
		[NonSerialized] private MultiAccessStream stream;

		/// <summary>Keeps a copy of stream's content; n is not used.</summary>
		public InstrumentData(MultiAccessStream stream, Rectangle position, int n)
		{
			bytes = MultiAccessStream.ReadAll(stream);
			Position = position;
		}

		/// <summary>The content, from its start; the same stream object on every get.</summary>
		public Stream ManagedStream
		{
			get
			{
				if (stream == null && bytes != null)
				{
					stream = new MultiAccessStream(bytes);
				}
				return stream;
			}
		}

		public Rectangle Position { get; }
	}

	/// <summary>Plain generation of a small layout part: count instruments of one element in a row.</summary>
	[Serializable]
	public class LayoutGenerationDragDropInfo
	{
		private readonly ILibraryElement element;
		private readonly int count;

		public LayoutGenerationDragDropInfo(string name, ILibraryElement element, int count)
		{
			Name = name;
			this.element = element;
			this.count = count;
		}

		public string Name { get; }

		/// <summary>at: top-left of the first instrument in layout content coordinates.</summary>
		public void Generate(InstrumentManager layout, Point at)
		{
			if (layout == null || element == null)
			{
				return;
			}
			int x = at.X;
			for (int i = 0; i < count; i++)
			{
				element.CreateInstrument(layout, new Rectangle(new Point(x, at.Y), element.DefaultSize));
				x += element.DefaultSize.Width + layout.GridSize;
			}
		}

		public override string ToString() => Name;
	}

	[Serializable]
	public class MultiAccessStream : MemoryStream
	{
		public MultiAccessStream() { }

		public MultiAccessStream(byte[] content)
		{
			Write(content, 0, content.Length);
			Position = 0;
		}

		/// <summary>The whole content of a stream (null for null), without moving it.</summary>
		public static byte[] ReadAll(Stream stream)
		{
			if (stream == null)
			{
				return null;
			}
			if (stream is MemoryStream memory)
			{
				return memory.ToArray();
			}
			long position = stream.CanSeek ? stream.Position : 0;
			var copy = new MemoryStream();
			if (stream.CanSeek)
			{
				stream.Position = 0;
			}
			stream.CopyTo(copy);
			if (stream.CanSeek)
			{
				stream.Position = position;
			}
			return copy.ToArray();
		}
	}

	public interface IDragSource
	{
		void NotifyDropEffect(DragDropEffects effect);
	}
}
