/*
 * A drop-time context menu that sends the Copy, Move, Copy-without-connection and Cancel clicks to
 * whichever drop target is currently attached. It can also show a submenu for connecting dragged
 * variables to a new instrument, built by the mode's drag-and-drop manager. The DropTarget setter
 * attaches a target and Configure shapes the items before each drop. Both work on menu items that
 * are created once in InitializeComponent and shared across drops. Configure also writes the drop
 * point into the mode's state.
 */
using System;
using System.Windows.Forms;
using torneTec.Common.VariableAccessLib;
using torneTec.Visualization.Layouter._internal;
using UipBase.Properties;

namespace torneTec.Visualization.Layouter._internal
{
    internal class ContextMenuAction : ContextMenuStrip
    {
        /// <summary>
        /// Mode whose DragAndDropManager and StateReference are used by Configure.
        /// </summary>
        private readonly ModeBase uipMode;
        private IExtendedDropTarget dropTarget;
        private ToolStripMenuItem menuItemCancelAction;
        private ToolStripMenuItem menuItemCopyHere;
        private ToolStripMenuItem menuItemCopyHereWithoutConn;
        private ToolStripMenuItem menuItemDropDownList;
        private ToolStripSeparator menuItemDropDownSeparator;
        private ToolStripMenuItem menuItemMoveHere;
        private ToolStripSeparator toolStripSeparator1;

        public ContextMenuAction(ModeBase mode)
        {
            uipMode = mode;
            InitializeComponent();
        }

        /// <summary>
        /// Write-only; assigning null only detaches the previous target's handlers and Tags.
        /// </summary>
        public IExtendedDropTarget DropTarget
        {
            set
            {
                // Handlers of the old target are removed first, so a click never reaches more than
                // one target after the target is swapped.
                if (dropTarget != null)
                {
                    menuItemCopyHere.Click -= dropTarget.CopyHere;
                    menuItemMoveHere.Click -= dropTarget.MoveHere;
                    menuItemCopyHereWithoutConn.Click -= dropTarget.CopyHereWithoutConn;
                    menuItemCancelAction.Click -= dropTarget.CancelAction;
                    menuItemCopyHere.Tag = null;
                    menuItemMoveHere.Tag = null;
                    menuItemCopyHereWithoutConn.Tag = null;
                    menuItemCancelAction.Tag = null;
                    dropTarget = null;
                }
                dropTarget = value;
                if (dropTarget != null)
                {
                    menuItemCopyHere.Click += dropTarget.CopyHere;
                    menuItemMoveHere.Click += dropTarget.MoveHere;
                    menuItemCopyHereWithoutConn.Click += dropTarget.CopyHereWithoutConn;
                    menuItemCancelAction.Click += dropTarget.CancelAction;
                    // Each Tag holds the same target method as an EventHandler delegate, set and
                    // cleared together with the Click subscription.
                    menuItemCopyHere.Tag = new EventHandler(dropTarget.CopyHere);
                    menuItemMoveHere.Tag = new EventHandler(dropTarget.MoveHere);
                    menuItemCopyHereWithoutConn.Tag = new EventHandler(dropTarget.CopyHereWithoutConn);
                    menuItemCancelAction.Tag = new EventHandler(dropTarget.CancelAction);
                }
            }
        }

