/*
 * Builds the layout's right-click menu with four entries: paste unconnected instruments, paste
 * with connections, paste variables and switch data source. The constructor records where the menu
 * was opened, starts the three paste entries disabled and then enables them from the clipboard
 * contents and the mode's support flags. Paste variables gets either a drop-down list or a click
 * that drops with a default instrument. Switch data source is filled from the mode's provider.
 * Both instrument paste handlers add the scroll offset to the stored point, so the paste lands
 * where the user clicked in a scrolled layout.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.Xml.Serialization;

using torneTec.Visualization.Core;
using torneTec.Common.VariableAccessLib;
using torneTec.Common;
using torneTec.Visualization.Instruments;
using torneTec.Common.Layouter;
using torneTec.Common.Layouter.Internal;
using torneTec.Common.Layouter.Instruments;

namespace torneTec.Visualization.Layouter._internal
{
    /// <summary>
    /// Provides the context menu of the layout.
    /// </summary>
    /// <param name="mode">Instance of the ModeBase to provide the context menu.</param>
    ///
    /// <remarks>
    ///		<example>Example for creating a ContextMenuLayout instance:
    ///			<code language="cs">
    /// 			ContextMenuLayout contexMenuLayout = new ContextMenuLayout(modeBase);
    ///			</code>
    ///			<code language="vb">
    ///				Dim contexMenuLayout As New ContextMenuLayout(modeBase)
    ///			</code>
    ///		</example>
    /// </remarks>
    internal class ContextMenuLayout : ContextMenuStrip
    {
        /// <summary>
        /// Source of the paste capability flags, the drag and drop manager, the container and the
        /// data source provider used by every entry.
        /// </summary>
        private readonly ModeBase uipMode;
        /// <summary>
        /// Stored as a field because ScreenToClient needs it by ref; it holds client coordinates
        /// from the constructor onward.
        /// </summary>
        private Point buttonDownPoint;
        /// <summary>
        /// Set by AssignPasteVariablesEntry and read by ToolStripMenuItemPasteVariables_Click; it
        /// stays null when the manager finds no default.
        /// </summary>
        private ILibraryElement defaultInstrument;

        private ToolStripMenuItem menuItemUnconnectedInstruments;
        private ToolStripMenuItem menuItemPasteWithConnections;
        private ToolStripMenuItem menuItemPasteVariables;
        private ToolStripMenuItem menuItemSwitchDataSource;

        /// <summary>
        /// Constructor of the ContextMenuLayout class.
        /// </summary>
        /// <param name="mode">Instance of the ModeBase to provide the context menu items.</param>
        /// <remarks>
        ///		<example>Example for creating a ContextMenuLayout instance:
        ///			<code language="cs">
        /// 			ContextMenuLayout contexMenuLayout = new ContextMenuLayout(modeBase);
        ///			</code>
        ///			<code language="vb">
        ///				Dim contexMenuLayout As New ContextMenuLayout(modeBase)
        ///			</code>
        ///		</example>
        /// </remarks>
        public ContextMenuLayout(ModeBase mode)
        {
            // Must run first, because every step below uses the menu items it creates.
            InitializeComponent();

            this.uipMode = mode;
            // The setter stores the screen position, and the next line converts the backing field
            // in place into client coordinates of the mode.
            this.ButtonDownPoint = Control.MousePosition;
            this.uipMode.ScreenToClient(ref this.buttonDownPoint);

            // The paste entries stay disabled unless one of the clipboard checks below enables
            // them.
            this.menuItemUnconnectedInstruments.Enabled = false;
            this.menuItemPasteWithConnections.Enabled = false;
            this.menuItemPasteVariables.Enabled = false;

            this.menuItemUnconnectedInstruments.Click += ToolStripMenuItemPaste_unconnectedInstr_Click;
            this.menuItemPasteWithConnections.Click += ToolStripMenuItemPaste_wConnections_Click;

            // Cursor.Position is in screen coordinates, unlike ButtonDownPoint.
            this.uipMode.StateReference.DropPoint = Cursor.Position;

            // Instrument paste is only offered when the clipboard holds a Windows Forms
            // DataObject. It is then cast to the COM IDataObject form for the variable lookup.
            if (Clipboard.GetDataObject() is DataObject dataObject)
            {
                this.menuItemUnconnectedInstruments.Enabled = this.uipMode.IsPasteInstrumentsSupported;
                this.menuItemPasteWithConnections.Enabled = this.uipMode.IsPasteWithConnectionsSupported;


                if (this.uipMode.IsPasteVariableSupported)
                {
                    IVaVariableInfos vaVariableInfos = this.uipMode.DragAndDropManager.GetVariableInfos((System.Runtime.InteropServices.ComTypes.IDataObject)dataObject);
                    if (vaVariableInfos != null)
                    {
                        this.AssignPasteVariablesEntry(vaVariableInfos);
                    }
                }
            }
            else
            {
                // Any other clipboard content, possibly null, goes to the Windows Forms
                // IDataObject overload; both instrument paste entries stay disabled here.
                if (this.uipMode.IsPasteVariableSupported)
                {
                    IVaVariableInfos vaVariableInfos = this.uipMode.DragAndDropManager.GetVariableInfos(Clipboard.GetDataObject());

                    if (vaVariableInfos != null)
                    {
                        this.AssignPasteVariablesEntry(vaVariableInfos);
                    }
                }
            }

            // Runs whatever the clipboard holds.
            this.AssignSwitchDataSourceEntries();
        }

        /// <summary>
        /// Gets or sets the point of the mouse where the mouse key is pressed to open the context menu.
        /// </summary>
        /// <value>The local point of the mouse where the context menu should be opened.</value>
        /// <example>This example shows how to get the current ButtonDown point of 
        /// the ContextMenuLayout object.
        /// <code language="cs">
        /// 	ContextMenuLayout cmlInstance = new ContextMenuLayout(modeBase);
        /// 	Point currentDownPoint = cmlInstance.ButtonDownPoint;
        /// </code>
        /// <code language="vb">
        /// 	Dim cmlInstance As New ContextMenuLayout(modeBase) 
        /// 	Dim currentDownPoint As Point
        /// 
        /// 	currentDownPoint = cmlInstance.ButtonDownPoint
        /// </code>
        /// </example>
        public Point ButtonDownPoint
        {
            get => this.buttonDownPoint;
            set => this.buttonDownPoint = value;
        }

        /// <summary>
        /// A null or empty variable list leaves the entry disabled. A drop-down list is built when
        /// the selector asks for it or when there is no default instrument; otherwise one click
        /// drops the variables with the default instrument. The out value from GetDropList is
        /// discarded.
        /// </summary>
        private void AssignPasteVariablesEntry(IVaVariableInfos vvi)
        {
            if (null != vvi && vvi.Count > 0)
            {
                this.menuItemPasteVariables.Enabled = true;

                this.defaultInstrument = this.uipMode.DragAndDropManager.GetDefaultInstrument(vvi);

                if (this.uipMode.InstrumentSelector.ShowDefaultDropList || null == this.defaultInstrument)
                {
                    this.menuItemPasteVariables.DropDown = this.uipMode.DragAndDropManager.GetDropList(this.defaultInstrument, vvi, out _);
                }
                else
                {
                    this.menuItemPasteVariables.Click += ToolStripMenuItemPasteVariables_Click;
                }
            }

        }

        private void AssignSwitchDataSourceEntries()
        {
            // The item is found by the Name set in InitializeComponent, and it stays disabled
            // unless a provider exists and reports Enabled.
            this.Items["toolStripMenuItemSwitchDataSource"].Enabled = false;
            ISwitchDataSourceProvider provider = this.uipMode.SwitchDataSourceProvider;
            if (provider != null && provider.Enabled)
            {
                if (this.Items["toolStripMenuItemSwitchDataSource"] is ToolStripMenuItem menu)
                {
                    menu.Enabled = true;
                    // Each data source becomes a submenu item whose click calls its SwitchTo, with
                    // its children nested one level below it.
                    foreach (ISwitchDataSourceItem dataSource in provider.DataSources)
                    {
                        ToolStripMenuItem dataSrcMenu = new ToolStripMenuItem(dataSource.Name, null, dataSource.SwitchTo);
                        if (dataSource.Children != null)
                        {
                            foreach (var child in dataSource.Children)
                            {
                                dataSrcMenu.DropDown.Items.Add(new ToolStripMenuItem(child.Name, null, child.SwitchTo));
                            }
                        }
                        menu.DropDown.Items.Add(dataSrcMenu);
                    }
                }
            }
        }

        /// <summary>
        /// Each item is named to match its resource key, and the AddRange order sets the order
        /// shown in the menu.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(ContextMenuLayout));
            this.menuItemUnconnectedInstruments = new ToolStripMenuItem();
            this.menuItemPasteWithConnections = new ToolStripMenuItem();
            this.menuItemPasteVariables = new ToolStripMenuItem();
            this.menuItemSwitchDataSource = new ToolStripMenuItem();
            SuspendLayout();
            // 
            // toolStripMenuItemPaste_unconnectedInstr
            // 
            componentResourceManager.ApplyResources(this.menuItemUnconnectedInstruments, "toolStripMenuItemPaste_unconnectedInstr");
            this.menuItemUnconnectedInstruments.Name = "toolStripMenuItemPaste_unconnectedInstr";
            // 
            // toolStripMenuItemPaste_wConnections
            // 
            componentResourceManager.ApplyResources(this.menuItemPasteWithConnections, "toolStripMenuItemPaste_wConnections");
            this.menuItemPasteWithConnections.Name = "toolStripMenuItemPaste_wConnections";
            // 
            // toolStripMenuItemPasteVariables
            // 
            componentResourceManager.ApplyResources(this.menuItemPasteVariables, "toolStripMenuItemPasteVariables");
            this.menuItemPasteVariables.Name = "toolStripMenuItemPasteVariables";
            // 
            // toolStripMenuItemSwitchDataSource
            // 
            this.menuItemSwitchDataSource.Name = "toolStripMenuItemSwitchDataSource";
            componentResourceManager.ApplyResources(this.menuItemSwitchDataSource, "toolStripMenuItemSwitchDataSource");
            // 
            // ContextMenuLayout
            // 
            this.Items.AddRange(new ToolStripItem[] { this.menuItemUnconnectedInstruments,
				this.menuItemPasteWithConnections,
				this.menuItemPasteVariables,
                this.menuItemSwitchDataSource});
            componentResourceManager.ApplyResources(this, "$this");
            ResumeLayout(false);
        }


        //## "Paste Unconnected Instruments" ##
        //#####################################
        private void ToolStripMenuItemPaste_unconnectedInstr_Click(object sender, EventArgs e)
        {
            if (this.uipMode != null)
            {
                Point p = this.ButtonDownPoint;
                // When the container window supports scrolling, the scroll offset turns the
                // visible client point into layout coordinates. For example, a click at (40, 60)
                // with offset (0, 200) pastes at (40, 260). Without that interface the point is
                // used unchanged.
                if (this.uipMode.Container_Int.ContainerWindow is IContainerWindowPosition2 layout)
                {
                    p.X += layout.ScrollManager.ScrollOffset.X;
                    p.Y += layout.ScrollManager.ScrollOffset.Y;
                }

                // Pastes without connections and passes the undo text for this action.
                this.uipMode.PasteInstruments(pasteConnections: false, UipBase.Properties.Resources.UNDO_InstrumentPasteUnconnected, p);
            }
        }

        //## "Paste With Connections" ##
        //###############################
        private void ToolStripMenuItemPaste_wConnections_Click(object sender, EventArgs e)
        {
            if (null != this.uipMode)
            {
                Point p = this.ButtonDownPoint;
                // Same conversion as in the unconnected paste handler.
                if (this.uipMode.Container_Int.ContainerWindow is IContainerWindowPosition2 layout)
                {
                    p.X += layout.ScrollManager.ScrollOffset.X;
                    p.Y += layout.ScrollManager.ScrollOffset.Y;
                }

                // Pastes with connections and passes its own undo text.
                this.uipMode.PasteInstruments(pasteConnections: true, UipBase.Properties.Resources.UNDO_InstrumentPasteConnected, p);
            }
        }


        /// <summary>
        /// This method will be called when the pasted variables are dropped
        /// with the default instrument.
        /// </summary>
        private void ToolStripMenuItemPasteVariables_Click(object sender, EventArgs e) => this.uipMode.DragAndDropManager.DropWithDefaultInstrument(this.defaultInstrument);
    }
}
