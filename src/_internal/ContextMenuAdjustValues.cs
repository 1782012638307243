/*
 * A context menu with a single adjust-values entry whose submenu offers add, multiply, divide and
 * assign. All four items share the mode's AdjustValueClick handler and tell the operations apart
 * by an AdjustValueType in their Tag.
 */
using System.Windows.Forms;
using torneTec.Visualization.Layouter._internal;

namespace torneTec.Visualization.Layouter._internal
{
    internal sealed class ContextMenuAdjustValues : ContextMenuStrip
    {
        private System.ComponentModel.IContainer components;
        private ToolStripMenuItem menuItemAdjustValues;
        private ContextMenuStrip menuStripAdjustValuesDropDropItems;
        private ToolStripMenuItem toolStripMenuAdd;
        private ToolStripMenuItem toolStripMenuAssign;
        private ToolStripMenuItem toolStripMenuDivide;
        private ToolStripMenuItem toolStripMenuMultiply;

        public ContextMenuAdjustValues(ModeBase baseMode, bool showNotification)
        {
            InitializeComponent();
            menuItemAdjustValues.DropDown = menuStripAdjustValuesDropDropItems;
            // Availability is decided once, at construction, by the mode. The same value applies
            // to the menu and to all four items.
            var enable = baseMode.AdjustValueEnabled(showNotification);
            Enabled = enable;
            toolStripMenuAdd.Enabled = enable;
            toolStripMenuMultiply.Enabled = enable;
            toolStripMenuDivide.Enabled = enable;
            toolStripMenuAssign.Enabled = enable;
            toolStripMenuAdd.ToolTipText = string.Empty;
            toolStripMenuAdd.Click += baseMode.AdjustValueClick;
            // The Tag is what the shared handler uses to choose the operation.
            toolStripMenuAdd.Tag = AdjustValueType.Add;
            toolStripMenuMultiply.ToolTipText = string.Empty;
            toolStripMenuMultiply.Click += baseMode.AdjustValueClick;
            toolStripMenuMultiply.Tag = AdjustValueType.Multiply;
            toolStripMenuDivide.ToolTipText = string.Empty;
            toolStripMenuDivide.Click += baseMode.AdjustValueClick;
            toolStripMenuDivide.Tag = AdjustValueType.Divide;
            toolStripMenuAssign.ToolTipText = string.Empty;
            toolStripMenuAssign.Click += baseMode.AdjustValueClick;
            toolStripMenuAssign.Tag = AdjustValueType.Assign;
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ContextMenuAdjustValues));
            this.menuStripAdjustValuesDropDropItems = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuAdd = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuMultiply = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuDivide = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuAssign = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemAdjustValues = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStripAdjustValuesDropDropItems.SuspendLayout();
            this.SuspendLayout();
            this.menuStripAdjustValuesDropDropItems.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuAdd,
            this.toolStripMenuMultiply,
            this.toolStripMenuDivide,
            this.toolStripMenuAssign});
            this.menuStripAdjustValuesDropDropItems.Name = "MenuStripAdjustValuesDropDropItems";
            resources.ApplyResources(this.menuStripAdjustValuesDropDropItems, "MenuStripAdjustValuesDropDropItems");
            this.toolStripMenuAdd.ShortcutKeyDisplayString = "+";
            this.toolStripMenuAdd.Name = "toolStripMenuAdd";
            resources.ApplyResources(this.toolStripMenuAdd, "toolStripMenuAdd");
            this.toolStripMenuMultiply.ShortcutKeyDisplayString = "*";
            this.toolStripMenuMultiply.Name = "toolStripMenuMultiply";
            resources.ApplyResources(this.toolStripMenuMultiply, "toolStripMenuMultiply");
            this.toolStripMenuDivide.ShortcutKeyDisplayString = "/";
            this.toolStripMenuDivide.Name = "toolStripMenuDivide";
            resources.ApplyResources(this.toolStripMenuDivide, "toolStripMenuDivide");
            this.toolStripMenuAssign.ShortcutKeys = System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.E;
            this.toolStripMenuAssign.Name = "toolStripMenuAssign";
            resources.ApplyResources(this.toolStripMenuAssign, "toolStripMenuAssign");
            this.menuItemAdjustValues.Name = "menuItemAdjustValues";
            resources.ApplyResources(this.menuItemAdjustValues, "menuItemAdjustValues");
            this.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuItemAdjustValues});
            resources.ApplyResources(this, "$this");
            this.menuStripAdjustValuesDropDropItems.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
