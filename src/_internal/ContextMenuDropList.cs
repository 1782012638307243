/*
 * Builds and handles a context menu of instrument library elements, offered when data or variables
 * are dropped on a layout container, or when existing instruments are to be retyped or copied.
 * Each build method first clears the old items. It then adds, where that path uses one, a bold
 * entry for the default instrument and a separator, followed by favorites sorted with LibComparer
 * and filtered by whether they support the characteristics and data types of the relevant
 * variables. Callers set DefaultInstrument, UnknownData and VariableInfos before building. Every
 * item carries its library element in Tag and routes its click to one of four handlers. The
 * handlers create or retype instruments in the mode's container at a position derived from the
 * drop point and scroll offset, manage the container's undo state around that work, and close the
 * owning menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using torneTec.Common.UndoService;
using torneTec.Common.VariableAccessLib;
using torneTec.Common.VariableAccessLib.Description;
using torneTec.Visualization.Instruments;

namespace torneTec.Visualization.Layouter._internal {
    internal class ContextMenuDropList : ContextMenuStrip {
        /// <summary>
        /// Mode that supplies the container, instrument selector, drag-and-drop manager and drop
        /// point; it is set once in the constructor and read by every build and click path.
        /// </summary>
        private readonly ModeBase uipMode;
        /// <summary>
        /// Library element shown bold at the top and left out of the lower list; the comparisons
        /// against it are by reference, so a different object describing the same element would
        /// still be listed.
        /// </summary>
        private ILibraryElement defaultInstrument;
        /// <summary>
        /// Drag data that MenuItemClickedUnknownData casts to IDataObject and replays on the
        /// instrument it creates.
        /// </summary>
        private object unknownData;
        /// <summary>
        /// Variables being dropped; both BuildDropList overloads test each favorite against every
        /// entry here.
        /// </summary>
        private IVaVariableInfos variableInfos;
        /// <summary>
        /// Instruments to retype or copy from, set by the change-type and copy builds and reset to
        /// null by CleanupItems; while null, the click handlers fall back to the container's
        /// current selection.
        /// </summary>
        private InstrumentCore[] sourceInstruments;

        public ContextMenuDropList(ModeBase uipMode) {
            InitializeComponent();
            this.uipMode = uipMode;
        }
        /// <summary>
        /// The three setters only store values, which stay in effect across later builds until they
        /// are set again.
        /// </summary>
        public ILibraryElement DefaultInstrument { set { this.defaultInstrument = value; } }
        public object UnknownData { set { this.unknownData = value; } }
        public IVaVariableInfos VariableInfos { set { this.variableInfos = value; } }

        /// <summary>
        /// Fills the menu from a caller-supplied list and wires every entry to
        /// MenuItemClickedUnknownData. Returns true when at least one clickable creating entry was
        /// added, either the default or a matching candidate. An empty list leaves the current
        /// items untouched and returns false.
        /// </summary>
        public bool BuildDropList(List<ILibraryElement> instruments) {
            var retVal = false;
            if (instruments.Count > 0) {
                this.SuspendLayout();
                this.CleanupItems();
                var menuItem = new ToolStripMenuItem();
                if (this.defaultInstrument != null) {
                    menuItem.Font = new System.Drawing.Font(menuItem.Font, System.Drawing.FontStyle.Bold);
                    menuItem.Name = this.defaultInstrument.DisplayName;
                    menuItem.Text = this.defaultInstrument.DisplayName;
                    menuItem.Click += this.MenuItemClickedUnknownData;
                    menuItem.Tag = this.defaultInstrument;
                    if (this.defaultInstrument.Icon != null) {
                        menuItem.Image = this.GetIconImage(this.defaultInstrument.Icon);
                    }

                    this.Items.Add(menuItem);
                    retVal = true;
                } else {
                    // Without a default, a disabled placeholder takes the top slot, so the
                    // separator still divides the two sections.
                    menuItem = new ToolStripMenuItem(UipBase.Properties.Resources.DROPLIST_NO_DEFAULT) { Enabled = false };
                    this.Items.Add(menuItem);
                }
                this.Items.Add(new ToolStripSeparator());

                // The first element of the list is skipped and never shown in the lower part. The
                // count check above guarantees at least one element, so the range is never negative: 4 elements
                // give 3 candidates, and 1 element gives an empty list and the "no favorite"
                // entry.
                var instrumentList = instruments.GetRange(1, instruments.Count - 1);
                if (instrumentList.Count > 0) {
                    var listEmpty = true;
                    instrumentList.Sort(new LibComparer());
                    foreach (var instrument in instrumentList) {
                        var addInstr = true;
                        if (this.variableInfos != null) {
                            // With more than one variable, only instruments whose MaxConnections
                            // is -1 stay candidates. For example, two variables and MaxConnections
                            // 1 drop the instrument, while -1 keeps it for the type checks below.
                            if (this.variableInfos.Count > 1 && instrument.MaxConnections != -1) {
                                addInstr = false;
                            }
                            // The loop condition stops at the first rejected variable; when
                            // variableInfos is null this whole block is skipped and every
                            // candidate is listed.
                            for (var i = 0; i < this.variableInfos.Count && addInstr; i++) {
                                var variableInfo = this.variableInfos.Item(i);
                                if (!instrument.IsMainVariableSupported((int)variableInfo.VariableCharacteristics) ||
                                    !instrument.IsDataTypeSupported((int)variableInfo.DataType)) {
                                    addInstr = false;
                                }
                            }
                        }
                        // The default element already sits at the top, so it is not repeated here
                        // even when it appears in the list.
                        if (addInstr && this.defaultInstrument != instrument) {
                            menuItem = new ToolStripMenuItem
                            {
                                Name = instrument.DisplayName,
                                Text = instrument.DisplayName
                            };
                            menuItem.Click += this.MenuItemClickedUnknownData;
                            menuItem.Tag = instrument;
                            if (instrument.Icon != null) {
                                menuItem.Image = this.GetIconImage(instrument.Icon);
                            }
                            this.Items.Add(menuItem);
                            listEmpty = false;
                            retVal = true;
                        }
                    }
                    // listEmpty is still true when every candidate was filtered out, so a disabled
                    // entry replaces the empty section.
                    if (listEmpty) {
                        menuItem = new ToolStripMenuItem(UipBase.Properties.Resources.DROPLIST_NO_FAVORITE) { Enabled = false };
                        this.Items.Add(menuItem);
                    }
                } else {
                    menuItem = new ToolStripMenuItem(UipBase.Properties.Resources.DROPLIST_NO_FAVORITE) { Enabled = false };
                    this.Items.Add(menuItem);
                }
                this.ResumeLayout(false);
            }
            return retVal;
        }

        /// <summary>
        /// Builds from the selector's favorites and wires every entry to MenuItemClicked, which
        /// creates instruments bound to the dragged variables. The return value follows the same
        /// rule as the list overload.
        /// </summary>
        public bool BuildDropList() {
            var retVal = false;
            this.SuspendLayout();
            this.CleanupItems();
            var menuItem = new ToolStripMenuItem();
            if (this.defaultInstrument != null) {
                menuItem.Font = new System.Drawing.Font(menuItem.Font, System.Drawing.FontStyle.Bold);
                menuItem.Name = this.defaultInstrument.DisplayName;
                menuItem.Text = this.defaultInstrument.DisplayName;
                menuItem.Click += this.MenuItemClicked;
                menuItem.Tag = this.defaultInstrument;
                if (this.defaultInstrument.Icon != null) {
                    menuItem.Image = this.GetIconImage(this.defaultInstrument.Icon);
                }

                this.Items.Add(menuItem);
                retVal = true;
            } else {
                menuItem = new ToolStripMenuItem(UipBase.Properties.Resources.DROPLIST_NO_DEFAULT) { Enabled = false };
                this.Items.Add(menuItem);
            }
            this.Items.Add(new ToolStripSeparator());

            // Favorites come from the mode's instrument selector and are sorted with LibComparer
            // before filtering.
            var instrumentList = this.uipMode.InstrumentSelector.FavoriteInstruments;
            if (instrumentList.Count > 0) {
                var listEmpty = true;
                instrumentList.Sort(new LibComparer());
                foreach (var instrument in instrumentList) {
                    var addInstrument = true;
                    // Unlike the list overload, there is no MaxConnections test, and a data type
                    // mismatch is tolerated for array and structure variables, while the
                    // main-variable test still applies to them. For example, an array variable
                    // whose element type the instrument rejects is still listed, as long as the
                    // instrument supports array variables.
                    foreach (var varInfo in this.variableInfos.ToEnumerable()) {
                        if (!instrument.IsMainVariableSupported((int)varInfo.VariableCharacteristics)) {
                            addInstrument = false;
                            break;
                        }
                        if (!instrument.IsDataTypeSupported((int)varInfo.DataType) &&
                            ((varInfo.VariableCharacteristics != VaVariableCharacteristicsConstants.vaArrayVariable)
                            && (varInfo.VariableCharacteristics != VaVariableCharacteristicsConstants.vaStructureVariable))) {
                            addInstrument = false;
                            break;
                        }
                    }
                    if (addInstrument && this.defaultInstrument != instrument) {
                        menuItem = new ToolStripMenuItem
                        {
                            Name = instrument.DisplayName,
                            Text = instrument.DisplayName
                        };
                        menuItem.Click += this.MenuItemClicked;
                        menuItem.Tag = instrument;
                        if (instrument.Icon != null) {
                            menuItem.Image = this.GetIconImage(instrument.Icon);
                        }
                        this.Items.Add(menuItem);
                        listEmpty = false;
                        retVal = true;
                    }
                }
                if (listEmpty) {
                    menuItem = new ToolStripMenuItem(UipBase.Properties.Resources.DROPLIST_NO_FAVORITE) { Enabled = false };
                    this.Items.Add(menuItem);
                }
            } else {
                menuItem = new ToolStripMenuItem(UipBase.Properties.Resources.DROPLIST_NO_FAVORITE) { Enabled = false };
                this.Items.Add(menuItem);
            }
            this.ResumeLayout(false);
            return retVal;
        }

        /// <summary>
        /// Lists the favorites that support every variable gathered from the source instruments and
        /// wires them to MenuItemClickedChangeType. This menu has no default entry and no
        /// separator, but the default element is still left out. With no mode or selector, the menu
        /// stays empty. It also stays empty, without a placeholder, when no variable infos can be
        /// gathered.
        /// </summary>
        internal void BuildDropListChangeTo(InstrumentCore[] sourceInstrumentsTmp) {
            this.SuspendLayout();
            this.CleanupItems();
            if (!(this.uipMode?.InstrumentSelector is null)) {
                this.sourceInstruments = sourceInstrumentsTmp;
                var instrumentList = this.uipMode.InstrumentSelector.FavoriteInstruments;
                if (instrumentList.Count > 0) {
                    // The gathered variables are used only for filtering and are released once the
                    // loop has finished.
                    var variableInfos = VariableHelpers.GetVariablesFromInstruments(sourceInstrumentsTmp, false, false);
                    if (variableInfos != null) {
                        var listEmpty = true;
                        instrumentList.Sort(new LibComparer());
                        foreach (var instrument in instrumentList) {
                            if (variableInfos.Count > 1) {
                                var maxConns = instrument.MaxConnections;
                            }
                            var addInstr = true;
                            // The first unsupported variable rejects the instrument and ends the
                            // scan.
                            for (var i = 0; i < variableInfos.Count; i++) {
                                var variableInfo = variableInfos.Item(i);
                                if (!instrument.IsMainVariableSupported((int)variableInfo.VariableCharacteristics) ||
                                    !instrument.IsDataTypeSupported((int)variableInfo.DataType)) {
                                    addInstr = false;
                                    break;
                                }
                            }
                            if (addInstr && this.defaultInstrument != instrument) {
                                var menuItem = new ToolStripMenuItem
                                {
                                    Name = instrument.DisplayName,
                                    Text = instrument.DisplayName
                                };
                                menuItem.Click += this.MenuItemClickedChangeType;
                                menuItem.Tag = instrument;
                                if (instrument.Icon != null) {
                                    menuItem.Image = this.GetIconImage(instrument.Icon);
                                }
                                this.Items.Add(menuItem);
                                listEmpty = false;
                            }
                        }
                        if (listEmpty) {
                            var menuItem = new ToolStripMenuItem(UipBase.Properties.Resources.DROPLIST_NO_FAVORITE) { Enabled = false };
                            this.Items.Add(menuItem);
                        }
                        VariableHelpers.Release(variableInfos);
                    }
                } else {
                    var menuItem = new ToolStripMenuItem(UipBase.Properties.Resources.DROPLIST_NO_FAVORITE) { Enabled = false };
                    this.Items.Add(menuItem);
                }
            }
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Builds favorites that match the source instruments' variables, then a separator, then
        /// one submenu per custom category holding its matching elements; categories with no match
        /// are left out. The menu is disabled while it is being built.
        /// </summary>
        internal void BuildDropListCopyToInstrument(InstrumentCore[] sourceInstrumentsTmp) {
            this.SuspendLayout();
            this.CleanupItems();
            if (!(this.uipMode?.InstrumentSelector is null)) {
                this.sourceInstruments = sourceInstrumentsTmp;
                this.Enabled = false;
                // Variables are gathered with the same arguments that
                // MenuItemClickedCopyToInstrument uses when it acts on the chosen entry.
                var variableInfos = VariableHelpers.GetVariablesFromInstruments(sourceInstrumentsTmp, true, true);
                if (variableInfos != null) {
                    this.AddInstruments(this.uipMode.InstrumentSelector.FavoriteInstruments.ToArray(), variableInfos, this.Items, this.MenuItemClickedCopyToInstrument);
                    // This is read straight after AddInstruments, before any placeholder or
                    // separator exists. Since CleanupItems emptied the collection, a count above
                    // zero means at least one favorite matched.
                    var favoriteFound = this.Items.Count > 0;
                    if (this.Items.Count == 0) {
                        var menuItem = new ToolStripMenuItem(UipBase.Properties.Resources.DROPLIST_NO_FAVORITE) { Enabled = false };
                        this.Items.Add(menuItem);
                    }
                    this.Items.Add(new ToolStripSeparator());

                    foreach (var lib in this.uipMode.InstrumentSelector.CustomCategories) {
                        var cat = new ToolStripMenuItem(lib.Name);
                        this.AddLibrary(lib, variableInfos, cat.DropDownItems, this.MenuItemClickedCopyToInstrument);
                        if (cat.DropDownItems.Count > 0) {
                            this.Items.Add(cat);
                        }
                    }
                    // The menu is enabled when a favorite matches or a category follows the separator,
                    // which with the no-favorite entry makes at least three items.
                    this.Enabled = favoriteFound || this.Items.Count > 2;
                    // Released only on the path where gathering succeeded.
                    VariableHelpers.Release(variableInfos);
                }
            }
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Appends one item per element that supports every variable, skipping the default element
        /// and attaching the given click handler. Nothing is added when either the elements or the
        /// variables are empty. It serves both the top-level favorites and each category submenu.
        /// </summary>
        private void AddInstruments(ILibraryElement[] libElements, IVaVariableInfos vvi, ToolStripItemCollection items, EventHandler eventHandler) {
            if (libElements.Length > 0 && vvi.Count > 0) {
                foreach (var instrument in libElements) {
                    if (vvi.Count > 1) {
                        var maxConns = instrument.MaxConnections;
                    }
                    var addInstr = true;
                    for (var i = 0; i < vvi.Count; i++) {
                        var variableInfo = vvi.Item(i);
                        if (!instrument.IsMainVariableSupported((int)variableInfo.VariableCharacteristics) ||
                            !instrument.IsDataTypeSupported((int)variableInfo.DataType)) {
                            addInstr = false;
                            break;
                        }
                    }
                    if (addInstr && this.defaultInstrument != instrument) {
                        var menuItem = new ToolStripMenuItem
                        {
                            Name = instrument.DisplayName,
                            Text = instrument.DisplayName
                        };
                        menuItem.Click += eventHandler;
                        menuItem.Tag = instrument;
                        if (instrument.Icon != null) {
                            menuItem.Image = this.GetIconImage(instrument.Icon);
                        }
                        items.Add(menuItem);
                    }
                }
            }
        }

        /// <summary>
        /// Fills a category submenu by passing the library's elements to AddInstruments; the target
        /// collection is that submenu's drop-down items.
        /// </summary>
        private void AddLibrary(IInstrumentLibrary lib, IVaVariableInfos vvi, ToolStripItemCollection items, EventHandler eventHandler) {
            this.AddInstruments(lib.LibraryElements, vvi, items, eventHandler);
        }

        /// <summary>
        /// Records the creation of the instrument's parent when it has one, and of the instrument
        /// itself otherwise.
        /// </summary>
        private void AddToUndoStack(IUndoStack undoStack, InstrumentManager container, InstrumentCore ic) {
            undoStack.Add(new InstrumentCreateObject(container, ic.Parent ?? ic));
        }

        /// <summary>
        /// Walks the items from last to first, disposing each one together with the image that
        /// GetIconImage created for it, then clears the collection and forgets the source
        /// instruments. Every build method calls this first. The bold font on the default entry is
        /// detached before that entry is disposed.
        /// </summary>
        private void CleanupItems() {
            for (var i = this.Items.Count - 1; i >= 0; --i) {
                if (this.Items[i] is ToolStripMenuItem ti) {
                    ti.Image?.Dispose();
                    if (this.defaultInstrument != null && ti.Tag == this.defaultInstrument) {
                        ti.Font = null;
                    }
                    ti.Click -= this.MenuItemClicked;
                    ti.Tag = null;
                    ti.Dispose();
                } else {
                    this.Items[i].Dispose();
                }
            }
            this.Items.Clear();
            this.sourceInstruments = null;
        }

        /// <summary>
        /// Returns a rectangle of size s in the container's scrolled content coordinates, or
        /// Rectangle.Empty when the container window does not implement IContainerWindowPosition2.
        /// The point (-1, -1) means the drop target's rectangle supplies the position. That
        /// position has the scroll offset subtracted here and added back below, so it is used as it
        /// is. Any other point is treated as a screen point, converted to client coordinates and
        /// centred. For example, client (300, 200) with size 100x40 gives (250, 180), and a scroll
        /// offset of (0, 50) then gives (250, 230). With clientCoordinates set, p is used as given,
        /// without centring.
        /// </summary>
        private Rectangle GetCreationRectangle(System.Drawing.Point p, System.Drawing.Size s, bool clientCoordinates = false) {
            var cw = this.uipMode.Container_Int.ContainerWindow as IContainerWindowPosition2;
            if (!(cw is null)) {
                if (p.X is -1 && p.Y is -1) {
                    p = this.uipMode.DragAndDropManager.ContainerDropTarget.DropRect.Location;
                    p.Offset(-cw.ScrollManager.ScrollOffset.X, -cw.ScrollManager.ScrollOffset.Y);
                } else if (!clientCoordinates) {
                    this.uipMode.ScreenToClient(ref p);
                    p.Offset(-(s.Width / 2), -(s.Height / 2));
                }
                var rect = new Rectangle(p, s);
                rect.X += cw.ScrollManager.ScrollOffset.X;
                rect.Y += cw.ScrollManager.ScrollOffset.Y;
                return rect;
            }
            return Rectangle.Empty;
        }

        /// <summary>
        /// Uses the drop point stored in the mode's state.
        /// </summary>
        private Rectangle GetCreationRectangle(System.Drawing.Size size) {
            return this.GetCreationRectangle(this.uipMode.StateReference.DropPoint, size);
        }

        /// <summary>
        /// Fallback 16x16 exclamation bitmap; the temporary Icon is disposed after conversion, and
        /// the bitmap goes to the caller.
        /// </summary>
        private Bitmap GetDefaultIconBitmap() {
            var icon = new System.Drawing.Icon(SystemIcons.Exclamation, 16, 16);
            var bmp = icon.ToBitmap();
            icon.Dispose();
            return bmp;
        }

        /// <summary>
        /// Accepts either a Type implementing IInstrumentIcon, which is created through its
        /// parameterless constructor and disposed if it is disposable, or an Icon. Any other value,
        /// or null, yields the fallback bitmap. Every call returns a new bitmap, and CleanupItems
        /// disposes it along with its menu item.
        /// </summary>
        private Image GetIconImage(object iconObject) {
            Bitmap iconBitmap;
            if (iconObject != null) {
                if (iconObject is Type type) {
                    var instrumentIconInterface = typeof(IInstrumentIcon);
                    // The interface is looked up by name and then compared with the real type, so
                    // a type that does not implement it, or implements a same-named interface of
                    // another type, gets the fallback icon.
                    if (type.GetInterface(instrumentIconInterface.Name) == instrumentIconInterface) {
                        var iconInstance = (IInstrumentIcon)Activator.CreateInstance(type);
                        iconBitmap = iconInstance.Icon.ToBitmap();
                        (iconInstance as IDisposable)?.Dispose();
                    } else {
                        iconBitmap = this.GetDefaultIconBitmap();
                    }
                } else if (iconObject is System.Drawing.Icon icon) {
                    iconBitmap = icon.ToBitmap();
                } else {
                    iconBitmap = this.GetDefaultIconBitmap();
                }
            } else {
                iconBitmap = this.GetDefaultIconBitmap();
            }
            return iconBitmap;
        }

        private void InitializeComponent() {
            this.SuspendLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Creates the chosen element for the dragged variables at the drop position, records a
        /// single undo entry for the result, and resets the mode and drag state.
        /// </summary>
        private void MenuItemClicked(object sender, EventArgs e) {
            if (sender is ToolStripMenuItem menuItem) {
                var defInstrument = (ILibraryElement)menuItem.Tag;
                var mousePos = this.uipMode.StateReference.DropPoint;
                // This uses the same (-1, -1) convention as GetCreationRectangle: the drop rect
                // already includes scrolling, so the offset is subtracted before it is added below.
                if (mousePos.X is -1 && mousePos.Y is -1) {
                    mousePos = this.uipMode.DragAndDropManager.ContainerDropTarget.DropRect.Location;
                    mousePos -= new Size(this.uipMode.Container_Int.ContainerWindow.ScrollManager.ScrollOffset);
                } else {
                    this.uipMode.ScreenToClient(ref mousePos);
                    // The instrument is centred on the cursor; for example, a default size of
                    // 120x60 moves the point 60 left and 30 up.
                    mousePos.Offset(-(defInstrument.DefaultSize.Width / 2), -(defInstrument.DefaultSize.Height / 2));
                }
                var rect = new Rectangle(mousePos, defInstrument.DefaultSize);
                if (this.uipMode.Container_Int.ContainerWindow is IContainerWindowPosition2 cw) {
                    rect.X += cw.ScrollManager.ScrollOffset.X;
                    rect.Y += cw.ScrollManager.ScrollOffset.Y;
                }
                var container = this.uipMode.Container_Int;
                // Undo is switched off while creating and restored before the explicit undo entry
                // is recorded, then restored again at the end.
                var undoState = container.UseUndoStack;
                container.UseUndoStack = false;
                // The handler is attached only around the creation calls and detached straight
                // after, whether or not anything was created.
                container.CreatedInstrumentReadyForVarDrop += this.uipMode.OnCreateInstrumentVarDrop;
                this.uipMode.GetSnapRect(ref rect, InstrRegionType.Content);
                object newInstrument = null;
                var varInfos = this.uipMode.DragAndDropManager?.CurrentVariableInfos;
                if (varInfos != null) {
                    var isArrayVariable = false;
                    if (varInfos.Count > 0) {
                        // True only when at least one dropped variable is an array and the
                        // instrument's MaxConnections is not -1.
                        isArrayVariable = varInfos.ToEnumerable().Any(v => v !=null && v.VariableCharacteristics == VaVariableCharacteristicsConstants.vaArrayVariable) && defInstrument.MaxConnections != -1;
                    }
                    // Several instruments are created when more than one variable is dropped and
                    // either the instrument accepts fewer connections than there are variables
                    // while needing no array instrument, or the array case applies. For example,
                    // five variables with MaxConnections 2 take this branch, while MaxConnections
                    // -1 with no array variable creates one instrument. Without current variable
                    // infos, nothing is created.
                    if (varInfos.Count > 1 && ((0 < defInstrument.MaxConnections && defInstrument.MaxConnections < varInfos.Count && string.IsNullOrWhiteSpace(defInstrument.RequiredArrayInstrument))||isArrayVariable)) {
                        // create multiple instruments
                        newInstrument = this.uipMode.CreateMultipleAutoLayoutedInstruments(varInfos, defInstrument, true);
                    } else {
                        // only one instrument
                        newInstrument = defInstrument.CreateInstrument(this.uipMode.Container_Int, rect);
                    }
                }
                container.CreatedInstrumentReadyForVarDrop -= this.uipMode.OnCreateInstrumentVarDrop;

                if (newInstrument != null) {
                    // A result list holding one instrument is unwrapped, and a selection is
                    // reduced to its first item, so the undo code below sees a single
                    // InstrumentCore where possible.
                    if (newInstrument is List<InstrumentCore> listInstruments) {
                        if (listInstruments.Count == 1) {
                            newInstrument = listInstruments[0];
                        }
                    } else if (newInstrument is ISelectionList selection) {
                        newInstrument = selection.GetItem(0);
                    }

                    container.UseUndoStack = undoState;
                    if (container.UseUndoStack) {
                        // A ConnectionSerializer is added as a component only while the undo entry
                        // is recorded; it is removed afterwards as the client's last component.
                        IConnectionSerializer connectionSerializer = new ConnectionSerializer();
                        container.Client.AddComponent(connectionSerializer);
                        var undoStack = container.StartUndoStack(UipBase.Properties.Resources.UNDO_InstrumentCreate);
                        if (undoStack != null) {
                            if (newInstrument is InstrumentCore ic) {
                                this.AddToUndoStack(undoStack, container, ic);
                            } else if (newInstrument is List<InstrumentCore> instruments) {
                                foreach (var instrument in instruments) {
                                    this.AddToUndoStack(undoStack, container, instrument);
                                }
                            }
                            undoStack.StopRecording();
                        }
                        container.Client.RemoveComponent(container.Client.Count - 1);
                    }
                    // Variable selection is cleared and the container window activated only when
                    // an instrument was created.
                    this.uipMode.DragAndDropManager.ClearVariableSelection();
                    if (!((Control)container.ContainerWindow).Focused) {
                        this.uipMode.ActivateContainerWindow();
                    }
                }
                // Reset, release of variable infos and FinishCreatingInstruments run whether or
                // not creation succeeded.
                this.uipMode.Reset(true);
                this.uipMode.DragAndDropManager.ReleaseCurrentVariableInfos();
                container.FinishCreatingInstruments();
                container.UseUndoStack = undoState;
                // The owning menu is hidden and closed so that it does not stay open after the
                // action.
                if (menuItem.Owner != null) {
                    menuItem.Owner.Visible = false;
                    ((ContextMenuStrip)menuItem.Owner).Close();
                }
            }
        }

        /// <summary>
        /// Retypes the source instruments, or the current selection when none were stored, to the
        /// clicked element. Before ChangeType runs, the drop point is set to the screen position of
        /// the right-button-down point.
        /// </summary>
        private void MenuItemClickedChangeType(object sender, EventArgs e) {
            if (sender is ToolStripMenuItem menuItem) {
                var changeInstrumentsList = new List<InstrumentCore>();
                changeInstrumentsList.AddRange(((IEnumerable<InstrumentCore>)this.sourceInstruments) ?? this.uipMode.Container_Int.Selection.ToArray());
                this.uipMode.StateReference.DropPoint = ((Control)this.uipMode.Container_Int.ContainerWindow).PointToScreen(this.uipMode.StateReference.RBDownPoint);
                var defInstrument = (ILibraryElement)menuItem.Tag;
                this.uipMode.Container_Int.ChangeType(changeInstrumentsList.ToArray(), defInstrument);
                if (menuItem.Owner != null) {
                    menuItem.Owner.Visible = false;
                    ((ContextMenuStrip)menuItem.Owner).Close();
                }
            }
        }

        /// <summary>
        /// Gathers variables from the source instruments or the selection and copies them to the
        /// clicked element. When there are more variables than a positive MaxConnections allows,
        /// several auto-layouted instruments are created under one undo entry. Otherwise a single
        /// instrument is created at the right-click position and connected to all the variables.
        /// For example, four variables with MaxConnections 2 create several instruments, while 0 or
        /// -1 creates one.
        /// </summary>
        private void MenuItemClickedCopyToInstrument(object sender, EventArgs e) {
            if (sender is ToolStripMenuItem menuItem) {
                var changeInstrumentsList = new List<InstrumentCore>();
                changeInstrumentsList.AddRange(((IEnumerable<InstrumentCore>)this.sourceInstruments) ?? this.uipMode.Container_Int.Selection.ToArray());
                var variableInfos = VariableHelpers.GetVariablesFromInstruments(changeInstrumentsList.ToArray(), true, true);
                if (variableInfos != null) {
                    var libEle = (ILibraryElement) menuItem.Tag;
                    if (libEle != null) {
                        if (variableInfos.Count > 1 && libEle.MaxConnections > 0 && libEle.MaxConnections < variableInfos.Count) {
                            // create multiple instruments
                            var container = this.uipMode.Container_Int;
                            IUndoStack undoStack = null;
                            if (container.UseUndoStack) {
                                undoStack = container.StartUndoStack(UipBase.Properties.Resources.UNDO_CopyToInstrument);
                            }
                            container.CreatedInstrumentReadyForVarDrop += this.uipMode.OnCreateInstrumentVarDrop;
                            this.uipMode.CreateMultipleAutoLayoutedInstruments(variableInfos, libEle, true);
                            container.CreatedInstrumentReadyForVarDrop -= this.uipMode.OnCreateInstrumentVarDrop;
                            undoStack?.StopRecording();
                        } else {
                            // The client right-click point is stored as a screen point because
                            // GetCreationRectangle converts it back to client coordinates and
                            // centres it.
                            this.uipMode.StateReference.DropPoint = ((Control)this.uipMode.Container_Int.ContainerWindow).PointToScreen(this.uipMode.StateReference.RBDownPoint);
                            var rect = this.GetCreationRectangle(libEle.DefaultSize);
                            var newInstrument = libEle.CreateInstrument(this.uipMode.Container_Int, rect) as InstrumentCore;
                            if (newInstrument is IConnectableInstrument connectable) {
                                connectable.ConnectionObject?.ConnectWithVariables(variableInfos);
                            }
                        }
                    }
                    VariableHelpers.Release(variableInfos);
                }
            }
        }

        /// <summary>
        /// Creates the clicked element at the drop point, then replays the stored drag data on it
        /// as a drag-enter followed by a drop, so the new instrument takes in the data itself. Undo
        /// stays off throughout and is restored at the end, so no undo entry is recorded here.
        /// </summary>
        private void MenuItemClickedUnknownData(object sender, EventArgs e) {
            if (sender is ToolStripMenuItem menuItem) {
                var defInstrument = (ILibraryElement)menuItem.Tag;
                var rect = this.GetCreationRectangle(defInstrument.DefaultSize);
                var container = this.uipMode.Container_Int;
                var undoState = container.UseUndoStack;
                container.UseUndoStack = false;
                container.CreatedInstrumentReadyForVarDrop += this.uipMode.OnCreateInstrumentVarDrop;
                this.uipMode.GetSnapRect(ref rect, InstrRegionType.Content);
                var newInstrument = defInstrument.CreateInstrument(this.uipMode.Container_Int, rect);
                if (newInstrument != null) {
                    // The arguments carry the drop point, key state 0, allowed effects Scroll,
                    // Copy and Move, and effect Link; they are passed only to instruments that
                    // implement IDropTarget.
                    var args = new DragEventArgs((IDataObject)this.unknownData, 0, this.uipMode.StateReference.DropPoint.X, this.uipMode.StateReference.DropPoint.Y, DragDropEffects.Scroll | DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.Link);
                    if (newInstrument is IDropTarget dropTarget) {
                        dropTarget.OnDragEnter(args);
                        dropTarget.OnDragDrop(args);
                    }
                }
                // The handler is detached before the mode is reset, whether or not an instrument
                // was created.
                container.CreatedInstrumentReadyForVarDrop -= this.uipMode.OnCreateInstrumentVarDrop;

                this.uipMode.Reset(true);
                this.uipMode.DragAndDropManager.ReleaseCurrentVariableInfos();
                container.UseUndoStack = undoState;
                menuItem.Owner.Visible = false;
                ((ContextMenuStrip)menuItem.Owner).Close();
            }
        }
    }
}
