using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Keeps the mouse cursor inside one screen while a selection is dragged, and frees it again.
    /// </summary>
    public static class MouseHelper
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ClipCursor(ref NativeMethods.RECT rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ClipCursor(IntPtr rect);

        /// <summary>
        /// Bounds are in device pixels, as System.Windows.Forms.Screen gives them.
        /// </summary>
        public static void ClipCursorToScreen(Rectangle bounds)
        {
            var rect = new NativeMethods.RECT { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
            ClipCursor(ref rect);
        }

        public static void UnClipCursor()
        {
            ClipCursor(IntPtr.Zero);
        }
    }
}
