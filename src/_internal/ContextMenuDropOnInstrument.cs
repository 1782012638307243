/*
 * Shows a context menu with one Cancel item that calls Reset(true) on the mode passed to the
 * constructor.
 */
namespace torneTec.Visualization.Layouter._internal;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

/// <summary>
/// The context menu contains one menu item "Cancel" 
/// </summary>
/// <exclude/>
internal class ContextMenuDropOnInstrument : ContextMenuStrip
{
    private readonly ModeBase uipMode;
    private ToolStripMenuItem menuItemCancel;

    /// <summary>
    /// Constructor that initializes GUI components and hooks an event handler to the "Cancel" menu item.
    /// </summary>
    public ContextMenuDropOnInstrument(ModeBase uipMode)
    {
        this.InitializeComponent();
        this.uipMode = uipMode;

        // InitializeComponent must run before this line because it creates menuItemCancel.
        this.menuItemCancel.Click += new EventHandler(this.ToolStripMenuItemCancel_Click);
    }

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ContextMenuDropOnInstrument));
        this.menuItemCancel = new ToolStripMenuItem();
        this.SuspendLayout();
        // 
        // toolStripMenuItemCancel
        // 
        this.menuItemCancel.Name = "toolStripMenuItemCancel";
        resources.ApplyResources(this.menuItemCancel, "toolStripMenuItemCancel");
        // 
        // contextMenuStrip
        // 
        this.Items.AddRange(new ToolStripItem[] {
            this.menuItemCancel});
        resources.ApplyResources(this, "$this");
        this.ResumeLayout(false);
    }

    private void ToolStripMenuItemCancel_Click(object sender, EventArgs e)
    {
        // Fires if the menu was constructed with a null mode; Reset would then throw.
        Trace.Assert(this.uipMode != null, "UIP not set!");
        this.uipMode.Reset(true);
    }
}
