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

internal sealed class ContainerDropTarget : IExtendedDropTarget
{
	private readonly ModeBase uipMode;

	private DragEventArgs currentDragEventArgs;

	private readonly List<int> observeKeyCodes = new List<int>
	{
		9, 49, 50, 51, 52, 53, 54, 55, 56, 57
	};

	public Rectangle DropRect { get; set; }

	public Point ScrollOffsetStart { get; set; }

	public Rectangle StartRect { get; set; }

	[DllImport("ole32.dll")]
	private static extern void ReleaseStgMedium(ref System.Runtime.InteropServices.ComTypes.STGMEDIUM medium);

	internal ContainerDropTarget(ModeBase mode)
	{
		uipMode = mode;
	}

	public void CancelAction(object sender, EventArgs e)
	{
		ClearDragEventArgs();
	}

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

	public void MoveHere(object sender, EventArgs e)
	{
		currentDragEventArgs.Effect = DragDropEffects.Move;
		DropData(currentDragEventArgs);
		ClearDragEventArgs();
		uipMode.Reset(allowInteract: true);
	}

	public void OnDragDrop(DragEventArgs e)
	{
		if (!uipMode.FireDataDropped(e.Data))
		{
			bool allowInteract = false;
			ClearDragEventArgs();
			Point position = Cursor.Position;
			Point point = position;
			if (e.Data.GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference) || e.Data.GetDataPresent(ClipboardDataFormats.LibraryElementData))
			{
				if (e.Data is IClipboardDataContainer dataContainer)
				{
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
						ContextMenuStrip contextMenuStrip = null;
						if (uipMode.DragAndDropManager.DetermineDropTarget(position, e) is InstrumentCore instrumentCore)
						{
							contextMenuStrip = instrumentCore.GetContextMenuDragDrop(position, e);
						}
						bool flag = true;
						ContextMenuStrip contextMenuStrip2 = uipMode.GetContextMenuAction(e, transparentOnly: true);
						ContextMenuStrip contextMenuStrip3 = new ContextMenuStrip();
						if (contextMenuStrip2.Items.Count > 0)
						{
							flag = false;
							for (int num = contextMenuStrip2.Items.Count - 1; num >= 0; num--)
							{
								if (contextMenuStrip2.Items[num] is ToolStripMenuItem toolStripMenuItem)
								{
									ToolStripMenuItem toolStripMenuItem2 = new ToolStripMenuItem
									{
										Text = toolStripMenuItem.Text,
										Name = toolStripMenuItem.Name
									};
									ToolStripMenuItem toolStripMenuItem3 = toolStripMenuItem2;
									toolStripMenuItem3.Click += (EventHandler)toolStripMenuItem.Tag;
									toolStripMenuItem3.Font = toolStripMenuItem.Font;
									toolStripMenuItem3.DropDown = toolStripMenuItem.DropDown;
									contextMenuStrip3.Items.Insert(0, toolStripMenuItem3);
								}
								else
								{
									contextMenuStrip3.Items.Insert(0, new ToolStripSeparator());
								}
							}
						}
						if (contextMenuStrip != null && contextMenuStrip.Items.Count > 0)
						{
							int num2 = 0;
							if (contextMenuStrip3.Items.Count > 0)
							{
								num2 = contextMenuStrip3.Items.Count - 1;
							}
							for (int num3 = contextMenuStrip.Items.Count - 1; num3 >= 0; num3--)
							{
								if (!flag)
								{
									Font font = new Font(contextMenuStrip.Items[num3].Font, FontStyle.Regular);
									contextMenuStrip.Items[num3].Font = font;
								}
								contextMenuStrip3.Items.Insert(num2++, contextMenuStrip.Items[num3]);
							}
							contextMenuStrip3.Items.Insert(num2, new ToolStripSeparator());
						}
						contextMenuStrip3.Show(point);
						e.Effect = DragDropEffects.None;
						uipMode.Reset(allowInteract: true);
						currentDragEventArgs = e;
						e.Effect = DragDropEffects.Move;
						StartRect = startRect;
						DropRect = dropRect;
						return;
					}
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
						Rectangle rect = StartRect;
						rect.Offset(uipMode.Container_Int.ContainerWindow.ScrollManager.ScrollOffset);
						container_Int.ApplyWindowLayering(rect);
						rect = DropRect;
						rect.Offset(uipMode.Container_Int.ContainerWindow.ScrollManager.ScrollOffset);
						container_Int.ApplyWindowLayering(rect);
					}
					else if (e.Data.GetDataPresent(ClipboardDataFormats.LibraryElementData) && e.Data.GetData(ClipboardDataFormats.LibraryElementData) is IInstrumentClipboardData instrumentClipboardData && uipMode.Container_Int.ContainerWindow is IContainerWindowPosition2 containerWindowPosition)
					{
						for (int i = 0; i < instrumentClipboardData.Count; i++)
						{
							IInstrumentData item = instrumentClipboardData.GetItem(i);
							Rectangle position2 = uipMode.DragAndDropManager.DragImage.Position;
							position2.X += containerWindowPosition.ScrollManager.ScrollOffset.X;
							position2.Y += containerWindowPosition.ScrollManager.ScrollOffset.Y;
							if (item.ManagedStream == null)
							{
								continue;
							}
							ILibraryElement libraryElement = (ILibraryElement)new BinaryFormatter
							{
								AssemblyFormat = FormatterAssemblyStyle.Simple
							}.Deserialize(item.ManagedStream);
							InstrumentManager container_Int2 = uipMode.Container_Int;
							uipMode.GetSnapRect(ref position2, InstrRegionType.Client);
							uipMode.ActivateContainerWindow();
							IUndoStack undoStack = container_Int2.StartUndoStack(Resources.UNDO_InstrumentCreate);
							uipMode.StateReference.UpdateGridOnSelectChange = false;
							Rectangle[] rectangles = uipMode.DragAndDropManager.DragImage.Rectangles;
							for (int j = 0; j < uipMode.StateReference.InstrumentsToCreate; j++)
							{
								Rectangle rect2 = rectangles[j];
								rect2.X += position2.X;
								rect2.Y += position2.Y;
								object instrument = libraryElement.CreateInstrument(uipMode.Container_Int, rect2, null);
								if (instrument == null)
								{
									continue;
								}
								if (!(instrument is InstrumentCore) && instrument is IEnumerable enumerable)
								{
									container_Int2.Selection.DeselectAll();
									foreach (object item2 in enumerable)
									{
										(item2 as InstrumentCore)?.Select(primary: true);
									}
									continue;
								}
								if (libraryElement is CustomLibraryElement)
								{
									((InstrumentCore)instrument).Select(primary: false);
								}
							}
							uipMode.TryUpdatePropertyGrid();
							uipMode.StateReference.UpdateGridOnSelectChange = true;
							undoStack?.StopRecording();
							IInstrumentSelector instrumentSelector = uipMode.InstrumentSelector;
							if (instrumentSelector != null && instrumentSelector.GetSelectedInstrument()?.DisplayName == libraryElement.DisplayName && !uipMode.InstrumentSelectorSelPinned)
							{
								instrumentSelector.ClearSelection();
							}
							allowInteract = true;
						}
					}
					uipMode.Reset(allowInteract);
					return;
				}
			}
			else
			{
				if (uipMode.StateReference.RBDown)
				{
					uipMode.GetContextMenuAction(e, transparentOnly: false).Show(point);
					e.Effect = DragDropEffects.None;
					uipMode.Reset(allowInteract: true);
					uipMode.ScreenToClient(ref position);
					uipMode.StateReference.DropPoint = point;
					currentDragEventArgs = e;
					return;
				}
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

	public void OnDragEnter(DragEventArgs e)
	{
		e.Effect = DragDropEffects.None;
		if (e.Data.GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference) || e.Data.GetDataPresent(ClipboardDataFormats.LibraryElementData) || e.Data.GetDataPresent(ClipboardDataFormats.LayoutGenerationData))
		{
			if (uipMode.DragAndDropManager.DragImage == null)
			{
				while (GetKeyPress() != 0)
				{
				}
				if (e.Data is IClipboardDataContainer clipboardDataContainer)
				{
					if (clipboardDataContainer.DraggingStartContainer != uipMode.Container_Int)
					{
						clipboardDataContainer.DraggingStartPoint = new Point(-1, -1);
						List<Rectangle> list = new List<Rectangle>();
						if (((IDataObject)clipboardDataContainer).GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference))
						{
							uipMode.Container_Int.Selection.DeselectAll();
							DragDataMergerInstrumentSelectionReference obj = (DragDataMergerInstrumentSelectionReference)e.Data.GetData(ClipboardDataFormats.InstrumentSelectionReference);
							for (int i = 0; i < obj.DataCount; i++)
							{
								if (((object[])obj.Data)[i] is InstrumentCore instrumentCore)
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
						List<Rectangle> list2 = new List<Rectangle>();
						foreach (InstrumentCore item in uipMode.Container_Int.Selection)
						{
							Rectangle clientPosition = item.ClientPosition;
							clientPosition.Offset(-uipMode.Container_Int.ContainerWindow.ScrollManager.ScrollOffset.X, -uipMode.Container_Int.ContainerWindow.ScrollManager.ScrollOffset.Y);
							list2.Add(clientPosition);
						}
						uipMode.DragAndDropManager.DragImage = uipMode.DragAndDropManager.CreateDragImage(list2);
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
		IVaVariableInfos variableInfos = uipMode.DragAndDropManager.GetVariableInfos(e.Data);
		if (variableInfos != null)
		{
			e.Effect = DragDropEffects.Copy | DragDropEffects.Link;
			VariableHelpers.Release(variableInfos);
			uipMode.DragAndDropManager.ReleaseCurrentVariableInfos();
			return;
		}
		e.Effect = DragDropEffects.None;
		IDropDataExtractorCollection serviceFromServiceProvider = ModeBase.GetServiceFromServiceProvider<IDropDataExtractorCollection>();
		if (serviceFromServiceProvider == null)
		{
			return;
		}
		foreach (IDropDataExtractor item2 in serviceFromServiceProvider.Items)
		{
			if (item2.ISupported((DataObject)e.Data))
			{
				e.Effect = DragDropEffects.Copy | DragDropEffects.Link;
				break;
			}
		}
	}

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

	public void OnDragOver(DragEventArgs e)
	{
		e.Effect = DragDropEffects.None;
		bool flag = e.Data.GetDataPresent(ClipboardDataFormats.LibraryElementData) && e.Data.GetData(ClipboardDataFormats.LibraryElementData) is IInstrumentClipboardData;
		if (((e.KeyState & 1) == 1 || (e.KeyState & 2) == 2) && (e.Data.GetDataPresent(ClipboardDataFormats.InstrumentSelectionReference) || flag))
		{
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
						if (point.X == -1 && point.Y == -1)
						{
							point = uipMode.DragAndDropManager.DragImage.StartPosition.Location;
							point.X += uipMode.DragAndDropManager.DragImage.StartPosition.Width / 2;
							point.Y += uipMode.DragAndDropManager.DragImage.StartPosition.Height / 2;
							clipboardDataContainer.DraggingStartPoint = point;
							ScrollOffsetStart = Point.Empty;
						}
						Point location = uipMode.DragAndDropManager.DragImage.StartPosition.Location;
						point = clipboardDataContainer.DraggingStartPoint;
						location.X += position.X - point.X;
						location.Y += position.Y - point.Y;
						Rectangle rectangle = new Rectangle(location, uipMode.DragAndDropManager.DragImage.StartPosition.Size);
						rectangle.X += containerWindowPosition.ScrollManager.ScrollOffset.X;
						rectangle.Y += containerWindowPosition.ScrollManager.ScrollOffset.Y;
						uipMode.GetSnapRect(ref rectangle, InstrRegionType.Client);
						rectangle.X -= containerWindowPosition.ScrollManager.ScrollOffset.X;
						rectangle.Y -= containerWindowPosition.ScrollManager.ScrollOffset.Y;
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
						if (flag)
						{
							uipMode.DragAndDropManager.DragImage.Mode = uipMode.StateReference.AlignmentMode;
							uipMode.DragAndDropManager.DragImage.MultiplyAmmount = uipMode.StateReference.InstrumentsToCreate;
						}
						uipMode.DragAndDropManager.DragImage.Position = rectangle;
					}
				}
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
			e.Effect = DragDropEffects.None;
			bool flag2 = false;
			IVaVariableInfos variableInfos = uipMode.DragAndDropManager.GetVariableInfos(e.Data);
			if (variableInfos != null)
			{
				if (VisualizationFeatures.Full)
				{
					for (int i = 0; i < variableInfos.Count && !flag2; i++)
					{
						IVaVariableInfo variableInfo = variableInfos.Item(i);
						if (uipMode.InstrumentationProcessControl.IsVariableTypeSupported(variableInfo))
						{
							flag2 = true;
						}
					}
				}
				if (flag2)
				{
					if ((e.KeyState & 2) == 2)
					{
						uipMode.StateReference.RBDown = true;
					}
					e.Effect = DragDropEffects.Link;
				}
				VariableHelpers.Release(variableInfos);
			}
			if (e.Data.GetDataPresent(ClipboardDataFormats.LayoutGenerationData) && VisualizationFeatures.Full)
			{
				flag2 = true;
				e.Effect = DragDropEffects.Move | DragDropEffects.Copy;
			}
			if (!flag2)
			{
				e.Effect = DragDropEffects.None;
				IDropDataExtractorCollection serviceFromServiceProvider = ModeBase.GetServiceFromServiceProvider<IDropDataExtractorCollection>();
				if (serviceFromServiceProvider == null)
				{
					return;
				}
				{
					foreach (IDropDataExtractor item in serviceFromServiceProvider.Items)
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

	private void ClearDragEventArgs()
	{
		if (currentDragEventArgs != null)
		{
			(currentDragEventArgs.Data as IDisposable)?.Dispose();
			currentDragEventArgs = null;
		}
	}

	private bool DropData(DragEventArgs e, bool withConnections = true)
	{
		bool result = false;
		if (e.Data is IClipboardDataContainer clipboardDataContainer)
		{
			Rectangle dropRect = DropRect;
			Rectangle startRect = StartRect;
			Point zero = Point.Empty;
			zero.X = dropRect.X - startRect.X;
			zero.Y = dropRect.Y - startRect.Y;
			if (e.Data.GetData(ClipboardDataFormats.InstrumentSelectionReference) is DragDataMergerInstrumentSelectionReference dragDataMergerInstrumentSelectionReference)
			{
				bool flag = clipboardDataContainer.DraggingStartContainer == uipMode.Container_Int;
				InstrumentManager container_Int = uipMode.Container_Int;
				dropRect.Offset((!(container_Int?.ContainerWindow?.ScrollManager?.ScrollOffset).HasValue) ? Point.Empty : ((Point)container_Int?.ContainerWindow?.ScrollManager?.ScrollOffset));
				try
				{
					uipMode.StateReference.UpdateGridOnSelectChange = dragDataMergerInstrumentSelectionReference.DataCount <= 1;
					if ((e.Effect == DragDropEffects.Move && !flag) || e.Effect == DragDropEffects.Copy)
					{
						container_Int.ContainerWindow.TransparentWindow.AllowInvalidate = false;
						IUndoStack undoStack = container_Int.StartUndoStack(Resources.UNDO_InstrumentCreate);
						uipMode.PasteDataObject(e.Data, withConnections, dropRect.Location);
						if (e.Effect == DragDropEffects.Move && clipboardDataContainer.DraggingStartContainer is InstrumentManager startContainer)
						{
							IInstrumentCore[] array = startContainer.Selection.ToArray();
							for (int num = array.Length - 1; num >= 0; num--)
							{
								array[num]?.Delete();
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
						IUndoStack undoStack2 = null;
						if (container_Int.UseUndoStack)
						{
							undoStack2 = container_Int.StartUndoStack(Resources.UNDO_InstrumentMove);
							if (undoStack2 != null)
							{
								container_Int.UseUndoStack = false;
								undoStack2.Add(new PositionChangedObject((dragDataMergerInstrumentSelectionReference.Data as object[])));
							}
						}
						object[] array = (object[])dragDataMergerInstrumentSelectionReference.Data;
						foreach (object obj in array)
						{
							if (obj is InstrumentCore instrumentCore && uipMode.InstrumentationProcessControl.IsMovingAllowed(instrumentCore))
							{
								Rectangle clientPosition = instrumentCore.ClientPosition;
								clientPosition.X += zero.X;
								clientPosition.Y += zero.Y;
								instrumentCore.ClientPosition = clientPosition;
								instrumentCore.NotifyChildWindowsChanged();
							}
						}
						container_Int.AllowUpdateSortPos = true;
						container_Int.UpdateSelectionInstrumentPosition(new Size(zero.X, zero.Y));
						container_Int.ContainerWindow.TransparentWindow.AllowInvalidate = true;
						container_Int.EnableWindowUpdate();
						Rectangle rect = StartRect;
						((Control)container_Int.ContainerWindow).Invalidate(rect);
						rect.Offset(zero);
						((Control)container_Int.ContainerWindow).Invalidate(rect);
						if (undoStack2 != null)
						{
							container_Int.UseUndoStack = true;
							undoStack2.StopRecording();
						}
					}
					uipMode.StateReference.UpdateGridOnSelectChange = true;
					result = true;
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
				finally
				{
					if (!flag)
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

	private int GetKeyPress()
	{
		short num = 0;
		int i = 0;
		while (i < observeKeyCodes.Count && num == 0)
		{
			num = Win32.GetAsyncKeyState(observeKeyCodes[i]);
			i++;
		}
		if ((num & 1) != 0)
		{
			int result = observeKeyCodes[i - 1];
			return result;
		}
		return 0;
	}

	private void ReleaseComDataObject(IDataObject data)
	{
		System.Runtime.InteropServices.ComTypes.IEnumFORMATETC enumFORMATETC = ((System.Runtime.InteropServices.ComTypes.IDataObject)data).EnumFormatEtc(System.Runtime.InteropServices.ComTypes.DATADIR.DATADIR_GET);
		System.Runtime.InteropServices.ComTypes.FORMATETC[] array = new System.Runtime.InteropServices.ComTypes.FORMATETC[10];
		int[] array2 = new int[1];
		enumFORMATETC.Next(10, array, array2);
		for (int i = 0; i < array2[0]; i++)
		{
			System.Runtime.InteropServices.ComTypes.FORMATETC format = array[i];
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

	private void UseExternalExtractor(DataObject data)
	{
		IDropDataExtractorCollection serviceFromServiceProvider = ModeBase.GetServiceFromServiceProvider<IDropDataExtractorCollection>();
		if (serviceFromServiceProvider == null)
		{
			return;
		}
		List<ILibraryElement> list = null;
		foreach (IDropDataExtractor item in serviceFromServiceProvider.Items)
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
