using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System;

using torneTec.Visualization.Core;
using System.ComponentModel.Design;
using LayoutGenerationLib;
using LaGenCrossTypeConverter = LayoutGenerationLib.LayoutGenerationTypeConverter.CrossTypeConverter;
using torneTec.Visualization.Instruments;

namespace torneTec.Visualization.Layouter._internal
{
    /// <summary>
    /// 	<para>
    ///     Class provides a context menu for the Layouter.
    /// 	</para>
    /// </summary>
    /// 
    /// <param name="modeBase">Mode instance representing layout behaviour and state.</param>
    ///
    /// <remarks>
    /// 	<example>
    /// Simple example for creating an ContextMenuProperties object in C#:
    /// <code language="cs">
    ///		ContextMenuProperties contextMenuProperties = new ContextMenuProperties(mode);
    /// </code>
    /// </example>
    ///    <example>
    /// Simple example for creating an ContextMenuProperties object in VB.NET:
    /// <code language="vb">
    ///		Dim contextMenuProperties As New ContextMenuProperties(mode)
    /// </code>
    ///    </example>
    ///		
    /// </remarks>
    public sealed class ContextMenuProperties : ContextMenuStrip
    {
        private ToolStripMenuItem menuItemInstrumentProperties;
        private ToolStripMenuItem menuItemProperties;

        /// <summary>
        /// Constructor of the ContextMenuProperties class.
        /// </summary>
        /// <param name="modeBase">Mode instance representing layout behaviour and state.</param>
        ///	<remarks>
        /// 	<example>
        /// Simple example for creating an ContextMenuProperties object in C#:
        /// <code language="cs">
        ///		ContextMenuProperties contextMenuProperties = new ContextMenuProperties(mode);
        /// </code>
        /// </example>
        ///    <example>
        /// Simple example for creating an ContextMenuProperties object in VB.NET:
        /// <code language="vb">
        ///		Dim contextMenuProperties As New ContextMenuProperties(mode)
        /// </code>
        ///    </example>
        ///		
        /// </remarks>
        public ContextMenuProperties(ModeBase modeBase)
        {
            // ModeBase must be set before the selection is read below.
            this.ModeBase = modeBase;
            this.InitializeComponent();
            // Both items are created by InitializeComponent, then removed so only the one that
            // fits the selection is shown.
            this.Items.Clear();
            this.menuItemProperties.Font = new Font(this.menuItemProperties.Font, FontStyle.Bold);
            this.menuItemInstrumentProperties.Font = new Font(this.menuItemInstrumentProperties.Font, FontStyle.Bold);
            // An empty selection shows the general properties item; any selection shows the
            // instrument properties item. Both open the same property grid.
            if (this.ModeBase.Container_Int.Selection.Count == 0)
            {
                this.Items.AddRange(new ToolStripItem[] { menuItemProperties });
            }
            else
            {
                this.Items.AddRange(new ToolStripItem[] { menuItemInstrumentProperties });
            }
        }

        /// <summary>
        /// Mode instance representing layout behaviour and state.
        /// </summary>
        /// <value>The ModeBase instance representing layout behaviour and state.</value>
        /// <example>This example shows how to get the current ModeBase instance of 
        /// the ContextMenuProperties object.
        /// <code language="cs">
        /// 	ContextMenuProperties cmpInstance = new ContextMenuProperties(mode);
        /// 	ModeBase cmpInstanceModeBase = cmpInstance.ModeBase;
        /// </code>
        /// <code language="vb">
        /// 	Dim cmpInstance As New ContextMenuProperties(mode) 
        /// 	Dim cmpInstanceModeBase As ModeBase
        /// 
        /// 	cmpInstanceModeBase = cmpInstance.ModeBase
        /// </code>
        /// </example>
        public ModeBase ModeBase { get; }

        /// <summary>
        /// The two items share one click handler, so only their texts differ.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ContextMenuProperties));
            this.menuItemProperties = new ToolStripMenuItem();
            this.menuItemInstrumentProperties = new ToolStripMenuItem();
            this.SuspendLayout();
            // 
            // toolStripMenuItemProperties
            // 
            resources.ApplyResources(this.menuItemProperties, "toolStripMenuItemProperties");
            this.menuItemProperties.Image = UipBase.Properties.Resources.propertiesToolStripMenuItem_Image;
            this.menuItemProperties.Name = "toolStripMenuItemProperties";
            this.menuItemProperties.Click += this.MenuItemProperties_Click;

            // 
            // toolStripMenuItemInstrumentProperties
            // 
            resources.ApplyResources(this.menuItemInstrumentProperties, "toolStripMenuItemInstrumentProperties");
            this.menuItemInstrumentProperties.Image = UipBase.Properties.Resources.propertiesToolStripMenuItem_Image;
            this.menuItemInstrumentProperties.Name = "toolStripMenuItemInstrumentProperties";
            this.menuItemInstrumentProperties.Click += this.MenuItemProperties_Click;
            // 
            // ContextMenuProperties
            // 
            this.Items.AddRange(new ToolStripItem[] {
            this.menuItemProperties,
            this.menuItemInstrumentProperties});
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Does nothing if the mode or its property grid is null.
        /// </summary>
        private void MenuItemProperties_Click(object sender, EventArgs e) => this.ModeBase?.PropertyGrid?.BringToFront();
    }
}
