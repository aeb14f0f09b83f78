using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using Dalriria.MouseHookLibrary;
using Color = System.Windows.Media.Color;
using Window = System.Windows.Window;

namespace Dalriria.CustomNotifyIcon
{
    /// <summary>
    /// The tray icon: a WinForms NotifyIcon, plus an almost transparent WPF window that is laid
    /// over the icon while something is dragged across the desktop, because the icon itself takes
    /// no drops. The global mouse hook tells it when a drag starts, reaches the icon and ends.
    /// Create it, and hook the mouse, on the one thread that pumps its messages.
    /// </summary>
    public class JSNotifyIcon : IDisposable
    {
        // NotifyIcon.Text takes at most 63 characters.
        private const int MaxTextLength = 63;

        private Window _window;
        private DispatcherTimer _hideTimer;
        private bool _mouseDown;
        private Rect _dragIconRect = Rect.Empty;
        private bool _disposed;

        public JSNotifyIcon(Icon icon)
        {
            notifyicon = new NotifyIcon
            {
                Icon = icon,
                Visible = true
            };
        }

        public NotifyIcon notifyicon { get; }

        public Icon Icon
        {
            get { return notifyicon.Icon; }
            set { notifyicon.Icon = value; }
        }

        public string Text
        {
            get { return notifyicon.Text; }
            set { notifyicon.Text = value != null && value.Length > MaxTextLength ? value.Substring(0, MaxTextLength) : value; }
        }

        /// <summary>
        /// The drop window over the icon (Drop, DragEnter, DragLeave); null until InitDragAndDrop.
        /// </summary>
        public Window Window
        {
            get { return _window; }
        }

        /// <summary>
        /// The icon's bounds on the screen, in pixels. Throws when the shell cannot tell (no
        /// visible taskbar, icon not shown).
        /// </summary>
        public Rect IconPositionRect
        {
            get
            {
                // The NotifyIcon keeps the window and id it registered with the shell private.
                var window = (NativeWindow)typeof(NotifyIcon).GetField("window", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(notifyicon);
                var id = (int)typeof(NotifyIcon).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(notifyicon);
                var identifier = new NOTIFYICONIDENTIFIER
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(NOTIFYICONIDENTIFIER)),
                    hWnd = window.Handle,
                    uID = (uint)id
                };
                Marshal.ThrowExceptionForHR(Shell_NotifyIconGetRect(ref identifier, out Dalriria.Core.Helpers.NativeMethods.RECT rect));
                return new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
            }
        }

        /// <summary>
        /// Builds the (hidden) drop window; the caller then subscribes to its drag events.
        /// </summary>
        public void InitDragAndDrop()
        {
            if (_window != null)
            {
                return;
            }
            _window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                // Fully transparent pixels take no drops, so the window is all but invisible.
                Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                AllowDrop = true,
                Width = 16,
                Height = 16
            };
            // The window stays a moment after the button is released, so the drop that the
            // release causes still lands on it.
            _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _hideTimer.Tick += (s, e) =>
            {
                _hideTimer.Stop();
                _window.Hide();
            };
        }

        /// <summary>
        /// A press starts a possible drag; one that starts on the icon is a click on it, not a drag.
        /// </summary>
        public void MouseDown(object sender, MouseHook.MSLLHOOKSTRUCTEventArgs e)
        {
            _mouseDown = false;
            try
            {
                _dragIconRect = IconPositionRect;
            }
            catch (Exception)
            {
                _dragIconRect = Rect.Empty;
                return;
            }
            _mouseDown = !_dragIconRect.Contains(e.Data.pt.x, e.Data.pt.y);
        }

        /// <summary>
        /// A drag that reaches the icon brings the drop window up over it.
        /// </summary>
        public void MouseMove(object sender, MouseHook.MSLLHOOKSTRUCTEventArgs e)
        {
            if (!_mouseDown || _window == null || _window.IsVisible || !_dragIconRect.Contains(e.Data.pt.x, e.Data.pt.y))
            {
                return;
            }
            DpiScale dpi = VisualTreeHelper.GetDpi(_window);
            _window.Left = _dragIconRect.Left / dpi.DpiScaleX;
            _window.Top = _dragIconRect.Top / dpi.DpiScaleY;
            _window.Width = Math.Max(1, _dragIconRect.Width / dpi.DpiScaleX);
            _window.Height = Math.Max(1, _dragIconRect.Height / dpi.DpiScaleY);
            _hideTimer.Stop();
            _window.Show();
        }

        /// <summary>
        /// The drag is over: the drop window goes once the drop has been taken.
        /// </summary>
        public void MouseUp(object sender, MouseHook.MSLLHOOKSTRUCTEventArgs e)
        {
            _mouseDown = false;
            if (_window != null && _window.IsVisible)
            {
                _hideTimer.Stop();
                _hideTimer.Start();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _hideTimer?.Stop();
            _window?.Close();
            notifyicon.Visible = false;
            notifyicon.Dispose();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NOTIFYICONIDENTIFIER
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            public Guid guidItem;
        }

        [DllImport("shell32.dll")]
        private static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER identifier, out Dalriria.Core.Helpers.NativeMethods.RECT iconLocation);
    }
}
