using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AForge.Video.DirectShow;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using MediaCaptureWPF;
using System.Windows.Input;
using System.Threading;
using Dalriria.UI.Helpers;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;
using Bitmap = System.Drawing.Bitmap;
using Dalriria.Core.Helpers.ScreenCapture;
using System.Windows.Media.Animation;


namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for WebcamWindow.xaml
    /// </summary>
    /// 
    public partial class WebcamWindow : Window
    {
        /// <summary>
        /// AppState is registered public with an Idle default so XAML can bind to it through the
        /// DataContext that WebCamSetup sets to this window.
        /// </summary>
        public static readonly DependencyProperty AppStateProperty = DependencyProperty.Register("AppState", typeof(JSApplicationState), typeof(WebcamWindow), new UIPropertyMetadata(JSApplicationState.Idle));
        /// <summary>
        /// Set to true by SetCamDimensions only for the FullScreen shape while the parent is in
        /// fullscreen mode and not recording; every full SetCamDimensions pass first resets it to
        /// false.
        /// </summary>
        public static readonly DependencyProperty FullscreenCamInFullscreenModeProperty = DependencyProperty.Register("FullscreenCamInFullscreenMode", typeof(bool), typeof(WebcamWindow), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// Screen-space top and left of the visible camera content, not of the window; -1 means the
        /// camera has not been placed yet. The window itself sits SHADOW_PADDING further up and
        /// left so the shadow border surrounds the content.
        /// </summary>
        static readonly DependencyProperty WebCamTopProperty = DependencyProperty.Register("WebCamTop", typeof(double), typeof(WebcamWindow), new FrameworkPropertyMetadata((double)-1));
        static readonly DependencyProperty WebCamLeftProperty = DependencyProperty.Register("WebCamLeft", typeof(double), typeof(WebcamWindow), new FrameworkPropertyMetadata((double)-1));
        /// <summary>
        /// Width and height of the camera content; both stay 0 until SetCamDimensions runs after
        /// the first frame.
        /// </summary>
        static readonly DependencyProperty WebCamWidthProperty = DependencyProperty.Register("WebCamWidth", typeof(double), typeof(WebcamWindow), new FrameworkPropertyMetadata(((double)(0))));
        static readonly DependencyProperty WebCamHeightProperty = DependencyProperty.Register("WebCamHeight", typeof(double), typeof(WebcamWindow), new FrameworkPropertyMetadata(((double)(0))));
        /// <summary>
        /// Offsets of the hover button bar inside the window content, written by
        /// MoveWebCamButtonsByPosition after each resize or move.
        /// </summary>
        static readonly DependencyProperty WebCamButtonsTopProperty = DependencyProperty.Register("WebCamButtonsTop", typeof(double), typeof(WebcamWindow), new FrameworkPropertyMetadata((double)-1));
        static readonly DependencyProperty WebCamButtonsLeftProperty = DependencyProperty.Register("WebCamButtonsLeft", typeof(double), typeof(WebcamWindow), new FrameworkPropertyMetadata((double)-1));

        /// <summary>
        /// Screen-space copy of the parent mask that drags are clamped to; it is rebuilt on Loaded
        /// and in ChangeNotificaiton, so it follows mask moves and resizes only through those two
        /// paths.
        /// </summary>
        private Rect _boundary;
        /// <summary>
        /// inDrag is true from a left press on the player until the release; anchorPoint is that
        /// press point in window coordinates, and the cursor's offset from it during moves is the
        /// drag distance.
        /// </summary>
        private bool inDrag;
        private Point anchorPoint;

        /// <summary>
        /// The parent stores mask coordinates relative to its own window, so adding the parent's
        /// Left and Top converts them to screen coordinates comparable with WebCamLeft and
        /// WebCamTop; with a parent Left of 100 and a mask X of 20, MaskX is 120. The setters
        /// discard writes.
        /// </summary>
        public double MaskX { get { return _ParentWindow.MaskX + _ParentWindow.Left; } set { return; } }
        public double MaskY { get { return _ParentWindow.MaskY + _ParentWindow.Top; } set { return; } }
        public double MaskWidth { get { return _ParentWindow.MaskWidth; } set { return; } }
        public double MaskHeight { get { return _ParentWindow.MaskHeight; } set { return; } }
        public bool FullscreenMode { get { return _ParentWindow.FullscreenMode; } set { return; } }
        /// <summary>
        /// Writing WebCamTop stores the content position and also moves the window up by
        /// SHADOW_PADDING; a WebCamTop of 200 puts the window Top at 184. WebCamLeft below follows
        /// the same rule horizontally.
        /// </summary>
        public double WebCamTop
        {
            get { return (double)GetValue(WebCamTopProperty); }
            set
            {
                SetValue(WebCamTopProperty, value);
                Top = value - SHADOW_PADDING;
            }
        }
        public double WebCamLeft
        {
            get { return (double)GetValue(WebCamLeftProperty); }
            set
            {
                SetValue(WebCamLeftProperty, value);
                Left = value - SHADOW_PADDING;
            }
        }
        public double WebCamButtonsTop
        {
            get { return (double)GetValue(WebCamButtonsTopProperty); }
            set { SetValue(WebCamButtonsTopProperty, value); }
        }
        public double WebCamButtonsLeft
        {
            get { return (double)GetValue(WebCamButtonsLeftProperty); }
            set { SetValue(WebCamButtonsLeftProperty, value); }
        }
        /// <summary>
        /// Writing WebCamWidth or WebCamHeight also resizes the window to the bare content size;
        /// SetCamDimensions then overwrites Width and Height with the content plus padding on both
        /// sides, so it has to set these properties before the window size.
        /// </summary>
        public double WebCamWidth
        {
            get { return (double)GetValue(WebCamWidthProperty); }
            set
            {
                Width = value;
                SetValue(WebCamWidthProperty, value);
            }
        }
        public double WebCamHeight
        {
            get { return (double)GetValue(WebCamHeightProperty); }
            set
            {
                Height = value;
                SetValue(WebCamHeightProperty, value);
            }
        }
        /// <summary>
        /// Recording state comes from the parent; it decides whether fullscreen-shape clicks are
        /// forwarded to RecordClick and whether FullscreenCamInFullscreenMode is turned on.
        /// </summary>
        private bool IsRecording { get { return _ParentWindow.IsRecording; } }

        /// <summary>
        /// This flag labels the MediaCapture path in the log and decides whether StopCamera awaits
        /// StopPreviewAsync before disposing the capture object.
        /// </summary>
        private bool UseMediaCaptureStream { get; set; } = true;
        /// <summary>
        /// These start at the primary screen size and are replaced by the parent window's size in
        /// SetScreenSize; the MaxScreen pair is further reduced by the taskbar in
        /// SetVirtuallyFullScreenModeCamSize and shown by showLog.
        /// </summary>
        private double ScreenWidth = SystemParameters.PrimaryScreenWidth;
        private double ScreenHeight = SystemParameters.PrimaryScreenHeight;
        private double MaxScreenWidth = SystemParameters.PrimaryScreenWidth;
        private double MaxScreenHeight = SystemParameters.PrimaryScreenHeight;
        public bool FullscreenCamInFullscreenMode
        {
            get { return (bool)GetValue(FullscreenCamInFullscreenModeProperty); }
            set { SetValue(FullscreenCamInFullscreenModeProperty, value); }
        }
        /// <summary>
        /// The getter reads the parent's setting; the setter mirrors both player containers
        /// horizontally with a ScaleTransform of -1 on X, or restores a scale of 1, so circle and
        /// rectangle views stay consistent when the shape changes.
        /// </summary>
        public bool FlipWebCam
        {
            get { return _ParentWindow.FlipWebCam; }
            set
            {
                WebCamPlayerCircleContainer.RenderTransform = value ? new ScaleTransform(-1, 1) : new ScaleTransform(1, 1);
                WebCamPlayerRectContainer.RenderTransform = value ? new ScaleTransform(-1, 1) : new ScaleTransform(1, 1);
            }

        }
        /// <summary>
        /// Writing SnapWebCam persists the choice to settings, and turning it on immediately runs
        /// SetCamPosition so the camera jumps to its nearest corner or panel.
        /// </summary>
        public bool SnapWebCam
        {
            get { return _ParentWindow.SnapWebCam; }
            set
            {
                Dalriria.Core.Settings.Default.ScreenCastSnapWebCam = value;
                if (value) SetCamPosition();
            }
        }
        /// <summary>
        /// Remembers the last floating shape (Circle, Square, Portrait or Landscape) so
        /// UpdateButtonShapes keeps showing the matching icons while Rect or FullScreen is active.
        /// </summary>
        private Dalriria.Core.Helpers.WebCamType lastShape = Dalriria.Core.Helpers.WebCamType.Circle;
        /// <summary>
        /// Inset in DIPs between a floating camera and the mask edge; MoveWebCamButtonsByPosition
        /// also uses twice this value for Rect and FullScreen bars and half of it for Square,
        /// Portrait and Landscape.
        /// </summary>
        int GAP = 10;
        private Dalriria.Core.Helpers.WebCamType _WebCamSelectedSize { get; set; }
        /// <summary>
        /// Every write pushes the enum name to the parent as a string, including writes that repeat
        /// the current value, so the parent sees confirmations as well as changes.
        /// </summary>
        public Dalriria.Core.Helpers.WebCamType WebCamSelectedSize
        {
            get { return _WebCamSelectedSize; }
            set
            {
                _WebCamSelectedSize = value;
                _ParentWindow.WebCamSelectedSize = value.ToString();
            }
        }
        private Dalriria.Core.Helpers.WebCamPostion _WebCamSelectedPosition { get; set; }
        /// <summary>
        /// Same mirroring as the size: every position write updates the parent's string copy, which
        /// is how SetCamPosition and ChangeCamType report snaps back to it.
        /// </summary>
        private Dalriria.Core.Helpers.WebCamPostion WebCamSelectedPosition
        {
            get { return _WebCamSelectedPosition; }
            set
            {
                _WebCamSelectedPosition = value;
                _ParentWindow.WebCamSelectedPosition = value.ToString();
            }
        }
        private string _WebCamSelectedStyle { get; set; }
        /// <summary>
        /// The chosen floating shape name, kept apart from the size so a Small or Big click in
        /// WebCamSizeClick can reapply it; it is mirrored to the parent on every write.
        /// </summary>
        private string WebCamSelectedStyle
        {
            get { return _WebCamSelectedStyle; }
            set
            {
                _WebCamSelectedStyle = value;
                _ParentWindow.WebCamSelectedStyle = value.ToString();
            }
        }
        public string SelectedWebcam { get; set; }
        /// <summary>
        /// Typed wrapper over AppStateProperty so bindings and code share one stored value.
        /// </summary>
        public Dalriria.Core.Helpers.JSApplicationState AppState
        {
            get
            {
                return (Dalriria.Core.Helpers.JSApplicationState)GetValue(AppStateProperty);
            }
            set
            {
                SetValue(AppStateProperty, value);
            }
        }
        /// <summary>
        /// The parent supplies the mask geometry, fullscreen and recording state, flip and snap
        /// settings, and receives every shape and position change; SwitchOwner replaces it.
        /// </summary>
        public ScreencastWindow _ParentWindow { get; set; }

        /// <summary>
        /// The constructor sets Owner before InitializeComponent, hooks the CamHelper log and
        /// window events, resolves shape and position from the arguments or saved settings, keeps
        /// the window collapsed, applies the flip and finally starts capture through WebCamSetup;
        /// nothing becomes visible until the first frame reaches SetCamDimensions.
        /// </summary>
        public WebcamWindow(ScreencastWindow ParentWindow, string _WebCamType, string _WebCamPostion, string _SelectedWebcam = "")
        {
            Owner = _ParentWindow = ParentWindow;
            InitializeComponent();

            // Set up logging delegate once in constructor
            Dalriria.CamHelper.CamHelper.LogMessage = (message, level) =>
            {
                // The lambda is assigned through the CamHelper type, so it is shared by every
                // CamHelper instance and the most recently constructed window replaces it; these
                // initial values are overwritten by whichever switch branch runs.
                JSLog.LogType logType = JSLog.LogType.Verbose;
                JSLog.LogLevel logLevel = JSLog.LogLevel.Minimal;


                // DEBUG maps to the System log type at Minimal level, ERROR to Verbose type at
                // Minimal level, and INFO or any unlisted level to Verbose type at Verbose level.
                switch (level)
                {
                    case Dalriria.CamHelper.LogLevel.DEBUG:
                        logType = JSLog.LogType.System;
                        logLevel = JSLog.LogLevel.Minimal; // These will be in command line logs
                        break;
                    case Dalriria.CamHelper.LogLevel.ERROR:
                        logType = JSLog.LogType.Verbose;
                        logLevel = JSLog.LogLevel.Minimal;
                        break;
                    case Dalriria.CamHelper.LogLevel.INFO:
                    default:
                        logType = JSLog.LogType.Verbose;
                        logLevel = JSLog.LogLevel.Verbose;
                        break;
                }

                // Log each message once
                JSLog.Log($"CamHelper: {message}", logType, logLevel);
            };

            // These handlers stay attached until closeStoryBoard_Completed removes them, so input
            // keeps flowing while the closing animation plays.
            this.PreviewMouseLeftButtonUp += Window_PreviewMouseLeftButtonUp;
            this.PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDown;
            this.PreviewMouseMove += Window_PreviewMouseMove;
            this.KeyDown += Window_KeyDown;
            this.Loaded += Window_Loaded;
            this.Closing += Window_Closing;

            // A shape name passed by the caller wins over the saved setting; if TryParse fails the
            // out value is default(WebCamType) and that is what gets stored and mirrored.
            if (_WebCamType != null)
            {
                Enum.TryParse<Dalriria.Core.Helpers.WebCamType>(_WebCamType, out Dalriria.Core.Helpers.WebCamType selectedWebCamType);
                WebCamSelectedSize = selectedWebCamType;
            }
            else
            {
                //from usersettings load last selected webcam size
                string _CameraShape = Dalriria.Core.Settings.Default.CameraShape;
                // Without a passed shape, the saved CameraShape setting becomes both the style and
                // the size, and an empty value falls back to Circle.
                WebCamSelectedStyle = _CameraShape;
                if (string.IsNullOrEmpty(_CameraShape))
                {
                    WebCamSelectedSize = Dalriria.Core.Helpers.WebCamType.Circle;
                }
                else
                {
                    Dalriria.Core.Helpers.WebCamType selectedWebCamType;
                    Enum.TryParse<Dalriria.Core.Helpers.WebCamType>(_CameraShape, out selectedWebCamType);
                    WebCamSelectedSize = selectedWebCamType;
                }

                // Gives CameraSize a value before SetWebCamSizeStyle and SetCamDimensions call
                // Equals on it, defaulting to Small and saving that immediately.
                if (string.IsNullOrEmpty(Dalriria.Core.Settings.Default.CameraSize))
                {
                    Dalriria.Core.Settings.Default.CameraSize = "Small";
                    UserData.SaveSettings();
                }
            }
            // Highlights the matching size button before any frame arrives, since the window is
            // still collapsed at this point.
            SetWebCamSizeStyle(WebCamSelectedSize);

            // A passed position name is parsed like the shape; without one the camera starts in
            // the bottom-left corner.
            if (_WebCamPostion != null)
            {
                Dalriria.Core.Helpers.WebCamPostion selectedWebCamPostion;
                Enum.TryParse<Dalriria.Core.Helpers.WebCamPostion>(_WebCamPostion, out selectedWebCamPostion);
                WebCamSelectedPosition = selectedWebCamPostion;
            }
            else
            {
                WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.BottomLeft;
            }

            // Stored before WebCamSetup because GetVideoDevices compares device names against it.
            SelectedWebcam = _SelectedWebcam;
            // The window stays collapsed until SetCamDimensions has computed a size and position
            // from the first frame and sets it back to Visible.
            Visibility = Visibility.Collapsed;
            // Applies the parent's flip setting to both containers before any frame is drawn.
            FlipWebCam = _ParentWindow.FlipWebCam;
            // Enumerates devices and starts capture; frames then arrive on a capture thread and
            // drive the first SetCamDimensions call.
            WebCamSetup();
        }

        /// <summary>
        /// If the ParentScreencastWindow gets replaced with a new one, this one smoothly takes over
        /// </summary>
        /// <param name="ParentWindow"></param>
        public void SwitchOwner(ScreencastWindow ParentWindow)
        {
            // Owner and parent are swapped together so mask getters, mirrored settings and
            // forwarded keys all follow the new parent; _boundary keeps the old mask until
            // ChangeNotificaiton rebuilds it.
            Owner = _ParentWindow = ParentWindow;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Snapshot of the mask in screen coordinates used to clamp drags.
            _boundary = new Rect(MaskX, MaskY, MaskWidth, MaskHeight);
        }

        /// <summary>
        /// Gate for the two-step close: the first close request is cancelled so ClosingStoryboard
        /// can play, and its Completed handler sets this flag before calling CloseWindow.
        /// </summary>
        bool closeStoryBoardCompleted = false;
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Until the closing animation has finished, every close request restarts the
            // storyboard and is cancelled.
            if (!closeStoryBoardCompleted)
            {
                Storyboard closingStoryboard = (Storyboard)this.Resources["ClosingStoryboard"];
                closingStoryboard.Begin(this);
                e.Cancel = true;
                return;
            }
        }
        private void startStoryBoard_Completed(Object sender, EventArgs e) { }
        /// <summary>
        /// Runs after the closing animation: removes every handler attached in the constructor and
        /// in WebCamHoverTriggers so no input or closing logic reaches the window again, then
        /// releases the camera and closes through CloseWindow.
        /// </summary>
        private void closeStoryBoard_Completed(Object sender, EventArgs e)
        {
            closeStoryBoardCompleted = true;
            //the closing may have passed twice because in storyboard mouseup command called
            this.PreviewMouseLeftButtonUp -= Window_PreviewMouseLeftButtonUp;
            this.PreviewMouseLeftButtonDown -= Window_PreviewMouseLeftButtonDown;
            this.PreviewMouseMove -= Window_PreviewMouseMove;
            this.KeyDown -= Window_KeyDown;
            this.Loaded -= Window_Loaded;
            this.Closing -= Window_Closing;
            WebCamContainer.MouseEnter -= WebCamContainer_MouseEnter;
            WebCamContainer.MouseLeave -= WebCamContainer_MouseLeave;
            WebCamContainer.MouseMove -= WebCamContainer_MouseMove;
            CloseWindow();
        }
        /// <summary>
        /// Cancelled when the window closes; InitCamHelperAsync links it with a 10 second timeout
        /// so background CamHelper creation stops at its next checkpoint once the window goes away.
        /// </summary>
        private CancellationTokenSource _windowCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Order matters: pending CamHelper setup is cancelled first, capture is stopped, the token
        /// source is disposed and cleared, and only then is Close called. Close still passes
        /// through Window_Closing while that handler is attached, and the null-conditional calls
        /// tolerate a second pass after the source has been cleared.
        /// </summary>
        public void CloseWindow()
        {
            // Cancel any pending initialization before closing
            try
            {
                _windowCancellationTokenSource?.Cancel();
                JSLog.Log("Cancelled CamHelper initialization due to window closure", JSLog.LogType.Verbose, JSLog.LogLevel.Verbose);
            }
            catch (Exception ex)
            {
                JSLog.Log("Error cancelling CamHelper initialization: " + ex.Message, JSLog.LogType.System, JSLog.LogLevel.Minimal);
            }

            // StopCamera is async void, so the awaited MediaCapture preview stop continues after
            // this method moves on to Close.
            StopCamera();

            // Dispose of cancellation token source
            try
            {
                _windowCancellationTokenSource?.Dispose();
                _windowCancellationTokenSource = null;
            }
            catch (Exception ex)
            {
                JSLog.Log("Error disposing window cancellation token: " + ex.Message, JSLog.LogType.Verbose, JSLog.LogLevel.Verbose);
            }

            Close();
        }

        /// <summary>
        /// fadeOutIn stores the action and plays FadeOutStoryboard; when that completes the action
        /// runs once and is cleared, and FadeInStoryboard brings the window back, so the change
        /// happens while the window is faded out.
        /// </summary>
        private Action fadeInAction = null;
        private void fadeOutIn(Action action)
        {
            fadeInAction = action;
            Storyboard fadeOutStoryboard = (Storyboard)this.Resources["FadeOutStoryboard"];
            fadeOutStoryboard.Begin(this);
        }
        private void fadeinStoryBoard_Completed(Object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Runs the pending action, if any, before starting the fade-in so the window reappears
        /// already updated.
        /// </summary>
        private void fadeoutStoryBoard_Completed(Object sender, EventArgs e)
        {
            if (fadeInAction != null)
            {
                fadeInAction();
                fadeInAction = null;
            }
            Storyboard fadeInStoryboard = (Storyboard)this.Resources["FadeInStoryboard"];
            fadeInStoryboard.Begin(this);
        }
        /// <summary>
        /// Keys pressed while the camera window has focus are forwarded to the parent's handler so
        /// its shortcuts keep working.
        /// </summary>
        void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            _ParentWindow.Child_Window_KeyDown(sender, e);
        }
        /// <summary>
        /// Preview handler, so it sees the press before child controls do. In the FullScreen shape,
        /// presses on the video background in fullscreen mode before recording are passed to the
        /// parent's RecordClick; the comparisons use exact types, so buttons and shapes are
        /// excluded but derived types would not be. In other shapes, a press on an element tagged
        /// WebCamPlayer, or on the canvas tagged WebCamPlayerButtons, starts a drag.
        /// </summary>
        void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //record clicks
            if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.FullScreen)
            {
                if (!IsRecording && FullscreenMode
                    && e.Source.GetType() != typeof(Button)
                    && e.Source.GetType() != typeof(Rectangle)
                    && e.Source.GetType() != typeof(Ellipse)
                    && e.Source.GetType() != typeof(System.Windows.Shapes.Path))
                {
                    _ParentWindow.RecordClick(this, e);
                }
            }
            else if ((e.Source.GetType() == typeof(Ellipse) && ((Ellipse)e.Source).Tag != null && ((Ellipse)e.Source).Tag.ToString() == "WebCamPlayer")
                || (e.Source.GetType() == typeof(Rectangle) && ((Rectangle)e.Source).Tag != null && ((Rectangle)e.Source).Tag.ToString() == "WebCamPlayer")
                || (e.Source.GetType() == typeof(System.Windows.Shapes.Path) && ((System.Windows.Shapes.Path)e.Source).Tag != null && ((System.Windows.Shapes.Path)e.Source).Tag.ToString() == "WebCamPlayer")
                || (e.Source.GetType() == typeof(System.Windows.Controls.Canvas) && ((System.Windows.Controls.Canvas)e.Source).Tag != null && ((System.Windows.Controls.Canvas)e.Source).Tag.ToString() == "WebCamPlayerButtons")
                )
            {
                // Capturing the mouse keeps move and release events coming when the cursor leaves
                // the window during a fast drag, and marking the event handled stops the press
                // reaching child controls.
                anchorPoint = e.GetPosition(this);
                inDrag = true;
                this.CaptureMouse();
                e.Handled = true;
            }
        }
        /// <summary>
        /// On release after a drag, capture is released and SetCamPosition(true) either clamps the
        /// free position or snaps to a corner or panel; the toolbox is brought to the front after
        /// any left release.
        /// </summary>
        void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (inDrag)
            {
                this.ReleaseMouseCapture();
                inDrag = false;
                e.Handled = true;

                SetCamPosition(true);

            }
            BringToolboxOnTop();
        }
        /// <summary>
        /// The new content position is the current content position (window edge plus
        /// SHADOW_PADDING) plus the cursor's offset from the anchor. Because the anchor is in
        /// window coordinates and the window moves with the content, the offset stays relative:
        /// with Left 84, anchor X 50 and cursor X 70, WebCamLeft becomes 84 + 16 + 20 = 120.
        /// </summary>
        void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (inDrag)
            {
                var currentPoint = e.GetPosition(this);

                var WebcamNewLeftPosition = Left + SHADOW_PADDING + currentPoint.X - anchorPoint.X;
                var WebcamNewTopPosition = Top + SHADOW_PADDING + currentPoint.Y - anchorPoint.Y;


                // Horizontal clamp against the mask using the visible width; with a mask from 0 to
                // 1920 and a visible width of 200, the left edge is held between 0 and 1720.
                if (WebcamNewLeftPosition < _boundary.X)
                {
                    WebcamNewLeftPosition = _boundary.X;
                }
                if (WebcamNewLeftPosition + WebCamVisibleWidth > _boundary.X + _boundary.Width)
                {
                    WebcamNewLeftPosition = _boundary.X + _boundary.Width - WebCamVisibleWidth;
                }


                // Every shape except Rect is clamped vertically the same way; the Rect side panel
                // spans the mask height, so its top is held at the current content top and it can
                // only slide sideways.
                if (WebCamSelectedSize != Dalriria.Core.Helpers.WebCamType.Rect)
                {
                    if (WebcamNewTopPosition < _boundary.Y)
                    {
                        WebcamNewTopPosition = _boundary.Y;
                    }
                    if (WebcamNewTopPosition + WebCamVisibleHeight > _boundary.Y + _boundary.Height)
                    {
                        WebcamNewTopPosition = _boundary.Y + _boundary.Height - WebCamVisibleHeight;
                    }
                }
                else
                {
                    WebcamNewTopPosition = Top + SHADOW_PADDING;
                }


                // Writing these properties moves the window with the SHADOW_PADDING offset applied
                // by their setters.
                WebCamLeft = WebcamNewLeftPosition;
                WebCamTop = WebcamNewTopPosition;


            }

        }
        /// <summary>
        /// Turns the current spot into a named position when snapping applies, then moves the
        /// camera and its buttons. It does nothing before the first frame. Snapping runs when the
        /// shape is not Circle, when the snap setting is on, or for a non-drag call with a Circle
        /// that already has a corner position; a dragged Circle with snap off keeps Free.
        /// </summary>
        private void SetCamPosition(bool isDrag = false)
        {
            if (!WebCamInitialised) return;

            bool isfree = WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Circle;
            // when just switched back to snap mode setcamdimensions isn't called, otherwise it sets the position to free
            if ((!isDrag && isfree && (WebCamSelectedPosition != Dalriria.Core.Helpers.WebCamPostion.Free))
                || (!isfree || Dalriria.Core.Settings.Default.ScreenCastSnapWebCam))
            {
                // The side is chosen by comparing the content centre with the mask centre: a
                // camera centred at x 1100 on a mask centred at 960 goes right. Rect chooses
                // between the two side panels; other shapes also compare vertical centres to pick
                // one of four corners.
                if (WebCamLeft + (WebCamVisibleWidth / 2) > MaskX + (MaskWidth / 2))
                {
                    if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Rect) // rect is snap only
                    {
                        WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.PanelRight;
                    }
                    else
                    {
                        if (WebCamTop + (WebCamVisibleHeight / 2) > MaskY + (MaskHeight / 2))
                            WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.BottomRight;
                        else
                            WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.TopRight;
                    }
                }
                else
                {
                    if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Rect)
                    {
                        WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.PanelLeft;
                    }
                    else
                    {
                        if (WebCamTop + (WebCamVisibleHeight / 2) > MaskY + (MaskHeight / 2))
                            WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.BottomLeft;
                        else
                            WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.TopLeft;
                    }
                }
            }
            // Both moves run even when no snap was chosen, so a drag is always followed by
            // clamping and button placement.
            MoveWebCamByPosition(isDrag);
            MoveWebCamButtonsByPosition();
        }
        /// <summary>
        /// For floating shapes, four anchors are computed inset by GAP; markBottom uses the circle
        /// container height, which SetCamDimensions sets to the visible height. With a mask at 0,0
        /// of 1920x1080, a 200x200 visible area and GAP 10, the anchors are top 10, bottom 870,
        /// left 10 and right 1710.
        /// </summary>
        private void MoveWebCamByPosition(bool isDrag = false)
        {
            if (WebCamSelectedSize != Dalriria.Core.Helpers.WebCamType.Rect && WebCamSelectedSize != Dalriria.Core.Helpers.WebCamType.FullScreen)
            {
                var markTop = MaskY + GAP;
                var markBottom = MaskY + MaskHeight - WebCamPlayerCircleContainer.Height - GAP;
                var markLeft = MaskX + GAP;
                var markRight = MaskX + MaskWidth - WebCamVisibleWidth - GAP;
                // A drag or a Free position with snapping off keeps the user's spot, only clamped
                // inside the anchors, and records Free; with snapping on, it falls through to
                // corner placement.
                if (isDrag || (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.Free))
                {
                    if (!Dalriria.Core.Settings.Default.ScreenCastSnapWebCam)
                    {
                        WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.Free;
                        if (WebCamTop < markTop)
                        {
                            WebCamTop = markTop;
                        }
                        if (WebCamTop > markBottom)
                        {
                            WebCamTop = markBottom;
                        }
                        if (WebCamLeft < markLeft)
                        {
                            WebCamLeft = markLeft;
                        }
                        if (WebCamLeft > markRight)
                        {
                            WebCamLeft = markRight;
                        }

                        return;
                    }
                }
                // Corner placement from the position name: anything other than TopLeft or TopRight
                // goes to the bottom, and anything other than TopLeft or BottomLeft goes to the
                // right, so a Free position reaching here lands bottom-right.
                if (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.TopLeft || WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.TopRight)
                {
                    WebCamTop = markTop;
                }
                else
                {
                    WebCamTop = markBottom;
                }
                if (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.TopLeft || WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.BottomLeft)
                {
                    WebCamLeft = markLeft;
                }
                else
                {
                    WebCamLeft = markRight;
                }

                //taskbar position fix
                try
                {

                    // In fullscreen mode the corner is moved away from a taskbar on the side it
                    // touches, dividing the taskbar size by the parent screen's scale; a 48 pixel
                    // bottom taskbar at scale 1.5 lifts a bottom corner by 32.
                    if (FullscreenMode)
                    {
                        WindowPositioning.TaskBarInfo taskInfo = WindowPositioning.GetTaskBarInfo();
                        if (taskInfo.Alignment == WindowPositioning.TaskBarAlignment.Left && (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.TopLeft || WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.BottomLeft)) // left
                        {
                            WebCamLeft = WebCamLeft + taskInfo.Position.Width / _ParentWindow.Screen.ScaleX;
                        }
                        else if (taskInfo.Alignment == WindowPositioning.TaskBarAlignment.Right && (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.TopRight || WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.BottomRight)) // right
                        {
                            WebCamLeft = WebCamLeft - taskInfo.Position.Width / _ParentWindow.Screen.ScaleX;
                        }
                        else if (taskInfo.Alignment == WindowPositioning.TaskBarAlignment.Top && (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.TopLeft || WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.TopRight)) // Top
                        {
                            WebCamTop = WebCamTop + taskInfo.Position.Height / _ParentWindow.Screen.ScaleY;
                        }
                        else if (taskInfo.Alignment == WindowPositioning.TaskBarAlignment.Bottom && (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.BottomLeft || WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.BottomRight))// bottom
                        {
                            WebCamTop = WebCamTop - taskInfo.Position.Height / _ParentWindow.Screen.ScaleY;
                        }
                    }

                }
                catch (Exception e)
                {
                    // A failure here is logged and the corner placement computed above is kept.
                    JSLog.Log("Fullscreen WebCam Positioning exception: " + e.Message, JSLog.LogType.System);
                }
            }
            else
            {
                // not circle, cam size is the size of mask
                if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Rect)
                {
                    // Rect is pinned to the mask's right or left edge at the mask top; its
                    // one-third width and full height come from SetCamDimensions.
                    if (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.PanelRight)
                    {
                        WebCamLeft = MaskX + MaskWidth - WebCamVisibleWidth;
                    }
                    else
                    {
                        WebCamLeft = MaskX;
                    }
                    WebCamTop = MaskY;

                }
                else
                {
                    // FullScreen is centred on the mask, or in virtual fullscreen mode centred and
                    // shifted away from the taskbar. A 1600 wide camera on a 1920 wide mask at X 0
                    // gets a left edge of 160.
                    if (VirtuallyFullScreenMode)
                    {
                        double _WebCamLeft;
                        double _WebCamTop;
                        SetVirtuallyFullScreenModePosition(out _WebCamLeft, out _WebCamTop);
                        WebCamLeft = _WebCamLeft;
                        WebCamTop = _WebCamTop;
                    }
                    else
                    {
                        WebCamLeft = MaskX - ((WebCamWidth - MaskWidth) / 2);
                        WebCamTop = MaskY - ((WebCamHeight - MaskHeight) / 2);
                    }
                }
            }
            // Refreshes the on-screen geometry readout after every move.
            showLog();
        }

        /// <summary>
        /// Writes position, size, screen limits and camera pixel size into the debug text element,
        /// moving it 200 down in virtual fullscreen mode.
        /// </summary>
        void showLog()
        {
            if (VirtuallyFullScreenMode)
            {
                debug.RenderTransform = new TranslateTransform() { X = 0, Y = 200 };
            }
            debug.Text = "L:" + WebCamLeft.ToString() +
                " - T:" + WebCamTop.ToString() +
                " - W:" + WebCamWidth.ToString() +
                " - H:" + WebCamHeight.ToString() +
                " - MSW:" + MaxScreenWidth.ToString() +
                " - MSH:" + MaxScreenHeight.ToString() +
                " - SW:" + ScreenWidth.ToString() +
                " - SH: " + ScreenHeight.ToString() +
                " - WCPW:" + WebCamPixelWidth.ToString() +
                " - WCPH:" + WebCamPixelHeight.ToString();
        }

        /// <summary>
        /// Places the button bar inside the window content. FullScreen centres it on the full
        /// content width, two GAPs above the bottom; Rect centres it on the visible width, using
        /// the mask height instead of the content height in virtual rect mode during fullscreen.
        /// </summary>
        private void MoveWebCamButtonsByPosition()
        {
            if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.FullScreen)
            {
                if (VirtuallyFullScreenMode && FullscreenMode)
                {
                    WebCamButtonsTop = WebCamHeight - WebCamPlayerButtons.Height - (GAP * 2);
                }
                else WebCamButtonsTop = WebCamHeight - WebCamPlayerButtons.Height - (GAP * 2);
                WebCamButtonsLeft = (WebCamWidth / 2) - (WebCamPlayerButtons.Width / 2);
            }
            else
            {
                if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Rect)
                {
                    if (VirtuallyRectMode && FullscreenMode)
                    {
                        WebCamButtonsTop = MaskHeight - WebCamPlayerButtons.Height - (GAP * 2);
                    }
                    else WebCamButtonsTop = WebCamHeight - WebCamPlayerButtons.Height - (GAP * 2);
                    WebCamButtonsLeft = (WebCamVisibleWidth / 2) - (WebCamPlayerButtons.Width / 2);
                }
                else
                {

                    // Square, Portrait and Landscape raise the bar by half a GAP; with a 300 high
                    // content and a 40 high bar that gives a top of 255. Circle sits flush with
                    // the bottom.
                    if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Portrait || WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Square || WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Landscape)
                    {
                        WebCamButtonsTop = WebCamHeight - WebCamPlayerButtons.Height - (GAP / 2);
                        WebCamButtonsLeft = (WebCamVisibleWidth / 2) - (WebCamPlayerButtons.Width / 2);
                    }
                    else
                    {
                        WebCamButtonsTop = WebCamHeight - WebCamPlayerButtons.Height;
                        WebCamButtonsLeft = (WebCamVisibleWidth / 2) - (WebCamPlayerButtons.Width / 2);
                    }
                }
            }
        }

        /// <summary>
        /// Device list from WebCamController and the device chosen from it; setting CurrentDevice
        /// raises PropertyChanged.
        /// </summary>
        public ObservableCollection<FilterInfo> VideoDevices { get; set; }
        private FilterInfo _currentDevice;
        public FilterInfo CurrentDevice
        {
            get
            {
                return _currentDevice;
            }
            set { _currentDevice = value; OnPropertyChanged("CurrentDevice"); }
        }
        /// <summary>
        /// Persisted MediaCapture preference; every write saves settings. StartCameraMediaCapture
        /// clears it before trying and sets it again only after success, so an initialization that
        /// never finishes leaves it off.
        /// </summary>
        private bool UseMediaCapture
        {
            get { return Dalriria.Core.Settings.Default.UseMediaCapureWebCam; }
            set { Dalriria.Core.Settings.Default.UseMediaCapureWebCam = value; UserData.SaveSettings(); }
        }
        /// <summary>
        /// Capture backends: the AForge device, or MediaCapture with a CapturePreview used as the
        /// image source; StopCamera checks the MediaCapture one first.
        /// </summary>
        VideoCaptureDevice _videoSource;
        MediaCapture _mediaCapture;
        CapturePreview _preview;

        /// <summary>
        /// After the first successful SetCamDimensions pass, later calls recompute only when forced
        /// or when the shape changed.
        /// </summary>
        private bool WebCamSetupComplete = false;
        /// <summary>
        /// Sets the DataContext for bindings and picks the device before StartCamera, which does
        /// nothing without a CurrentDevice; the hover timer and screen sizes are set up afterwards,
        /// while the first frames may already be arriving on the capture thread.
        /// </summary>
        public void WebCamSetup()
        {
            this.DataContext = this;
            GetVideoDevices();
            StartCamera();
            WebCamHoverTriggers();
            SetScreenSize();
        }
        /// <summary>
        /// The parent window's size, not the primary screen, is treated as the screen; both the
        /// current and maximum values are reset so a later taskbar reduction starts from this size.
        /// </summary>
        private void SetScreenSize()
        {
            ScreenWidth = _ParentWindow.Width;
            ScreenHeight = _ParentWindow.Height;
            MaxScreenWidth = _ParentWindow.Width;
            MaxScreenHeight = _ParentWindow.Height;
        }

        /// <summary>
        /// Pixel size of the latest frame (AForge path) or of the chosen preview format
        /// (MediaCapture path); SetCamDimensions divides width by height, which is why it waits for
        /// WebCamInitialised before using them.
        /// </summary>
        private int WebCamPixelWidth = 0;
        private int WebCamPixelHeight = 0;
        /// <summary>
        /// Visible size of the camera; it differs from WebCamWidth and WebCamHeight for Circle,
        /// where it is a square of the height, and it is used for clamping, snapping, button
        /// placement and clip geometry.
        /// </summary>
        public double WebCamVisibleWidth { get; set; }
        public double WebCamVisibleHeight { get; set; }
        /// <summary>
        /// Set once on the UI thread when the first frame or preview arrives; SetCamPosition and
        /// SetCamDimensions return early until then.
        /// </summary>
        private bool WebCamInitialised = false;

        /// <summary>
        /// Allows one frame in flight: set before the worker task starts, cleared in its finally
        /// block, and checked by Aforge_NewFrame to drop frames that arrive meanwhile.
        /// </summary>
        private bool _isProcessingFrame = false;

        /// <summary>
        /// Runs from the AForge callback. On a pool thread it starts CamHelper creation if needed,
        /// snapshots the helper under the lock, processes or plainly converts the frame, freezes
        /// the result and posts it to the UI thread; the frame passed in is a clone that this
        /// method owns and disposes.
        /// </summary>
        private async void StartFrameProcessing(System.Drawing.Bitmap frame)
        {
            _isProcessingFrame = true;

            await Task.Run(() =>
            {
                try
                {
                    BitmapImage bitmapImage;
                    // Called for every frame; InitCamHelperAsync returns at once when a helper
                    // exists, creation is running, an earlier attempt failed, or the saved
                    // background type is none, so the usual cost is one lock.
                    InitCamHelper(false);
                        Dalriria.CamHelper.CamHelper tempCamHelper = null;
                        // Copying the reference under the lock keeps this frame on a single helper
                        // even if InitCamHelperAsync publishes a new one meanwhile.
                        lock (_camHelperLock)
                        {
                            tempCamHelper = camHelper;
                        }

                        if (tempCamHelper != null)
                        {
                            // The processed bitmap is disposed as soon as it is converted, while
                            // the original clone is disposed in the finally block.
                            using (Bitmap processedFrame = tempCamHelper.ProcessFrame(frame, false))
                            {
                                bitmapImage = JSBitmapHelper.ConvertBitmapToBitmapImage(processedFrame);
                            }
                        }
                        else
                        {
                            // Without a helper the raw frame is shown, so effects appear only once
                            // background creation finishes.
                            bitmapImage = JSBitmapHelper.ConvertBitmapToBitmapImage(frame);
                        }


                    // Get dimensions BEFORE freezing
                    WebCamPixelWidth = bitmapImage.PixelWidth;
                    // Both pixel sizes are written on the worker thread before the UI post, so
                    // SetCamDimensions on the first frame sees the real size.
                    WebCamPixelHeight = bitmapImage.PixelHeight;

                    //so it can be used on the UI thread without conversion
                    bitmapImage.Freeze();

                    // Update the WPF UI
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        // Both brushes receive every frame, so switching between circle and
                        // rectangle views shows the current image at once; the branch below
                        // reassigns the one in use.
                        WebCamPlayerRect.ImageSource = WebCamPlayerCircle.ImageSource = bitmapImage;
                        if (WebCamSelectedSize != Dalriria.Core.Helpers.WebCamType.Rect && WebCamSelectedSize != Dalriria.Core.Helpers.WebCamType.FullScreen)
                        {
                            WebCamPlayerCircle.ImageSource = bitmapImage;
                        }
                        else
                        {
                            WebCamPlayerRect.ImageSource = bitmapImage;
                        }
                        // The first frame reaching the UI thread marks the camera initialised and
                        // runs the first SetCamDimensions, which also makes the window visible.
                        if (!WebCamInitialised)
                        {
                            WebCamInitialised = true;
                            SetCamDimensions();
                        }
                    }));
                }
                finally
                {
                    // Runs even if processing throws, so the clone is released and the next frame
                    // can be processed.
                    frame.Dispose();
                    _isProcessingFrame = false;
                }
            });

        }

        /// <summary>
        /// AForge handler on the capture thread: frames arriving while one is still being processed
        /// are dropped, and the frame is cloned so the worker owns a copy independent of the
        /// event's bitmap.
        /// </summary>
        private void Aforge_NewFrame(object sender, AForge.Video.NewFrameEventArgs eventArgs)
        {

            try
            {
                if (_isProcessingFrame)
                {
                    Console.WriteLine("Frame Skipped ...");
                    return;
                }
                StartFrameProcessing((Bitmap)eventArgs.Frame.Clone());
            }
            catch (System.Exception)
            {
                // Any exception while handing off a frame stops the camera rather than letting it
                // escape into the capture thread.
                StopCamera();
            }
        }

        /// <summary>
        /// Translates the position between shape families before resizing. Between two floating
        /// shapes a free position stays Free when snapping is off, otherwise side panels become
        /// bottom corners; switching to Rect turns corners into the panel on the same side and
        /// picks a side for Free; leaving Rect turns panels into bottom corners.
        /// </summary>
        private void ChangeCamType(Dalriria.Core.Helpers.WebCamType camType)
        {
            JSLog.Log($"CameraShape :: ChangeCamType called - camType: {camType}, WebCamInitialised: {WebCamInitialised}", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
            if (WebCamSelectedSize != Dalriria.Core.Helpers.WebCamType.Rect
                        && WebCamSelectedSize != Dalriria.Core.Helpers.WebCamType.FullScreen
                        && camType != Dalriria.Core.Helpers.WebCamType.Rect
                        && camType != Dalriria.Core.Helpers.WebCamType.FullScreen)
            {
                //if previously and newly a circle was chosen
                if (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.Free && !Dalriria.Core.Settings.Default.ScreenCastSnapWebCam)
                {
                    // Free placement with snapping off is kept as it is, only the shape changes.
                    WebCamSelectedSize = camType;
                    WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.Free;
                }
                else
                {
                    WebCamSelectedSize = camType;
                    // Panels only exist for Rect, so a leftover panel position becomes the bottom
                    // corner on the same side.
                    if (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.PanelRight)
                    {
                        WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.BottomRight;
                    }
                    else if (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.PanelLeft)
                    {
                        WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.BottomLeft;
                    }

                }
            }
            else
            {
                WebCamSelectedSize = camType; // this will cause the set to save the new value always even when the same setting is just confirmed
                // TopRight and BottomRight become PanelRight, TopLeft and BottomLeft become
                // PanelLeft.
                if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Rect)
                {
                    if (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.TopRight || WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.BottomRight)
                    {
                        WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.PanelRight;
                    }
                    else if (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.TopLeft || WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.BottomLeft)
                    {
                        WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.PanelLeft;
                    }
                    else if (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.Free)
                    {
                        //use center
                        if (WebCamLeft > _ParentWindow.MaskX + (_ParentWindow.MaskWidth / 2))
                        {
                            // Free is resolved by comparing WebCamLeft with the midpoint of the
                            // parent's mask values; a left edge of 1200 against a 1920 wide mask
                            // at 0 is past 960, giving PanelRight.
                            WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.PanelRight;
                        }
                        else
                        {
                            WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.PanelLeft;
                        }
                    }
                    else
                    {
                        //default
                        WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.PanelLeft;
                    }
                }
                else if (WebCamSelectedSize != Dalriria.Core.Helpers.WebCamType.FullScreen)
                {
                    // Moving to a floating shape from Rect or FullScreen maps panels to the bottom
                    // corner on the same side; corner and Free positions are kept.
                    if (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.PanelRight)
                    {
                        WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.BottomRight;
                    }
                    else if (WebCamSelectedPosition == Dalriria.Core.Helpers.WebCamPostion.PanelLeft)
                    {
                        //panel left should stay left
                        WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.BottomLeft;
                    }
                }
            }

            // Both flags make SetCamDimensions recompute even after setup is complete, then the
            // shape icons are refreshed.
            SetCamDimensions(true, true);
            UpdateButtonShapes();
        }

        /// <summary>
        /// The timer and the last move time together auto-hide the button bar when the mouse rests
        /// over the camera.
        /// </summary>
        private DispatcherTimer mouseTimer;
        private DateTime lastMouseMoveTime;

        /// <summary>
        /// Hooks hover handlers on the camera container and creates a 2 second timer; the timer is
        /// only started when the mouse enters or moves over a hidden bar.
        /// </summary>
        private void WebCamHoverTriggers()
        {
            WebCamContainer.MouseEnter += WebCamContainer_MouseEnter;
            WebCamContainer.MouseLeave += WebCamContainer_MouseLeave;
            WebCamContainer.MouseMove += WebCamContainer_MouseMove;

            // Initialize the DispatcherTimer
            mouseTimer = new DispatcherTimer();
            mouseTimer.Interval = TimeSpan.FromSeconds(2);
            mouseTimer.Tick += MouseTimer_Tick;
        }

        /// <summary>
        /// Entering shows the bar, starts the idle timer and stamps the time so the first tick does
        /// not hide it immediately.
        /// </summary>
        private void WebCamContainer_MouseEnter(object sender, MouseEventArgs e)
        {
            WebCamPlayerButtons.Visibility = Visibility.Visible;
            mouseTimer.Start();
            lastMouseMoveTime = DateTime.Now; // Update last mouse
        }

        /// <summary>
        /// Leaving hides the bar and stops the timer, so no ticks run while the mouse is elsewhere.
        /// </summary>
        private void WebCamContainer_MouseLeave(object sender, MouseEventArgs e)
        {
            WebCamPlayerButtons.Visibility = Visibility.Collapsed;
            mouseTimer.Stop(); // Stop the timer when the mouse leaves
        }

        /// <summary>
        /// Each move refreshes the idle stamp; if the timer had hidden the bar, the move shows it
        /// again and starts the timer.
        /// </summary>
        private void WebCamContainer_MouseMove(object sender, MouseEventArgs e)
        {
            lastMouseMoveTime = DateTime.Now; // Update last mouse move time
            if (WebCamPlayerButtons.Visibility == Visibility.Collapsed)
            {
                WebCamPlayerButtons.Visibility = Visibility.Visible;
                mouseTimer.Start();
            }
        }

        private void ShowingToolsStoryboard_Completed(object sender, EventArgs e)
        {
            WebCamPlayerButtons.Visibility = Visibility.Visible;
        }

        private void HidingToolsStoryboard_Completed(object sender, EventArgs e)
        {
            WebCamPlayerButtons.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The timer ticks every 2 seconds and hides the bar once 2 or more seconds have passed
        /// since the last move, so the bar disappears between 2 and 4 seconds after the mouse
        /// stops: a move at 0.5 s survives the tick at 2 s (1.5 s idle) and is hidden at 4 s.
        /// </summary>
        private void MouseTimer_Tick(object sender, EventArgs e)
        {
            if ((DateTime.Now - lastMouseMoveTime).TotalSeconds >= 2 && WebCamPlayerButtons.Visibility == Visibility.Visible)
            {
                WebCamPlayerButtons.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Generates a geometry for a superellipse x^n + y^n = 1 (parametric by angle),
        /// scaled to the specified width/height.
        /// </summary>
        private StreamGeometry BuildSuperellipseGeometry(double width, double height, double n)
        {
            // a and b are the half width and half height, so the shape is centred at (a, b) and
            // fills the box from 0 to width and 0 to height.
            double a = width / 2.0;
            double b = height / 2.0;
            // 200 points give a smooth outline at camera sizes; the figure starts at angle 0 and
            // the loop adds the other 199 points before the figure is closed.
            int segments = 200;
            // The superellipse is traced as cos to the power 2/n; for n = 4 the power is 0.5,
            // which pushes points outward toward the corners, and for n = 2 it is 1, giving a
            // plain ellipse.
            double exponent = 2.0 / n;

            StreamGeometry streamGeometry = new StreamGeometry() { FillRule = FillRule.Nonzero };
            using (StreamGeometryContext ctx = streamGeometry.Open())
            {
                // Angle 0 is the middle of the right edge, at (2a, b).
                ctx.BeginFigure(new Point(a + a, b), isFilled: true, isClosed: true);
                for (int i = 1; i < segments; i++)
                {
                    double theta = 2 * Math.PI * i / segments;
                    double cos = Math.Cos(theta);
                    double sin = Math.Sin(theta);
                    // Pow runs on the absolute value and Sign restores the quadrant, since a
                    // fractional power of a negative cosine would be NaN. At 45 degrees with n =
                    // 4, cos 0.7071 raised to 0.5 is 0.841, so the point is 84 percent of the way
                    // from centre to edge.
                    double xVal = a + a * Math.Sign(cos) * Math.Pow(Math.Abs(cos), exponent);
                    double yVal = b + b * Math.Sign(sin) * Math.Pow(Math.Abs(sin), exponent);
                    ctx.LineTo(new Point(xVal, yVal), isStroked: true, isSmoothJoin: true);
                }
            }
            // Freezing makes the geometry read-only, so WPF can share it without tracking changes.
            streamGeometry.Freeze();
            return streamGeometry;
        }

        /// <summary>
        /// Color of the ring border shown around the webcam.
        /// </summary>
        private static readonly Color WebCamRingColor = Color.FromRgb(138, 43, 226); // blueviolet

        /// <summary>
        /// Setting the same value again is ignored; a change reapplies the stroke to both
        /// containers at once.
        /// </summary>
        public bool ShowWebCamRing
        {
            get => _showWebCamRing;
            set
            {
                if (_showWebCamRing == value) return;
                _showWebCamRing = value;
                ApplyRingState();
            }
        }

        /// <summary>
        /// Also called from SetCamDimensions, so the ring keeps its state across shape and size
        /// changes.
        /// </summary>
        private void ApplyRingState()
        {
            if (_showWebCamRing)
                SetWebCamRing(WebCamRingColor, WebCamRingThickness);
            else
                SetWebCamRing(null, 0.0);
        }

        /// <summary>
        /// A missing color or a non-positive thickness clears the stroke; otherwise a frozen solid
        /// brush is shared by both containers, whichever of them is visible.
        /// </summary>
        private void SetWebCamRing(Color? color, double thickness)
        {
            Brush brush = null;
            if (color.HasValue && thickness > 0)
            {
                var solid = new SolidColorBrush(color.Value);
                solid.Freeze();
                brush = solid;
            }
            WebCamPlayerCircleContainer.Stroke = brush;
            WebCamPlayerCircleContainer.StrokeThickness = thickness;
            WebCamPlayerRectContainer.Stroke = brush;
            WebCamPlayerRectContainer.StrokeThickness = thickness;
        }

        #region This Sets WebCamContainer Properties 

        const double SUPERELLIPSE_N = 4.0; // n=1 diamond, n=2 ellipse, n=4 squarish-ellipse, n=8 rectangle-like
        const double SHADOW_PADDING = 16; // must match the Margin="16" on the shadow Border
        const double WebCamRingThickness = 2.0;
        /// <summary>
        /// The ring is off until ShowWebCamRing is set to true.
        /// </summary>
        bool _showWebCamRing;
        /// <summary>
        /// Set by SetCamDimensions when the FullScreen fit would exceed the parent window; it
        /// switches sizing, positioning, clipping and the debug readout to the taskbar-aware
        /// variants.
        /// </summary>
        private bool VirtuallyFullScreenMode;
        /// <summary>
        /// Reset together with VirtuallyFullScreenMode at the start of each SetCamDimensions pass;
        /// MoveWebCamButtonsByPosition reads it for Rect.
        /// </summary>
        private bool VirtuallyRectMode;
        /// <summary>
        /// Main layout pass. It returns before the first frame, and afterwards recomputes only on
        /// the first pass or when forced. It hides the window, computes content and visible sizes
        /// per shape, sizes the window with shadow padding, sizes the containers, positions the
        /// camera, reapplies the ring, picks the clip geometry and buttons, then shows the window.
        /// Exceptions are logged and can leave the window collapsed; the toolbox is brought forward
        /// in every case.
        /// </summary>
        private void SetCamDimensions(bool forceChangeSize = false, bool camShapeChange = false)
        {
            if (!WebCamInitialised)
            {
                JSLog.Log("CameraShape :: SetCamDimensions skipped - WebCamInitialised is false", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                return;
            }
            //Security Filter since settings might change
            if (!WebCamSetupComplete || forceChangeSize || camShapeChange)
            {
                JSLog.Log($"CameraShape :: SetCamDimensions executing - shape: {WebCamSelectedSize}, pixelW: {WebCamPixelWidth}, pixelH: {WebCamPixelHeight}", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                try
                {

                    // Hiding first means intermediate sizes and positions are not drawn while this
                    // method runs; the window is made visible again near the end of the try block.
                    Visibility = Visibility.Collapsed;
                    InvalidateVisual();
                    // Fullscreen-camera and virtual modes are cleared so each pass starts from the
                    // current shape alone.
                    FullscreenCamInFullscreenMode = false;
                    VirtuallyFullScreenMode = VirtuallyRectMode = false;
                    // The move cursor signals a draggable camera; FullScreen switches back to the
                    // arrow below.
                    WebCamContainer.Cursor = Cursors.SizeAll;
                    double _WebCamWidth;
                    double _WebCamHeight;
                    //force webcam window to always be fit the same ratio as the camera size to avoid stretching
                    double pixelRatio = (double)WebCamPixelWidth / (double)WebCamPixelHeight;

                    // FullScreen fits the camera aspect inside the mask, with pixelRatio = pixel
                    // width / pixel height. On a 1920x1080 mask with a 1280x720 camera (ratio
                    // 1.778) the mask height is not above 1920/1.778 = 1080, so the result is
                    // 1920x1080. On a 1080x1920 mask, 1920 > 607.5, the width ceil(1920 × 1.778) =
                    // 3414 is too wide, and it falls back to 1080x608.
                    if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.FullScreen)
                    {
                        // Fullscreen-camera mode is only turned on before recording starts.
                        if (FullscreenMode && !IsRecording)
                        {
                            FullscreenCamInFullscreenMode = true;
                        }

                        WebCamContainer.Cursor = Cursors.Arrow;

                        //landscape cam adapted to portrait screen
                        if (MaskHeight > MaskWidth / pixelRatio)
                        {
                            _WebCamWidth = Math.Ceiling(MaskHeight * pixelRatio);
                            _WebCamHeight = MaskHeight;
                            if (_WebCamWidth > MaskWidth) //out of width
                            {
                                _WebCamWidth = MaskWidth;
                                _WebCamHeight = Math.Ceiling(MaskWidth / pixelRatio);
                            }
                        }
                        else //portrait cam adapted to landscape screen
                        {
                            _WebCamWidth = MaskWidth;
                            _WebCamHeight = Math.Ceiling(MaskWidth / pixelRatio);

                            if (_WebCamHeight > MaskHeight) // out of height
                            {
                                _WebCamWidth = Math.Ceiling(MaskHeight * pixelRatio);
                                _WebCamHeight = MaskHeight;
                            }
                        }

                        // If webcam window is larger than screen, use max screen available space
                        if (_WebCamWidth > _ParentWindow.Width || _WebCamHeight > _ParentWindow.Height)
                        {
                            // If the fitted size is larger than the parent window, the camera is
                            // resized to the screen minus the taskbar instead.
                            VirtuallyFullScreenMode = true;
                            SetVirtuallyFullScreenModeCamSize(out _WebCamWidth, out _WebCamHeight);
                        }

                        WebCamVisibleWidth = _WebCamWidth;
                        WebCamVisibleHeight = _WebCamHeight;

                    }
                    else if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Rect)
                    {
                        // Side panel: one third of the mask width, rounded down, by the full mask
                        // height; a 1920x1080 mask gives 640x1080.
                        _WebCamWidth = Math.Floor(MaskWidth / 3.0);
                        _WebCamHeight = MaskHeight;
                        WebCamVisibleWidth = _WebCamWidth;
                        WebCamVisibleHeight = _WebCamHeight;
                    }
                    else
                    {
                        // Comparison ignores case, and any value other than Small counts as the
                        // big size.
                        bool isSmall = Dalriria.Core.Settings.Default.CameraSize.Equals("Small", StringComparison.OrdinalIgnoreCase);
                        if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Portrait)
                        {
                            // Portrait is 200x300 small or 280x420 big; Landscape swaps those
                            // numbers and Square is 200 or 300 on each side.
                            _WebCamWidth = isSmall ? 200 : 280;
                            _WebCamHeight = isSmall ? 300 : 420;
                            WebCamVisibleWidth = _WebCamWidth;
                            WebCamVisibleHeight = _WebCamHeight;
                        }
                        else if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Landscape)
                        {
                            _WebCamWidth = isSmall ? 300 : 420;
                            _WebCamHeight = isSmall ? 200 : 280;
                            WebCamVisibleWidth = _WebCamWidth;
                            WebCamVisibleHeight = _WebCamHeight;
                        }
                        else if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Square)
                        {
                            _WebCamWidth = _WebCamHeight = isSmall ? 200 : 300;
                            WebCamVisibleWidth = _WebCamWidth;
                            WebCamVisibleHeight = _WebCamHeight;
                        }
                        else
                        {
                            // Circle (default)
                            _WebCamWidth = isSmall ? 200 * pixelRatio : 300 * pixelRatio;
                            // Circle: the content keeps the camera aspect at 200 or 300 high,
                            // while the visible area is a square of that height. A small 1280x720
                            // camera gives content of about 355.6x200 and a visible area of
                            // 200x200.
                            _WebCamHeight = _WebCamWidth / pixelRatio;
                            WebCamVisibleWidth = _WebCamHeight;
                            WebCamVisibleHeight = _WebCamHeight;
                        }
                    }

                    // The content properties are set first because their setters resize the window
                    // to the bare content; the window is then widened by SHADOW_PADDING on each
                    // side, so 200 wide content gives a 232 wide window.
                    WebCamWidth = _WebCamWidth;
                    WebCamHeight = _WebCamHeight;

                    // Window is larger than WebCamVisible by SHADOW_PADDING on each side
                    this.Width = _WebCamWidth + (SHADOW_PADDING * 2);
                    this.Height = _WebCamHeight + (SHADOW_PADDING * 2);



                    //circle player


                    WebCamPlayerCircleContainer.Width = WebCamPlayerRectContainer.Width = WebCamVisibleWidth;
                    // The circle container ends up as a square of the visible height, its width
                    // being overwritten here; the rectangle container gets the visible width, and
                    // MoveWebCamByPosition reads the circle container height for its bottom
                    // anchor.
                    WebCamPlayerCircleContainer.Height = WebCamPlayerCircleContainer.Width = WebCamVisibleHeight;

                    // Positioning runs before the clip geometry because the Rect and FullScreen
                    // clips are built from MaskX - WebCamLeft and MaskY - WebCamTop.
                    MoveWebCamByPosition();

                    // Reapplies the ring so the stroke matches the containers just resized.
                    ApplyRingState();

                    // Circle shows the circle container; Square draws a superellipse; Portrait and
                    // Landscape draw rounded rectangles; Rect and FullScreen draw a plain
                    // rectangle clipped to the mask.
                    if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Circle)
                    {
                        WebCamPlayerRectContainer.Visibility = Visibility.Collapsed;
                        WebCamPlayerCircleContainer.Visibility = Visibility.Visible;
                    }
                    else
                    if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Square)
                    {
                        WebCamPlayerCircleContainer.Visibility = Visibility.Collapsed;
                        WebCamPlayerRectContainer.Visibility = Visibility.Visible;
                        WebCamPlayerRectContainer.Clip = null;
                        // Superellipse sized to the visible area, with the exponent set by
                        // SUPERELLIPSE_N.
                        WebCamPlayerRectContainer.Data = BuildSuperellipseGeometry(WebCamVisibleWidth, WebCamVisibleHeight, SUPERELLIPSE_N);
                    }
                    else
                    if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Landscape || WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Portrait)
                    {
                        WebCamPlayerCircleContainer.Visibility = Visibility.Collapsed;
                        WebCamPlayerRectContainer.Visibility = Visibility.Visible;
                        WebCamPlayerRectContainer.Clip = null;
                        // Corner radius follows the size: 28 for Small, 40 otherwise.
                        double radius = Dalriria.Core.Settings.Default.CameraSize.Equals("Small", StringComparison.OrdinalIgnoreCase) ? 28.0 : 40.0;
                        WebCamPlayerRectContainer.Data = new RectangleGeometry(new Rect(0, 0, WebCamVisibleWidth, WebCamVisibleHeight), radius, radius);
                    }
                    else
                    {// NO CUT OFF
                     //Rectangular sizes
                        if (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Rect)
                        {
                            var LowerRectRectangleGeometry = new RectangleGeometry();
                            // The clip is the mask expressed in content coordinates, so nothing
                            // outside the mask is drawn. For PanelRight on a 1920 wide mask at 0
                            // the content starts at 1280, giving a clip starting at -1280 that
                            // still covers the panel's 0 to 640 range.
                            LowerRectRectangleGeometry.Rect = new Rect(MaskX - WebCamLeft, MaskY - WebCamTop, MaskWidth, MaskHeight);
                            WebCamPlayerRectContainer.Visibility = Visibility.Visible;
                            WebCamPlayerCircleContainer.Visibility = Visibility.Collapsed;
                            WebCamPlayerRectContainer.Data = new RectangleGeometry(new Rect(0, 0, WebCamVisibleWidth, WebCamVisibleHeight));
                            WebCamPlayerRectContainer.Clip = LowerRectRectangleGeometry;
                        }
                        else
                        {
                            RectangleGeometry LowerRectRectangleGeometry = null;
                            // In virtual fullscreen during fullscreen mode the clip covers the
                            // whole content, since the resized camera no longer lines up with the
                            // mask.
                            if (VirtuallyFullScreenMode && FullscreenMode)
                            {
                                LowerRectRectangleGeometry = new RectangleGeometry();
                                LowerRectRectangleGeometry.Rect = new Rect(0, 0, WebCamWidth, WebCamHeight);
                            }
                            else
                            {
                                LowerRectRectangleGeometry = new RectangleGeometry();
                                LowerRectRectangleGeometry.Rect = new Rect(MaskX - WebCamLeft, MaskY - WebCamTop, MaskWidth, MaskHeight);
                            }
                            WebCamPlayerRectContainer.Visibility = Visibility.Visible;
                            WebCamPlayerCircleContainer.Visibility = Visibility.Collapsed;
                            WebCamPlayerRectContainer.Data = new RectangleGeometry(new Rect(0, 0, WebCamVisibleWidth, WebCamVisibleHeight));
                            WebCamPlayerRectContainer.Clip = LowerRectRectangleGeometry;
                        }
                    }

                    // Buttons are placed after the final sizes are set because their offsets
                    // depend on the content and visible sizes.
                    MoveWebCamButtonsByPosition();

                    // Errors while showing the window or updating the parent's camera visibility
                    // are ignored so setup can still complete.
                    try
                    {
                        Visibility = Visibility.Visible;
                        _ParentWindow.WebCamVisibility = Visibility.Visible;
                    }
                    catch
                    {
                    }
                    // Marks setup done, so later unforced calls only bring the toolbox forward.
                    WebCamSetupComplete = true;
                    showLog();
                }
                catch (Exception e)
                {
                    JSLog.Log("CameraShape :: SetCamDimensions exception - " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace, JSLog.LogType.System, JSLog.LogLevel.Minimal);
                }
            }

            // Runs even when the pass was skipped, so the toolbox is raised after every call.
            BringToolboxOnTop();
        }

        /// <summary>
        /// Schedules a single Activate() on the toolbox window after SetCamDimensions returns.
        /// </summary>
        private void BringToolboxOnTop()
        {
            // Waits 100 ms on a pool thread, then posts the activation to the UI dispatcher; each
            // call schedules its own activation, and a missing toolbox or a failure is ignored.
            Task.Delay(100).ContinueWith(_ =>
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _ParentWindow._ParentContainerWindow.toolbox?.Activate();
                    }
                    catch
                    {
                    }
                }));
            });
        }

        /// <summary>
        /// Fits the camera to the screen minus the taskbar: width starts at 95 percent of the
        /// available width and height follows the camera ratio; if the result is still too tall,
        /// the width drops 10 points at a time, to 85, 75 and then 65 percent at most. With
        /// 1920x1040 available and a 1.333 ratio, the sizes tried are 1824x1368, 1632x1224,
        /// 1440x1080 and finally 1248x936, which fits.
        /// </summary>
        private void SetVirtuallyFullScreenModeCamSize(out double camWidth, out double camHeight)
        {
            double pixelRatio = (double)WebCamPixelWidth / (double)WebCamPixelHeight;
            // Start from the full screen and subtract the taskbar below; these fields also feed
            // the debug readout.
            MaxScreenWidth = ScreenWidth;
            MaxScreenHeight = ScreenHeight;


            //HandleTaskBarHide
            WindowPositioning.TaskBarInfo taskInfo = WindowPositioning.GetTaskBarInfo();

            try
            {

                //adjust screensize for taskbar
                switch (taskInfo.Alignment)
                {
                    // A side taskbar reduces the width and a top or bottom one reduces the height;
                    // if reading the taskbar fails, the full screen size is kept.
                    case WindowPositioning.TaskBarAlignment.Left:
                    case WindowPositioning.TaskBarAlignment.Right:
                        MaxScreenWidth = ScreenWidth - taskInfo.Position.Width;
                        MaxScreenHeight = ScreenHeight;
                        break;
                    case WindowPositioning.TaskBarAlignment.Top:
                    case WindowPositioning.TaskBarAlignment.Bottom:
                        MaxScreenWidth = ScreenWidth;
                        MaxScreenHeight = ScreenHeight - taskInfo.Position.Height;
                        break;

                }
            }
            catch
            {
                //do nothing, use default values
            }

            // 95 percent of the available width; for 1920 that is 1824, and with a 1.778 ratio the
            // height is ceil(1026) = 1026.
            camWidth = (MaxScreenWidth / 100) * 95;
            camHeight = Math.Ceiling(camWidth / pixelRatio);

            // Working screen adjustment: Edge case where the camera size is still too big
            if (camHeight > MaxScreenHeight)
            {
                // At most three reductions, so a very tall camera can still end up taller than the
                // available height.
                int times = 0;
                int HWindowPercentage = 95;
                while (camHeight > MaxScreenHeight && times < 3)
                {
                    times++;
                    HWindowPercentage = HWindowPercentage - 10;
                    camWidth = (MaxScreenWidth / 100) * HWindowPercentage;
                    camHeight = Math.Ceiling(camWidth / pixelRatio);
                }
            }
        }

        /// <summary>
        /// Only used for the virtual Full Screen mode.
        /// Centers the player on the mask and shifts it by half of the taskbar size
        /// away from the taskbar.
        /// </summary>
        /// <param name="_WebCamLeft"></param>
        /// <param name="_WebCamTop"></param>
        private void SetVirtuallyFullScreenModePosition(out double _WebCamLeft, out double _WebCamTop)
        {

            // Centre on the mask first: a 1824 wide camera on a 1920 wide mask at X 0 gets a left
            // edge of 48; a 48 high bottom taskbar then lifts it by 24, half the taskbar size.
            _WebCamLeft = MaskX - ((WebCamWidth - MaskWidth) / 2);
            _WebCamTop = MaskY - ((WebCamHeight - MaskHeight) / 2);

            WindowPositioning.TaskBarInfo taskInfo = WindowPositioning.GetTaskBarInfo();
            try
            {


                switch (taskInfo.Alignment)
                {
                    case WindowPositioning.TaskBarAlignment.Left:
                        _WebCamLeft = _WebCamLeft + (taskInfo.Position.Width / 2);
                        break;
                    case WindowPositioning.TaskBarAlignment.Right:
                        _WebCamLeft = _WebCamLeft - (taskInfo.Position.Width / 2);
                        break;
                    case WindowPositioning.TaskBarAlignment.Bottom:
                        _WebCamTop = _WebCamTop - (taskInfo.Position.Height / 2);
                        break;
                    case WindowPositioning.TaskBarAlignment.Top:
                        _WebCamTop = _WebCamTop + (taskInfo.Position.Height / 2);
                        break;
                    default:
                        //nothing
                        break;
                }


            }
            catch
            {
                //nothing
            }


        }
        #endregion

        #region This Sets Webcam and Captures Image 
        /// <summary>
        /// Picks the device whose name equals SelectedWebcam, with the last match winning if names
        /// repeat, otherwise the first device; with no devices CurrentDevice stays null and
        /// StartCamera does nothing.
        /// </summary>
        private void GetVideoDevices()
        {
            VideoDevices = new WebCamController().VideoDevices;
            if (VideoDevices.Any())
            {
                var selected = false;
                foreach (var device in VideoDevices)
                {
                    if (SelectedWebcam.Equals(device.Name))
                    {
                        selected = true;
                        CurrentDevice = device;
                    }
                }
                if (!selected)
                {
                    CurrentDevice = VideoDevices[0];
                }
            }
        }

        /// <summary>
        /// Returns true on Windows 10 build 19000 or later, or on any major version above 10.
        /// </summary>
        private bool MediaCaptureSupported()
        {
            var os = Environment.OSVersion.Version;
            if (os.Major >= 10)
            {
                if (os.Major > 10 || os.Build >= 19000)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Requires a selected device and then starts the AForge capture thread.
        /// </summary>
        private void StartCamera()
        {
            if (CurrentDevice != null)
            {
                if (UseMediaCapture)
                {
                    MediaCaptureSupported();
                }
                StartCameraAforge();
            }
        }

        #region Handle MaskCapture
        /// <summary>
        /// Matches the DirectShow device to a WinRT capture device by display name and returns the
        /// first matching Id; no match or an enumeration error returns an empty string, which makes
        /// initialization use the default video device.
        /// </summary>
        private async Task<string> GetMediaCaptureDeviceIdAsync(FilterInfo cam)
        {
            try
            {
                var device = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.VideoCapture);
                foreach (var camera in device)
                {
                    if (cam.Name.Equals(camera.Name))
                    {
                        return camera.Id;
                    }
                }
            }
            catch (Exception e)
            {
                JSLog.Log("Camera MediaCapture device listing failed. " + e.ToString(), JSLog.LogType.System);
            }
            return "";
        }

        /// <summary>
        /// The saved MediaCapture preference is cleared before initializing and restored only after
        /// the stream has started; on any failure the event is logged and reported, and capture
        /// falls back to AForge.
        /// </summary>
        private async void StartCameraMediaCapture()
        {
            try
            {
                string info = (UseMediaCaptureStream) ? "MediaCapture Stream" : "MediaCapture Frame";
                JSLog.Log("Camera initialization (" + CurrentDevice.Name + ") started with " + info + " API", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                UseMediaCapture = false;
                string deviceId = await GetMediaCaptureDeviceIdAsync(CurrentDevice);

                _mediaCapture = new MediaCapture();

                // With a matched Id that camera is opened; otherwise MediaCapture picks its
                // default video device. Both ask for video only.
                MediaCaptureInitializationSettings settings = (deviceId != "")
                    ? new MediaCaptureInitializationSettings()
                    {
                        VideoDeviceId = deviceId,
                        StreamingCaptureMode = StreamingCaptureMode.Video
                    }
                    : new MediaCaptureInitializationSettings()
                    {
                        StreamingCaptureMode = StreamingCaptureMode.Video
                    };
                // Initialization must finish before the stream properties can be set on the device
                // controller.
                await _mediaCapture.InitializeAsync(settings);

                await StartCameraMediaCaptureStream();

                UseMediaCapture = true;

            }
            catch (Exception e)
            {
                JSLog.Log("Camera MediaCapture initialization failed. " + e.ToString(), JSLog.LogType.System);
                SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.SystemAction, SentryHelper.EventState.Unique, eventData: new Dictionary<string, string> { { "Camera Initialization", "Failed" }, { "Camera", CurrentDevice.Name }, { "Camera API", "MediaCapture" } });
                StartCameraAforge();
            }

        }
        /// <summary>
        /// Prefers a preview format that is 720 pixels high, otherwise uses the first offered
        /// format, starts a CapturePreview as the image source of both brushes, and on the first
        /// start records the format's size and runs SetCamDimensions.
        /// </summary>
        private async Task StartCameraMediaCaptureStream()
        {
            var controller = _mediaCapture.VideoDeviceController;

            // Prefer a 720p preview mode, otherwise use the first available one
            var availableModes = controller.GetAvailableMediaStreamProperties(MediaStreamType.VideoPreview);
            IMediaEncodingProperties videoFormat = null;

            videoFormat = availableModes.FirstOrDefault(r =>
            r is VideoEncodingProperties props &&
            props.Height == 720) ?? availableModes.FirstOrDefault();

            // The format is applied before the preview starts so the preview and the recorded
            // pixel size agree.
            await controller.SetMediaStreamPropertiesAsync(MediaStreamType.VideoPreview, videoFormat);

            _preview = new CapturePreview(_mediaCapture);
            // The preview object feeds both brushes, the same as decoded frames do in the AForge
            // path.
            WebCamPlayerRect.ImageSource = WebCamPlayerCircle.ImageSource = _preview;

            // Start preview
            await _preview.StartAsync();
            if (!WebCamInitialised)
            {
                WebCamInitialised = true;
                // Pixel size comes from the chosen format rather than a frame, since this path
                // produces no bitmaps to measure.
                WebCamPixelWidth = (int)((VideoEncodingProperties)videoFormat).Width;
                WebCamPixelHeight = (int)((VideoEncodingProperties)videoFormat).Height;
                JSLog.Log("Selected Camera Resolution: " + WebCamPixelWidth.ToString() + "x" + WebCamPixelHeight.ToString(), JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                SetCamDimensions();

                SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.SystemAction, SentryHelper.EventState.Unique, eventData: new Dictionary<string, string> { { "Camera Initialization", "Success" }, { "Camera", CurrentDevice.Name }, { "Camera API", "MediaCapture Stream" }, { "Camera Resolution", WebCamPixelWidth.ToString() + "x" + WebCamPixelHeight.ToString() } });

            }
        }

        /// <summary>
        /// Drops the preview reference, stops and disposes MediaCapture when present, and otherwise
        /// signals a running AForge device to stop and detaches the frame handler; errors are
        /// logged only.
        /// </summary>
        private async void StopCamera()
        {
            if (_preview != null)
            {
                try
                {
                    _preview = null;//disposes automatically
                }
                catch (Exception e)
                {
                    JSLog.Log("Failed to stop CapturePreview: " + e.Message, JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                }
            }

            if (_mediaCapture != null)
            {
                try
                {
                    // The preview is stopped before the capture object is disposed.
                    if (UseMediaCaptureStream)
                        await _mediaCapture.StopPreviewAsync();
                    _mediaCapture.Dispose();
                    _mediaCapture = null;
                }
                catch (Exception e)
                {
                    JSLog.Log("Failed to stop MediaCapture: " + e.Message, JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                }
            }
            else if (_videoSource != null && _videoSource.IsRunning)

            {
                // SignalToStop asks the device to stop; the handler is removed so later frames are
                // not processed.
                _videoSource.SignalToStop();
                _videoSource.NewFrame -= new AForge.Video.NewFrameEventHandler(Aforge_NewFrame);
            }
        }
        #endregion
        #region Handle Aforge Capture

        /// <summary>
        /// Runs device setup on its own STA thread at highest priority so the UI thread is not
        /// blocked while capabilities are read. It prefers a mode whose aspect ratio, rounded to
        /// two decimals, equals the parent window's; among the candidates a 720 high mode wins,
        /// otherwise the narrowest one. Failures are logged and reported with
        /// SentryHelper.TrackEvent.
        /// </summary>
        private void StartCameraAforge()
        {
            //Execute on its own thread
            Thread vidThread;
            vidThread = new Thread(delegate ()
            {
                try
                {

                    JSLog.Log("Camera initialization (" + CurrentDevice.Name + ") started with fallback API", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                _videoSource = new VideoCaptureDevice(CurrentDevice.MonikerString);
                    _videoSource.NewFrame += Aforge_NewFrame;

                    // Calculate ratio of Screen
                    string log = "";
                    // 1.78 is used only if the dispatcher call below does not run; it is replaced
                    // by the parent's rounded width-to-height ratio.
                    double ScreenRatio = 1.78;
                    // Invoke blocks this thread until the UI thread has read the parent size,
                    // since the parent window can only be read on the UI thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ScreenRatio = Math.Round(_ParentWindow.Width / _ParentWindow.Height, 2);
                        log = log + "Webcam Init... Screen: " + _ParentWindow.Width.ToString() + "x" + _ParentWindow.Height.ToString() + Environment.NewLine;
                    });

                    Collection<VideoCapabilities> selectedModes = new Collection<VideoCapabilities>();
                    log = log + "Supported Video Capabilities: ";
                    foreach (VideoCapabilities vc in _videoSource.VideoCapabilities)
                    {
                        log = log + vc.FrameSize.Width.ToString() + "x" + vc.FrameSize.Height.ToString();
                        // A 1920x1080 parent rounds to 1.78, matching 1280x720 (1.78) but not
                        // 640x480 (1.33); matching modes are marked [s] in the log.
                        if (Math.Round((double)vc.FrameSize.Width / vc.FrameSize.Height, 2) == ScreenRatio)
                        {
                            log = log + "[s]  ";
                            selectedModes.Add(vc);
                        }
                        log = log + "  ";
                    }

                    log = log + Environment.NewLine;



                    // If there is a mode matching the screen ratio, use that
                    if (selectedModes.Count > 0)
                    {
                        // Starting from the first candidate, a 720 high mode stops the search and
                        // is chosen; before that, narrower modes replace the current pick, so
                        // without a 720 mode the narrowest candidate is used.
                        VideoCapabilities highestRes = selectedModes[0];
                        foreach (VideoCapabilities vc in selectedModes)
                        {
                            if (vc.FrameSize.Height == 720)//prefer 720p
                            {
                                highestRes = vc;
                                break;
                            }
                            else if (vc.FrameSize.Width < highestRes.FrameSize.Width)
                            {
                                highestRes = vc;
                            }
                        }
                        _videoSource.VideoResolution = highestRes;
                    }
                    else
                    {
                        // Same selection over every mode when none matches the screen ratio; an
                        // empty capability list throws here and is handled by the catch below.
                        VideoCapabilities highestRes = _videoSource.VideoCapabilities[0];
                        foreach (VideoCapabilities vc in _videoSource.VideoCapabilities)
                        {
                            if (vc.FrameSize.Height == 720) // prefer 720
                            {
                                highestRes = vc;
                                break;
                            }
                            else if (vc.FrameSize.Width < highestRes.FrameSize.Width)
                            {
                                highestRes = vc;
                            }
                        }
                        _videoSource.VideoResolution = highestRes; // Default fallback
                    }


                    log = log + "Selected Video Capability: " + _videoSource.VideoResolution.FrameSize.Width.ToString() + "x" + _videoSource.VideoResolution.FrameSize.Height.ToString();

                    JSLog.Log(log, JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);

                    SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.SystemAction, SentryHelper.EventState.Unique, eventData: new Dictionary<string, string> { { "Camera Initialization", "Success" }, { "Camera", CurrentDevice.Name }, { "Camera API", "Aforge" } });

                    // Start begins delivery to Aforge_NewFrame; this thread then ends.
                    _videoSource.Start();
                }
                catch (Exception e)
                {
                    JSLog.Log("Camera Aforge initialization failed. " + e.ToString(), JSLog.LogType.System);
                    SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.SystemAction, SentryHelper.EventState.Unique, eventData: new Dictionary<string, string> { { "Camera Initialization", "Failed" }, { "Camera", CurrentDevice.Name }, { "Camera API", "Aforge" } });
                }
            });

            vidThread.SetApartmentState(ApartmentState.STA);
            vidThread.Priority = ThreadPriority.Highest;
            vidThread.Start();

        }
        #endregion
        #endregion

        /// <summary>
        /// Closing goes through the parent so it can update its own state along with this window.
        /// </summary>
        private void WebCamCloseClick(object sender, RoutedEventArgs e)
        {
            _ParentWindow.WebCamClose();
        }

        /// <summary>
        /// Rect and FullScreen tags select those shapes directly; any other tag is saved as
        /// CameraSize while the shape comes from WebCamSelectedStyle, defaulting to Circle. The
        /// button highlight is updated before ChangeCamType resizes.
        /// </summary>
        private void WebCamSizeClick(object sender, RoutedEventArgs e)
        {
            var _CameraShape = ((Button)sender).Tag.ToString();
            Dalriria.Core.Helpers.WebCamType selectedWebCamType;
            if (_CameraShape == "Rect" || _CameraShape == "FullScreen") // Always Rect and FullScreen
            {
                Enum.TryParse<Dalriria.Core.Helpers.WebCamType>(_CameraShape, out selectedWebCamType);
            }
            else // User can change these at will
            {
                Enum.TryParse<Dalriria.Core.Helpers.WebCamType>(string.IsNullOrEmpty(WebCamSelectedStyle) ? "Circle" : WebCamSelectedStyle, out selectedWebCamType);
                Dalriria.Core.Settings.Default.CameraSize = _CameraShape;
                UserData.SaveSettings();

            }

            SetWebCamSizeStyle(selectedWebCamType);

            ChangeCamType(selectedWebCamType);
            BringToolboxOnTop();
        }
        /// <summary>
        /// The first click runs the capability check, which is not awaited; once it passes or the
        /// user accepts the warning, later clicks toggle the backgrounds window directly.
        /// </summary>
        private void WebCamChangeBackgroundClick(object sender, RoutedEventArgs e)
        {

            if (capabilitiesChecked)
            {
                ShowWebcamBackgroundsWindow();
            }
            else
            {
                CheckSystemCapabilities();
            }
        }

        // Show a warning if system does not satisfy requirements
        private bool capabilitiesChecked = false;
        private async Task CheckSystemCapabilities()
        {
            // Requirements for background effects: at least 4 cores, 4000 MB of free memory, a GPU
            // with 2000 MB and 15 benchmark frames per second.
            var requirements = new Dalriria.CamHelper.SystemCapabilityChecker.SystemRequirements
            {
                MinProcessorCount = 4,
                MinAvailableMemoryMB = 4000,
                RequireGPU = true,
                MinGPUMemoryMB = 2000,
                MinBenchmarkFPS = 15.0f
            };

            var checker = new Dalriria.CamHelper.SystemCapabilityChecker(requirements);
            var capabilities = await checker.CheckCapabilities();
            // Below the recommendation the user is asked; choosing No leaves capabilitiesChecked
            // false, so the next click checks again.
            if (!capabilities.IsRecommended)
            {
                var result = System.Windows.MessageBox.Show($"Warning: {capabilities.Recommendation}\n\nEnabling camera backgrounds may cause performance issues. Do you want to continue?", "System Requirements Check", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.No)
                {
                    return;
                }
                capabilitiesChecked = true;
                ShowWebcamBackgroundsWindow();
            }
            else
            {
                capabilitiesChecked = true;
                ShowWebcamBackgroundsWindow();
            }
        }

        /// <summary>
        /// Not null while the backgrounds window is open; the Closed handler clears it.
        /// </summary>
        private WebcamBackgrounds bgWindow
        {
            get;
            set;
        } = null;

        /// <summary>
        /// One-shot timer that hooks Deactivated 500 ms after the backgrounds window opens, so
        /// focus changes while it opens do not close it.
        /// </summary>
        private DispatcherTimer _deactivateCloseTimer;
        /// <summary>
        /// Toggles the backgrounds window: the first call creates it, wires its events and starts
        /// the delay timer; a call while it is open closes it.
        /// </summary>
        public void ShowWebcamBackgroundsWindow()
        {
            if (bgWindow == null)
            {
                bgWindow = new WebcamBackgrounds(this);
                bgWindow.Closed += WebcamBackgroundsWindow_Closed;
                bgWindow.Closing += WebcamBackgroundsWindow_Closing;
                bgWindow.BackgroundChanged += WebcamBackgroundsWindow_BackgroundChanged;
                bgWindow.LightingChanged += WebcamBackgroundsWindow_LightingChanged;
                bgWindow.AutoLightingChanged += WebcamBackgroundsWindow_AutoLightingChanged;
                bgWindow.BeautifyChanged += WebcamBackgroundsWindow_BeautifyChanged;
                bgWindow.Show();

                _deactivateCloseTimer = new DispatcherTimer();
                _deactivateCloseTimer.Interval = TimeSpan.FromMilliseconds(500);
                _deactivateCloseTimer.Tick += _deactivateCloseTimer_Tick;
                _deactivateCloseTimer.Start();
            }
            else
            {
                bgWindow.CloseWindow();
            }
        }

        /// <summary>
        /// Stops itself so it fires once, activates the window, then starts listening for
        /// deactivation.
        /// </summary>
        private void _deactivateCloseTimer_Tick(object sender, EventArgs e)
        {
            _deactivateCloseTimer.Stop();
            bgWindow.Activate();
            bgWindow.Deactivated += WebcamBackgroundsWindow_Deactivated;
        }

        private void WebcamBackgroundsWindow_Deactivated(object sender, EventArgs e)
        {
            // The backgrounds window decides whether losing focus should close it.
            if (!bgWindow.ShouldCloseOnDeactivation) return;
            _deactivateCloseTimer.Stop();
            bgWindow?.CloseWindow();
        }

        private void WebcamBackgroundsWindow_Closing(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// Handles background changes from the WebcamBackgrounds window
        /// </summary>
        private void WebcamBackgroundsWindow_BackgroundChanged(object sender, WebcamBackgroundChangedEventArgs e)
        {
            UpdateWebcamBackground(e.BackgroundType, e.BackgroundImage, e.BackgroundColor);
        }
        
        /// <summary>
        /// Handles lighting enhancement changes from the WebcamBackgrounds window
        /// </summary>
        private void WebcamBackgroundsWindow_LightingChanged(object sender, WebcamLightingChangedEventArgs e)
        {
            UpdateLightingEnhancement(e.IsEnabled, e.Intensity);
        }
        
        /// <summary>
        /// Handles auto lighting checkbox changes from the WebcamBackgrounds window
        /// </summary>
        private void WebcamBackgroundsWindow_AutoLightingChanged(object sender, WebcamAutoLightingChangedEventArgs e)
        {
            UpdateAutoLighting(e.IsEnabled);
        }
        
        /// <summary>
        /// Handles beautify changes from the WebcamBackgrounds window
        /// </summary>
        private void WebcamBackgroundsWindow_BeautifyChanged(object sender, WebcamBeautifyChangedEventArgs e)
        {
            UpdateBeautify(e.IsEnabled, e.Intensity);
        }

        /// <summary>
        /// Removes every handler added in ShowWebcamBackgroundsWindow and the deactivation hook,
        /// then clears bgWindow so the next click creates a new window.
        /// </summary>
        private void WebcamBackgroundsWindow_Closed(object sender, EventArgs e)
        {
            bgWindow.Closed -= WebcamBackgroundsWindow_Closed;
            bgWindow.Closing -= WebcamBackgroundsWindow_Closing;
            bgWindow.BackgroundChanged -= WebcamBackgroundsWindow_BackgroundChanged;
            bgWindow.LightingChanged -= WebcamBackgroundsWindow_LightingChanged;
            bgWindow.AutoLightingChanged -= WebcamBackgroundsWindow_AutoLightingChanged;
            bgWindow.BeautifyChanged -= WebcamBackgroundsWindow_BeautifyChanged;
            bgWindow.Deactivated -= WebcamBackgroundsWindow_Deactivated;
            bgWindow = null;

            _deactivateCloseTimer.Tick -= _deactivateCloseTimer_Tick;
        }

        /// <summary>
        /// Dims the four size buttons to 0.4 and raises the current one to full opacity: floating
        /// shapes highlight Small or Big from CameraSize, while Rect and FullScreen highlight their
        /// own buttons.
        /// </summary>
        private void SetWebCamSizeStyle(Dalriria.Core.Helpers.WebCamType selectedWebCamType)
        {
            Button SmallButton = btnSmall;
            Button BigButton = btnBig;
            btnRect.Opacity = btnFullScreen.Opacity = SmallButton.Opacity = BigButton.Opacity = 0.4;
            if (selectedWebCamType == Dalriria.Core.Helpers.WebCamType.Circle || selectedWebCamType == Dalriria.Core.Helpers.WebCamType.Square || selectedWebCamType == Dalriria.Core.Helpers.WebCamType.Portrait || selectedWebCamType == Dalriria.Core.Helpers.WebCamType.Landscape)
            {
                if (Dalriria.Core.Settings.Default.CameraSize.Equals("Small", StringComparison.OrdinalIgnoreCase))
                {
                    btnSmall.Opacity = 1;
                }
                else
                {
                    btnBig.Opacity = 1;
                }
            }

            if (selectedWebCamType == Dalriria.Core.Helpers.WebCamType.Rect)
            {
                btnRect.Opacity = 1;
            }

            if (selectedWebCamType == Dalriria.Core.Helpers.WebCamType.FullScreen)
            {
                btnFullScreen.Opacity = 1;
            }

            UpdateButtonShapes();
        }

        private void UpdateButtonShapes()
        {
            // Hides every shape icon on both size buttons before showing the pair for the current
            // shape.
            btnSmallCircle.Visibility = btnSmallSquare.Visibility = btnSmallPortrait.Visibility = btnSmallLandscape.Visibility =
                btnBigCircle.Visibility = btnBigSquare.Visibility = btnBigPortrait.Visibility = btnBigLandscape.Visibility = Visibility.Collapsed;

            // While Rect or FullScreen is active the icons keep showing the last floating shape.
            var uiSelectedType = (WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Rect || WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.FullScreen) ? lastShape : WebCamSelectedSize;

            switch (uiSelectedType)
            {
                case Dalriria.Core.Helpers.WebCamType.Circle:
                    btnSmallCircle.Visibility = Visibility.Visible;
                    btnBigCircle.Visibility = Visibility.Visible;
                    lastShape = Dalriria.Core.Helpers.WebCamType.Circle;
                    break;
                case Dalriria.Core.Helpers.WebCamType.Square:
                    btnSmallSquare.Visibility = Visibility.Visible;
                    btnBigSquare.Visibility = Visibility.Visible;
                    lastShape = Dalriria.Core.Helpers.WebCamType.Square;
                    break;
                case Dalriria.Core.Helpers.WebCamType.Portrait:
                    btnSmallPortrait.Visibility = Visibility.Visible;
                    btnBigPortrait.Visibility = Visibility.Visible;
                    lastShape = Dalriria.Core.Helpers.WebCamType.Portrait;
                    break;
                case Dalriria.Core.Helpers.WebCamType.Landscape:
                    btnSmallLandscape.Visibility = Visibility.Visible;
                    btnBigLandscape.Visibility = Visibility.Visible;
                    lastShape = Dalriria.Core.Helpers.WebCamType.Landscape;
                    break;
                // An unlisted shape shows the circle icons without updating lastShape.
                default:
                    btnSmallCircle.Visibility = Visibility.Visible;
                    btnBigCircle.Visibility = Visibility.Visible;
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged when it has subscribers; CurrentDevice uses it.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Called when the parent's mask changes: refreshes screen sizes and the drag boundary; on
        /// a resize a free floating camera with snapping off is reset to BottomLeft and the layout
        /// is recomputed, and finally the position is snapped or clamped.
        /// </summary>
        public void ChangeNotificaiton(bool IsResized = false)
        {
            SetScreenSize();
            _boundary = new Rect(MaskX, MaskY, MaskWidth, MaskHeight);
            if (IsResized)
            {
                if (!Dalriria.Core.Settings.Default.ScreenCastSnapWebCam && !(WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.Rect || WebCamSelectedSize == Dalriria.Core.Helpers.WebCamType.FullScreen))
                {
                    WebCamSelectedPosition = Dalriria.Core.Helpers.WebCamPostion.BottomLeft;
                }
                SetCamDimensions(true);
            }

            SetCamPosition();
        }

        /// <summary>
        /// Called from ScreencastWindow when the user selects a different webcam style size.
        /// Maps the style name to the WebCamType and delegates to ChangeCamType.
        /// </summary>
        public void UpdateWebcamStyle(string style)
        {
            JSLog.Log($"CameraShape :: UpdateWebcamStyle called - style: {style}, current: {WebCamSelectedSize}", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
            // The style is stored before parsing, so a later Small or Big click reuses it even
            // when parsing fails.
            WebCamSelectedStyle = style;
            bool parsed = Enum.TryParse(style, out Dalriria.Core.Helpers.WebCamType newType);
            JSLog.Log($"CameraShape :: Enum.TryParse '{style}' → parsed: {parsed}, newType: {newType}, sameAsCurrent: {newType == WebCamSelectedSize}", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
            // Only a parsed, different shape goes through ChangeCamType; otherwise just the icons
            // are refreshed.
            if (parsed && newType != WebCamSelectedSize)
            {
                ChangeCamType(newType);
                UpdateButtonShapes();
            }
            else
            {
                // Same type requested: refresh button highlight state so the correct button is activated.
                UpdateButtonShapes();
            }
        }

        private string _currentBackgroundType = "none";
        private string _currentBackgroundImage = "";
        private string _currentBackgroundColor = "";

        /// <summary>
        /// Updates the webcam background using CamHelper (preferred async method)
        /// </summary>
        /// <param name="backgroundType">Type of background: "none", "blur", "image", or "color"</param>
        /// <param name="backgroundImage">Background image filename (for "image" type)</param>
        /// <param name="backgroundColor">Background color in hex format (for "color" type)</param>
        public async Task UpdateWebcamBackgroundAsync(string backgroundType, string backgroundImage = "", string backgroundColor = "")
        {
            // Store the background settings for future use
            _currentBackgroundType = backgroundType;
            _currentBackgroundImage = backgroundImage;
            _currentBackgroundColor = backgroundColor;

            // Initialize CamHelper if not already done
            if (camHelper == null)
            {
                // Forces helper creation even when the saved background type is none; if creation
                // is already running or has failed, camHelper stays null and the request is not
                // applied.
                await InitCamHelperAsync(true);
            }

            if (camHelper != null)
            {
                try
                {
                    // "none", "color", "image" and "blur" map to helper background types; any
                    // other string leaves the helper unchanged.
                    if (backgroundType == "none")
                    {
                        // Disable background removal
                        camHelper.SetBackgroundType(Dalriria.CamHelper.BackgroundType.None);
                    }
                    else if (backgroundType.Equals("color"))
                    {
                        camHelper.SetBackgroundType(Dalriria.CamHelper.BackgroundType.Color);
                        camHelper.SetBackgroundColor(backgroundColor);
                    }
                    else if (backgroundType.Equals("image"))
                    {
                        camHelper.SetBackgroundType(Dalriria.CamHelper.BackgroundType.Custom);
                        string imagePath = GetBackgroundImagePath(backgroundImage);
                        // For images the type switches to Custom first, but the image is set only
                        // when the resolved file exists.
                        if (!string.IsNullOrEmpty(imagePath) && System.IO.File.Exists(imagePath))
                        {
                            camHelper.SetBackgroundImage(imagePath);
                        }
                    }
                    else if (backgroundType == "blur")
                    {
                        camHelper.SetBackgroundType(Dalriria.CamHelper.BackgroundType.Blur);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged so the UI handlers that call this method do not see them.
                    JSLog.Log("Error updating webcam background: " + ex.Message, JSLog.LogType.System, JSLog.LogLevel.Minimal);
                }
            }
        }

        /// <summary>
        /// Updates the webcam background (synchronous wrapper)
        /// </summary>
        public void UpdateWebcamBackground(string backgroundType, string backgroundImage = "", string backgroundColor = "")
        {
            // Fire and forget the async method
            _ = UpdateWebcamBackgroundAsync(backgroundType, backgroundImage, backgroundColor);
        }

        /// <summary>
        /// Updates the webcam lighting enhancement settings (preferred async method)
        /// </summary>
        /// <param name="enabled">Whether lighting enhancement is enabled</param>
        /// <param name="intensity">Lighting intensity (0.0 to 1.0)</param>
        public async Task UpdateLightingEnhancementAsync(bool enabled, float intensity = 0.5f)
        {
            // Lighting is applied as the auto-lighting switch plus its intensity, after forcing
            // helper creation if none exists yet.
            try
            {
                // Initialize CamHelper if not already done
                if (camHelper == null)
                {
                    await InitCamHelperAsync(true);
                }
                
                if (camHelper != null)
                {
                    // Use the new appearance settings
                    camHelper.SetAutoLighting(enabled);
                    camHelper.SetLightingIntensity(intensity);
                    Console.WriteLine($"Lighting enhancement updated: enabled={enabled}, intensity={intensity}");
                }
            }
            catch (Exception ex)
            {
                JSLog.Log("Error updating lighting enhancement: " + ex.Message, JSLog.LogType.System, JSLog.LogLevel.Minimal);
            }
        }

        /// <summary>
        /// Updates the auto lighting setting (preferred async method)
        /// </summary>
        /// <param name="enabled">Whether auto lighting is enabled</param>
        public async Task UpdateAutoLightingAsync(bool enabled)
        {
            try
            {
                // Initialize CamHelper if not already done
                if (camHelper == null)
                {
                    await InitCamHelperAsync(true);
                }
                
                if (camHelper != null)
                {
                    // Changes only the switch; the current intensity is left as it is.
                    camHelper.SetAutoLighting(enabled);
                    Console.WriteLine($"Auto lighting updated: enabled={enabled}");
                }
            }
            catch (Exception ex)
            {
                JSLog.Log("Error updating auto lighting: " + ex.Message, JSLog.LogType.System, JSLog.LogLevel.Minimal);
            }
        }

        /// <summary>
        /// Updates the beautify settings (preferred async method)
        /// </summary>
        /// <param name="enabled">Whether beautify is enabled</param>
        /// <param name="intensity">Beautify intensity (0.0 to 1.0)</param>
        public async Task UpdateBeautifyAsync(bool enabled, float intensity = 0.5f)
        {
            try
            {
                // Initialize CamHelper if not already done
                if (camHelper == null)
                {
                    await InitCamHelperAsync(true);
                }
                
                if (camHelper != null)
                {
                    // Use the new appearance settings
                    camHelper.SetBeautify(enabled);
                    // Beautify intensity is passed through unchanged, unlike
                    // InitializeAppearanceSettings, which scales the saved value.
                    camHelper.SetBeautifyIntensity(intensity);
                    Console.WriteLine($"Beautify updated: enabled={enabled}, intensity={intensity}");
                }
            }
            catch (Exception ex)
            {
                JSLog.Log("Error updating beautify: " + ex.Message, JSLog.LogType.System, JSLog.LogLevel.Minimal);
            }
        }

        /// <summary>
        /// Updates the webcam lighting enhancement settings (synchronous wrapper)
        /// </summary>
        public void UpdateLightingEnhancement(bool enabled, float intensity = 0.5f)
        {
            // Fire-and-forget wrappers; the async methods catch and log their own errors.
            _ = UpdateLightingEnhancementAsync(enabled, intensity);
        }

        /// <summary>
        /// Updates the auto lighting setting (synchronous wrapper)
        /// </summary>
        public void UpdateAutoLighting(bool enabled)
        {
            _ = UpdateAutoLightingAsync(enabled);
        }

        /// <summary>
        /// Updates the beautify settings (synchronous wrapper)
        /// </summary>
        public void UpdateBeautify(bool enabled, float intensity = 0.5f)
        {
            _ = UpdateBeautifyAsync(enabled, intensity);
        }

        /// <summary>
        /// Initializes appearance settings from user preferences
        /// This ensures that saved appearance settings are applied when CamHelper is created
        /// </summary>
        private void InitializeAppearanceSettings(Dalriria.CamHelper.CamHelper camHelperInstance = null)
        {
            // Use provided instance or fall back to class field
            var targetCamHelper = camHelperInstance ?? camHelper;
            
            // During initialization the new, not yet published instance is passed in; otherwise
            // the current field is used, and nothing happens without a helper.
            if (targetCamHelper != null)
            {
                try
                {
                    // Get the saved appearance settings
                    bool savedAutoLighting = Dalriria.Core.Settings.Default.CameraAutoLighting;
                    bool savedBeautify = Dalriria.Core.Settings.Default.CameraBeautify;
                    float savedBeautifyValue = Dalriria.Core.Settings.Default.CameraBeautifyValue;
                    
                    // Apply the saved settings to CamHelper
                    targetCamHelper.SetAutoLighting(savedAutoLighting);
                    
                    // Convert beautify value from 0-100 scale to 0.0-1.0 scale
                    // Set beautify intensity
                    float beautifyIntensity = savedBeautifyValue / 100f;
                    // The saved beautify value is on a 0-100 scale and is divided by 100, so 65
                    // becomes 0.65.
                    targetCamHelper.SetBeautify(savedBeautify);
                    targetCamHelper.SetBeautifyIntensity(beautifyIntensity);
                    
                    Console.WriteLine($"Initialized appearance settings - Auto Lighting: {savedAutoLighting}, Beautify: {savedBeautify}, Intensity: {beautifyIntensity}");
                }
                catch (Exception ex)
                {
                    JSLog.Log("Error initializing appearance settings: " + ex.Message, JSLog.LogType.System, JSLog.LogLevel.Minimal);
                }
            }
        }

        /// <summary>
        /// Gets the full path to a background image file
        /// </summary>
        private string GetBackgroundImagePath(string backgroundType)
        {
            try
            {
                // "custom_image_" names resolve into the user's custom folder and "bg_" names into
                // the bundled cache folder after the prefix is removed, so "bg_beach.jpg" becomes
                // beach.jpg in the cache folder; any other value, or an error, returns an empty
                // string.
                if (backgroundType.StartsWith("custom_image_"))
                {
                    // Custom images are in user's profile folder
                    string customImageName = backgroundType.Substring("custom_image_".Length);
                    string customImagesFolder = JSPaths.GetCustomCameraBackgroundImagesFolder();
                    return Path.Combine(customImagesFolder, customImageName);
                }
                else if (backgroundType.StartsWith("bg_"))
                {
                    // Bundled images are in cache folder
                    string bundledImageName = backgroundType.Substring("bg_".Length);
                    string cacheFolder = JSPaths.GetCameraBackgroundImagesCacheFolder();
                    return Path.Combine(cacheFolder, bundledImageName);
                }
            }
            catch (Exception ex)
            {
                JSLog.Log("Error getting background image path: " + ex.Message, JSLog.LogType.System, JSLog.LogLevel.Minimal);
            }
            return "";
        }
        #region "Camhelper"
        /// <summary>
        /// camHelper is published only after it is fully configured, under _camHelperLock;
        /// _initializingCamHelper stops concurrent attempts, and InitCamHelperFailed latches after
        /// any failure, timeout or cancellation so this window does not retry.
        /// </summary>
        private Dalriria.CamHelper.CamHelper camHelper;
        private bool _initializingCamHelper;
        private bool InitCamHelperFailed { get; set; } = false;
        private readonly object _camHelperLock = new object();
        /// <summary>
        /// Proceeds only when no attempt has failed or is running, and either forceInit is set or
        /// no helper exists and the saved background type is not none; a forced call therefore
        /// replaces an existing helper. Creation runs on a pool thread with cancellation
        /// checkpoints, and the result is published under the lock.
        /// </summary>
        private async Task InitCamHelperAsync(bool forceInit = false)
        {
            lock (_camHelperLock)
            {
                if (InitCamHelperFailed || _initializingCamHelper)
                    return;

                if ((camHelper == null
                    && (!Dalriria.Core.Settings.Default.CameraBackgroundType.Equals("none"))
                    || forceInit))
                {
                    _initializingCamHelper = true;
                }
                else
                {
                    return;
                }
            }

            // Set up cancellation tokens once at the start
            CancellationTokenSource timeoutCancellationToken = null;
            CancellationTokenSource combinedCancellationToken = null;

            try
            {
                JSLog.Log("Starting CamHelper initialization in background...", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);

                // Ten seconds after this point, or when the window closes, the linked token
                // cancels; the checks inside the task throw at the next checkpoint but do not
                // interrupt a step already running.
                timeoutCancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                combinedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(
                    _windowCancellationTokenSource.Token, timeoutCancellationToken.Token);

                // Run CamHelper initialization on background thread
                await Task.Run(() =>
                {
                    combinedCancellationToken.Token.ThrowIfCancellationRequested();

                    JSLog.Log("CamHelper: Creating CamHelper instance...", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                    // A new instance is configured off the UI thread, and frames keep using the
                    // previous reference until it is swapped in.
                    var newCamHelper = new Dalriria.CamHelper.CamHelper(true);
                    combinedCancellationToken.Token.ThrowIfCancellationRequested();


                    // Set up the segmentation model FIRST - but on a temporary instance
                    JSLog.Log("CamHelper: Setting segmentation model...", JSLog.LogType.Verbose, JSLog.LogLevel.Verbose);
                    // Exactly "rvm" selects RVM; any other saved value, including an empty one,
                    // selects PPHumanSeg.
                    if (Dalriria.Core.Settings.Default.CameraBackgroundModel.Equals("rvm"))
                    {
                        newCamHelper.SetModel(Dalriria.CamHelper.SegmentationModelType.RVM);
                    }
                    else
                    {
                        newCamHelper.SetModel(Dalriria.CamHelper.SegmentationModelType.PPHumanSeg);
                    }
                    combinedCancellationToken.Token.ThrowIfCancellationRequested();

                    // Set background settings on temp instance
                    JSLog.Log("CamHelper: Configuring background settings...", JSLog.LogType.Verbose, JSLog.LogLevel.Verbose);
                    // Background type and value come from saved settings; none or an unknown type
                    // leaves the helper's own default.
                    if (Dalriria.Core.Settings.Default.CameraBackgroundType == "blur")
                    {
                        newCamHelper.SetBackgroundType(Dalriria.CamHelper.BackgroundType.Blur);
                    }
                    else if (Dalriria.Core.Settings.Default.CameraBackgroundType == "image")
                    {
                        newCamHelper.SetBackgroundType(Dalriria.CamHelper.BackgroundType.Custom);
                        string imagePath = GetBackgroundImagePath(Dalriria.Core.Settings.Default.CameraBackgroundValue);
                        newCamHelper.SetBackgroundImage(imagePath);
                    }
                    else if (Dalriria.Core.Settings.Default.CameraBackgroundType == "color")
                    {
                        newCamHelper.SetBackgroundType(Dalriria.CamHelper.BackgroundType.Color);
                        newCamHelper.SetBackgroundColor(Dalriria.Core.Settings.Default.CameraBackgroundValue);
                    }

                    // Initialize appearance settings on temp instance
                    JSLog.Log("CamHelper: Initializing appearance settings...", JSLog.LogType.Verbose, JSLog.LogLevel.Verbose);
                    InitializeAppearanceSettings(newCamHelper);

                    // Only assign to class field when everything is fully configured
                    lock (_camHelperLock)
                    {
                        // Publishing and clearing the in-progress flag happen together under the
                        // lock, so frame processing sees either no helper or a fully configured
                        // one.
                        camHelper = newCamHelper;
                        _initializingCamHelper = false;
                        JSLog.Log("CamHelper initialization completed successfully", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                    }

                }, combinedCancellationToken.Token);
            }
            catch (OperationCanceledException)
            {
                lock (_camHelperLock)
                {
                    // Cancellation latches the failure flag and tells a window closure apart from
                    // the timeout by checking the window token.
                    InitCamHelperFailed = true;
                    _initializingCamHelper = false;

                    // Check if it was cancelled due to window closing vs timeout
                    if (_windowCancellationTokenSource.Token.IsCancellationRequested)
                    {
                        JSLog.Log("CamHelper initialization cancelled due to window closure", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                    }
                    else
                    {
                        JSLog.Log("CamHelper initialization timed out after 10 seconds", JSLog.LogType.System, JSLog.LogLevel.Minimal);
                    }
                    camHelper = null;
                }
            }
            catch (Exception ex)
            {
                // Any other error also resets the saved background type to none and saves it, so
                // the next window's automatic creation, which requires a type other than none,
                // does not retry the failing setup.
                lock (_camHelperLock)
                {
                    InitCamHelperFailed = true;
                    _initializingCamHelper = false;
                    JSLog.Log("CamHelper initialization failed: " + ex.ToString(), JSLog.LogType.System, JSLog.LogLevel.Minimal);
                    // Clean up failed instance if it was assigned
                    camHelper = null;

                    // Reset settings to prevent repeated failures
                    Dalriria.Core.Settings.Default.CameraBackgroundType = "none";
                    UserData.SaveSettings();
                }
            }
            finally
            {
                // The linked source is disposed before the timeout source it depends on.
                combinedCancellationToken?.Dispose();
                timeoutCancellationToken?.Dispose();
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper for InitCamHelperAsync to maintain backward compatibility
        /// </summary>
        private void InitCamHelper(bool forceInit = false)
        {
            // Lets synchronous callers such as the frame worker start creation without waiting for
            // it.
            _ = InitCamHelperAsync(forceInit);
        }

        /// <summary>
        /// Determines the optimal segmentation model based on system capabilities
        /// </summary>
        /// <returns>RVM or PPHumanSeg based on system capabilities</returns>
        private async Task<Dalriria.CamHelper.SegmentationModelType> DetermineOptimalSegmentationModel()
        {
            // A saved "rvm" or "pphumanseg" preference, compared without case, is returned as is;
            // an empty value, or any other value, leads to automatic detection.
            try
            {
                // First check if user has a saved preference - respect user choice completely
                if (!string.IsNullOrEmpty(Dalriria.Core.Settings.Default.CameraBackgroundModel))
                {
                    if (Dalriria.Core.Settings.Default.CameraBackgroundModel.Equals("rvm", StringComparison.OrdinalIgnoreCase))
                    {
                        return Dalriria.CamHelper.SegmentationModelType.RVM;
                    }
                    else if (Dalriria.Core.Settings.Default.CameraBackgroundModel.Equals("pphumanseg", StringComparison.OrdinalIgnoreCase))
                    {
                        return Dalriria.CamHelper.SegmentationModelType.PPHumanSeg;
                    }
                }

                // Only perform auto-detection if model setting is empty/null
                var requirements = new Dalriria.CamHelper.SystemCapabilityChecker.SystemRequirements
                {
                    MinProcessorCount = 8,
                    MinAvailableMemoryMB = 12000, // 12GB
                    RequireGPU = true,
                    MinGPUMemoryMB = 4000, // 4GB
                    MinBenchmarkFPS = 15.0f
                };

                var checker = new Dalriria.CamHelper.SystemCapabilityChecker(requirements);
                var capabilities = await checker.CheckCapabilities();

                JSLog.Log($"System capability check for model selection: " +
                           $"CPU cores={capabilities.ProcessorCount}, " +
                           $"RAM={capabilities.AvailableMemoryMB}MB, " +
                           $"GPU={capabilities.HasGPU}, " +
                           $"DirectML={capabilities.HasDirectML}, " +
                           $"CUDA={capabilities.HasCUDA}", JSLog.LogType.Verbose, JSLog.LogLevel.Verbose);

                // Determine if system can handle RVM
                bool canHandleRVM = false;

                // RVM needs a GPU with DirectML or CUDA plus at least 8 cores and 12000 MB of free
                // memory; otherwise PPHumanSeg is chosen.
                if (capabilities.HasGPU && (capabilities.HasDirectML || capabilities.HasCUDA))
                {
                    // Check CPU and memory with GPU
                    if (capabilities.ProcessorCount >= 8 && capabilities.AvailableMemoryMB >= 12000)
                    {
                        canHandleRVM = true;
                        JSLog.Log("System meets RVM requirements: Using RVM for better quality", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                    }
                    else
                    {
                        JSLog.Log("System has GPU but insufficient CPU/memory: Using PPHumanSeg for stability", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                    }
                }
                else
                {
                    // No usable GPU acceleration
                    JSLog.Log("No compatible GPU acceleration found: Using PPHumanSeg for CPU efficiency", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                }

                // Store the automatically selected model as user preference for future use
                string selectedModel = canHandleRVM ? "rvm" : "pph";
                
                // Save the model preference only if it wasn't already set
                if (string.IsNullOrEmpty(Dalriria.Core.Settings.Default.CameraBackgroundModel))
                {
                    // The detected choice is saved as "rvm" or "pph" only when no preference was
                    // stored.
                    Dalriria.Core.Settings.Default.CameraBackgroundModel = selectedModel;
                    UserData.SaveSettings();
                    JSLog.Log($"Auto-selected and saved model preference: {selectedModel}", JSLog.LogType.Verbose, JSLog.LogLevel.Minimal);
                }

                return canHandleRVM ? Dalriria.CamHelper.SegmentationModelType.RVM : Dalriria.CamHelper.SegmentationModelType.PPHumanSeg;
            }
            catch (Exception ex)
            {
                JSLog.Log($"Error determining optimal segmentation model: {ex.Message}. Falling back to PPHumanSeg.", JSLog.LogType.System, JSLog.LogLevel.Minimal);
                // Any error during detection falls back to PPHumanSeg.
                return Dalriria.CamHelper.SegmentationModelType.PPHumanSeg;
            }
        }
        #endregion
    }
}
