using System.Drawing;
using System.Windows.Forms;
using torneTec.Visualization.DragAndDrop;

namespace torneTec.Visualization.Layouter;

/// <summary>
/// Puts the dragged instruments themselves, not a serialized copy, into a drag data object under the
/// instrument selection reference format, together with the point and the layout the drag started
/// from.
/// </summary>
/// <remarks>
/// A drop in the same layout moves the referenced instruments; a drop in another layout copies them
/// from the start layout (<see cref="ModeBase.PasteDataObject"/>).
/// </remarks>
public class DragDataMergerInstrumentSelectionReference : DragDataMerger
{
	private readonly InstrumentManager currentContainer;

	private readonly Point dragStartPoint;

	public DragDataMergerInstrumentSelectionReference(InstrumentManager currentContainer, Point dragStartPoint)
	{
		this.currentContainer = currentContainer;
		this.dragStartPoint = dragStartPoint;
	}

	public override string Format
	{
		get
		{
			return ClipboardDataFormats.InstrumentSelectionReference;
		}
	}

	/// <summary>
	/// Only a ClipboardDataContainer can carry the start point and the start layout; any data object
	/// gets the merger itself, whose Data holds the instruments.
	/// </summary>
	public override void MergeIntoDataObject(DataObject dataObject)
	{
		if (dataObject is ClipboardDataContainer clipboardDataContainer)
		{
			clipboardDataContainer.DraggingStartPoint = dragStartPoint;
			clipboardDataContainer.DraggingStartContainer = currentContainer;
		}
		dataObject.SetData(Format, this);
	}
}
