using System;
using System.Windows;
using System.Windows.Media;
using Dalriria.Core.Helpers;
using Dalriria.CustomNotifyIcon;
using Dalriria.UI.Helpers;

namespace Dalriria.UI
{
    /// <summary>
    /// The window that opens from the tray icon. SYVAVOManager swaps its Content (login, sign-up,
    /// loader, file list, feedback, ...). It sits against the taskbar beside the icon and hides
    /// when it loses focus, unless it is locked (a prompt is up) or pinned.
    /// </summary>
    public partial class MainWindow : Window
    {
        // A click on the tray icon first takes the focus from the open window (which hides it)
        // and then toggles it; a toggle this soon after that hide keeps the window hidden.
        private static readonly TimeSpan ToggleAfterHide = TimeSpan.FromMilliseconds(300);

        private bool _locked;
        private bool _pinned;
        private DateTime _hiddenOnDeactivate = DateTime.MinValue;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The tray icon the window opens beside.
        /// </summary>
        public JSNotifyIcon Notifier { get; set; }

        /// <summary>
        /// Keeps the window open when it loses focus, until Unlock.
        /// </summary>
        public void Lock()
        {
            _locked = true;
        }

        public void Unlock()
        {
            _locked = false;
        }

        /// <summary>
        /// Pins the window (it stays open when it loses focus) or unpins it.
        /// </summary>
        public void ReversePin()
        {
            _pinned = !_pinned;
        }

        /// <summary>
        /// Hides the open window, or shows, places and focuses the hidden one.
        /// </summary>
        public void ChangeWindowVisibility()
        {
            if (IsVisible)
            {
                Visibility = Visibility.Hidden;
            }
            else if (DateTime.Now - _hiddenOnDeactivate > ToggleAfterHide)
            {
                Show();
                UpdateWindowDisplayIfOpen(true);
            }
        }

        /// <summary>
        /// Places the window beside the tray icon when it is open; with activate, also brings it
        /// to the front with the focus.
        /// </summary>
        public void UpdateWindowDisplayIfOpen(bool activate)
        {
            if (!IsVisible)
            {
                return;
            }
            PlaceByTaskBar();
            if (activate)
            {
                Activate();
                Focus();
            }
        }

        private void PlaceByTaskBar()
        {
            try
            {
                WindowPositioning.TaskBarInfo taskBar = WindowPositioning.GetTaskBarInfo();
                Rect icon = Rect.Empty;
                try
                {
                    if (Notifier != null)
                    {
                        icon = Notifier.IconPositionRect;
                    }
                }
                catch (Exception)
                {
                    // No icon position: the window goes to the tray end of the taskbar.
                }
                var bar = new System.Drawing.Rectangle((int)taskBar.Position.X, (int)taskBar.Position.Y, (int)taskBar.Position.Width, (int)taskBar.Position.Height);
                System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.FromRectangle(bar).Bounds;
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                Point corner = WindowPositioning.GetWindowPosition(taskBar, icon,
                    new Size(Width * dpi.DpiScaleX, Height * dpi.DpiScaleY),
                    new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height));
                Left = corner.X / dpi.DpiScaleX;
                Top = corner.Y / dpi.DpiScaleY;
            }
            catch (Exception ex)
            {
                JSLog.Log("MainWindow placement failed: " + ex.Message);
            }
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                PlaceByTaskBar();
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (_locked || _pinned || !IsVisible)
            {
                return;
            }
            _hiddenOnDeactivate = DateTime.Now;
            Visibility = Visibility.Hidden;
        }
    }
}
