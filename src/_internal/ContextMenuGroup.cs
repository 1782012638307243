namespace torneTec.Visualization.Layouter._internal;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Provides a context menu allowing the user to group
/// the selected instruments or to ungroup selected groups.
/// </summary>
/// <exclude/>
public sealed class ContextMenuGroup : ContextMenuStrip
{
    private readonly ModeBase? modeBase;
    private IContainer? components;
    private ToolStripMenuItem toolStripMenuItemGroup = null!;
    private ToolStripMenuItem toolStripMenuItemUngroup = null!;

    /// <summary>
    /// Constructs a ContextMenuGroup object.
    /// </summary>
    /// <param name="modeBase">The corresponding ModeBase instance.</param>
    public ContextMenuGroup(ModeBase? modeBase)
    {
        this.modeBase = modeBase;
        InitializeComponent();

        // Both items stay visible but disabled unless the full feature set is on.
        toolStripMenuItemGroup.Enabled = VisualizationFeatures.Full;
        toolStripMenuItemUngroup.Enabled = VisualizationFeatures.Full;

        // Each command is decided once, at construction: an item that is not possible is removed
        // rather than disabled, so the menu must be rebuilt when the selection or mode changes.
        if (IsGroupingPossible)
        {
            toolStripMenuItemGroup.Click += ToolStripMenuItemGroup_Click;
        }
        else
        {
            Items.Remove(toolStripMenuItemGroup);
        }

        if (IsUngroupingPossible)
        {
            toolStripMenuItemUngroup.Click += ToolStripMenuItemUngroup_Click;
        }
        else
        {
            Items.Remove(toolStripMenuItemUngroup);
        }
    }

    /// <summary>
    /// Gets the assigned InstrumentManager object, if any.
    /// </summary>
    private InstrumentManager? InstrumentManager => this.modeBase?.Container_Int;

    /// <summary>
    /// Gets whether grouping can be performed based on the current selection.
    /// </summary>
    private bool IsGroupingPossible
    {
        get
        {
            bool isPossible = false;
            if (this.InstrumentManager?.Selection is { } selection)
            {
                // Grouping is blocked in any ILockedMode even when the selection itself is
                // groupable.
                isPossible = selection.IsGroupable && this.modeBase is not ILockedMode;
            }

            return isPossible;
        }
    }

    /// <summary>
    /// Gets whether ungrouping can be performed based on the current selection.
    /// </summary>
    private bool IsUngroupingPossible
    {
        get
        {
            var selectedGroups = this.GetTopLevelGroupsFromSelection();
            // Ungrouping needs the mode to be an IContainerProcessControl that is not locked; any
            // other mode, or no mode, counts as locked.
            var unlocked = this.modeBase is IContainerProcessControl { Locked: false };
            return selectedGroups != null && selectedGroups.Any() && unlocked;
        }
    }

    /// <summary>
    /// Gets a collection of all GroupInstruments within the selection.
    /// </summary>
    private IEnumerable<GroupInstrumentCore> GetTopLevelGroupsFromSelection()
    {
        var topLevelGroups = new List<GroupInstrumentCore>();

        // Without the full feature set no groups are returned, so ungrouping is never offered.
        if (this.InstrumentManager is { } instrumentManager && VisualizationFeatures.Full)
        {
            if (instrumentManager.Selection is { } selection && selection.Count > 0)
            {
                foreach (var inst in selection)
                {
                    // Only valid groups without a parent are taken, so nested groups inside a
                    // selected group are left for their own parent to handle.
                    if (inst is GroupInstrumentCore grp && grp.IsValid && grp.Parent == null)
                    {
                        topLevelGroups.Add(grp);
                    }
                }
            }
        }

        return topLevelGroups;
    }

    /// <summary>
    /// Performs the grouping.
    /// </summary>
    private void ToolStripMenuItemGroup_Click(object? sender, EventArgs e)
    {
        this.InstrumentManager?.Selection?.Group();
    }

    /// <summary>
    /// Performs the ungrouping.
    /// </summary>
    private void ToolStripMenuItemUngroup_Click(object? sender, EventArgs e)
    {
        // The groups are collected again at click time rather than at construction, so the current
        // selection is used.
        foreach (var grp in this.GetTopLevelGroupsFromSelection())
        {
            grp.Ungroup();
        }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed, otherwise false</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
        {
            this.components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Arranges the menu's GUI components.
    /// </summary>
    [MemberNotNull(nameof(toolStripMenuItemGroup))]
    [MemberNotNull(nameof(toolStripMenuItemUngroup))]
    private void InitializeComponent()
    {
        this.toolStripMenuItemGroup = new ToolStripMenuItem();
        this.toolStripMenuItemUngroup = new ToolStripMenuItem();
        this.SuspendLayout();
        // 
        // toolStripMenuItemGroup
        // 
        this.toolStripMenuItemGroup.Image = UipBase.Properties.Resources.GroupImage;
        this.toolStripMenuItemGroup.Name = "toolStripMenuItemGroup";
        this.toolStripMenuItemGroup.Size = new System.Drawing.Size(238, 22);
        this.toolStripMenuItemGroup.Text = "&Group";
        // 
        // toolStripMenuItemUngroup
        // 
        this.toolStripMenuItemUngroup.Image = UipBase.Properties.Resources.UnGroupImage;
        this.toolStripMenuItemUngroup.Name = "toolStripMenuItemUngroup";
        this.toolStripMenuItemUngroup.Size = new System.Drawing.Size(238, 22);
        this.toolStripMenuItemUngroup.Text = "&Ungroup";
        // 
        // ContextMenuGroup
        // 
        this.Items.AddRange(new ToolStripItem[] { this.toolStripMenuItemGroup, this.toolStripMenuItemUngroup });
        this.Size = new System.Drawing.Size(239, 70);
        this.ResumeLayout(false);
    }
}
