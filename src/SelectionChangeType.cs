using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Provides the method of a instrument selection change.
    /// </summary>
    [ComVisible(false)]
    public enum SelectionChangeType
    {
        /// <summary>
        /// Adds a selected instrument to the list of selected instruments.
        /// </summary>
        Extend,
        /// <summary>
        /// Removes a selected instrument from the list of selected instruments.
        /// </summary>
        Reduce,
        /// <summary>
        /// Toggles a selected instrument (add if not selected, remove if selected).
        /// </summary>
        Toggle
    }
}
