// Stand-in for the host layout application: variable access (variables, the variable browser's manager, add-variable dialog).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using torneTec.Common.DataTypes;
using torneTec.Visualization.DragAndDrop;

namespace torneTec.Common.VariableAccessLib
{
	/// <summary>Codes of IVaVariableInfo.DataType.</summary>
	public static class VaDataType
	{
		public const int Double = 0;
		public const int Int = 1;
		public const int Bool = 2;
		public const int String = 3;
	}

	[Serializable]
	public class VaVariableInfo : IVaVariableInfo
	{
		public VaVariableInfo(string name, int dataType, VaVariableCharacteristicsConstants characteristics, object value)
		{
			Name = name;
			DataType = dataType;
			VariableCharacteristics = characteristics;
			Value = value;
		}

		public string Name { get; }
		public int DataType { get; }
		public VaVariableCharacteristicsConstants VariableCharacteristics { get; }
		public object Value { get; set; }

		public override string ToString() => Name;
	}

	[Serializable]
	public class VaRecordedVariableInfo : VaVariableInfo, IVaRecordedVariableInfo
	{
		public VaRecordedVariableInfo(string name, int dataType, object value, string fileName)
			: base(name, dataType, VaVariableCharacteristicsConstants.vaScalarVariable, value)
		{
			FileName = fileName;
		}

		public string FileName { get; set; }

		public override string ToString() => string.IsNullOrEmpty(FileName) ? Name : Name + " [" + FileName + "]";
	}

	[Serializable]
	public class VaVariableInfos : List<IVaVariableInfo>, IVaVariableInfos
	{
		public VaVariableInfos() { }
		public VaVariableInfos(IEnumerable<IVaVariableInfo> infos) : base(infos) { }
		public IVaVariableInfo Item(int index) { return this[index]; }
		public void Remove(int index) { RemoveAt(index); }
	}

	/// <summary>The variables of one data object, grouped by their characteristics.</summary>
	[Serializable]
	public class VaVariableGroups : List<VaVariableInfos>, IVaVariableGroups
	{
		public VaVariableGroups(IEnumerable<IVaVariableInfo> infos)
		{
			foreach (var group in infos.GroupBy(v => v.VariableCharacteristics))
			{
				Add(new VaVariableInfos(group));
			}
		}
	}

	public class VaVariableDataObject : IVaVariableDataObject
	{
		private readonly List<IVaVariableInfo> infos;

		public VaVariableDataObject(IEnumerable<IVaVariableInfo> infos)
		{
			this.infos = infos.ToList();
		}

		public IVaVariableGroups VariableGroups => new VaVariableGroups(infos);

		public IVaVariableInfos VariableInfos => new VaVariableInfos(infos);

		/// <summary>distinct: each variable once (by reference); recordedOnly: only recorded variables.</summary>
		public IEnumerable<IVaVariableInfo> ExtractVariableInfos(bool distinct, bool recordedOnly)
		{
			IEnumerable<IVaVariableInfo> result = infos;
			if (recordedOnly)
			{
				result = result.Where(v => v is IVaRecordedVariableInfo);
			}
			if (distinct)
			{
				result = result.Distinct();
			}
			return result.ToList();
		}
	}

	public interface IVaRecordedVariableInfo : IVaVariableInfo
	{
		string FileName { get; }
	}

	public interface IVaVariableAccessManager
	{
		void FillDataObject(IVaVariableInfos variables, object dataObject);
		IVaVariableDataObject GetVariableDataObject(object dataObject);
		IVaVariableSelection VariableSelection { get; }
		IStrings RecordedDataItemNames { get; }
		IVaVariableInfos ShowAddVariableDialog(List<VaVariableCharacteristicsConstants> a, List<VaVariableCharacteristicsConstants> b, bool c, bool d, bool e, bool f);
	}

	public interface IVaVariableDataObject
	{
		IVaVariableGroups VariableGroups { get; }
		IVaVariableInfos VariableInfos { get; }
		IEnumerable<IVaVariableInfo> ExtractVariableInfos(bool a, bool b);
	}

	public interface IVaVariableGroups
	{

	}

	public interface IVaVariableInfo
	{
		string Name { get; }
		object Value { get; set; }
		VaVariableCharacteristicsConstants VariableCharacteristics { get; }
		int DataType { get; }
	}

	public interface IVaVariableInfos : IEnumerable<IVaVariableInfo>
	{
		int Count { get; }
		IVaVariableInfo Item(int index);
		void Add(IVaVariableInfo info);
		void Remove(int index);
	}

	public enum VaVariableCharacteristicsConstants
	{
		vaScalarVariable,
		vaArrayVariable,
		vaStructureVariable,
		VaVariableCharacteristicRecordedSignal
	}

	public interface IVaVariableSelection
	{
		void SelectVariables(IVaVariableInfos variables);
		void ClearGUISelection();
	}

	/// <summary>
	/// The variable browser's side of the host: its variables, its selection, and the transport of
	/// variables in data objects (format ClipboardDataFormats.VariableDescription).
	/// </summary>
	public class VariableAccessManager : IVaVariableAccessManager, IVaVariableSelection
	{
		public VaVariableInfos Variables { get; } = new VaVariableInfos();

		public List<string> RecordedFiles { get; } = new List<string>();

		public VaVariableInfos SelectedVariables { get; } = new VaVariableInfos();

		public event EventHandler SelectionChanged;

		public IVaVariableSelection VariableSelection => this;

