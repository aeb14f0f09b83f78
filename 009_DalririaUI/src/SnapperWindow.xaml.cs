/*
 * Shows a full-screen overlay on one monitor where the user picks an area to capture, either by
 * dragging a rectangle or by hovering over a window once window-selection mode is on. The overlay
 * shows a saved PNG of its screen as the background. It keeps the selection in
 * MaskX/MaskY/MaskWidth/MaskHeight in window units, and on mouse release converts it to real
 * screen pixels, clamps it to the screen and posts a capture message through SYVAVOManager.Shared.
 * A parent SnapperWindowContainer owns the screen list, the active screen index and the timer and
 * annotation flags, and several properties here write through to it. ScreenIndex must be set
 * before SetupSnapperWindow, which reads Screen and wires the handlers that HideSnapper and
 * Window_Closed later remove. With timer mode or Alt held, the capture waits for a five-second
 * countdown instead of a 100 ms pause.
 */
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Helpers.ScreenCapture;
using Dalriria.Core.Messenger;
using Dalriria.UI.UIHelper;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;

namespace Dalriria.UI
{
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1126:PrefixCallsCorrectly", Justification = "Reviewed. Suppression is OK here.")]
    public partial class SnapperWindow : Window
    {
        /// <summary>
        /// True once StartWindowSelection has started polling the window under the cursor; while
        /// true a mouse-down starts no drag, and mouse-up uses endPosition from the last poll
        /// instead of the click point.
        /// </summary>
        public static readonly DependencyProperty WindowSelectionModeProperty =
            DependencyProperty.Register("WindowSelectionMode", typeof(bool), typeof(SnapperWindow), new UIPropertyMetadata(false));

        /// <summary>
        /// When true, ExtractSelection takes its first branch, the same one as holding Ctrl.
        /// </summary>
        public static readonly DependencyProperty AutoUploadModeProperty =
            DependencyProperty.Register("AutoUploadMode", typeof(bool), typeof(SnapperWindow), new UIPropertyMetadata(false));

        /// <summary>
        /// When true, a mouse release starts the countdown instead of capturing at once, and a
        /// click that moves at most 2 units on both axes selects the whole window.
        /// </summary>
        public static readonly DependencyProperty TimerModeProperty =
            DependencyProperty.Register("TimerMode", typeof(bool), typeof(SnapperWindow), new UIPropertyMetadata(false));

        /// <summary>
        /// True while the countdown runs; the mouse handlers and the polling tick return early
        /// while this or the container's flag is set.
        /// </summary>
        public static readonly DependencyProperty TimerStartedProperty =
            DependencyProperty.Register("TimerStarted", typeof(bool), typeof(SnapperWindow), new UIPropertyMetadata(false));

        /// <summary>
        /// Seconds left in the countdown: Extract sets it to 5 and each timer tick overwrites it.
        /// </summary>
        public static readonly DependencyProperty TimerProperty =
            DependencyProperty.Register("Timer", typeof(double), typeof(SnapperWindow), new UIPropertyMetadata(0.0));

