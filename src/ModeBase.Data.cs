using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using torneTec.Common.UndoService;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.DragAndDrop;
using torneTec.Visualization.Instruments;
using torneTec.Visualization.Layouter._internal;
using UipBase.Properties;

namespace torneTec.Visualization.Layouter;

public abstract partial class ModeBase
{
	/// <summary>
	/// Instruments are on the clipboard and the rules allow pasting them.
	/// </summary>
	internal bool IsPasteInstrumentsSupported
	{
		get
		{
			return Rules?.IsPasteAllowed() == true && Clipboard.ContainsData(ClipboardDataFormats.InstrumentSelectionData);
		}
	}

	/// <summary>
	/// As <see cref="IsPasteInstrumentsSupported"/>, and the clipboard's instruments carry their
	/// connections.
	/// </summary>
	internal bool IsPasteWithConnectionsSupported
	{
		get
		{
			return IsPasteInstrumentsSupported && (Clipboard.GetData(ClipboardDataFormats.InstrumentSelectionData) as InstrumentClipboardData)?.ConnectionStream != null;
		}
	}

	/// <summary>
	/// Variables are on the clipboard and the rules allow pasting them.
	/// </summary>
	internal bool IsPasteVariableSupported
	{
		get
		{
			return Rules?.IsVariablePasteAllowed() == true && VariableHelpers.GetVarInfosFromClipboard()?.Count > 0;
		}
	}

	/// <summary>
	/// The clicked instruments become the selection; the modes then give them the properties of the
	/// apply-properties source.
	/// </summary>
	protected virtual void ApplyProperties(InstrumentCore[] instruments)
	{
		Container_Int.Selection.DeselectAll();
		foreach (InstrumentCore instrument in instruments)
		{
			instrument.Select(processParents: false);
		}
		TryUpdatePropertyGrid();
	}

	/// <summary>
	/// Pastes the clipboard's instruments with their top left corner at <paramref name="p"/> (layout
	/// content coordinates) as one undo record.
	/// </summary>
	internal void PasteInstruments(bool pasteConnections, string undoText, Point p)
	{
		IDataObject data = Clipboard.GetDataObject();
		if (data != null)
		{
			IUndoStack undoStack = Container_Int.StartUndoStack(undoText);
			PasteDataObject(data, pasteConnections, p);
			undoStack?.StopRecording();
		}
	}

	/// <summary>
	/// Adds copies of the instruments of a data object to the layout, with their top left corner at
	/// <paramref name="location"/> (layout content coordinates), and selects them.
	/// </summary>
	/// <remarks>
	/// Instrument data (a copy) is taken as it is. A drag from another layout carries the instruments
	/// themselves (<see cref="DragDataMergerInstrumentSelectionReference"/>); they are serialized
	/// from their layout the way a drag of instrument data is.
	/// </remarks>
	internal void PasteDataObject(IDataObject data, bool withConnections, Point location)
	{
		InstrumentClipboardData clipboardData = data.GetData(ClipboardDataFormats.InstrumentSelectionData) as InstrumentClipboardData;
		if (clipboardData == null && data.GetData(ClipboardDataFormats.InstrumentSelectionReference) is DragDataMergerInstrumentSelectionReference reference && (data as IClipboardDataContainer)?.DraggingStartContainer is InstrumentManager startContainer)
		{
			DragDataMergerInstrumentSelection merger = new DragDataMergerInstrumentSelection(startContainer, Point.Empty);
			foreach (object instrument in (object[])reference.Data)
			{
				merger.Append(instrument);
			}
			DataObject dataObject = new DataObject();
			merger.MergeIntoDataObject(dataObject);
			clipboardData = dataObject.GetData(ClipboardDataFormats.InstrumentSelectionData) as InstrumentClipboardData;
		}
		if (clipboardData == null || clipboardData.Count == 0)
		{
			return;
		}
		IInstrumentData instrumentData = clipboardData.GetItem(0);
		InstrumentCore[] instruments = Container_Int.DeserializeList(instrumentData.ManagedStream, withConnections ? clipboardData.ConnectionStream : null);
		Container_Int.Selection.DeselectAll();
		foreach (InstrumentCore instrument in instruments.Where(i => i.Parent == null))
		{
			Rectangle position = instrument.ClientPosition;
			position.Offset(location.X - instrumentData.Position.X, location.Y - instrumentData.Position.Y);
			instrument.ClientPosition = position;
			instrument.Select(processParents: false);
		}
		Container_Int.Invalidate();
		TryUpdatePropertyGrid();
	}

