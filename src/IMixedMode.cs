using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter;

/// <summary>
/// Marks the mixed mode, the editing mode of a layout: instruments are selected, moved, resized,
/// created and deleted with the mouse and the keyboard.
/// </summary>
/// <remarks>
/// The process control's rules (<see cref="InstrumentationProcessControl"/>) test the installed mode
/// for this interface.
/// </remarks>
[ComVisible(true)]
public interface IMixedMode
{
}