        /// <summary>
        /// MaskX, MaskY, MaskWidth and MaskHeight hold the selection in window units from the
        /// window's top-left corner; ExtractSelection multiplies them by ScaleX/ScaleY to get real
        /// pixels.
        /// </summary>
        public static readonly DependencyProperty MaskXProperty =
            DependencyProperty.Register("MaskX", typeof(double), typeof(SnapperWindow), new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty MaskYProperty =
            DependencyProperty.Register("MaskY", typeof(double), typeof(SnapperWindow), new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty MaskWidthProperty =
             DependencyProperty.Register("MaskWidth", typeof(double), typeof(SnapperWindow), new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty MaskHeightProperty =
            DependencyProperty.Register("MaskHeight", typeof(double), typeof(SnapperWindow), new UIPropertyMetadata(0.0));

        /// <summary>
        /// TextTop and TextLeft place sizeLabel at the cursor, moved up or left by the label's own
        /// size when the drag goes up or left of the start point.
        /// </summary>
        public static readonly DependencyProperty TextTopProperty =
            DependencyProperty.Register("TextTop", typeof(double), typeof(SnapperWindow), new UIPropertyMetadata(0.0));

        public static readonly DependencyProperty TextLeftProperty =
             DependencyProperty.Register("TextLeft", typeof(double), typeof(SnapperWindow), new UIPropertyMetadata(0.0));

        /// <summary>
        /// CursorTop/CursorLeft hold the cursor in window units, and the Scaled pair the same point
        /// multiplied by the screen scale, both rounded to int in Window_PreviewMouseMove.
        /// </summary>
        public static readonly DependencyProperty CursorTopProperty =
             DependencyProperty.Register("CursorTop", typeof(int), typeof(SnapperWindow), new UIPropertyMetadata(0));

        public static readonly DependencyProperty CursorLeftProperty =
             DependencyProperty.Register("CursorLeft", typeof(int), typeof(SnapperWindow), new UIPropertyMetadata(0));

        public static readonly DependencyProperty CursorTopScaledProperty =
             DependencyProperty.Register("CursorTopScaled", typeof(int), typeof(SnapperWindow), new UIPropertyMetadata(0));

        public static readonly DependencyProperty CursorLeftScaledProperty =
             DependencyProperty.Register("CursorLeftScaled", typeof(int), typeof(SnapperWindow), new UIPropertyMetadata(0));

        /// <summary>
        /// Set only by the ScreenIndex setter; when false the polling tick collapses the mask on
        /// this window.
        /// </summary>
        private static readonly DependencyProperty IsActiveScreenProperty =
            DependencyProperty.Register("IsActiveScreen", typeof(bool), typeof(SnapperWindow), new FrameworkPropertyMetadata(false));

        private static readonly DependencyProperty CaptureStartedProperty =
            DependencyProperty.Register("CaptureStarted", typeof(bool), typeof(SnapperWindow), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Selects the cursor file in SetCursor; any value other than WindowSelection gives the
        /// crosshair.
        /// </summary>
        public enum CurType
        {
            WindowSelection,
            Default
        }

        /// <summary>
        /// When true the polling tick uses the exact window under the cursor; when false it uses
        /// the root window that FindRootWindow returns for it.
        /// </summary>
        private bool WindowSelectionAltMode;

        private int _screenIndex;

        public bool WindowSelectionMode
        {
            get { return (bool)GetValue(WindowSelectionModeProperty); }
            set { SetValue(WindowSelectionModeProperty, value); }
        }

        public bool TimerMode
        {
            get { return (bool)GetValue(TimerModeProperty); }
            // Writes both this window's value and the container's, so the container must already
            // be stored, which the constructor does; a binding that calls SetValue directly skips
            // this wrapper and leaves the container unchanged.
            set { SetValue(TimerModeProperty, value); _ParentContainerWindow.TimerMode = value; }
        }

        public bool AutoUploadMode
        {
            get { return (bool)GetValue(AutoUploadModeProperty); }
            set { SetValue(AutoUploadModeProperty, value); _ParentContainerWindow.AutoUploadMode = value; }
        }

        public bool TimerStarted
        {
            get { return (bool)GetValue(TimerStartedProperty); }
            set { SetValue(TimerStartedProperty, value); _ParentContainerWindow.TimerStarted = value; }
        }

        public double Timer
        {
            get { return (double)GetValue(TimerProperty); }
            set { SetValue(TimerProperty, value); }
        }

        public double MaskX
        {
            get { return (double)GetValue(MaskXProperty); }
            set { SetValue(MaskXProperty, value); }
        }

        public double MaskY
        {
            get { return (double)GetValue(MaskYProperty); }
            set { SetValue(MaskYProperty, value); }
        }

        public double MaskWidth
        {
            get { return (double)GetValue(MaskWidthProperty); }
            set { SetValue(MaskWidthProperty, value); }
        }

        public double MaskHeight
        {
            get { return (double)GetValue(MaskHeightProperty); }
            set { SetValue(MaskHeightProperty, value); }
        }

        public double TextTop
        {
            get { return (double)GetValue(TextTopProperty); }
            set { SetValue(TextTopProperty, value); }
        }

        public double TextLeft
        {
            get { return (double)GetValue(TextLeftProperty); }
            set { SetValue(TextLeftProperty, value); }
        }

        public int CursorTop
        {
            get { return (int)GetValue(CursorTopProperty); }
            set { SetValue(CursorTopProperty, value); }
        }

        public int CursorLeft
        {
            get { return (int)GetValue(CursorLeftProperty); }
            set { SetValue(CursorLeftProperty, value); }
        }

        public int CursorTopScaled
        {
            get { return (int)GetValue(CursorTopScaledProperty); }
            set { SetValue(CursorTopScaledProperty, value); }
        }

        public int CursorLeftScaled
        {
            get { return (int)GetValue(CursorLeftScaledProperty); }
            set { SetValue(CursorLeftScaledProperty, value); }
        }

        public int ScreenIndex
        {
            get { return _screenIndex; }
            // Order matters: Screen and IsActiveScreen are both derived from the new index, and
            // SetupSnapperWindow reads Screen, so this must be assigned before setup.
            set
            {
                _screenIndex = value;
                Screen = _ParentContainerWindow.Screens[value];
                IsActiveScreen = (_ParentContainerWindow.ActiveScreenIndex == value);
            }
        }

        private CustomScreen PrimaryScreen
        {
            // Reads the container's screen at its PrimaryScreenIndex on every access; nothing is
            // cached.
            get { return _ParentContainerWindow.Screens[_ParentContainerWindow.PrimaryScreenIndex]; }
        }

        public bool IsActiveScreen
        {
            get { return (bool)GetValue(IsActiveScreenProperty); }
            set { SetValue(IsActiveScreenProperty, value); }
        }

        public bool CaptureStarted
        {
            get { return (bool)GetValue(CaptureStartedProperty); }
            set { SetValue(CaptureStartedProperty, value); }
        }

        /// <summary>
        /// Has no storage of its own: reads and writes go to the container. SetupSnapperWindow
        /// resets it to false.
        /// </summary>
        public bool AnnotateCapturedRect
        {
            get { return _ParentContainerWindow.AnnotateCapturedRect; }
            set { _ParentContainerWindow.AnnotateCapturedRect = value; }
        }

        /// <summary>
        /// Supplies Bounds for sizing the window, BoundsScaled for window-relative hit coordinates,
        /// and BoundsReal with ScaleX/ScaleY for converting to capture pixels.
        /// </summary>
        public CustomScreen Screen { get; set; }

        /// <summary>
        /// Drives the delayed capture; its tick and finish events are subscribed in
        /// SetupSnapperWindow and removed in Window_Closed.
        /// </summary>
        private ScreenCastTimer CaptureTimer = new ScreenCastTimer();

        /// <summary>
        /// Stores only the container; Screen, the background, WindowsServices and the event
        /// handlers stay unset until ScreenIndex is assigned and SetupSnapperWindow runs.
        /// </summary>
        public SnapperWindow(SnapperWindowContainer ParentContainerWindow)
        {
            InitializeComponent();
            _ParentContainerWindow = ParentContainerWindow;
        }

        /// <summary>
        /// Sizes the window to Screen.Bounds, loads the background and subscribes the handlers;
        /// each call adds another subscription to every event listed.
        /// </summary>
        public void SetupSnapperWindow()
        {
            AnnotateCapturedRect = false;
            Left = Screen.Bounds.Left;
            Top = Screen.Bounds.Top;
            Width = Screen.Bounds.Width;
            Height = Screen.Bounds.Height;

            #region Base Image Load

            // For ScreenIndex 1 this reads "_1.png" in the temp folder; if loading throws,
            // LoadImageToMemory returns null and the canvas gets no background.
            MainCanvas.Background = LoadImageToMemory(JSPaths.GetTempFolder() + "\\_" + ScreenIndex + ".png");

            #endregion Base Image Load

            KeyDown += SnapperWindow_KeyDown;
            Loaded += SnapperWindow_Loaded;
            PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDown;
            PreviewMouseLeftButtonUp += Window_PreviewMouseLeftButtonUp;
            PreviewMouseMove += Window_PreviewMouseMove;
            Closed += Window_Closed;
            CaptureTimer.OnTimerFinished += CaptureTimer_OnTimerFinished;
            CaptureTimer.OnTimerTicked += CaptureTimer_OnTimerTicked;

            // Starts each setup in drag mode with the crosshair cursor.
            WindowSelectionMode = false;
            SetCursor();

            TimerStarted = false;
            // StartWindowSelection and ChangeWindowsTransparency both use this instance, so they
            // need setup to have run first.
            WindowsServices = new WindowsServices();
        }

        /// <summary>
        /// With OnLoad caching, the image is decoded during EndInit, so the file and memory streams
        /// can be closed afterwards and the brush keeps the decoded pixels. Any exception returns
        /// null instead of a brush.
        /// </summary>
        private ImageBrush LoadImageToMemory(string path)
        {
            var image = new BitmapImage();
            try
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;

                // Read in the file bytes
                FileStream stream = File.Open(path, FileMode.Open);
                // The file bytes are copied into a MemoryStream, so the BitmapImage reads from
                // memory rather than from the file.
                image.StreamSource = new MemoryStream();
                stream.CopyTo(image.StreamSource);
                image.EndInit();

                stream.Close();
                stream.Dispose();

                image.StreamSource.Close();
                image.StreamSource.Dispose();
                return new ImageBrush(image);
            }
            catch
            {
                return null;
            }
        }

        private void SnapperWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The window handle exists once Loaded fires, which is why hiding from the Alt+Tab
            // list waits for this event.
            NativeMethods.HideWindowFromAltTabList(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        }

        public void SnapperWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Each key is tested on its own, not with else-if, so the Escape, Space and S branches
            // are independent checks of e.Key.
            if (e.IsDown)
            {
                if (e.Key == Key.Escape)
                {
                    _ParentContainerWindow.HideSnapper();
                }

                if (e.Key == Key.Space)
                {
                    if (!TimerStarted && !CaptureStarted)
                    {
                        // Ctrl held while pressing Space asks for the alternate mode, in which the
                        // tick keeps the exact child window under the cursor rather than its root.
                        var action = (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));
                        _ParentContainerWindow.StartWindowSelection(action);
                    }
                    else
                    {
                        // While a capture or countdown is running, Space only does something if
                        // window selection is already on, and then it flips the alternate mode.
                        if (WindowSelectionMode)
                        {
                            _ParentContainerWindow.StartWindowSelection(!WindowSelectionAltMode);
                        }
                    }
                }

                // pressed S
                if (e.Key == Key.S)
                {
                    // The overlay is hidden first, then the use is tracked and logged, and only
                    // then is the scrolling screenshot message sent.
                    _ParentContainerWindow.HideSnapper();
                    SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.ToolUsed, SentryHelper.EventState.Success, new Dictionary<string, string> { { "Tool", "Capture Scrolling Screenshot" } });
                    JSLog.Log("Pressed S from Annotation Selection Window to start Scrolling Screenshot", JSLog.LogType.General);
                    SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadScrollingScreenshot));
                }
            }
        }

        /// <summary>
        /// The alternate flag is stored on every call, but only the first call switches modes,
        /// changes the cursor and starts polling every 100 ms; later calls just change the flag,
        /// which the next tick reads.
        /// </summary>
        public void StartWindowSelection(bool altAction = false)
        {
            WindowSelectionAltMode = altAction;
            if (!WindowSelectionMode)
            {
                WindowSelectionMode = true;
                SetCursor(CurType.WindowSelection);

                if (mouseTimer != null)
                {
                    // The previous timer is stopped before being replaced; its Tick handler stays
                    // attached to the stopped instance.
                    mouseTimer.Stop();
                }

                mouseTimer = new System.Windows.Threading.DispatcherTimer();
                mouseTimer.Tick += mouseTimer_Tick;
                mouseTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                mouseTimer.Start();

                // This sets the field on the WindowsServices instance, not this window's own
                // transparent field.
                WindowsServices.transparent = false;
            }
        }

        /// <summary>
        /// Created by StartWindowSelection, stopped by Extract when a countdown starts, and
        /// unsubscribed in Window_Closed.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer mouseTimer;

        private WindowsServices WindowsServices;

        private SnapperWindowContainer _ParentContainerWindow;

        /// <summary>
        /// Last window chosen by the polling tick; mouse-up brings it to the foreground when it is
        /// non-zero.
        /// </summary>
        private IntPtr windowhWnd;

        /// <summary>
        /// Runs every 100 ms during window selection. A window that is not on the active screen
        /// collapses its mask, any countdown skips the tick, and otherwise the window under the
        /// cursor becomes the mask.
        /// </summary>
        private void mouseTimer_Tick(object sender, EventArgs e)
        {
            if (!IsActiveScreen)
            {
                MaskX = Screen.Bounds.Left;
                MaskY = Screen.Bounds.Top;
                MaskWidth = 0;
                MaskHeight = 0;
                return;
            }

            if (TimerStarted || _ParentContainerWindow.TimerStarted)
            {
                return;
            }

            // Get the current mouse position
            NativeMethods.POINT point;
            NativeMethods.GetCursorPos(out point);

            // Get the window underneath the mouse pointer.
            ChangeWindowsTransparency(true);
            // The overlay is made transparent just before this lookup and restored right after, so
            // WindowFromPoint resolves the window beneath the overlay rather than the overlay
            // itself.
            IntPtr windowUnderCursorhWnd = NativeMethods.WindowFromPoint(point);
            ChangeWindowsTransparency(false);

            if (windowUnderCursorhWnd != IntPtr.Zero)
            {
                if (WindowSelectionAltMode)
                {
                    windowhWnd = windowUnderCursorhWnd;
                }
                else
                {
                    windowhWnd = NativeMethods.FindRootWindow(windowUnderCursorhWnd);
                }

                // The rectangle comes in physical pixels; the next lines divide by the screen
                // scale and subtract the scaled screen origin. Example: Left 2880, ScaleX 1.5 and
                // BoundsScaled.Left 1280 give 1920 − 1280 = 640. The int casts truncate toward
                // zero.
                NativeMethods.RECT windowRect = NativeMethods.GetWindowRectangle(windowhWnd);
                // Stored in the container so ExtractSelection can take the capture title from this
                // window.
                _ParentContainerWindow.LastActiveWindow = windowhWnd;

                // Scale
                windowRect.Left = (int)(windowRect.Left / Screen.ScaleX) - Screen.BoundsScaled.Left;
                windowRect.Top = (int)(windowRect.Top / Screen.ScaleY) - Screen.BoundsScaled.Top;
                windowRect.Right = (int)(windowRect.Right / Screen.ScaleX) - Screen.BoundsScaled.Left;
                windowRect.Bottom = (int)(windowRect.Bottom / Screen.ScaleY) - Screen.BoundsScaled.Top;


                // The title, width and height are computed only for the console line below.
                var title = NativeMethods.GetWindowText(windowhWnd);
                double w = (windowRect.Right - windowRect.Left);
                double h = (windowRect.Bottom - windowRect.Top);

                Console.WriteLine($"{title} - {windowRect.Left}/{windowRect.Top} - {w}/{h}");

                // The window's top-left becomes the anchor, and SetMaskSize is forced to draw
                // because no drag is in progress during selection.
                _startPos = new Point(windowRect.Left, windowRect.Top);

                MaskX = _startPos.X;
                MaskY = _startPos.Y;

                // Kept so that mouse-up in selection mode captures this rectangle instead of the
                // click point.
                endPosition = new Point(windowRect.Right, windowRect.Bottom);
                SetMaskSize(endPosition, true);
            }
        }

        /// <summary>
        /// Tracks the state in transparent and calls the native service only when that state
        /// changes, so repeated calls with the same argument do nothing.
        /// </summary>
        private void ChangeWindowsTransparency(bool makeItTransparent)
        {
            if (makeItTransparent)
            {
                if (!transparent)
                {
                    transparent = true;
                    WindowsServices.MakeTransparent(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                }
            }
            else
            {
                if (transparent)
                {
                    transparent = false;
                    WindowsServices.RemoveTransparent(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                }
            }
        }

        /// <summary>
        /// True from a normal mouse-down until mouse-up; SetMaskSize only follows the cursor while
        /// this is set, unless forceShow is passed.
        /// </summary>
        public bool dragAction = false;

        /// <summary>
        /// Anchor corner of the selection: the mouse-down point for drags, the hovered window's
        /// top-left for window selection.
        /// </summary>
        private Point _startPos;

        private Point endPosition;

        /// <summary>
        /// Mirrors the last transparency applied through WindowsServices.
        /// </summary>
        private bool transparent = false;

        public void HideSnapper()
        {
            // Only SetupSnapperWindow subscribes KeyDown again, so a hidden overlay ignores keys
            // until it is set up once more.
            KeyDown -= SnapperWindow_KeyDown;
            dragAction = false;
            MaskX = 0;
            MaskY = 0;
            MaskWidth = 0;
            MaskHeight = 0;
            InvalidateVisual();
            // Hide keeps the window object for reuse; Close in CloseWindow is what runs the
            // cleanup in Window_Closed.
            Hide();
        }

        /// <summary>
        /// With hideTopLayer the InnerCanvas layer is hidden; otherwise the screenshot background
        /// is swapped for black with an alpha of 1, which is nearly invisible but still a brush,
        /// not null, so the canvas keeps taking mouse input.
        /// </summary>
        public void HideBackground(bool hideTopLayer = false)
        {
            if (hideTopLayer)
            {
                InnerCanvas.Visibility = Visibility.Hidden;
            }
            else
            {
                MainCanvas.Background = (Brush)new BrushConverter().ConvertFrom("#01000000");
            }

            InvalidateVisual();
            UpdateLayout();
        }

        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // No drag starts during a countdown or window selection.
            if (TimerStarted || _ParentContainerWindow.TimerStarted || WindowSelectionMode)
            {
                return;
            }

            dragAction = true;
            _startPos = e.GetPosition(this);
            MaskX = _startPos.X;
            MaskY = _startPos.Y;
            MaskWidth = 0;
            MaskHeight = 0;
            _ParentContainerWindow.CaptureStarted();
            // The cursor is confined to the current screen's bounds until mouse-up releases it.
            MouseHelper.ClipCursorToScreen(new ScreensHelper().CurrentScreen(this).Bounds);
        }

        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The cursor is released before any early return, so the clip never outlives the
            // button press.
            MouseHelper.UnClipCursor();
            Point curPos = WindowSelectionMode ? endPosition : e.GetPosition(this);

            if (TimerMode || Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                // Example: a press at (100,100) and release at (101,102) moves at most 2 on each
                // axis, so the mask becomes the whole window. Without the timer or Alt, tiny
                // selections are handled in ExtractSelection instead.
                if (Math.Abs(curPos.X - _startPos.X) <= 2 && Math.Abs(curPos.Y - _startPos.Y) <= 2)
                {
                    MaskX = 0;
                    MaskY = 0;
                    MaskWidth = Width;
                    MaskHeight = Height;
                }
            }

            // This check follows the full-window step, so a release during a countdown can still
            // resize the mask but starts no capture.
            if (TimerStarted || _ParentContainerWindow.TimerStarted)
            {
                return;
            }

            dragAction = false;

            if (WindowSelectionMode && (windowhWnd != IntPtr.Zero))
            {
                // The chosen window is brought to the front before the capture path runs.
                NativeMethods.SetForegroundWindow(windowhWnd);
            }

            Extract(curPos);
        }

        private void CaptureTimer_OnTimerTicked(object sender, TimerEventArgs e)
        {
            // Toggling Topmost off and on each tick puts the overlay back on top of other topmost
            // windows. Timer takes only the seconds component of the TimeSpan, so 1:05 shows 5.
            Topmost = false;
            Topmost = true;
            Timer = e.TimeSpan.Seconds;
        }

        private void CaptureTimer_OnTimerFinished(object sender, EventArgs e)
        {
            // The overlay is hidden and made opaque again before capturing; the rectangle comes
            // from the current mask, with endPosition passed along as saved by Extract.
            Hide();

            ChangeWindowsTransparency(false);
            CaptureTimer.Stop();
            ExtractSelection(endPosition);
        }

        private void Extract(Point curPos)
        {
            // Timer path: polling stops, the overlay turns transparent and CaptureTimer counts
            // down from 5, matching Timer = 5, before ExtractSelection runs.
            if (TimerMode || Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                TimerStarted = true;

                _ParentContainerWindow.HideBackgrounds(false);
                Timer = 5;
                mouseTimer?.Stop();
                ChangeWindowsTransparency(true);
                CaptureTimer.Set(false, 5, 1);
                CaptureTimer.Start();

                endPosition = curPos;
            }
            else
            {
                // Immediate path: the top layers of all overlays are hidden, then ExtractSelection
                // runs 100 ms later. The continuation runs on the thread pool, so it goes back
                // through the Dispatcher because the mask values are dependency properties owned
                // by the UI thread.
                _ParentContainerWindow.HideBackgrounds(true);
                Task.Delay(100).ContinueWith(t =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ExtractSelection(curPos);
                    }));
                });
            }
        }

        /// <summary>
        /// Turns the mask into a rectangle in real screen pixels, clamps it to the screen, drops it
        /// when both sides are 15 or less, and sends it in a message chosen by mode and modifier
        /// keys.
        /// </summary>
        private void ExtractSelection(Point curPos)
        {
            var activeWindowTitle = NativeMethods.GetWindowText(_ParentContainerWindow.LastActiveWindow);
            Console.WriteLine("ActiveWindowTitle::: " + activeWindowTitle);
            // Get current mask position
            double tX = MaskX;
            double tY = MaskY;
            double tW = MaskWidth;
            double tH = MaskHeight;

            //scale everything
            var sL = Screen.BoundsReal.Left;
            var sT = Screen.BoundsReal.Top;

            // Example: mask (100,50,200,100) with BoundsReal.Left 1920, Top 0 and scale 1.5 gives
            // cX 2070, cY 75, cW 300, cH 150.
            var cX = sL + (tX * Screen.ScaleX);
            var cY = sT + (tY * Screen.ScaleY);
            var cW = tW * Screen.ScaleX;
            var cH = tH * Screen.ScaleY;

            // a selection of at most 2 pixels captures the whole screen
            if (cH <= 2 && cW <= 2)
            {
                // Both scaled sides must be 2 or less for this; a 1×400 strip stays a strip.
                cX = sL;
                cY = sT;
                cW = Screen.BoundsReal.Width;
                cH = Screen.BoundsReal.Height;
            }

            // Check that everything is inside screen area
            // Points won't be negative
            var cXI = cX;
            var cYI = cY;

            // Example: cX 1900 with a screen left edge of 1920 moves cX to 1920 and takes the 20
            // pixels off cW, so the right edge stays put.
            if (cX < Screen.BoundsReal.Left)
            {
                cX = Screen.BoundsReal.Left;
                cW -= Math.Abs(cXI - cX);
            }

            if (cY < Screen.BoundsReal.Top)
            {
                cY = Screen.BoundsReal.Top;
                cH -= Math.Abs(cYI - cY);
            }

            // Dimensions cannot exceed screen
            if (cX + cW > Screen.BoundsReal.Right)
            {
                // Example: screen right 3840, cX 3700 and cW 300 overflow, so cW becomes 3840 −
                // 3700 = 140.
                cW = Math.Abs(Screen.BoundsReal.Right - Math.Abs(cX));
            }

            if (cY + cH > Screen.BoundsReal.Bottom)
            {
                cH = Math.Abs(Screen.BoundsReal.Bottom - Math.Abs(cY));
            }

            // Too small to capture anything reasonable.
            if (cH <= 15 && cW <= 15)
            {
                // Only both sides being 15 or less drops the capture, and it ends quietly with no
                // message sent.
                return;
            }

            // Title is filled only when AutonameScreenshot is on and UserType is not "Free";
            // otherwise it is an empty string.
            var rectData = new ScreenCaptureData
            {
                Rect = new Rect(cX, cY, cW, cH),
                SecreenIndex = ScreenIndex,
                Title = (Settings.Default.AutonameScreenshot && !UserSettings.Default.UserType.Equals("Free")) ? JSPaths.ValidateFileName(activeWindowTitle) : ""
            };

            // Priority: AutoUploadMode or Ctrl first, then Shift, then AnnotateCapturedRect, else
            // a plain capture; Ctrl+Shift therefore takes the first branch. Each message carries
            // rectData and the screen index as a string.
            if (AutoUploadMode || Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.CaptureRectSnap, rectData, ScreenIndex.ToString()));
            }
            else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.CaptureAndCopyRectSnap, rectData, ScreenIndex.ToString()));
            }
            else if (AnnotateCapturedRect)
            {
                SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.CaptureAndAnnotateRectSnap, rectData, ScreenIndex.ToString()));
            }
            else
            {
                SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.CaptureRectSnap, rectData, ScreenIndex.ToString()));
            }
        }

        private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Get current cursor position and set the labels
            Point curPos = e.GetPosition(this);

            // These readouts update even during a countdown, before the early return.
            // Convert.ToInt32 rounds halves to even, so 10.5 gives 10 and 11.5 gives 12.
            CursorLeft = Convert.ToInt32(curPos.X);
            CursorTop = Convert.ToInt32(curPos.Y);
            CursorLeftScaled = Convert.ToInt32(curPos.X * Screen.ScaleX);
            CursorTopScaled = Convert.ToInt32(curPos.Y * Screen.ScaleY);

            if (TimerStarted || _ParentContainerWindow.TimerStarted)
            {
                return;
            }

            // Each move hands this window's index to the container's SetActiveScreen, so the
            // active screen follows the cursor across monitors.
            _ParentContainerWindow.SetActiveScreen(ScreenIndex);

            if (dragAction)
            {
                SetMaskSize(e.GetPosition(this));
            }
        }

        /// <summary>
        /// Keeps MaskX/MaskY as the top-left corner whatever the drag direction. Example: start
        /// (300,200), cursor (100,250) gives width 200 and MaskX 100, height 50 and MaskY 200. An
        /// axis that moved 0.1 or less keeps its previous values.
        /// </summary>
        private void SetMaskSize(Point curPos, bool forceShow = false)
        {
            if (dragAction || forceShow)
            {
                // The container is told a capture has started on every update, including each
                // forced update from the polling tick.
                _ParentContainerWindow.CaptureStarted();

                if (Math.Abs(curPos.X - _startPos.X) > 0.1 || Math.Abs(curPos.Y - _startPos.Y) > 0.1)
                {
                    TextTop = curPos.Y;
                    TextLeft = curPos.X;

                    if (curPos.Y < _startPos.Y)
                    {
                        // Moves the size label above the cursor when dragging up.
                        TextTop -= sizeLabel.ActualHeight;
                    }

                    if (curPos.X < _startPos.X)
                    {
                        TextLeft -= sizeLabel.ActualWidth;
                    }

                    // DRAG RIGHT
                    if (Math.Abs(curPos.X - _startPos.X) > 0.1)
                    {
                        if (curPos.X >= _startPos.X)
                        {
                            MaskWidth = Math.Abs(curPos.X - _startPos.X);
                            MaskX = _startPos.X;
                        }

                        // DRAG LEFT
                        else if (curPos.X < _startPos.X)
                        {
                            MaskWidth = Math.Abs(curPos.X - _startPos.X);
                            MaskX = _startPos.X - MaskWidth;
                        }
                    }

                    if (Math.Abs(curPos.Y - _startPos.Y) > 0.1)
                    {
                        // DRAG DOWN
                        if (curPos.Y >= _startPos.Y)
                        {
                            MaskHeight = Math.Abs(curPos.Y - _startPos.Y);
                            MaskY = _startPos.Y;
                        }

                        // DRAG UP
                        else if (curPos.Y < _startPos.Y)
                        {
                            MaskHeight = Math.Abs(curPos.Y - _startPos.Y);
                            MaskY = _startPos.Y - MaskHeight;
                        }
                    }

                    // When the mask's right edge falls left of the cursor, the gap, truncated to
                    // whole units, is added to both width and X. Example: MaskX 100, width 50,
                    // cursor 160.7 gives a gap of 10.7, so width 60 and MaskX 110.
                    if (MaskX + MaskWidth < curPos.X)
                    {
                        var adj = curPos.X - (MaskX + MaskWidth);
                        MaskWidth += (int)adj;
                        MaskX += (int)adj;
                    }

                    if (MaskY + MaskHeight < curPos.Y)
                    {
                        // Same adjustment on the vertical axis, using the bottom edge and the
                        // cursor's Y.
                        var adjr = curPos.Y - (MaskY + MaskHeight);
                        MaskHeight += (int)adjr;
                        MaskY += (int)adjr;
                    }
                }
            }
        }

        private void SetCursor(CurType cur = CurType.Default)
        {
            switch (cur)
            {
                case CurType.WindowSelection:
                    // The cursor files are read from the UI assembly's resources through
                    // pack-relative URIs.
                    var resStreamWin = Application.GetResourceStream(new Uri("/Dalriria.UI;component/Resources/Icons/window-capture.cur", UriKind.RelativeOrAbsolute));
                    Cursor = new Cursor(resStreamWin.Stream);
                    break;

                default:
                    var resStreamDef = Application.GetResourceStream(new Uri("/Dalriria.UI;component/Resources/Icons/crosshair.cur", UriKind.RelativeOrAbsolute));
                    Cursor = new Cursor(resStreamDef.Stream);
                    break;
            }
        }

        public void CloseWindow()
        {
            // Closing raises Closed, which runs Window_Closed.
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // clean event handlers
            WindowSelectionMode = false;
            // These setters also write through to the container, so closing one overlay clears the
            // container's timer and auto-upload flags.
            TimerMode = false;
            AutoUploadMode = false;
            TimerStarted = false;
            transparent = false;
            ChangeWindowsTransparency(false);
            // The timer exists only if window selection was started; its Tick handler is removed
            // here.
            if (mouseTimer != null)
            {
                mouseTimer.Tick -= mouseTimer_Tick;
            }
            Loaded -= SnapperWindow_Loaded;
            PreviewMouseLeftButtonDown -= Window_PreviewMouseLeftButtonDown;
            PreviewMouseLeftButtonUp -= Window_PreviewMouseLeftButtonUp;
            PreviewMouseMove -= Window_PreviewMouseMove;
            Closed -= Window_Closed;
            CaptureTimer.OnTimerFinished -= CaptureTimer_OnTimerFinished;
            CaptureTimer.OnTimerTicked -= CaptureTimer_OnTimerTicked;
        }
    }
}
