/*
 * Gives a WPF window a DWM system backdrop on Windows builds 22000 and later. It makes the
 * window's composition background fully transparent and extends the frame over the whole client
 * area. It then requests the main-window backdrop type and falls back to a second attribute if
 * that request fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Dalriria.UI.UIHelper
{
    public static class MicaHelper
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
        private const int DWMWA_MICA_EFFECT = 1029;

        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS
        {
            public int cxLeftWidth, cxRightWidth, cyTopHeight, cyBottomHeight;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS pMarInset);

        private const int DWMSBT_MAINWINDOW = 2;

        public static void ApplyMica(Window window)
        {
            if (Environment.OSVersion.Version.Build < 22000) return;

            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            // Before the window's native handle exists this is zero, so calls made too early
            // change nothing.
            if (hwnd == IntPtr.Zero) return;

            var hwndSource = HwndSource.FromHwnd(hwnd);
            if (hwndSource?.CompositionTarget != null)
            {
                hwndSource.CompositionTarget.BackgroundColor = Color.FromArgb(0, 0, 0, 0);
            }

            // Negative margins on every side extend the frame across the entire client area.
            MARGINS margins = new MARGINS { cxLeftWidth = -1, cxRightWidth = -1, cyTopHeight = -1, cyBottomHeight = -1 };
            DwmExtendFrameIntoClientArea(hwnd, ref margins);

            int backdropType = DWMSBT_MAINWINDOW;
            // A nonzero return is a failed HRESULT; only then is the fallback tried, and its own
            // result is ignored.
            if (DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdropType, Marshal.SizeOf(typeof(int))) != 0)
            {
                int enable = 1;
                DwmSetWindowAttribute(hwnd, DWMWA_MICA_EFFECT, ref enable, Marshal.SizeOf(typeof(int)));
            }
        }
    }
}
