// Stand-in for the host layout application: instrument library (library elements, default instruments, instrument selector).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;
using eu.auto.common.Layouting.LibraryMgmtInterfaces;

namespace torneTec.Visualization
{
	[Serializable]
	public abstract class CustomLibraryElement : ILibraryElement
	{
		public abstract string DisplayName { get; }
		public abstract bool IsMainVariableSupported(int characteristics);
		public abstract bool IsDataTypeSupported(int dataType);
		public abstract Size DefaultSize { get; }
		public abstract object CreateInstrument(InstrumentManager container, Rectangle rect, object x = null);
		public abstract int MaxConnections { get; }
		public abstract string RequiredArrayInstrument { get; }
		public abstract object Icon { get; }
	}

	/// <summary>An instrument type of the library: creates framed instruments, connectable or not.</summary>
	[Serializable]
	public class LibraryElement : CustomLibraryElement
	{
		private readonly string displayName;
		private readonly Size defaultSize;
		private readonly int maxConnections;

		public LibraryElement(string displayName, Size defaultSize, bool connectable = true, int maxConnections = -1)
		{
			this.displayName = displayName;
			this.defaultSize = defaultSize;
			this.maxConnections = maxConnections;
			Connectable = connectable;
		}

		/// <summary>VaDataType codes the element accepts.</summary>
		public List<int> SupportedDataTypes { get; } = new List<int> { VaDataType.Double, VaDataType.Int, VaDataType.Bool, VaDataType.String };

		public List<VaVariableCharacteristicsConstants> SupportedCharacteristics { get; } = new List<VaVariableCharacteristicsConstants>
		{
			VaVariableCharacteristicsConstants.vaScalarVariable,
			VaVariableCharacteristicsConstants.VaVariableCharacteristicRecordedSignal
		};

		public bool Connectable { get; }

		public override string DisplayName => displayName;
		public override Size DefaultSize => defaultSize;
		public override int MaxConnections => maxConnections;

		private string requiredArrayInstrument;
		public override string RequiredArrayInstrument => requiredArrayInstrument;
		public void SetRequiredArrayInstrument(string name) { requiredArrayInstrument = name; }

		private object icon;
		public override object Icon => icon;
		public void SetIcon(object value) { icon = value; }

		public override bool IsMainVariableSupported(int characteristics)
		{
			return Connectable && SupportedCharacteristics.Contains((VaVariableCharacteristicsConstants)characteristics);
		}

		public override bool IsDataTypeSupported(int dataType)
		{
			return Connectable && SupportedDataTypes.Contains(dataType);
		}

		public override object CreateInstrument(InstrumentManager container, Rectangle rect, object x = null)
		{
			if (container == null)
			{
				return null;
			}
			string name = DisplayName + " " + (HighestNumber(container.ToplevelInstruments) + 1);
			InstrumentCore instrument = Connectable ? new ConnectableInstrument(name, rect) : new InstrumentCore(name, rect);
			if (Connectable)
			{
				instrument.InstrumentAttributes = new InstrumentAttributes(MaxConnections, supportsChangeType: true,
					mainVariable: SupportedCharacteristics, characteristics: SupportedCharacteristics, dataTypes: SupportedDataTypes);
			}
			container.AddInstrument(instrument);
			return instrument;
		}

		/// <summary>Highest n of the instruments named "DisplayName n" in the list and below.</summary>
		private int HighestNumber(System.Collections.IEnumerable instruments)
		{
			int highest = 0;
			string prefix = DisplayName + " ";
			foreach (var instrument in (instruments ?? new object[0]).OfType<InstrumentCore>())
			{
				if (instrument.Name != null && instrument.Name.StartsWith(prefix, StringComparison.Ordinal)
					&& int.TryParse(instrument.Name.Substring(prefix.Length), out int n))
				{
					highest = Math.Max(highest, n);
				}
				highest = Math.Max(highest, HighestNumber(instrument.Childs));
			}
			return highest;
		}

		public override string ToString() => DisplayName;
	}

	public interface IDefaultInstrumentsUDO
	{
		ILibraryElement GetDefaultInstrument(IVaVariableInfo varInfo);
	}

	public interface IInstrumentSelector
	{
		bool SelectionPinned { get; }
		bool ShowDefaultDropList { get; set; }
		List<ILibraryElement> FavoriteInstruments { get; }
		IEnumerable<IInstrumentLibrary> CustomCategories { get; }
		ILibraryElement GetSelectedInstrument();
		void ClearSelection();
	}

