namespace torneTec.Visualization.Layouter
{
	/// <summary>
	/// 	<para>Provides constants.</para>
	/// </summary>
	/// <remarks>
	/// 	<para>
	/// 		This structure defines constants that are used in the <see cref="ModeBase">ModeBase</see> and its child classes.
	/// 	</para>
	/// </remarks>
	internal struct Constants
	{
		/// <summary>The virtual keycode Control.</summary>
		internal const int VK_CONTROL = 17;

		/// <summary>The virtual keycode Shift.</summary>
		internal const int VK_SHIFT = 16;

		/// <summary>The contextmenu is displayed.</summary>
		internal const int WM_CONTEXTMENU = 123;

		/// <summary>The window has lost the input focus.</summary>
		internal const int WM_KILLFOCUS = 8;

		/// <summary>The mouse button (left) was pressed again.</summary>
		internal const int WM_LBUTTONDBLCLK = 515;

		/// <summary>The mouse button (left) was pressed.</summary>
		internal const int WM_LBUTTONDOWN = 513;

		/// <summary>The mouse button (left) was released.</summary>
		internal const int WM_LBUTTONUP = 514;

		/// <summary>The mouse button (middle) was pressed again.</summary>
		internal const int WM_MBUTTONDBLCLK = 521;

		/// <summary>The mouse button (middle) was pressed.</summary>
		internal const int WM_MBUTTONDOWN = 519;

		/// <summary>The mouse button (middle) was released.</summary>
		internal const int WM_MBUTTONUP = 520;

		/// <summary>The first mouse event was triggered.</summary>
		internal const int WM_MOUSEFIRST = 512;

		/// <summary>The last mouse event was triggered.</summary>
		internal const int WM_MOUSELAST = 522;

		/// <summary>The mouse was moved.</summary>
		internal const int WM_MOUSEMOVE = 512;

		/// <summary>The mouse button (nc left) was pressed again.</summary>
		internal const int WM_NCLBUTTONDBLCLK = 163;

		/// <summary>The mouse button (nc left) was pressed.</summary>
		internal const int WM_NCLBUTTONDOWN = 161;

		/// <summary>The mouse button (nc left) was released.</summary>
		internal const int WM_NCLBUTTONUP = 162;

		/// <summary>The mouse button (nc middle) was pressed again.</summary>
		internal const int WM_NCMBUTTONDBLCLK = 169;

		/// <summary>The mouse button (nc middle) was pressed.</summary>
		internal const int WM_NCMBUTTONDOWN = 167;

		/// <summary>The mouse button (nc middle) was released.</summary>
		internal const int WM_NCMBUTTONUP = 168;

		/// <summary>The first nc mouse event was triggered.</summary>
		internal const int WM_NCMOUSEFIRST = 160;

		/// <summary>The mouse was moved (nc area).</summary>
		internal const int WM_NCMOUSEHOVER = 160;

		/// <summary>The last nc mouse event was triggered.</summary>
		internal const int WM_NCMOUSELAST = 169;

		/// <summary>The mouse was left (nc area).</summary>
		internal const int WM_NCMOUSELEAVE = 162;

		/// <summary>The mouse was moved (nc area).</summary>
		internal const int WM_NCMOUSEMOVE = 160;

		/// <summary>The mouse button (nc right) was pressed again.</summary>
		internal const int WM_NCRBUTTONDBLCLK = 166;

		/// <summary>The mouse button (nc right) was pressed.</summary>
		internal const int WM_NCRBUTTONDOWN = 164;

		/// <summary>The mouse button (nc right) was released.</summary>
		internal const int WM_NCRBUTTONUP = 165;

		/// <summary>The mouse button (right) was pressed again.</summary>
		internal const int WM_RBUTTONDBLCLK = 518;

		/// <summary>The mouse button (right) was pressed.</summary>
		internal const int WM_RBUTTONDOWN = 516;

		/// <summary>The mouse button (right) was released.</summary>
		internal const int WM_RBUTTONUP = 517;
	}
}
