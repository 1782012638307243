using System;
using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter
{
	/// <summary>
	/// Provides a structure for information about an icon or a cursor.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct IconInfo
	{
		/// <summary>
		/// Indicates whether this structure defines an icon. If this member is FALSE,
		/// the structure defines a cursor.
		/// </summary>
		public bool fIcon;

		/// <summary>
		/// The x-coordinate of a cursor's hot spot. If this structure defines an icon, this member is ignored.
		/// </summary>
		public int xHotspot;

		/// <summary>
		/// The y-coordinate of the cursor's hot spot. If this structure defines an icon, this member is ignored.
		/// </summary>
		public int yHotspot;

		/// <summary>
		/// The icon bitmask bitmap. If this structure defines a black and white icon, this bitmask is formatted so that
		/// the upper half is the icon AND bitmask and the lower half is the icon XOR bitmask. Under this
		/// condition, the height should be an even multiple of two. If this structure defines a color icon, this mask only
		/// defines the AND bitmask of the icon.
		/// </summary>
		public nint hbmMask;

		/// <summary>
		/// The icon color bitmap.
		/// </summary>
		public nint hbmColor;
	}
}
