using System;
using System.Runtime.InteropServices;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Sends input to the window under the cursor as if the user gave it.
    /// </summary>
    public static class InputHelper
    {
        private const uint MOUSEEVENTF_WHEEL = 0x0800;

        [DllImport("user32.dll")]
        private static extern void mouse_event(uint dwFlags, int dx, int dy, int dwData, UIntPtr dwExtraInfo);

        /// <summary>
        /// Turns the mouse wheel by delta (120 is one notch; negative scrolls down).
        /// </summary>
        public static void SendMouseWheel(int delta)
        {
            mouse_event(MOUSEEVENTF_WHEEL, 0, 0, delta, UIntPtr.Zero);
        }
    }
}
