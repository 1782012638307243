using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows.Forms;

namespace torneTec.Visualization.Layouter
{
    internal class Win32
    {
        /// <summary> The structure RECT </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary> Index to windowstyle</summary>
        internal const int GWL_STYLE = -16;

        /// <summary> Scrollbar code for horizontal scrollbar </summary>
        internal const int HTHSCROLL = 6;

        /// <summary> Scrollbar code for vertical scrollbar </summary>
        internal const int HTVSCROLL = 7;
        internal const int VK_DELETE = 0x2E;
        internal const int VK_ESC = 0x1B;

        internal const int VK_SHIFT = 0x10;

        internal const int VK_TAB = 0x09;

        internal const int WM_APP = 0x8000;

        internal const int WM_KEYFIRST = 0x100;

        internal const int WM_KEYLAST = 0x108;

        // Windows Message defines
        /// <summary> Windows Message IDs </summary>
        internal const int WM_KEYUP = 0x101;

        internal const int WM_MOUSEHOVER = 0x2A1;

        internal const int WM_MOUSELEAVE = 0x2A3;

        internal const int WM_MOUSEWHEEL = 0x20A;

        /// <summary> Windowstyle: Horizontal Scrollbar</summary>
        internal const uint WS_HSCROLL = 0x100000;

        /// <summary> Windowstyle: Vertical Scrollbar</summary>
        internal const uint WS_VSCROLL = 0x200000;

        /// <summary> Get parent of window</summary>
        /// <param name="hwnd">The window</param>
        /// <returns>The parent window</returns>
        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern IntPtr GetParent(IntPtr hwnd);

        /// <summary> Get status of key, whether or not virtual key is pressed</summary>
        /// <param name="vkey">Virtual key ID</param>
        /// <returns>Key state</returns>
        [DllImport("user32.dll")]
        internal static extern short GetAsyncKeyState(int vkey);

        /// <summary> Gets the class name of a window</summary>
        /// <param name="hwnd">Handle of window</param>
        /// <param name="className">Buffer to class name</param>
        /// <param name="maxCount">Max size of class name</param>
        /// <returns>Size of class name</returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

        /// <summary> Gets info about the given window</summary>
        /// <param name="hwnd">Window handle</param>
        /// <param name="index">Name of Info</param>
        /// <returns>Info content</returns>
        [DllImport("user32", CharSet = CharSet.Auto)]
        internal static extern int GetWindowLong(IntPtr hwnd, int index);

        /// <summary> Gets the dimesions of the given window</summary>
        /// <param name="hwnd">Window handle</param>
        /// <param name="rect">Rectangle of window dimension</param>
        /// <returns>True if succesful</returns>
        [DllImport("user32.dll")]
        internal static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        /// <summary> Gets the dimesions of the given window</summary>
        /// <param name="hwnd">Window handle</param>
        /// <param name="rect">Rectangle of window dimension</param>
        /// <returns>True if succesful</returns>
        internal static bool GetWindowRect(IntPtr hwnd, out Rectangle rect)
        {
            bool result = GetWindowRect(hwnd, out RECT r);
            rect = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            return result;
        }
    }
}
