using System.Windows.Forms;

namespace torneTec.Visualization.Layouter._internal
{
    internal class ValueWriteContextMenuProvider : IValueWriteContextMenuProvider
    {
        private readonly ModeBase uipMode;

        public ValueWriteContextMenuProvider(ModeBase uipMode)
        {
            this.uipMode = uipMode;
        }

        public ContextMenuStrip GetMenu()
        {
            ContextMenuStrip result = new();
            if (uipMode.InstrumentationProcessControl != null && uipMode.InstrumentationProcessControl.IsAdjustValuesAllowed())
            {
                // This assumes the adjust-values menu's first item is a ToolStripMenuItem. The
                // cast throws if that menu is not a ToolStrip or has no items.
                var contextMenu = ((ToolStrip)uipMode.GetContextMenuAdjustValues(false)).Items[0] as ToolStripMenuItem;
                if (contextMenu != null)
                {
                    var dd = contextMenu.DropDown;
                    // Going backwards with Insert(0) keeps the original order. Adding an item to
                    // another strip moves it out of the source dropdown, which shrinks dd.Items,
                    // so a forward loop would skip entries.
                    for (int i = dd.Items.Count - 1; i >= 0; i--)
                    {
                        result.Items.Insert(0, dd.Items[i]);
                    }
                }
            }
            return result;
        }
    }
}
