using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter;

/// <summary>
/// Marks the locked mode of a layout: instruments stay in place for pointer work and cannot be
/// deleted or dropped on.
/// </summary>
/// <remarks>
/// The process control's rules (<see cref="InstrumentationProcessControl"/>) and the context menus
/// test the installed mode for this interface.
/// </remarks>
[ComVisible(true)]
public interface ILockedMode
{
}
