/*
 * Handles drag-and-drop onto an instrument container window. While the pointer enters and moves,
 * it picks the allowed drop effect and draws and snaps a drag image; on drop it creates, copies or
 * moves instruments at once, or shows a context menu and defers the work. OnDragEnter builds the
 * drag image from the dragged rectangles and OnDragOver moves and snaps it. OnDragDrop, or the
 * menu handlers CopyHere, CopyHereWithoutConn, MoveHere and CancelAction, then finish the
 * operation. A right-button drop stores the event args with StartRect and DropRect so a later
 * handler can pass them to DropData, and ClearDragEventArgs disposes that pending state. Variable
 * data, layout data and data for registered extractors are sent to the drag-and-drop manager's
 * drop lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using torneTec.Common.UndoService;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.DragAndDrop;
using UipBase.Properties;

namespace torneTec.Visualization.Layouter;

/// <summary>
/// Implements IExtendedDropTarget for one mode object and hands all container, selection, snapping,
/// undo and drag-image work to that mode and its members.
/// </summary>
internal sealed class ContainerDropTarget : IExtendedDropTarget
{
	private readonly ModeBase uipMode;

	/// <summary>
	/// Drag args kept from a right-button drop until a menu handler uses them or CancelAction
	/// clears them. It is null when no deferred drop is pending.
	/// </summary>
	private DragEventArgs currentDragEventArgs;

	/// <summary>
	/// Key codes that GetKeyPress polls in list order. OnDragEnter drains their pending press flags
	/// before it builds a new drag image.
	/// </summary>
	private readonly List<int> observeKeyCodes = new List<int>
	{
		Win32.VK_TAB, 49, 50, 51, 52, 53, 54, 55, 56, 57
	};

	/// <summary>
	/// Drag-image position at drop time, in the same coordinates as StartRect. DropData uses
	/// DropRect minus StartRect as the move offset.
	/// </summary>
	public Rectangle DropRect { get; set; }

	public Point ScrollOffsetStart { get; set; }

	/// <summary>
	/// Drag-image start position at drop time. After an in-place move it is invalidated together
	/// with its offset copy.
	/// </summary>
	public Rectangle StartRect { get; set; }

	/// <summary>
	/// Frees a STGMEDIUM that has no release owner. Only ReleaseComDataObject calls it.
	/// </summary>
	[DllImport("ole32.dll")]
	private static extern void ReleaseStgMedium(ref System.Runtime.InteropServices.ComTypes.STGMEDIUM medium);

	internal ContainerDropTarget(ModeBase mode)
	{
		uipMode = mode;
	}

	/// <summary>
	/// Discards the pending deferred drop without changing any instrument.
	/// </summary>
	public void CancelAction(object sender, EventArgs e)
	{
		ClearDragEventArgs();
	}

	/// <summary>
	/// Completes a deferred right-button drop as a copy and needs OnDragDrop to have stored
	/// currentDragEventArgs first. Window layering is switched off while DropData pastes, then
	/// applied once to the start and the drop rectangle.
	/// </summary>
	public void CopyHere(object sender, EventArgs e)
	{
		currentDragEventArgs.Effect = DragDropEffects.Copy;
		InstrumentManager container_Int = uipMode.Container_Int;
		container_Int.AllowWindowLayering = false;
		DropData(currentDragEventArgs);
		container_Int.AllowWindowLayering = true;
		container_Int.ApplyWindowLayering(StartRect);
		container_Int.ApplyWindowLayering(DropRect);
		ClearDragEventArgs();
		uipMode.Reset(allowInteract: true);
	}

	/// <summary>
	/// Same sequence as CopyHere, except that DropData passes withConnections false on to
	/// PasteDataObject.
	/// </summary>
	public void CopyHereWithoutConn(object sender, EventArgs e)
	{
		currentDragEventArgs.Effect = DragDropEffects.Copy;
		InstrumentManager container_Int = uipMode.Container_Int;
		container_Int.AllowWindowLayering = false;
		DropData(currentDragEventArgs, withConnections: false);
		container_Int.AllowWindowLayering = true;
		container_Int.ApplyWindowLayering(StartRect);
		container_Int.ApplyWindowLayering(DropRect);
		ClearDragEventArgs();
		uipMode.Reset(allowInteract: true);
	}

	/// <summary>
	/// Completes a deferred drop as a move. Unlike the copy handlers, it leaves window layering
	/// untouched.
	/// </summary>
	public void MoveHere(object sender, EventArgs e)
	{
		currentDragEventArgs.Effect = DragDropEffects.Move;
		DropData(currentDragEventArgs);
		ClearDragEventArgs();
		uipMode.Reset(allowInteract: true);
	}

	/// <summary>
	/// FireDataDropped gets the first chance at the data, and this target handles the drop only
	/// when it returns false. Instrument data (a selection reference or library elements) is
	/// dropped directly, or through a combined context menu when the right button was down. Any
	/// other data is treated as variables, layout-generation data or data for the external
	/// extractors.
	/// </summary>
	public void OnDragDrop(DragEventArgs e)
	{
		if (!uipMode.FireDataDropped(e.Data))
		{
			bool allowInteract = false;
			// Any deferred drop left over from an earlier right-button drop is disposed before
			// this one is handled.
			ClearDragEventArgs();
			Point position = Cursor.Position;
			// The screen copy is kept for placing menus, because position is converted to client
			// coordinates further down.
			Point screenPosition = position;
			if (e.Data.GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference) || e.Data.GetDataPresent(ClipboardDataFormats.LibraryElementData))
			{
				if (e.Data is IClipboardDataContainer dataContainer)
				{
					// Right-button drop: a menu is built and the real drop is left to CopyHere,
					// CopyHereWithoutConn, MoveHere or CancelAction.
					if (uipMode.StateReference.RBDown)
					{
						Rectangle dropRect = Rectangle.Empty;
						Rectangle startRect = Rectangle.Empty;
						if (uipMode.DragAndDropManager.DragImage != null)
						{
							dropRect = uipMode.DragAndDropManager.DragImage.Position;
							startRect = uipMode.DragAndDropManager.DragImage.StartPosition;
						}
						uipMode.ScreenToClient(ref position);
						ContextMenuStrip instrumentMenu = null;
						// Only an instrument under the cursor adds its own drag-drop menu.
						if (uipMode.DragAndDropManager.DetermineDropTarget(position, e) is InstrumentCore instrumentCore)
						{
							instrumentMenu = instrumentCore.GetContextMenuDragDrop(position, e);
						}
						bool actionMenuEmpty = true;
						ContextMenuStrip actionMenu = uipMode.GetContextMenuAction(e, transparentOnly: true);
						ContextMenuStrip dropMenu = new ContextMenuStrip();
						if (actionMenu.Items.Count > 0)
						{
							actionMenuEmpty = false;
							// Items are copied back to front and each is inserted at index 0, so
							// the copies keep the action menu's order. Each copy takes its click
							// handler from the source item's Tag, so action items must carry an
							// EventHandler there. Entries that are not ToolStripMenuItem become
							// separators.
							for (int i = actionMenu.Items.Count - 1; i >= 0; i--)
							{
								if (actionMenu.Items[i] is ToolStripMenuItem toolStripMenuItem)
								{
									ToolStripMenuItem menuItem = new ToolStripMenuItem
									{
										Text = toolStripMenuItem.Text,
										Name = toolStripMenuItem.Name
									};
									menuItem.Click += (EventHandler)toolStripMenuItem.Tag;
									menuItem.Font = toolStripMenuItem.Font;
									menuItem.DropDown = toolStripMenuItem.DropDown;
									dropMenu.Items.Insert(0, menuItem);
								}
								else
								{
									dropMenu.Items.Insert(0, new ToolStripSeparator());
								}
							}
						}
						// Instrument entries go in front of the last drop-menu entry, with a
						// separator after them. Inserting an item into dropMenu removes it from
						// instrumentMenu, which is why this loop also runs from the end.
						if (instrumentMenu != null && instrumentMenu.Items.Count > 0)
						{
							int insertIndex = 0;
							if (dropMenu.Items.Count > 0)
							{
								insertIndex = dropMenu.Items.Count - 1;
							}
							for (int i = instrumentMenu.Items.Count - 1; i >= 0; i--)
							{
								// When action entries are present, instrument entries get a
								// regular-style font of the same family and size.
								if (!actionMenuEmpty)
								{
									Font font = new Font(instrumentMenu.Items[i].Font, FontStyle.Regular);
									instrumentMenu.Items[i].Font = font;
								}
								dropMenu.Items.Insert(insertIndex++, instrumentMenu.Items[i]);
							}
							dropMenu.Items.Insert(insertIndex, new ToolStripSeparator());
						}
						dropMenu.Show(screenPosition);
						// Effect is forced to None while the mode resets, then set to Move. The
						// args are stored with the drag-image rectangles for the menu handlers;
						// both rectangles stay Empty when no drag image exists.
						e.Effect = DragDropEffects.None;
						uipMode.Reset(allowInteract: true);
						currentDragEventArgs = e;
						e.Effect = DragDropEffects.Move;
						StartRect = startRect;
						DropRect = dropRect;
						return;
					}
					// Left-button drop of a selection reference: it is moved or copied at once,
					// with the effect that OnDragOver chose.
					if (((DataObject)dataContainer).GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference))
					{
						if (uipMode.DragAndDropManager.DragImage != null)
						{
							DropRect = uipMode.DragAndDropManager.DragImage.Position;
							StartRect = uipMode.DragAndDropManager.DragImage.StartPosition;
							uipMode.DragAndDropManager.DragImage.Enabled = false;
						}
						InstrumentManager container_Int = uipMode.Container_Int;
						container_Int.AllowWindowLayering = false;
						allowInteract = DropData(e);
						container_Int.AllowWindowLayering = true;
						// Layering was suppressed during DropData and is now applied once to the
						// vacated area and once to the newly occupied one. Each rectangle is first
						// shifted by the current scroll offset.
						Rectangle rect = StartRect;
						rect.Offset(uipMode.Container_Int.ContainerWindow.ScrollManager.ScrollOffset);
						container_Int.ApplyWindowLayering(rect);
						rect = DropRect;
						rect.Offset(uipMode.Container_Int.ContainerWindow.ScrollManager.ScrollOffset);
						container_Int.ApplyWindowLayering(rect);
					}
					else if (e.Data.GetDataPresent(ClipboardDataFormats.LibraryElementData) && e.Data.GetData(ClipboardDataFormats.LibraryElementData) is IInstrumentClipboardData instrumentClipboardData && uipMode.Container_Int.ContainerWindow is IContainerWindowPosition2 containerWindowPosition)
					{
						// Library-element drop: each clipboard item that has a managed stream is
						// deserialized into a library element. InstrumentsToCreate instruments are
						// then created from it inside one undo stack per item.
						for (int i = 0; i < instrumentClipboardData.Count; i++)
						{
							IInstrumentData item = instrumentClipboardData.GetItem(i);
							// This path needs a drag image. Example: image position (40,30) with
							// scroll offset (0,200) gives a drop position of (40,230) before
							// snapping.
							Rectangle dropPosition = uipMode.DragAndDropManager.DragImage.Position;
							dropPosition.X += containerWindowPosition.ScrollManager.ScrollOffset.X;
							dropPosition.Y += containerWindowPosition.ScrollManager.ScrollOffset.Y;
							if (item.ManagedStream == null)
							{
								continue;
							}
							ILibraryElement libraryElement = (ILibraryElement)new BinaryFormatter
							{
								AssemblyFormat = FormatterAssemblyStyle.Simple
							}.Deserialize(item.ManagedStream);
							InstrumentManager container = uipMode.Container_Int;
							// The drop position snaps after the scroll offset is added.
							uipMode.GetSnapRect(ref dropPosition, InstrRegionType.Client);
							uipMode.ActivateContainerWindow();
							IUndoStack undoStack = container.StartUndoStack(Resources.UNDO_InstrumentCreate);
							// Grid updates on selection change are paused while instruments are
							// created and selected. TryUpdatePropertyGrid then refreshes the grid
							// once.
							uipMode.StateReference.UpdateGridOnSelectChange = false;
							// Rectangles must hold at least InstrumentsToCreate entries. Each one
							// is shifted by the snapped position, so (10,0) at drop position
							// (40,230) becomes (50,230).
							Rectangle[] rectangles = uipMode.DragAndDropManager.DragImage.Rectangles;
							for (int j = 0; j < uipMode.StateReference.InstrumentsToCreate; j++)
							{
								Rectangle instrumentRect = rectangles[j];
								instrumentRect.X += dropPosition.X;
								instrumentRect.Y += dropPosition.Y;
								object instrument = libraryElement.CreateInstrument(uipMode.Container_Int, instrumentRect, null);
								if (instrument == null)
								{
									continue;
								}
								// A library element may return several instruments as a collection
								// instead of one InstrumentCore. In that case the selection is
								// replaced by those items, each selected as primary.
								if (!(instrument is InstrumentCore) && instrument is IEnumerable enumerable)
								{
									container.Selection.DeselectAll();
									foreach (object createdItem in enumerable)
									{
										(createdItem as InstrumentCore)?.Select(primary: true);
									}
									continue;
								}
								// For a single instrument, only custom library elements add it to
								// the selection, as non-primary.
								if (libraryElement is CustomLibraryElement)
								{
									((InstrumentCore)instrument).Select(primary: false);
								}
							}
							uipMode.TryUpdatePropertyGrid();
							uipMode.StateReference.UpdateGridOnSelectChange = true;
							undoStack?.StopRecording();
							// The instrument selector's choice is cleared once it has been
							// dropped, matched by display name, unless the selection is pinned.
							IInstrumentSelector instrumentSelector = uipMode.InstrumentSelector;
							if (instrumentSelector != null && instrumentSelector.GetSelectedInstrument()?.DisplayName == libraryElement.DisplayName && !uipMode.InstrumentSelectorSelPinned)
							{
								instrumentSelector.ClearSelection();
							}
							// Any item with a managed stream lets the mode reset with interaction
							// allowed, even if it created nothing.
							allowInteract = true;
						}
					}
					// Both instrument paths end here. allowInteract stays false if DropData failed
					// or no library item was processed.
					uipMode.Reset(allowInteract);
					return;
				}
			}
			else
			{
				// Right-button drop of non-instrument data: the full action menu is shown at the
				// cursor, and the args are kept for a deferred handler. DropPoint records the
				// screen position.
				if (uipMode.StateReference.RBDown)
				{
					uipMode.GetContextMenuAction(e, transparentOnly: false).Show(screenPosition);
					e.Effect = DragDropEffects.None;
					uipMode.Reset(allowInteract: true);
					uipMode.ScreenToClient(ref position);
					uipMode.StateReference.DropPoint = screenPosition;
					currentDragEventArgs = e;
					return;
				}
				// A non-empty variable set is dropped directly or offered in a drop list. An empty
				// set falls back to layout-generation data or the extractors, and data with no
				// variables goes straight to the extractors.
				IVaVariableInfos variableInfos = uipMode.DragAndDropManager.GetVariableInfos(e.Data);
				if (variableInfos != null)
				{
					if (variableInfos.Count > 0)
					{
						if (!uipMode.InstrumentSelectorSelPinned)
						{
							uipMode.InstrumentSelector?.ClearSelection();
						}
						ILibraryElement defaultInstrument = uipMode.DragAndDropManager.GetDefaultInstrument(variableInfos);
						// The drop list appears when the right button is down or the selector asks
						// for it. Otherwise the default instrument is dropped directly, or, when
						// there is none, the mode is told that the variables do not fit.
						if (uipMode.StateReference.RBDown || uipMode.InstrumentSelector?.ShowDefaultDropList == true)
						{
							uipMode.DragAndDropManager.ShowDropList(defaultInstrument, variableInfos);
						}
						else
						{
							if (defaultInstrument != null)
							{
								uipMode.DragAndDropManager.DropWithDefaultInstrument(defaultInstrument);
								uipMode.DragAndDropManager.ClearVariableSelection();
								uipMode.ActivateContainerWindow();
							}
							else
							{
								uipMode.CallInapplicableVarInfosDropped(variableInfos);
							}
							uipMode.Reset(allowInteract: true);
						}
						// Data not wrapped in ClipboardDataContainer is treated as a COM
						// IDataObject, and its storage media are released once the variables are
						// handled.
						if (!(e.Data is ClipboardDataContainer))
						{
							ReleaseComDataObject(e.Data);
						}
						return;
					}
					if (e.Data.GetDataPresent(ClipboardDataFormats.LayoutGenerationData))
					{
						if (e.Data.GetData(ClipboardDataFormats.LayoutGenerationData) is IEnumerable<LayoutGenerationDragDropInfo> layoutGenerationDragDropInfos)
						{
							uipMode.DragAndDropManager.ShowDropListForLayoutGeneration(layoutGenerationDragDropInfos);
						}
					}
					else
					{
						// e.Data must be a DataObject here, because any other type fails this
						// cast.
						UseExternalExtractor((DataObject)e.Data);
					}
				}
				else
				{
					UseExternalExtractor((DataObject)e.Data);
				}
			}
		}
	}

	/// <summary>
	/// Sets the initial effect and, for instrument data, builds the drag image. Instrument and
	/// layout data are checked first, then variables, then the registered extractors; each later
	/// check starts again from effect None.
	/// </summary>
	public void OnDragEnter(DragEventArgs e)
	{
		e.Effect = DragDropEffects.None;
		if (e.Data.GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference) || e.Data.GetDataPresent(ClipboardDataFormats.LibraryElementData) || e.Data.GetDataPresent(ClipboardDataFormats.LayoutGenerationData))
		{
			// An existing drag image is kept and only re-enabled.
			if (uipMode.DragAndDropManager.DragImage == null)
			{
				// GetAsyncKeyState reports a press since the previous call in its low bit. Polling
				// until GetKeyPress returns 0 therefore clears those pending flags for the
				// observed keys.
				while (GetKeyPress() != 0)
				{
				}
				if (e.Data is IClipboardDataContainer clipboardDataContainer)
				{
					// Drag from another source: the start point is set to (-1,-1), a marker that
					// OnDragOver replaces with the centre of the start rectangle. The image is
					// built from the dragged items' positions.
					if (clipboardDataContainer.DraggingStartContainer != uipMode.Container_Int)
					{
						clipboardDataContainer.DraggingStartPoint = new Point(-1, -1);
						List<Rectangle> list = new List<Rectangle>();
						if (((IDataObject)clipboardDataContainer).GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference))
						{
							// The local selection is cleared. The rectangles come from the
							// InstrumentCore entries among the first DataCount elements of Data,
							// read as object[].
							uipMode.Container_Int.Selection.DeselectAll();
							DragDataMergerInstrumentSelectionReference selectionReference = (DragDataMergerInstrumentSelectionReference)e.Data.GetData(ClipboardDataFormats.InstrumentSelectionReference);
							for (int i = 0; i < selectionReference.DataCount; i++)
							{
								if (((object[])selectionReference.Data)[i] is InstrumentCore instrumentCore)
								{
									list.Add(instrumentCore.ClientPosition);
								}
							}
							e.Effect = DragDropEffects.Move | DragDropEffects.Copy;
							uipMode.DragAndDropManager.DragImage = uipMode.DragAndDropManager.CreateDragImage(list);
						}
						else if (((IDataObject)clipboardDataContainer).GetDataPresent(ClipboardDataFormats.LibraryElementData) && e.Data.GetData(ClipboardDataFormats.LibraryElementData) is IInstrumentClipboardData instrumentClipboardData)
						{
							for (int j = 0; j < instrumentClipboardData.Count; j++)
							{
								Rectangle position = instrumentClipboardData.GetItem(j).Position;
								list.Add(position);
							}
							e.Effect = DragDropEffects.Move | DragDropEffects.Copy;
							uipMode.DragAndDropManager.DragImage = uipMode.DragAndDropManager.CreateDragImage(list);
						}
					}
					else
					{
						// Drag within this container: rectangles come from the current selection,
						// shifted by minus the scroll offset. For example, (300,500) with offset
						// (0,400) gives (300,100). The start point is the mouse-down point, and
						// only Move is offered.
						List<Rectangle> list = new List<Rectangle>();
						foreach (InstrumentCore item in uipMode.Container_Int.Selection)
						{
							Rectangle clientPosition = item.ClientPosition;
							clientPosition.Offset(-uipMode.Container_Int.ContainerWindow.ScrollManager.ScrollOffset.X, -uipMode.Container_Int.ContainerWindow.ScrollManager.ScrollOffset.Y);
							list.Add(clientPosition);
						}
						uipMode.DragAndDropManager.DragImage = uipMode.DragAndDropManager.CreateDragImage(list);
						clipboardDataContainer.DraggingStartPoint = uipMode.StateReference.ButtonDownPoint;
						e.Effect = DragDropEffects.Move;
					}
					if (uipMode.DragAndDropManager.DragImage != null)
					{
						uipMode.DragAndDropManager.DragImage.Enabled = true;
					}
				}
				else if (e.Data.GetDataPresent(ClipboardDataFormats.LayoutGenerationData))
				{
					// Layout-generation data without a clipboard container gets an effect but no
					// drag image.
					e.Effect = DragDropEffects.Move | DragDropEffects.Copy;
				}
				else
				{
					e.Effect = DragDropEffects.None;
				}
			}
			else if (!uipMode.DragAndDropManager.DragImage.Enabled)
			{
				uipMode.DragAndDropManager.DragImage.Enabled = true;
			}
			return;
		}
		e.Effect = DragDropEffects.None;
		// Variables are only probed here: the infos and the manager's current copy are released at
		// once, and Copy|Link is offered.
		IVaVariableInfos variableInfos = uipMode.DragAndDropManager.GetVariableInfos(e.Data);
		if (variableInfos != null)
		{
			e.Effect = DragDropEffects.Copy | DragDropEffects.Link;
			VariableHelpers.Release(variableInfos);
			uipMode.DragAndDropManager.ReleaseCurrentVariableInfos();
			return;
		}
		e.Effect = DragDropEffects.None;
		// Last resort: Copy|Link is offered if any registered extractor supports the data. Without
		// the extractor service, the effect stays None.
		IDropDataExtractorCollection extractors = ModeBase.GetServiceFromServiceProvider<IDropDataExtractorCollection>();
		if (extractors == null)
		{
			return;
		}
		foreach (IDropDataExtractor item in extractors.Items)
		{
			if (item.ISupported((DataObject)e.Data))
			{
				e.Effect = DragDropEffects.Copy | DragDropEffects.Link;
				break;
			}
		}
	}

	/// <summary>
	/// Hides the drag image. A disposable image is disposed and cleared so the next OnDragEnter
	/// builds a new one; any other image is only disabled and reused.
	/// </summary>
	public void OnDragLeave(EventArgs e)
	{
		if (uipMode.DragAndDropManager.DragImage != null)
		{
			uipMode.DragAndDropManager.DragImage.Enabled = false;
			if (uipMode.DragAndDropManager.DragImage is IDisposable disposable)
			{
				disposable.Dispose();
				uipMode.DragAndDropManager.DragImage = null;
			}
		}
	}

	/// <summary>
	/// Runs repeatedly while the pointer moves. KeyState bit 1 is the left button, 2 the right, 4
	/// Shift and 8 Ctrl. Instrument data with a button held moves the snapped image and picks Move
	/// or Copy; other data is tested much as in OnDragEnter.
	/// </summary>
	public void OnDragOver(DragEventArgs e)
	{
		e.Effect = DragDropEffects.None;
		bool isLibraryElementData = e.Data.GetDataPresent(ClipboardDataFormats.LibraryElementData) && e.Data.GetData(ClipboardDataFormats.LibraryElementData) is IInstrumentClipboardData;
		if (((e.KeyState & 1) == 1 || (e.KeyState & 2) == 2) && (e.Data.GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference) || isLibraryElementData))
		{
			// OnDragDrop later reads RBDown to choose between the context menu and an immediate
			// drop.
			uipMode.StateReference.RBDown = (e.KeyState & 2) == 2;
			if (e.Data is IClipboardDataContainer clipboardDataContainer)
			{
				if (uipMode.DragAndDropManager.DragImage != null)
				{
					Point position = Cursor.Position;
					uipMode.ScreenToClient(ref position);
					if (uipMode.Container_Int.ContainerWindow is IContainerWindowPosition2 containerWindowPosition)
					{
						Point point = clipboardDataContainer.DraggingStartPoint;
						// Replaces the OnDragEnter marker with the centre of the start rectangle:
						// start (100,50) with size 40x20 gives (120,60). ScrollOffsetStart is
						// reset.
						if (point.X == -1 && point.Y == -1)
						{
							point = uipMode.DragAndDropManager.DragImage.StartPosition.Location;
							point.X += uipMode.DragAndDropManager.DragImage.StartPosition.Width / 2;
							point.Y += uipMode.DragAndDropManager.DragImage.StartPosition.Height / 2;
							clipboardDataContainer.DraggingStartPoint = point;
							ScrollOffsetStart = Point.Empty;
						}
						// The image follows the cursor relative to the start point. Start
						// rectangle (100,50), start point (120,60) and cursor (150,90) give a new
						// location of (130,80).
						Point location = uipMode.DragAndDropManager.DragImage.StartPosition.Location;
						point = clipboardDataContainer.DraggingStartPoint;
						location.X += position.X - point.X;
						location.Y += position.Y - point.Y;
						Rectangle rectangle = new Rectangle(location, uipMode.DragAndDropManager.DragImage.StartPosition.Size);
						// The scroll offset is added before snapping and removed afterwards, so
						// the grid is applied in scrolled coordinates while the image keeps view
						// coordinates.
						rectangle.X += containerWindowPosition.ScrollManager.ScrollOffset.X;
						rectangle.Y += containerWindowPosition.ScrollManager.ScrollOffset.Y;
						uipMode.GetSnapRect(ref rectangle, InstrRegionType.Client);
						rectangle.X -= containerWindowPosition.ScrollManager.ScrollOffset.X;
						rectangle.Y -= containerWindowPosition.ScrollManager.ScrollOffset.Y;
						// DropPoint takes the cursor's coordinate on an axis only when the snapped
						// image moves on that axis, or when the coordinate is still -1. It
						// therefore holds the cursor at the last snap step.
						if (uipMode.DragAndDropManager.DragImage.Position.X != rectangle.X || uipMode.StateReference.DropPoint.X == -1)
						{
							uipMode.StateReference.DropPoint.X = Cursor.Position.X;
						}
						if (uipMode.DragAndDropManager.DragImage.Position.Y != rectangle.Y || uipMode.StateReference.DropPoint.Y == -1)
						{
							uipMode.StateReference.DropPoint.Y = Cursor.Position.Y;
						}
						if (!uipMode.DragAndDropManager.DragImage.Enabled)
						{
							uipMode.DragAndDropManager.DragImage.Enabled = true;
							uipMode.DragAndDropManager.DragImage.Invalidate();
						}
						// Library-element drags also show the alignment mode and how many
						// instruments will be created.
						if (isLibraryElementData)
						{
							uipMode.DragAndDropManager.DragImage.Mode = uipMode.StateReference.AlignmentMode;
							uipMode.DragAndDropManager.DragImage.MultiplyAmmount = uipMode.StateReference.InstrumentsToCreate;
						}
						uipMode.DragAndDropManager.DragImage.Position = rectangle;
					}
				}
				// Foreign drag: Shift gives Move, otherwise Copy. Same-container drag: Shift gives
				// Move, Ctrl gives Copy and no modifier gives Move. Each choice must be in
				// AllowedEffect, or the effect stays None.
				if (clipboardDataContainer.DraggingStartContainer != uipMode.Container_Int)
				{
					if ((e.KeyState & 4) == 4 && (e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)
					{
						e.Effect = DragDropEffects.Move;
					}
					else if ((e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy)
					{
						e.Effect = DragDropEffects.Copy;
					}
				}
				else if ((e.KeyState & 4) == 4 && (e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)
				{
					e.Effect = DragDropEffects.Move;
				}
				else if ((e.KeyState & 8) == 8 && (e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy)
				{
					e.Effect = DragDropEffects.Copy;
				}
				else if ((e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)
				{
					e.Effect = DragDropEffects.Move;
				}
			}
		}
		else
		{
			// Variables give Link when the full feature set is on and at least one variable type
			// is supported. Layout data gives Move|Copy; otherwise the extractors decide.
			e.Effect = DragDropEffects.None;
			bool dropSupported = false;
			IVaVariableInfos variableInfos = uipMode.DragAndDropManager.GetVariableInfos(e.Data);
			if (variableInfos != null)
			{
				if (VisualizationFeatures.Full)
				{
					for (int i = 0; i < variableInfos.Count && !dropSupported; i++)
					{
						IVaVariableInfo variableInfo = variableInfos.Item(i);
						if (uipMode.InstrumentationProcessControl.IsVariableTypeSupported(variableInfo))
						{
							dropSupported = true;
						}
					}
				}
				if (dropSupported)
				{
					if ((e.KeyState & 2) == 2)
					{
						// The right button is noted so that OnDragDrop shows the action menu for a
						// variable drop.
						uipMode.StateReference.RBDown = true;
					}
					e.Effect = DragDropEffects.Link;
				}
				// The probed infos are released on every pass, whether or not they are supported.
				VariableHelpers.Release(variableInfos);
			}
			if (e.Data.GetDataPresent(ClipboardDataFormats.LayoutGenerationData) && VisualizationFeatures.Full)
			{
				dropSupported = true;
				e.Effect = DragDropEffects.Move | DragDropEffects.Copy;
			}
			if (!dropSupported)
			{
				e.Effect = DragDropEffects.None;
				IDropDataExtractorCollection extractors = ModeBase.GetServiceFromServiceProvider<IDropDataExtractorCollection>();
				if (extractors == null)
				{
					return;
				}
				{
					foreach (IDropDataExtractor item in extractors.Items)
					{
						if (item.ISupported((DataObject)e.Data))
						{
							e.Effect = DragDropEffects.Copy | DragDropEffects.Link;
							break;
						}
					}
					return;
				}
			}
		}
	}

	/// <summary>
	/// Disposes the Data of a pending deferred drop when it is disposable, then forgets the drop.
	/// Does nothing when none is pending.
	/// </summary>
	private void ClearDragEventArgs()
	{
		if (currentDragEventArgs != null)
		{
			(currentDragEventArgs.Data as IDisposable)?.Dispose();
			currentDragEventArgs = null;
		}
	}

	/// <summary>
	/// Applies a selection-reference drop and returns true when it completes. Copy, or Move from
	/// another container, pastes at DropRect, and a Move then deletes the source selection. Move
	/// within this container shifts the instruments instead. Data without a selection reference
	/// returns false.
	/// </summary>
	private bool DropData(DragEventArgs e, bool withConnections = true)
	{
		bool result = false;
		if (e.Data is IClipboardDataContainer clipboardDataContainer)
		{
			Rectangle dropRect = DropRect;
			Rectangle startRect = StartRect;
			Point offset = Point.Empty;
			// Example: StartRect at (100,50) and DropRect at (130,80) give an offset of (30,30),
			// the amount each moved instrument is shifted.
			offset.X = dropRect.X - startRect.X;
			offset.Y = dropRect.Y - startRect.Y;
			if (e.Data.GetData(ClipboardDataFormats.InstrumentSelectionReference) is DragDataMergerInstrumentSelectionReference dragDataMergerInstrumentSelectionReference)
			{
				bool sameContainer = clipboardDataContainer.DraggingStartContainer == uipMode.Container_Int;
				InstrumentManager container_Int = uipMode.Container_Int;
				// dropRect becomes the paste location with the scroll offset added. If the
				// container, its window or its scroll manager is null, the offset counts as zero.
				dropRect.Offset((!(container_Int?.ContainerWindow?.ScrollManager?.ScrollOffset).HasValue) ? Point.Empty : ((Point)container_Int?.ContainerWindow?.ScrollManager?.ScrollOffset));
				try
				{
					// Grid updates on selection change stay on only when a single instrument is
					// dragged.
					uipMode.StateReference.UpdateGridOnSelectChange = dragDataMergerInstrumentSelectionReference.DataCount <= 1;
					if ((e.Effect == DragDropEffects.Move && !sameContainer) || e.Effect == DragDropEffects.Copy)
					{
						container_Int.ContainerWindow.TransparentWindow.AllowInvalidate = false;
						IUndoStack undoStack = container_Int.StartUndoStack(Resources.UNDO_InstrumentCreate);
						uipMode.PasteDataObject(e.Data, withConnections, dropRect.Location);
						// Cross-container move: after pasting, the start container's selection is
						// copied to an array and deleted back to front.
						if (e.Effect == DragDropEffects.Move && clipboardDataContainer.DraggingStartContainer is InstrumentManager startContainer)
						{
							IInstrumentCore[] selectedInstruments = startContainer.Selection.ToArray();
							for (int i = selectedInstruments.Length - 1; i >= 0; i--)
							{
								selectedInstruments[i]?.Delete();
							}
						}
						container_Int.ContainerWindow.TransparentWindow.AllowInvalidate = true;
						container_Int.EnableWindowUpdate();
						((Control)container_Int.ContainerWindow).Refresh();
						ScrollOffsetStart = Point.Empty;
						undoStack?.StopRecording();
					}
					else if (e.Effect == DragDropEffects.Move)
					{
						container_Int.ContainerWindow.TransparentWindow.AllowInvalidate = false;
						container_Int.AllowUpdateSortPos = false;
						IUndoStack undoStack = null;
						// The whole move is recorded as one PositionChangedObject, and
						// UseUndoStack is switched off until the move ends. It is switched back on
						// only if a stack was started.
						if (container_Int.UseUndoStack)
						{
							undoStack = container_Int.StartUndoStack(Resources.UNDO_InstrumentMove);
							if (undoStack != null)
							{
								container_Int.UseUndoStack = false;
								undoStack.Add(new PositionChangedObject((dragDataMergerInstrumentSelectionReference.Data as object[])));
							}
						}
						object[] instruments = (object[])dragDataMergerInstrumentSelectionReference.Data;
						foreach (object item in instruments)
						{
							// Instruments that the process control does not allow to move keep
							// their position.
							if (item is InstrumentCore instrumentCore && uipMode.InstrumentationProcessControl.IsMovingAllowed(instrumentCore))
							{
								Rectangle clientPosition = instrumentCore.ClientPosition;
								clientPosition.X += offset.X;
								clientPosition.Y += offset.Y;
								instrumentCore.ClientPosition = clientPosition;
								instrumentCore.NotifyChildWindowsChanged();
							}
						}
						container_Int.AllowUpdateSortPos = true;
						container_Int.UpdateSelectionInstrumentPosition(new Size(offset.X, offset.Y));
						container_Int.ContainerWindow.TransparentWindow.AllowInvalidate = true;
						container_Int.EnableWindowUpdate();
						// Both the old area and the area shifted by the offset are invalidated.
						Rectangle rect = StartRect;
						((Control)container_Int.ContainerWindow).Invalidate(rect);
						rect.Offset(offset);
						((Control)container_Int.ContainerWindow).Invalidate(rect);
						if (undoStack != null)
						{
							container_Int.UseUndoStack = true;
							undoStack.StopRecording();
						}
					}
					uipMode.StateReference.UpdateGridOnSelectChange = true;
					result = true;
				}
				catch (Exception ex)
				{
					// On failure the message is shown and false is returned.
					MessageBox.Show(ex.Message);
				}
				finally
				{
					// After a drop from another container, the first IConnectionSerializer
					// component in this container's client is removed, whether the drop succeeded
					// or not.
					if (!sameContainer)
					{
						int index = GetConnectionSerializer(out var serializer, uipMode.Container_Int);
						if (serializer != null)
						{
							container_Int?.Client.RemoveComponent(index);
						}
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the index of the first client component that is an IConnectionSerializer and sets
	/// serializer to it. When none exists, serializer is null and the index is unusable: it is the
	/// last index checked, or 0 for an empty client.
	/// </summary>
	private int GetConnectionSerializer(out IConnectionSerializer serializer, InstrumentManager container)
	{
		int result = 0;
		serializer = null;
		for (int i = 0; i < container.Client.Count && serializer == null; i++)
		{
			result = i;
			serializer = container.Client.Component(i) as IConnectionSerializer;
		}
		return result;
	}

	/// <summary>
	/// Checks the observed keys in list order and stops at the first nonzero GetAsyncKeyState. It
	/// returns that key code only if the low bit is set, otherwise 0, so a key held down without a
	/// new press stops the scan and yields 0.
	/// </summary>
	private int GetKeyPress()
	{
		short keyState = 0;
		int i = 0;
		while (i < observeKeyCodes.Count && keyState == 0)
		{
			keyState = Win32.GetAsyncKeyState(observeKeyCodes[i]);
			i++;
		}
		if ((keyState & 1) != 0)
		{
			return observeKeyCodes[i - 1];
		}
		return 0;
	}

	/// <summary>
	/// Enumerates at most the first ten readable formats, fetches each one and releases the
	/// returned medium. A COM pUnkForRelease is released directly; a medium without one goes to
	/// ReleaseStgMedium. data must implement the COM IDataObject interface.
	/// </summary>
	private void ReleaseComDataObject(IDataObject data)
	{
		System.Runtime.InteropServices.ComTypes.IEnumFORMATETC enumFORMATETC = ((System.Runtime.InteropServices.ComTypes.IDataObject)data).EnumFormatEtc(System.Runtime.InteropServices.ComTypes.DATADIR.DATADIR_GET);
		System.Runtime.InteropServices.ComTypes.FORMATETC[] formats = new System.Runtime.InteropServices.ComTypes.FORMATETC[10];
		int[] fetched = new int[1];
		enumFORMATETC.Next(10, formats, fetched);
		for (int i = 0; i < fetched[0]; i++)
		{
			System.Runtime.InteropServices.ComTypes.FORMATETC format = formats[i];
			((System.Runtime.InteropServices.ComTypes.IDataObject)data).GetData(ref format, out var medium);
			if (medium.pUnkForRelease != null)
			{
				if (Marshal.IsComObject(medium.pUnkForRelease))
				{
					Marshal.ReleaseComObject(medium.pUnkForRelease);
					medium.pUnkForRelease = null;
				}
			}
			else
			{
				ReleaseStgMedium(ref medium);
			}
		}
	}

	/// <summary>
	/// Asks every registered extractor, and when several support the data the last one's elements
	/// are used. A drop list appears only for a non-empty result, and nothing happens without the
	/// extractor service.
	/// </summary>
	private void UseExternalExtractor(DataObject data)
	{
		IDropDataExtractorCollection extractors = ModeBase.GetServiceFromServiceProvider<IDropDataExtractorCollection>();
		if (extractors == null)
		{
			return;
		}
		List<ILibraryElement> list = null;
		foreach (IDropDataExtractor item in extractors.Items)
		{
			if (item.ISupported(data))
			{
				list = item.GetLibraryElements(data);
			}
		}
		if (list != null && list.Count > 0)
		{
			uipMode.DragAndDropManager.ShowDropList(list, data);
		}
	}
}