	/// <summary>
	/// Connects the clipboard's variables to the primary selected instrument, as its context menu's
	/// paste item does.
	/// </summary>
	protected void PasteVariablesOnInstrument()
	{
		ClickVariablesItemOfPrimaryInstrument("toolStripMenuItemPasteVariables");
	}

	/// <summary>
	/// Drops the clipboard's variables on the layout at the mouse position as a drop of variables
	/// does: with the default instrument, or through the drop list.
	/// </summary>
	protected void PasteVariablesOnLayout()
	{
		if (!IsPasteVariableSupported)
		{
			return;
		}
		IVaVariableInfos variableInfos = DragAndDropManager.GetVariableInfos(Clipboard.GetDataObject());
		if (variableInfos != null && variableInfos.Count > 0)
		{
			ILibraryElement defaultInstrument = DragAndDropManager.GetDefaultInstrument(variableInfos);
			if (defaultInstrument == null || InstrumentSelector?.ShowDefaultDropList == true)
			{
				DragAndDropManager.ShowDropList(defaultInstrument, variableInfos);
			}
			else
			{
				DragAndDropManager.DropWithDefaultInstrument(defaultInstrument);
			}
		}
	}

	/// <summary>
	/// Lets the user pick variables for the selected instruments with the host's add-variable
	/// dialog, as the instrument context menu's add item does.
	/// </summary>
	protected void AddVariablesToInstrument()
	{
		ClickVariablesItemOfPrimaryInstrument("toolStripMenuItemAddVariables");
	}

	/// <summary>
	/// Clicks an item of the Variables submenu of the primary selected instrument's context menu, so
	/// the menu's rules apply to the command as well.
	/// </summary>
	private void ClickVariablesItemOfPrimaryInstrument(string itemName)
	{
		if (Container_Int.Selection.Count > 0 && Container_Int.Selection.GetItem(0) is InstrumentCore instrument)
		{
			using ContextMenuInstrument contextMenu = new ContextMenuInstrument(this, instrument);
			contextMenu.MenuItemVariables.DropDownItems[itemName]?.PerformClick();
		}
	}

	/// <summary>
	/// The drop list for data an extractor turned into library elements; the first element is the
	/// default, and a click creates the instrument and hands it the data.
	/// </summary>
	internal ContextMenuStrip GetContextMenuDropList(List<ILibraryElement> instruments, object data, out bool containsItems)
	{
		ContextMenuDropList dropList = new ContextMenuDropList(this);
		dropList.DefaultInstrument = (instruments.Count > 0) ? instruments[0] : null;
		dropList.UnknownData = data;
		containsItems = dropList.BuildDropList(instruments);
		return dropList;
	}

	/// <summary>
	/// The drop list for variables: the default instrument and the favorites that support them.
	/// </summary>
	internal ContextMenuStrip GetContextMenuDropList(ILibraryElement defaultInstrument, IVaVariableInfos vvi, out bool containsItems)
	{
		ContextMenuDropList dropList = new ContextMenuDropList(this);
		dropList.DefaultInstrument = defaultInstrument;
		dropList.VariableInfos = vvi;
		containsItems = dropList.BuildDropList();
		return dropList;
	}

	internal ContextMenuStrip GetDropListCopyToInstrument(InstrumentCore[] instruments)
	{
		ContextMenuDropList dropList = new ContextMenuDropList(this);
		dropList.BuildDropListCopyToInstrument(instruments);
		return dropList;
	}

	internal ContextMenuStrip GetContextMenuDropListChangeTo(InstrumentCore[] instruments)
	{
		ContextMenuDropList dropList = new ContextMenuDropList(this);
		dropList.BuildDropListChangeTo(instruments);
		return dropList;
	}

	/// <summary>
	/// The menu of a right-button drop on the layout; its actions go to the layout's drop target.
	/// With <paramref name="transparentOnly"/> (instruments dragged) copy and move are offered.
	/// </summary>
	internal ContextMenuStrip GetContextMenuAction(DragEventArgs e, bool transparentOnly)
	{
		ContextMenuAction contextMenu = new ContextMenuAction(this);
		contextMenu.DropTarget = DragAndDropManager.ContainerDropTarget;
		contextMenu.Configure(e, transparentOnly);
		return contextMenu;
	}

