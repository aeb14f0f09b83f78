/*
 * Sets or clears the WS_EX_TRANSPARENT bit in a window's extended style through GetWindowLong and
 * SetWindowLong. The call is skipped when this instance's flag says the change was already made.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Dalriria.UI.UIHelper
{
    public class WindowsServices
    {
        #region Window styles
        private const int WS_EX_TRANSPARENT = 0x00000020;
        /// <summary>
        /// ANDing with this mask clears the 0x20 bit that WS_EX_TRANSPARENT sets.
        /// </summary>
        private const int REVERSE_WS_EX_TRANSPARENT = 0x7FFFFFDF;
        private const int GWL_EXSTYLE = (-20);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);
        #endregion

        /// <summary>
        /// Records only what this instance last applied, not the window's real style, and is not
        /// tied to one handle.
        /// </summary>
        public bool transparent = false;

        public void MakeTransparent(IntPtr hwnd)
        {
            if(!transparent)
            {
                transparent = true;
                int extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle | WS_EX_TRANSPARENT);
            }
        }

        public void RemoveTransparent(IntPtr hwnd)
        {
            if (transparent)
            {
                transparent = false;
                int extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle & REVERSE_WS_EX_TRANSPARENT);
            }
        }
    }
}