		public IStrings RecordedDataItemNames
		{
			get
			{
				var names = new Strings(RecordedFiles);
				foreach (var recorded in Variables.OfType<IVaRecordedVariableInfo>())
				{
					if (!string.IsNullOrEmpty(recorded.FileName) && !names.Contains(recorded.FileName))
					{
						names.Add(recorded.FileName);
					}
				}
				return names;
			}
		}

		public void FillDataObject(IVaVariableInfos variables, object dataObject)
		{
			if (variables == null || !(dataObject is IDataObject data))
			{
				return;
			}
			data.SetData(ClipboardDataFormats.VariableDescription, new VaVariableInfos(variables));
		}

		public IVaVariableDataObject GetVariableDataObject(object dataObject)
		{
			IDataObject data = dataObject as IDataObject;
			if (data == null && dataObject is System.Runtime.InteropServices.ComTypes.IDataObject)
			{
				data = new DataObject(dataObject);
			}
			if (data == null || !data.GetDataPresent(ClipboardDataFormats.VariableDescription))
			{
				return null;
			}
			if (!(data.GetData(ClipboardDataFormats.VariableDescription) is IEnumerable<IVaVariableInfo> stored))
			{
				return null;
			}
			return new VaVariableDataObject(stored.Select(Resolve));
		}

		/// <summary>A variable that went through serialization becomes the browser's own object again.</summary>
		private IVaVariableInfo Resolve(IVaVariableInfo info)
		{
			if (Variables.Contains(info))
			{
				return info;
			}
			string file = (info as IVaRecordedVariableInfo)?.FileName;
			return Variables.FirstOrDefault(v => v.Name == info.Name
				&& v.GetType() == info.GetType()
				&& (v as IVaRecordedVariableInfo)?.FileName == file) ?? info;
		}

		public void SelectVariables(IVaVariableInfos variables)
		{
			// only the browser's own variables can be selected in it
			var wanted = variables == null ? new List<IVaVariableInfo>() : variables.Select(Resolve).Where(Variables.Contains).Distinct().ToList();
			if (wanted.SequenceEqual(SelectedVariables))
			{
				return;
			}
			SelectedVariables.Clear();
			SelectedVariables.AddRange(wanted);
			SelectionChanged?.Invoke(this, EventArgs.Empty);
		}

		public void ClearGUISelection()
		{
			if (SelectedVariables.Count == 0)
			{
				return;
			}
			SelectedVariables.Clear();
			SelectionChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Shows the browser's variables whose characteristics are in either filter; returns those the user
		/// picked (null when cancelled).
		/// </summary>
		public IVaVariableInfos ShowAddVariableDialog(List<VaVariableCharacteristicsConstants> mainFilter, List<VaVariableCharacteristicsConstants> filter, bool singleSelection, bool d, bool e, bool f)
		{
			var candidates = Variables.Where(v => (mainFilter != null && mainFilter.Contains(v.VariableCharacteristics))
				|| (filter != null && filter.Contains(v.VariableCharacteristics))).ToList();
			using (var dialog = new AddVariableDialog(candidates, singleSelection))
			{
				if (dialog.ShowDialog() != DialogResult.OK)
				{
					return null;
				}
				return new VaVariableInfos(dialog.VariableList.SelectedItems.Cast<IVaVariableInfo>());
			}
		}
	}

	/// <summary>Lists variables; OK returns the selected ones.</summary>
	public class AddVariableDialog : Form
	{
		public ListBox VariableList { get; } = new ListBox();
		public Button OkButton { get; } = new Button();
		public Button CancelDialogButton { get; } = new Button();

		public AddVariableDialog(IEnumerable<IVaVariableInfo> variables, bool singleSelection)
		{
			Text = "Add Variables";
			ClientSize = new Size(300, 260);
			StartPosition = FormStartPosition.CenterScreen;
			VariableList.SetBounds(8, 8, 284, 210);
			VariableList.SelectionMode = singleSelection ? SelectionMode.One : SelectionMode.MultiExtended;
			foreach (var v in variables)
			{
				VariableList.Items.Add(v);
			}
			OkButton.Text = "OK";
			OkButton.DialogResult = DialogResult.OK;
			OkButton.SetBounds(136, 226, 75, 26);
			CancelDialogButton.Text = "Cancel";
			CancelDialogButton.DialogResult = DialogResult.Cancel;
			CancelDialogButton.SetBounds(217, 226, 75, 26);
			Controls.Add(VariableList);
			Controls.Add(OkButton);
			Controls.Add(CancelDialogButton);
			AcceptButton = OkButton;
			CancelButton = CancelDialogButton;
		}
	}

	public static class VaVariableInfosConversions
	{
		public static IVaVariableInfos ToVariableInfos(this IEnumerable<IVaVariableInfo> infos)
		{
			return new VaVariableInfos(infos ?? Enumerable.Empty<IVaVariableInfo>());
		}
	}
}

namespace torneTec.Common.VariableAccessLib.Description
{
	public static class VaVariableInfosEnumerableExtensions
	{
		public static IEnumerable<IVaVariableInfo> ToEnumerable(this IVaVariableInfos infos)
		{
			return infos == null ? Enumerable.Empty<IVaVariableInfo>() : infos.ToList();
		}
	}
}

namespace torneTec.ControlDesk.VariableAccessManager
{
	public interface IVariablePathSerialization
	{
		bool IsMappingVariableInfo { get; }
		bool IsMappingResolvedToVariable { get; }
	}
}
