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
                // indexer throws if that menu has no items.
                var adjustValuesItem = uipMode.GetContextMenuAdjustValues(false).Items[0] as ToolStripMenuItem;
                if (adjustValuesItem != null)
                {
                    var dropDown = adjustValuesItem.DropDown;
                    // Going backwards with Insert(0) keeps the original order. Adding an item to
                    // another strip moves it out of the source dropdown, which shrinks dropDown.Items,
                    // so a forward loop would skip entries.
                    for (int i = dropDown.Items.Count - 1; i >= 0; i--)
                    {
                        result.Items.Insert(0, dropDown.Items[i]);
                    }
                }
            }
            return result;
        }
    }
}
