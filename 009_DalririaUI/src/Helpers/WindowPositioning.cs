using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace Dalriria.UI.Helpers
{
    /// <summary>
    /// Where the taskbar is, and where a window that opens from the tray goes beside it. All
    /// rectangles are screen pixels.
    /// </summary>
    public static class WindowPositioning
    {
        /// <summary>
        /// The screen edge the taskbar sits on. The values are the shell's edge numbers; both
        /// spellings the callers use name the same value.
        /// </summary>
        public enum TaskBarAlignment
        {
            Left = 0,
            Top = 1,
            Right = 2,
            Bottom = 3,
            left = Left,
            top = Top,
            right = Right,
            bottom = Bottom
        }

        /// <summary>
        /// The taskbar's edge and its bounds.
        /// </summary>
        public class TaskBarInfo
        {
            public TaskBarAlignment Alignment { get; set; }

            public Rect Position { get; set; }
        }

        private const int ABM_GETTASKBARPOS = 5;

        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public Dalriria.Core.Helpers.NativeMethods.RECT rc;
            public IntPtr lParam;
        }

        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(int dwMessage, ref APPBARDATA pData);

        /// <summary>
        /// Asks the shell where the taskbar is. Throws when there is no taskbar to ask about.
        /// </summary>
        public static TaskBarInfo GetTaskBarInfo()
        {
            var data = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)) };
            if (SHAppBarMessage(ABM_GETTASKBARPOS, ref data) == IntPtr.Zero)
            {
                throw new InvalidOperationException("The taskbar position is not known.");
            }
            return new TaskBarInfo
            {
                Alignment = (TaskBarAlignment)data.uEdge,
                Position = new Rect(data.rc.Left, data.rc.Top, data.rc.Right - data.rc.Left, data.rc.Bottom - data.rc.Top)
            };
        }

        /// <summary>
        /// The top-left corner of a window of the given size that opens from the taskbar: against
        /// the taskbar's inner side, centred on the anchor (the tray icon) along it, kept inside
        /// the screen. An empty anchor stands for the far end of the taskbar (where the tray is).
        /// </summary>
        public static Point GetWindowPosition(TaskBarInfo taskBar, Rect anchor, Size window, Rect screen)
        {
            Rect bar = taskBar.Position;
            if (anchor.IsEmpty)
            {
                anchor = new Rect(bar.BottomRight, new Size(0, 0));
            }
            double centreX = anchor.Left + anchor.Width / 2 - window.Width / 2;
            double centreY = anchor.Top + anchor.Height / 2 - window.Height / 2;
            double left;
            double top;
            if (taskBar.Alignment == TaskBarAlignment.Left)
            {
                left = bar.Right;
                top = centreY;
            }
            else if (taskBar.Alignment == TaskBarAlignment.Right)
            {
                left = bar.Left - window.Width;
                top = centreY;
            }
            else if (taskBar.Alignment == TaskBarAlignment.Top)
            {
                left = centreX;
                top = bar.Bottom;
            }
            else
            {
                left = centreX;
                top = bar.Top - window.Height;
            }
            left = Math.Max(screen.Left, Math.Min(left, screen.Right - window.Width));
            top = Math.Max(screen.Top, Math.Min(top, screen.Bottom - window.Height));
            return new Point(left, top);
        }
    }
}