	internal ContextMenuStrip GetContextMenuAdjustValues(bool showNotification)
	{
		return new ContextMenuAdjustValues(this, showNotification);
	}

	/// <summary>
	/// One item per layout-generation entry; a click generates it at the drop point.
	/// </summary>
	internal ContextMenuStrip GetDropListForLayoutGeneration(IEnumerable<LayoutGenerationDragDropInfo> items)
	{
		ContextMenuStrip dropList = new ContextMenuStrip();
		foreach (LayoutGenerationDragDropInfo item in items)
		{
			dropList.Items.Add(item.Name, null, delegate
			{
				item.Generate(Container_Int, ScreenToLayout(StateReference.DropPoint));
				Reset(allowInteract: true);
			});
		}
		return dropList;
	}

	/// <summary>
	/// Converts a screen point into layout content coordinates (client point plus scrolling).
	/// </summary>
	private Point ScreenToLayout(Point p)
	{
		ScreenToClient(ref p);
		p.Offset(Container_Int.ContainerWindow.ScrollManager.ScrollOffset);
		return p;
	}

	/// <summary>
	/// Connects the dropped variables to the instrument just created for the drop (the sender).
	/// </summary>
	internal void OnCreateInstrumentVarDrop(object sender, EventArgs e)
	{
		IVaVariableInfos variableInfos = DragAndDropManager.CurrentVariableInfos;
		if (variableInfos != null && variableInfos.Count > 0 && sender is IConnectableInstrument instrument)
		{
			// A copy, because the drop's collection is emptied when the drop is finished.
			instrument.ConnectionObject?.ConnectWithVariables(variableInfos.ToVariableInfos());
		}
	}

	/// <summary>
	/// Creates as many instruments of the element as its connection limit needs for all variables,
	/// side by side from the drop point; with <paramref name="connectVariables"/> each is connected
	/// with its share of the variables.
	/// </summary>
	/// <returns>The List&lt;InstrumentCore&gt; of the new instruments.</returns>
	internal object CreateMultipleAutoLayoutedInstruments(IVaVariableInfos vvi, ILibraryElement element, bool connectVariables)
	{
		int share = Math.Max(element.MaxConnections, 1);
		Point location = StateReference.DropPoint;
		location = (location.X == -1 && location.Y == -1) ? DragAndDropManager.ContainerDropTarget.DropRect.Location : ScreenToLayout(location);
		// The shares are connected here; OnCreateInstrumentVarDrop must not connect all variables
		// to each new instrument meanwhile.
		IVaVariableInfos currentVariableInfos = DragAndDropManager.CurrentVariableInfos;
		DragAndDropManager.CurrentVariableInfos = null;
		List<InstrumentCore> instruments = new List<InstrumentCore>();
		for (int i = 0; i * share < vvi.Count; i++)
		{
			Rectangle rect = new Rectangle(location.X + i * (element.DefaultSize.Width + Container_Int.GridSize), location.Y, element.DefaultSize.Width, element.DefaultSize.Height);
			GetSnapRect(ref rect, InstrRegionType.Content);
			if (element.CreateInstrument(Container_Int, rect) is InstrumentCore instrument)
			{
				instruments.Add(instrument);
				if (connectVariables && instrument is IConnectableInstrument connectableInstrument)
				{
					connectableInstrument.ConnectionObject?.ConnectWithVariables(vvi.Skip(i * share).Take(share).ToVariableInfos());
				}
			}
		}
		DragAndDropManager.CurrentVariableInfos = currentVariableInfos;
		return instruments;
	}

	/// <summary>
	/// Selects the variables of the instruments (only their selected ones with
	/// <paramref name="selectedOnly"/>, all where none is selected) in the host's variable browser.
	/// </summary>
	internal void SelectInVarBrowser(List<InstrumentCore> instruments, bool selectedOnly)
	{
		IVaVariableInfos variableInfos = instruments.OfType<IConnectableInstrument>()
			.Where(i => i.ConnectionObject != null)
			.SelectMany(i => (selectedOnly && i.ConnectionObject.SelectedVariables.Count > 0) ? i.ConnectionObject.SelectedVariables : i.ConnectionObject.ConnectedVariables)
			.ToVariableInfos();
		VariableHelpers.GetVarAccessManager()?.VariableSelection.SelectVariables(variableInfos);
	}