        /// <summary>
        /// Configures the menu based upon the drag and drop request, i.e. creates possibilities to change
        /// the connection of a variable.
        /// </summary>
        /// <param name="e">The drag event data holding the dragged variables.</param>
        /// <param name="forInstruments">Denotes if the menu is popped up in case of dropping something over an
        /// instrument. We need to allow only certain items.</param>
        public void Configure(DragEventArgs e, bool forInstruments)
        {
            // Away from an instrument, only Cancel stays from the fixed items and its separator is
            // hidden. Over an instrument, the three copy/move items are put back at the top.
            if (!forInstruments)
            {
                Items.Remove(menuItemCopyHere);
                Items.Remove(menuItemMoveHere);
                Items.Remove(menuItemCopyHereWithoutConn);
                toolStripSeparator1.Visible = false;
            }
            else
            {
                Items.Insert(0, menuItemCopyHere);
                Items.Insert(1, menuItemMoveHere);
                Items.Insert(2, menuItemCopyHereWithoutConn);
                toolStripSeparator1.Visible = true;
            }

            // The dragged data is turned into variable infos, and the submenu is rebuilt only when
            // at least one variable is found.
            var data = uipMode.DragAndDropManager.GetVariableInfos(e.Data);
            if (data != null && data.Count > 0)
            {
                // Records the screen position of the cursor as the drop point in the shared mode
                // state.
                uipMode.StateReference.DropPoint = Cursor.Position;
                var defaultInstrument = uipMode.DragAndDropManager.GetDefaultInstrument(data);
                // The previous drop's submenu and separator are removed and disposed, so repeated
                // drops do not stack up entries.
                if (menuItemDropDownList != null)
                {
                    Items.Remove(menuItemDropDownSeparator);
                    Items.Remove(menuItemDropDownList);
                    menuItemDropDownSeparator.Dispose();
                    menuItemDropDownList.Dispose();
                    menuItemDropDownList = null;
                    menuItemDropDownSeparator = null;
                }

                menuItemDropDownSeparator = new ToolStripSeparator();
                menuItemDropDownList = new ToolStripMenuItem(Resources.CONNECT_VARIABLE_TO_NEW_INSTRUMENT);
                // Bold only when the copy/move items were removed, which leaves this submenu as
                // the main entry.
                if (!forInstruments)
                {
                    menuItemDropDownList.Font = new System.Drawing.Font(menuItemDropDownList.Font, System.Drawing.FontStyle.Bold);
                }

                // Inserted at 0 and 1 after the copy/move items, so the order is submenu,
                // separator, copy items, separator, Cancel.
                Items.Insert(0, menuItemDropDownList);
                Items.Insert(1, menuItemDropDownSeparator);

                // The dropdown comes from the manager, seeded with the default instrument for the
                // dragged variables.
                menuItemDropDownList.DropDown = uipMode.DragAndDropManager.GetDropList(defaultInstrument, data, out _);
                return;
            }

            // No variables: the submenu entries are removed and the fields are reset for the next
            // Configure.
            Items.Remove(menuItemDropDownSeparator);
            Items.Remove(menuItemDropDownList);
            menuItemDropDownList = null;
            menuItemDropDownSeparator = null;
        }

        /// <summary>
        /// Item texts come from resources. The initial order puts CopyHereWithoutConn before
        /// CopyHere, which Configure's inserts reorder.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ContextMenuAction));
            this.menuItemCopyHere = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemMoveHere = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemCancelAction = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.menuItemCopyHereWithoutConn = new System.Windows.Forms.ToolStripMenuItem();
            this.SuspendLayout();
            this.menuItemCopyHere.Name = "menuItemCopyHere";
            resources.ApplyResources(this.menuItemCopyHere, "menuItemCopyHere");
            resources.ApplyResources(this.menuItemMoveHere, "menuItemMoveHere");
            this.menuItemMoveHere.Name = "menuItemMoveHere";
            this.menuItemCancelAction.Name = "menuItemCancelAction";
            resources.ApplyResources(this.menuItemCancelAction, "menuItemCancelAction");
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            this.menuItemCopyHereWithoutConn.Name = "menuItemCopyHereWithoutConn";
            resources.ApplyResources(this.menuItemCopyHereWithoutConn, "menuItemCopyHereWithoutConn");
            this.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuItemCopyHereWithoutConn,
            this.menuItemCopyHere,
            this.menuItemMoveHere,
            this.toolStripSeparator1,
            this.menuItemCancelAction});
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);
        }
    }
}
