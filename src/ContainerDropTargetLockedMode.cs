using System;
using System.Drawing;
using System.Windows.Forms;

namespace torneTec.Visualization.Layouter;

/// <summary>
/// Drop target of the layout in locked mode: nothing can be dropped on a locked layout, so every
/// drag event leaves the effect at None and the menu actions only forget the drop rectangles.
/// </summary>
internal sealed class ContainerDropTargetLockedMode : IExtendedDropTarget
{
	public Rectangle DropRect { get; set; }

	public Rectangle StartRect { get; set; }

	/// <summary>
	/// Forgets the rectangles of the refused drop.
	/// </summary>
	public void CancelAction(object sender, EventArgs e)
	{
		DropRect = Rectangle.Empty;
		StartRect = Rectangle.Empty;
	}

	public void CopyHere(object sender, EventArgs e)
	{
		CancelAction(sender, e);
	}

	public void CopyHereWithoutConn(object sender, EventArgs e)
	{
		CancelAction(sender, e);
	}

	public void MoveHere(object sender, EventArgs e)
	{
		CancelAction(sender, e);
	}

	public void OnDragDrop(DragEventArgs e)
	{
		e.Effect = DragDropEffects.None;
	}

	public void OnDragEnter(DragEventArgs e)
	{
		e.Effect = DragDropEffects.None;
	}

	public void OnDragLeave(EventArgs e)
	{
		CancelAction(this, e);
	}

	public void OnDragOver(DragEventArgs e)
	{
		e.Effect = DragDropEffects.None;
	}
}
