/*
 * Runs a small floating toolbar window that is owned by a ScrollingScreenshotWindow, places itself
 * around that window's capture mask, and passes user actions back to it. The mask properties read
 * the parent's mask and add the parent's Left and Top, which turns them into screen coordinates.
 * On load, after a restart and on resize notices, MoveButtons picks a place below or above the
 * mask. MoveButtonsByPosition then sets Top and the bar size, and CenterToolbar sets Left and
 * keeps it within the screen. Setting IsCapturing copies the flag to the parent, resizes the bar,
 * refreshes tooltips and recenters it.
 */
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for ScrollingScreenshotToolbox.xaml
    /// </summary>
    public partial class ScrollingScreenshotToolbox : Window
    {
        /// <summary>
        /// Parent that every mask property reads from; SwitchOwner replaces it, and it is also set
        /// as Owner so the toolbar stays tied to that window.
        /// </summary>
        public ScrollingScreenshotWindow _ParentWindow;
        public ScrollingScreenshotToolbox(ScrollingScreenshotWindow ParentWindow)
        {
            Owner = _ParentWindow = ParentWindow;
            // This setter also sets Window.Visibility, so the window itself starts visible.
            DockPanelVisibility = Visibility.Visible;
            InitializeComponent();
            KeyDown += Window_KeyDown;
            Loaded += Window_Loaded;
            Closing += Window_Closing;
            Opacity = 0;
            // Runs after InitializeComponent because it writes to the named buttons created there.
            SetToolTips();
        }

        /// <summary>
        /// Example: parent Left 1920 and MaskX 300 give a screen X of 2220.
        /// </summary>
        public double MaskX { get => _ParentWindow.MaskX + _ParentWindow.Left; set { } }
        public double MaskY { get => _ParentWindow.MaskY + _ParentWindow.Top; set { } }
        public double MaskWidth { get => _ParentWindow.MaskWidth; set { } }
        public double MaskHeight { get => _ParentWindow.MaskHeight; set { } }

        /// <summary>
        /// Height of the horizontal bar, used both to size it and to test whether it fits above or
        /// below the mask.
        /// </summary>
        private readonly double DockPanelHorizontalHeight = 42;

        /// <summary>
        /// Space in pixels kept between the mask edge and the bar.
        /// </summary>
        private readonly int GAP = 10;

        private enum ButtonsPosition
        {
            LEFT,
            TOP,
            RIGHT,
            BOTTOM,
            HIDDEN
        }

        /// <summary>
        /// Backing store for DockPanelWidth; its setter also resizes the window.
        /// </summary>
        private static readonly System.Windows.DependencyProperty DockPanelWidthProperty =
        System.Windows.DependencyProperty.Register("DockPanelWidth", typeof(double),
        typeof(ScrollingScreenshotToolbox), new System.Windows.FrameworkPropertyMetadata((double)0));

        private static readonly System.Windows.DependencyProperty DockPanelHeightProperty =
        System.Windows.DependencyProperty.Register("DockPanelHeight", typeof(double),
        typeof(ScrollingScreenshotToolbox), new System.Windows.FrameworkPropertyMetadata((double)0));

        private static readonly System.Windows.DependencyProperty DockPanelHeaderHeightProperty =
        System.Windows.DependencyProperty.Register("DockPanelHeaderHeight", typeof(double),
        typeof(ScrollingScreenshotToolbox), new System.Windows.FrameworkPropertyMetadata((double)0));

        private static readonly System.Windows.DependencyProperty DockPanelFooterHeightProperty =
        System.Windows.DependencyProperty.Register("DockPanelFooterHeight", typeof(double),
        typeof(ScrollingScreenshotToolbox), new System.Windows.FrameworkPropertyMetadata((double)0));

        private static readonly System.Windows.DependencyProperty DockPanelVisibilityProperty =
        System.Windows.DependencyProperty.Register("DockPanelVisibility", typeof(Visibility),
        typeof(ScrollingScreenshotToolbox), new System.Windows.FrameworkPropertyMetadata(Visibility.Visible));

        private static readonly System.Windows.DependencyProperty FullScreenProperty =
            System.Windows.DependencyProperty.Register("FullScreen", typeof(bool),
            typeof(ScrollingScreenshotToolbox), new System.Windows.UIPropertyMetadata(false));

        private static readonly System.Windows.DependencyProperty IsCapturingProperty =
        System.Windows.DependencyProperty.Register("IsCapturing", typeof(bool),
        typeof(ScrollingScreenshotToolbox), new System.Windows.UIPropertyMetadata(false));

        private static readonly System.Windows.DependencyProperty IsAutoScrollProperty =
        System.Windows.DependencyProperty.Register("IsAutoScroll", typeof(bool),
        typeof(ScrollingScreenshotToolbox), new System.Windows.UIPropertyMetadata(false));

        public bool FullScreen
        {
            get { return (bool)GetValue(FullScreenProperty); }
            set { SetValue(FullScreenProperty, value); }
        }

        public bool IsCapturing
        {
            get { return (bool)GetValue(IsCapturingProperty); }
            set
            {
                SetValue(IsCapturingProperty, value);
                _ParentWindow.IsCapturing = value;
                // The bar is 274 wide while recording and 212 otherwise; the width setter also
                // sets Window.Width.
                DockPanelWidth = value ? WidthWhileRecording : WidthWhileNotRecording;
                SetToolTips();
                // Recenters because the width just changed, which moves the centre point.
                CenterToolbar();
                // WindowInteropHelper.Handle is zero until the native window exists, so the call
                // only reaches a real window once it has been shown.
                Dalriria.Core.Helpers.NativeMethods.ProtectWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle, value);
            }
        }

        public bool IsAutoScroll
        {
            get { return (bool)GetValue(IsAutoScrollProperty); }
            set
            {
                SetValue(IsAutoScrollProperty, value);
                // Copies the flag to the parent.
                _ParentWindow.IsAutoScroll = value;
            }
        }

        private double WidthWhileNotRecording => 212;
        private double WidthWhileRecording => 274;

        public double DockPanelWidth
        {
            get { return (double)GetValue(DockPanelWidthProperty); }
            // Keeps the window width equal to the bar width so CenterToolbar's maths matches what
            // is on screen.
            set { SetValue(DockPanelWidthProperty, value); this.Width = value; }
        }

        public double DockPanelHeight
        {
            get { return (double)GetValue(DockPanelHeightProperty); }
            set { SetValue(DockPanelHeightProperty, value); this.Height = value; }
        }

        public double DockPanelHeaderHeight
        {
            get { return (double)GetValue(DockPanelHeaderHeightProperty); }
            set { SetValue(DockPanelHeaderHeightProperty, value); }
        }

        public double DockPanelFooterHeight
        {
            get { return (double)GetValue(DockPanelFooterHeightProperty); }
            set { SetValue(DockPanelFooterHeightProperty, value); }
        }

        public Visibility DockPanelVisibility
        {
            get { return (Visibility)GetValue(DockPanelVisibilityProperty); }
            set { SetValue(DockPanelVisibilityProperty, value); this.Visibility = value; }
        }

        public void SetToolTips()
        {
            // Depends on IsCapturing, which is why the IsCapturing setter calls this again.
            CaptureButton.ToolTip = IsCapturing ? "Stop Capturing" : "Start Capturing";
            CloseButton.ToolTip = "Cancel";
            RestartRecording.ToolTip = "Restart";
        }

        public void SwitchOwner(ScrollingScreenshotWindow ParentWindow)
        {
            // Later mask reads and positioning then use the new parent.
            Owner = _ParentWindow = ParentWindow;
        }

        #region Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettings();
            // Positions the bar once it has loaded.
            MoveButtons();
        }

        public void CloseWindow()
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Detaches the handlers attached in the constructor.
            KeyDown -= Window_KeyDown;
            Loaded -= Window_Loaded;
            Closing -= Window_Closing;
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Sends key presses to the parent so its shortcuts also work while the toolbar has
            // focus.
            _ParentWindow.Child_Window_KeyDown(sender, e);
        }

        #endregion

        private void LoadSettings()
        {
        }

        private void ExitClick(object sender, RoutedEventArgs e)
        {
            ExitConfirmation();
        }

        private void TourClick(object sender, RoutedEventArgs e)
        {
            // Leaves the capture first, then asks for the tour to be shown.
            ExitConfirmation();

            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.ShowScrollingScreenshotTour));
        }

        public void ExitConfirmation()
        {
            _ParentWindow.ExitClick(false);
        }

        private void RestartClick(object sender, RoutedEventArgs e)
        {
            RestartConfirmation();
        }

        public void RestartConfirmation()
        {
            // A restart is ignored unless a capture is running.
            if (IsCapturing)
            {
                _ParentWindow.RestartCapture();
            }
        }

        public void Restarted()
        {
            MoveButtons();
        }

        public void StartCaptureClick()
        {
            // Public entry point that acts only while the capture button is enabled; it passes
            // null sender and args to the handler.
            if (CaptureButton.IsEnabled)
            {
                StartCaptureClick(null, null);
            }
        }

        private void StartCaptureClick(object sender, RoutedEventArgs e)
        {
            StartCapture(sender, e);
        }

        public void StartCapture(object sender, RoutedEventArgs e)
        {
            // Records the capture, labelled as full screen or area.
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.CapturedScreen, SentryHelper.EventState.Success, new Dictionary<string, string>()
            {
                {
                    "Action",
                    FullScreen ? "Fullscreen Scrolling Screenshot" : "Area Scrolling Screenshot"
                },
            });

            _ParentWindow.StartCaptureClick(sender, e, false);

            // Read after the parent call, so this sees the state the parent left.
            if (IsCapturing)
            {
                SetMousePosition();
            }
        }

        #region Auto scrolling capture

        private void AutoScrollClick(object sender, RoutedEventArgs e)
        {
            // Toggling goes through the setter, which copies the new value to the parent.
            IsAutoScroll = !IsAutoScroll;
            SetMousePosition();

            // Only turning auto scroll on is recorded.
            if (IsAutoScroll)
            {
                SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.CapturedScreen, SentryHelper.EventState.Success, new Dictionary<string, string>()
                {
                    {
                        "Action",
                        "Auto Scrolling Enabled"
                    },
                });
            }
        }

        private void SetMousePosition()
        {
            if (IsAutoScroll)
            {
            }
        }

        #endregion

        /// <summary>
        /// The horizontal bar uses the not-recording width, 212.
        /// </summary>
        private double DockPanelHorizontalMinWidth => WidthWhileNotRecording;

        private void MoveButtonsByPosition(ButtonsPosition position)
        {
            // Below: Top = MaskY + MaskHeight + GAP, e.g. MaskY 100 and height 500 give 610. Any
            // other position puts the bar above: 100 − 42 − 10 = 48.
            if (position == ButtonsPosition.BOTTOM)
            {
                InvalidateVisual();
                Top = MaskY + MaskHeight + GAP;
            }
            else
            {
                Top = MaskY - DockPanelHorizontalHeight - GAP;
            }

            if (position == ButtonsPosition.BOTTOM || position == ButtonsPosition.TOP)
            {
                DockPanelWidth = DockPanelHorizontalMinWidth;
                DockPanelHeight = DockPanelHorizontalHeight;
                CenterToolbar();

                // If the bar would run past the screen bottom, it is moved just inside the mask's
                // lower edge. Example: parent Top 0, screen height 1080, mask bottom 1060 gives
                // Top 1070 and 1070 + 42 > 1080, so Top becomes 1060 − 42 − 10 = 1008.
                if (Top + Height > _ParentWindow.Top + _ParentWindow.Screen.BoundsScaled.Height)
                {
                    // Move bar to screenshot bottom inside
                    Top = MaskY + MaskHeight - Height - GAP;
                }
            }

            // MoveButtons only picks BOTTOM or TOP, so on that path the bar is always made
            // visible.
            if (position == ButtonsPosition.HIDDEN)
            {
                DockPanelVisibility = Visibility.Collapsed;
            }
            else
            {
                DockPanelVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Centres the bar on the mask: Left = MaskX − (width − MaskWidth) / 2. Example: MaskX 400,
        /// MaskWidth 600, width 212 give 594, so the bar spans 594–806 around the mask centre 700.
        /// It is then clamped to the screen's left edge and the parent's right edge.
        /// </summary>
        private void CenterToolbar()
        {
            Left = _ParentWindow.Screen.BoundsScaled.Left;
            Left = MaskX - (DockPanelWidth - MaskWidth) / 2;

            if (Left < _ParentWindow.Screen.BoundsScaled.Left)
            {
                Left = _ParentWindow.Screen.BoundsScaled.Left;
            }
            else if (Left + DockPanelWidth > _ParentWindow.Left + _ParentWindow.ActualWidth)
            {
                Left = _ParentWindow.Left + _ParentWindow.ActualWidth - DockPanelWidth;
            }

            Left += 1;
            Left -= 1;
        }

        private void MoveButtons()
        {
            ButtonsPosition? position;

            // In full screen the bar always goes below the mask, and the off-screen check in
            // MoveButtonsByPosition pulls it inside.
            if (FullScreen)
            {
                position = ButtonsPosition.BOTTOM;
            }
            else if (DockPanelHorizontalHeight + GAP + MaskY + MaskHeight < _ParentWindow.Top + _ParentWindow.ActualHeight)
            {
                position = ButtonsPosition.BOTTOM;
            }
            else if (_ParentWindow.Top + DockPanelHorizontalHeight + GAP < MaskY)
            {
                position = ButtonsPosition.TOP;
            }
            else
            {
                // With room on neither side it still goes below and relies on the move inside the
                // mask.
                position = ButtonsPosition.BOTTOM;
            }

            MoveButtonsByPosition(position.Value);
            InvalidateVisual();
        }

        public void ChangeNotificaiton(bool IsResized = false)
        {
            // Only resize notices move the bar; other notices do nothing.
            if (IsResized)
                MoveButtons();
        }
    }
}