	/// <summary>
	/// True when the selection has connected variables whose values can be adjusted; otherwise, with
	/// <paramref name="showNotification"/>, the user is told why not.
	/// </summary>
	internal bool AdjustValueEnabled(bool showNotification)
	{
		List<IVaVariableInfo> variables = GetAdjustableVariables();
		string reason = null;
		if (variables.Count == 0)
		{
			reason = Resources.VARIABLE_ADJUSTMENT_NOT_POSSIBLE_EXTENSION_NOT_CONNECTED;
		}
		else if (!variables.All(v => v.Value is IConvertible value && value.GetTypeCode() >= TypeCode.SByte && value.GetTypeCode() <= TypeCode.Decimal))
		{
			reason = Resources.VARIABLE_ADJUSTMENT_NOT_POSSIBLE_EXTENSION_DOUBLE;
		}
		if (reason != null && showNotification)
		{
			MessageBox.Show(Resources.VARIABLE_ADJUSTMENT_NOT_POSSIBLE + Environment.NewLine + reason, Resources.MESSAGEBOX_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		return reason == null;
	}

	/// <summary>
	/// Handler of the adjust-values menu items; the item's Tag holds the operation.
	/// </summary>
	internal void AdjustValueClick(object sender, EventArgs e)
	{
		CallAdjustValueDialog((AdjustValueType)((ToolStripItem)sender).Tag);
	}

	/// <summary>
	/// Asks for a value and adds it to, multiplies or divides by it, or assigns it to every connected
	/// variable of the selection. An entry that does not give a value of each variable's type, or a
	/// divisor of 0, is refused and the dialog stays open.
	/// </summary>
	protected void CallAdjustValueDialog(AdjustValueType type)
	{
		if (!AdjustValueEnabled(true))
		{
			return;
		}
		List<IVaVariableInfo> variables = GetAdjustableVariables();
		object[] values = null;
		TextBox textBox = new TextBox { Location = new Point(12, 12), Width = 216 };
		Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(72, 42) };
		Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(153, 42) };
		using Form dialog = new Form
		{
			Text = type switch
			{
				AdjustValueType.Add => Resources.AVD_ADDVALUE,
				AdjustValueType.Multiply => Resources.AVD_MULTIPLYVALUE,
				AdjustValueType.Divide => Resources.AVD_DIVIDEVALUE,
				_ => Resources.AVD_ASSIGNVALUE
			},
			ClientSize = new Size(240, 77),
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = false,
			ShowInTaskbar = false,
			StartPosition = FormStartPosition.CenterParent,
			AcceptButton = okButton,
			CancelButton = cancelButton
		};
		dialog.Controls.AddRange(new Control[] { textBox, okButton, cancelButton });
		dialog.FormClosing += delegate(object sender, FormClosingEventArgs e)
		{
			if (dialog.DialogResult != DialogResult.OK)
			{
				return;
			}
			try
			{
				values = variables.Select(delegate(IVaVariableInfo variable)
				{
					Type valueType = variable.Value.GetType();
					object entry = System.Convert.ChangeType(textBox.Text, valueType);
					double operand = System.Convert.ToDouble(entry);
					double value = System.Convert.ToDouble(variable.Value);
					return type switch
					{
						AdjustValueType.Add => System.Convert.ChangeType(value + operand, valueType),
						AdjustValueType.Multiply => System.Convert.ChangeType(value * operand, valueType),
						AdjustValueType.Divide when operand == 0 => throw new DivideByZeroException(),
						AdjustValueType.Divide => System.Convert.ChangeType(value / operand, valueType),
						_ => entry
					};
				}).ToArray();
			}
			catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArithmeticException)
			{
				MessageBox.Show(Resources.ERROR_INVALID_ENTRY, Resources.MESSAGEBOX_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
				e.Cancel = true;
			}
		};
		if (dialog.ShowDialog() == DialogResult.OK)
		{
			for (int i = 0; i < variables.Count; i++)
			{
				variables[i].Value = values[i];
			}
		}
	}

	/// <summary>
	/// The connected variables of the selected instruments whose values the rules allow to adjust.
	/// </summary>
	private List<IVaVariableInfo> GetAdjustableVariables()
	{
		return Container_Int.Selection.ToArray()
			.Where(i => Rules?.IsAdjustValuesAllowed(i) == true)
			.OfType<IConnectableInstrument>()
			.Where(i => i.ConnectionObject != null)
			.SelectMany(i => i.ConnectionObject.ConnectedVariables)
			.ToList();
	}
}
