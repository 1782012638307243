using System;
using System.Windows.Forms;
using System.Drawing;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.Core;

namespace torneTec.Visualization.Layouter
{
	/// <summary>
	/// Provides an extended drag and drop target interface.
	/// </summary>
	/// <remarks>This interface allows to cancel the drag and drop operation that is handled by
	/// the drag and drop target.</remarks>
	public interface IExtendedDropTarget : IDropTarget
	{
		/// <summary>
		/// Gets or sets the DropRect which the drop target returns in the
		/// IDropTarget_DragEnter-method.
		/// </summary>
		/// <value>The DropRect which the drop target returns in the
		/// IDropTarget_DragEnter-method.</value>
		/// <example>This example shows how to get the DropRect of the extended drop target object.
		/// <code language="cs">
		/// 	IExtendedDropTarget extendedDropTarget;
		/// 	Rectangle rect = extendedDropTarget.DropRect;
		/// </code>
		/// <code language="vb">
		/// 	Private extendedDropTarget As IExtendedDropTarget
		/// 	Private rect As Rectangle
		/// 
		/// 	rect = extendedDropTarget.DropRect
		/// </code>
		/// </example>
		Rectangle DropRect { get; set; }

		/// <summary>
		/// Gets or sets the drop source start rectangle.
		/// </summary>
		/// <value>The drop source start rectangle.</value>
		Rectangle StartRect { get; set; }

		/// <summary>
		/// Cancel the drag and drop operation.
		/// </summary>
		/// <param name="sender">Sender object of this method.</param>
		/// <param name="e">E.</param>
		/// <example>This example shows how to cancel the current drag and drop 
		/// operation of the extended drop target object.
		/// <code language="cs">
		/// 	IExtendedDropTarget extendedDropTarget;
		/// 
		/// 	extendedDropTarget.CancelAction(null, EventArgs.Empty);
		/// </code>
		/// <code language="vb">
		/// 	Private extendedDropTarget As IExtendedDropTarget
		/// 
		/// 	extendedDropTarget.CancelAction(Nothing, EventArgs.Empty)
		/// </code>
		/// </example>
		void CancelAction(object sender, EventArgs e);

		/// <summary>
		/// Copy variables list with connected instruments to target container. The copy
		/// operation is handled by the drag and drop target.
		/// </summary>
		/// <param name="sender">Sender object of this method.</param>
		/// <param name="e">E.</param>
		/// <example>This example shows how to copy the selected variables with connected instruments 
		/// to the target container of the extended drop target object.
		/// <code language="cs">
		/// 	IExtendedDropTarget extendedDropTarget;
		/// 
		/// 	extendedDropTarget.CopyHere(null, EventArgs.Empty);
		/// </code>
		/// <code language="vb">
		/// 	Private extendedDropTarget As IExtendedDropTarget
		/// 
		/// 	extendedDropTarget.CopyHere(Nothing, EventArgs.Empty)
		/// </code>
		/// </example>
		void CopyHere(object sender, EventArgs e);

		/// <summary>
		/// Copies variables list without connected instruments to target container. The
		/// copy operation is handled by the drag and drop target.
		/// </summary>
		/// <param name="sender">Sender object of this method.</param>
		/// <param name="e">E.</param>
		/// <example>This example shows how to copy the selected variables without connected instruments 
		/// to the target container of the extended drop target object.
		/// <code language="cs">
		/// 	IExtendedDropTarget extendedDropTarget;
		/// 
		/// 	extendedDropTarget.CopyHereWithoutConn(null, EventArgs.Empty);
		/// </code>
		/// <code language="vb">
		/// 	Private extendedDropTarget As IExtendedDropTarget
		/// 
		/// 	extendedDropTarget.CopyHereWithoutConn(Nothing, EventArgs.Empty)
		/// </code>
		/// </example>
		void CopyHereWithoutConn(object sender, EventArgs e);

		/// <summary>
		/// Moves variables list with connected instruments to target container. The move
		/// operation is handled by the drag and drop target.
		/// </summary>
		/// <param name="sender">Sender object of this method.</param>
		/// <param name="e">E.</param>
		/// <example>This example shows how to move the selected variables with connected instruments 
		/// to the target container of the extended drop target object.
		/// <code language="cs">
		/// 	IExtendedDropTarget extendedDropTarget;
		/// 
		/// 	extendedDropTarget.MoveHere(null, EventArgs.Empty);
		/// </code>
		/// <code language="vb">
		/// 	Private extendedDropTarget As IExtendedDropTarget
		/// 
		/// 	extendedDropTarget.MoveHere(Nothing, EventArgs.Empty)
		/// </code>
		/// </example>
		void MoveHere(object sender, EventArgs e);
	}
}