	public interface ILibraryElement
	{
		string DisplayName { get; }
		bool IsMainVariableSupported(int characteristics);
		bool IsDataTypeSupported(int dataType);
		Size DefaultSize { get; }
		object CreateInstrument(InstrumentManager container, Rectangle rect, object x = null);
		int MaxConnections { get; }
		string RequiredArrayInstrument { get; }
		object Icon { get; }
	}

	/// <summary>The host's library service: the default instrument of each kind of variable.</summary>
	public class LibraryManager : ILibraryManager
	{
		public LibraryManager()
		{
			DefaultInstrumentsUDO = new DefaultInstruments(this);
		}

		public Dictionary<int, ILibraryElement> DefaultByDataType { get; } = new Dictionary<int, ILibraryElement>();

		/// <summary>Wins over DefaultByDataType (e.g. vaArrayVariable -> a table element).</summary>
		public Dictionary<VaVariableCharacteristicsConstants, ILibraryElement> DefaultByCharacteristics { get; } = new Dictionary<VaVariableCharacteristicsConstants, ILibraryElement>();

		public IDefaultInstrumentsUDO DefaultInstrumentsUDO { get; }

		private class DefaultInstruments : IDefaultInstrumentsUDO
		{
			private readonly LibraryManager owner;

			public DefaultInstruments(LibraryManager owner) { this.owner = owner; }

			public ILibraryElement GetDefaultInstrument(IVaVariableInfo varInfo)
			{
				if (varInfo == null)
				{
					return null;
				}
				if (owner.DefaultByCharacteristics.TryGetValue(varInfo.VariableCharacteristics, out var byCharacteristics))
				{
					return byCharacteristics;
				}
				owner.DefaultByDataType.TryGetValue(varInfo.DataType, out var byType);
				return byType;
			}
		}
	}

	/// <summary>The host's instrument selector: favourites, categories and the element currently chosen.</summary>
	public class InstrumentSelector : IInstrumentSelector
	{
		private ILibraryElement selectedElement;

		public List<ILibraryElement> FavoriteInstruments { get; } = new List<ILibraryElement>();

		public List<IInstrumentLibrary> CustomCategories { get; } = new List<IInstrumentLibrary>();

		IEnumerable<IInstrumentLibrary> IInstrumentSelector.CustomCategories => CustomCategories;

		public bool ShowDefaultDropList { get; set; }

		/// <summary>A pinned selection stays after an element was placed.</summary>
		public bool SelectionPinned { get; set; }

		public event EventHandler SelectedElementChanged;

		public ILibraryElement SelectedElement
		{
			get => selectedElement;
			set
			{
				if (selectedElement == value)
				{
					return;
				}
				selectedElement = value;
				SelectedElementChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public ILibraryElement GetSelectedInstrument() => SelectedElement;

		public void ClearSelection() { SelectedElement = null; }

		/// <summary>Drag data of one element: the serialized element under LibraryElementData, its name under InstrumentSelectorData.</summary>
		public ClipboardDataContainer CreateDragData(ILibraryElement element)
		{
			var stream = new MultiAccessStream();
			new BinaryFormatter { AssemblyFormat = FormatterAssemblyStyle.Simple }.Serialize(stream, element);
			stream.Position = 0;
			var data = new InstrumentClipboardData(ClipboardDataFormats.LibraryElementData);
			data.AddItem(new InstrumentData(stream, new Rectangle(Point.Empty, element.DefaultSize), 0));
			var container = new ClipboardDataContainer();
			container.SetData(ClipboardDataFormats.LibraryElementData, data);
			container.SetData(ClipboardDataFormats.InstrumentSelectorData, element.DisplayName);
			return container;
		}
	}
}

namespace torneTec.Visualization.Instruments
{
	public interface IInstrumentIcon
	{
		Icon Icon { get; }
	}

	public interface IInstrumentLibrary
	{
		string Name { get; }
		ILibraryElement[] LibraryElements { get; }
	}

	public class InstrumentLibrary : IInstrumentLibrary
	{
		public InstrumentLibrary(string name, params ILibraryElement[] elements)
		{
			Name = name;
			LibraryElements = elements ?? new ILibraryElement[0];
		}

		public string Name { get; }
		public ILibraryElement[] LibraryElements { get; }
	}
}
