/*
 * Runs a full-screen overlay on one monitor where the user marks a rectangular capture area (the
 * "mask"), either by dragging or by snapping to the window under the cursor, and then records a
 * scrolling screenshot of that area. Mask coordinates are in window (scaled) units; they are
 * multiplied by the screen's ScaleX/ScaleY to get physical pixels for capture and hit tests. Once
 * recording starts, an async loop grabs the masked region about every 300 ms, merges each frame
 * into JoinedBitmap, shows a preview beside the area and can send mouse-wheel scrolls itself.
 * Stopping either saves the joined image and sends an AnnotateImage message, or, on restart,
 * throws it away. The parent container owns the screen list, the active screen index and the
 * toolbox, and this window reports selection and recording state back to it; ScreenIndex must be
 * set before SetupWindow, because Init reads Screen.
 */
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.UI.UIHelper;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Bitmap = System.Drawing.Bitmap;

namespace Dalriria.UI {
    public partial class ScrollingScreenshotWindow : Window {
        /// <summary>
        /// Set on every StartWindowSelection call; Ctrl+Alt+Space while window selection is active
        /// passes its negation back to the container.
        /// </summary>
        private bool WindowSelectionAltMode = false;

        /// <summary>
        /// Left edge of the capture area, measured from the window's left edge in window units.
        /// </summary>
        public static readonly DependencyProperty MaskXProperty = DependencyProperty.Register("MaskX", typeof(double), typeof(ScrollingScreenshotWindow), new UIPropertyMetadata(0.0));
        public static readonly DependencyProperty MaskYProperty = DependencyProperty.Register("MaskY", typeof(double), typeof(ScrollingScreenshotWindow), new UIPropertyMetadata(0.0));
        public static readonly DependencyProperty MaskWidthProperty = DependencyProperty.Register("MaskWidth", typeof(double), typeof(ScrollingScreenshotWindow), new UIPropertyMetadata(0.0));
        public static readonly DependencyProperty MaskHeightProperty = DependencyProperty.Register("MaskHeight", typeof(double), typeof(ScrollingScreenshotWindow), new UIPropertyMetadata(0.0));
        /// <summary>
        /// Shadow copies of the mask size; the MaskWidth and MaskHeight setters also write them,
        /// and the preview placement in StartCapturingImages reads these copies.
        /// </summary>
        public static readonly DependencyProperty MaskWidth2Property = DependencyProperty.Register("MaskWidth2", typeof(double), typeof(ScrollingScreenshotWindow), new UIPropertyMetadata(0.0));
        public static readonly DependencyProperty MaskHeight2Property = DependencyProperty.Register("MaskHeight2", typeof(double), typeof(ScrollingScreenshotWindow), new UIPropertyMetadata(0.0));
        /// <summary>
        /// Read-only from outside in practice: the recording state is driven through the parent
        /// container.
        /// </summary>
        private static readonly DependencyProperty RecordingStartedProperty = DependencyProperty.Register("RecordingStarted", typeof(bool), typeof(ScrollingScreenshotWindow), new FrameworkPropertyMetadata(false));
        private static readonly DependencyProperty IsActiveScreenProperty = DependencyProperty.Register("IsActiveScreen", typeof(bool), typeof(ScrollingScreenshotWindow), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// True while the 100 ms timer keeps snapping the mask to the window under the cursor.
        /// </summary>
        public static readonly DependencyProperty WindowSelectionModeProperty = DependencyProperty.Register("WindowSelectionMode", typeof(bool), typeof(ScrollingScreenshotWindow), new UIPropertyMetadata(false));

        private static readonly DependencyProperty ResizingModeProperty = DependencyProperty.Register("ResizingMode", typeof(bool), typeof(ScrollingScreenshotWindow), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// Set by the auto-scroll loop when the cursor is outside the mask and capture exclusion is
        /// supported; cleared when the cursor is back inside or auto-scroll is off.
        /// </summary>
        private static readonly DependencyProperty WaitingToMoveMouseInsideProperty = DependencyProperty.Register("WaitingToMoveMouseInside", typeof(bool), typeof(ScrollingScreenshotWindow), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// SelectionStarted stays false until a first mouse press or the window-selection shortcut;
        /// while it is false, any press starts a new drag.
        /// </summary>
        private static readonly DependencyProperty SelectionStartedProperty = DependencyProperty.Register("SelectionStarted", typeof(bool), typeof(ScrollingScreenshotWindow), new UIPropertyMetadata(false));
        private static readonly DependencyProperty SelectionCompletedProperty = DependencyProperty.Register("SelectionCompleted", typeof(bool), typeof(ScrollingScreenshotWindow), new UIPropertyMetadata(false));

        public bool WindowSelectionMode {
            get => (bool)GetValue(WindowSelectionModeProperty);
            set => SetValue(WindowSelectionModeProperty, value);
        }

        public double MaskX {
            get => (double)GetValue(MaskXProperty);
            set => SetValue(MaskXProperty, value);
        }

        public double MaskY {
            get => (double)GetValue(MaskYProperty);
            set => SetValue(MaskYProperty, value);
        }

        public double MaskWidth {
            get => (double)GetValue(MaskWidthProperty);
            // Writing MaskWidth also updates MaskWidth2, but writing MaskWidth2 directly leaves
            // MaskWidth unchanged.
            set {
                SetValue(MaskWidthProperty, value);
                MaskWidth2 = value;
            }
        }

        public double MaskHeight {
            get => (double)GetValue(MaskHeightProperty);
            set {
                SetValue(MaskHeightProperty, value);
                MaskHeight2 = value;
            }
        }

        public double MaskWidth2 {
            get => (double)GetValue(MaskWidth2Property);
            set => SetValue(MaskWidth2Property, value);
        }

        public double MaskHeight2 {
            get => (double)GetValue(MaskHeight2Property);
            set => SetValue(MaskHeight2Property, value);
        }

        public bool SelectionStarted {
            get => (bool)GetValue(SelectionStartedProperty);
            set => SetValue(SelectionStartedProperty, value);
        }

        public bool SelectionCompleted {
            get => (bool)GetValue(SelectionCompletedProperty);
            // The active screen gets the ScrollAll cursor. Every other screen's overlay is made
            // transparent so it no longer covers its monitor once the selection is done.
            set {
                SetValue(SelectionCompletedProperty, value);
                if (IsActiveScreen) {
                    this.Cursor = Cursors.ScrollAll;
                }
                if (!IsActiveScreen) {
                    ChangeWindowsTransparency(true);
                }
            }
        }

        /// <summary>
        /// With no argument (Default) the window and backgroundPath both use the window-capture
        /// cursor from resources; any other value gives the window ScrollAll and backgroundPath a
        /// crosshair cursor.
        /// </summary>
        void SetCursor(ScrollingScreenshotWindowContainer.CurType cur = ScrollingScreenshotWindowContainer.CurType.Default) {
            if (cur == ScrollingScreenshotWindowContainer.CurType.Default) {
                // A new Cursor is built from the resource stream on every call; the stream is not
                // cached.
                System.Windows.Resources.StreamResourceInfo csr = Application.GetResourceStream(new Uri("/Dalriria.UI;component/Resources/Icons/window-capture.cur",UriKind.RelativeOrAbsolute));
                this.Cursor = backgroundPath.Cursor = new System.Windows.Input.Cursor(csr.Stream);
            } else {
                this.Cursor = Cursors.ScrollAll;
                System.Windows.Resources.StreamResourceInfo csr = Application.GetResourceStream(new Uri("/Dalriria.UI;component/Resources/Icons/crosshair.cur", UriKind.RelativeOrAbsolute));
                backgroundPath.Cursor = new System.Windows.Input.Cursor(csr.Stream);
            }
        }

        /// <summary>
        /// Index into the parent's Screens list; set it only through ScreenIndex so Screen and
        /// IsActiveScreen stay in step.
        /// </summary>
        private int _screenIndex;
        /// <summary>
        /// Owning container that holds the screens, the active index and the toolbox; given in the
        /// constructor and used by almost every method here.
        /// </summary>
        public ScrollingScreenshotWindowContainer _ParentContainerWindow;

        public int ScreenIndex {
            get {
                return _screenIndex;
            }
            // The index must be valid for _ParentContainerWindow.Screens. The active flag is
            // computed once here and is not updated if the container later changes its active
            // index.
            set {
                _screenIndex = value;
                Screen = _ParentContainerWindow.Screens[value];
                IsActiveScreen = (_ParentContainerWindow.ActiveScreenIndex == value);
            }
        }

        public String ScreenName { get; set; }

        public bool IsActiveScreen {
            get => (bool)GetValue(IsActiveScreenProperty);
            set => SetValue(IsActiveScreenProperty, value);
        }

        public bool RecordingStarted {
            get => (bool)GetValue(RecordingStartedProperty);
            set => SetValue(RecordingStartedProperty, value);
        }

        public CustomScreen Screen { get; set; }
        private Visibility _toolsVisibility;

        /// <summary>
        /// The value is kept locally and passed on to the toolbox window when the container has
        /// one; while there is no toolbox, only the local field changes.
        /// </summary>
        public Visibility ToolsVisibility {
            get { return _toolsVisibility; }
            set {
                _toolsVisibility = value;
                if (_ParentContainerWindow.toolbox != null) {
                    _ParentContainerWindow.toolbox.Visibility = value;
                }
            }
        }

        public bool ResizingMode {
            get => (bool)GetValue(ResizingModeProperty);
            set => SetValue(ResizingModeProperty, value);
        }

        public bool WaitingToMoveMouseInside {
            get => (bool)GetValue(WaitingToMoveMouseInsideProperty);
            set => SetValue(WaitingToMoveMouseInsideProperty, value);
        }

        /// <summary>
        /// Created in SetupWindow and stopped when the window closes.
        /// </summary>
        DispatcherTimer BringToFrontTimer;

        public bool IsCapturing { get; set; }
        public bool IsAutoScroll { get; set; }
        public bool IsRestarting { get; set; }

        /// <summary>
        /// Created in SetupWindow after Init, so transparency changes depend on SetupWindow having
        /// run.
        /// </summary>
        private UIHelper.WindowsServices WindowsServices;
        DispatcherTimer WindowSelectionTimer;
        /// <summary>
        /// Written with the last cursor position that hit a window during window selection.
        /// </summary>
        NativeMethods.POINT _lastMousePosition;
        /// <summary>
        /// Tracks whether the overlay is currently transparent, so repeated requests for the same
        /// state do nothing.
        /// </summary>
        bool transparent = false;
        /// <summary>
        /// Merged image built by the capture loop; StopRecording saves it, or disposes it on
        /// restart.
        /// </summary>
        Bitmap JoinedBitmap;
        String filename;

        /// <summary>
        /// DragMode means a new rectangle is being drawn from _startPos; MoveMode means an existing
        /// mask is being moved or resized from LastPoint; HideControls means the toolbox was hidden
        /// on mouse down and must be shown again on mouse up.
        /// </summary>
        public bool DragMode, MoveMode, HideControls;
        Point LastPoint, _startPos;
        /// <summary>
        /// Which part of the mask the current press grabbed; read only while MoveMode is set.
        /// </summary>
        ScrollingScreenshotWindowContainer.HitType currentHitType;

        public ScrollingScreenshotWindow(ScrollingScreenshotWindowContainer ParentContainerWindow) {
            InitializeComponent();
            this._ParentContainerWindow = ParentContainerWindow;
        }

        /// <summary>
        /// Init runs first and reads Screen, so ScreenIndex must already be assigned. The handlers
        /// subscribed here are removed again in Window_Closing.
        /// </summary>
        public void SetupWindow() {
            Init();
            this.Loaded += new RoutedEventHandler(ScrollingScreenshotWindow_Loaded);
            this.KeyDown += new KeyEventHandler(Window_KeyDown);
            this.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(Window_PreviewMouseLeftButtonUp);
            this.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(Window_PreviewMouseLeftButtonDown);
            this.PreviewMouseMove += new MouseEventHandler(Window_PreviewMouseMove);
            this.Deactivated += new EventHandler(Window_Deactivated);
            this.Closing += new System.ComponentModel.CancelEventHandler(Window_Closing);
            this.WindowsServices = new UIHelper.WindowsServices();
            this.BringToFrontTimer = new DispatcherTimer();
        }

        private void ScrollingScreenshotWindow_Loaded(object sender, RoutedEventArgs e) {
            // Needs the native handle, which exists only once the window is loaded, so this runs
            // from Loaded rather than from the constructor.
            NativeMethods.HideWindowFromAltTabList(new WindowInteropHelper(this).Handle);
        }

        public void ExitClick(bool restart = false) {
            ExitClickAction(restart);
        }

        /// <summary>
        /// Image capture stops before the container is told to exit, and IsRestarting is recorded
        /// first so the exit path can tell a restart from a cancel.
        /// </summary>
        public void ExitClickAction(bool restart = false) {
            StopCapturingImages();
            IsRestarting = restart;
            if (restart) {
                _ParentContainerWindow.toolbox.Restarted();
            }
            ExitRecording();
        }

        /// <summary>
        /// Each `-=` with a new delegate still removes the earlier subscription, because delegates
        /// to the same instance method compare equal. Both timers are stopped so no tick reaches a
        /// closed window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            this.Loaded -= new RoutedEventHandler(ScrollingScreenshotWindow_Loaded);
            this.KeyDown -= new KeyEventHandler(Window_KeyDown);
            this.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(Window_PreviewMouseLeftButtonUp);
            this.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(Window_PreviewMouseLeftButtonDown);
            this.PreviewMouseMove -= new MouseEventHandler(Window_PreviewMouseMove);
            this.Closing -= new System.ComponentModel.CancelEventHandler(Window_Closing);
			this.Deactivated -= new EventHandler(Window_Deactivated);
            BringToFrontTimer?.Stop();
            WindowSelectionTimer?.Stop();
        }

        internal void ExitRecording() {
            _ParentContainerWindow.ExitCapture();
        }

        public void CloseWindow() {
            Close();
        }

        /// <summary>
        /// Lets other windows of the capture UI pass their key presses into this window's shortcut
        /// handling.
        /// </summary>
        public void Child_Window_KeyDown(object sender, KeyEventArgs e) {
            Window_KeyDown(sender, e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e) {
            if (e.IsDown) {
                // Ctrl+Alt+Space either starts the first selection in window-selection mode or, if
                // window selection is already running, flips its alt mode; Escape closes the
                // overlay only while no capture is running.
                if (e.Key == Key.Space && (e.IsDown && Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && (e.IsDown && Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))) {
                    if (!SelectionStarted) {
                        _ParentContainerWindow.SetSelectionStarted();
                        // Computed with the same Ctrl test used in the condition above.
                        bool _AltMode = (e.IsDown && Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));
                        _ParentContainerWindow.StartWindowSelection(_AltMode);
                        ResizingMode = false;
                        _ParentContainerWindow.SetActiveScreen(ScreenIndex);
                        // Tools stay hidden until the next left-button release, which sees
                        // HideControls and shows them again.
                        ToolsVisibility = Visibility.Collapsed;
                        HideControls = true;
                    } else if (WindowSelectionMode) {
                        _ParentContainerWindow.StartWindowSelection(!WindowSelectionAltMode);
                    }
                } else if (e.Key == Key.Escape && !IsCapturing) {
                    _ParentContainerWindow.CloseWindow();
                }
            }
        }

        private void Window_Deactivated(object sender, EventArgs e) {
        }

        private void Init() {
            InitWindowSize();
            // Resets the selection flags and cursor for a fresh overlay; InitWindowSize zeroes the
            // mask.
            SelectionStarted = false;
            WindowSelectionMode = false;
            SetCursor();
        }

        private void InitWindowSize() {
            // Window position and size are taken from Screen.Bounds, so the overlay covers the
            // whole monitor.
            this.Left = Screen.Bounds.Left;
            this.Top = Screen.Bounds.Top;
            this.Width = Screen.Bounds.Width;
            this.Height = Screen.Bounds.Height;
            // A zero mask means no capture area is chosen yet.
            MaskWidth = MaskHeight = MaskY = MaskX = 0;
            ToolsWindowNotify();
        }

        private void ToolsWindowNotify(ScrollingScreenshotWindowContainer.ToolsNotificationType change = ScrollingScreenshotWindowContainer.ToolsNotificationType.None) {
            _ParentContainerWindow.ToolsWindowNotify(change);
        }

        /// <summary>
        /// Setup runs only on the first entry: the mask is widened to the whole window until the
        /// first timer tick snaps it to a window, and any previous timer is stopped and replaced.
        /// Later calls only update the alt flag.
        /// </summary>
        public void StartWindowSelection(Boolean altAction = false) {
            WindowSelectionAltMode = altAction;
            if (!WindowSelectionMode) {
                WindowSelectionMode = true;
                MaskX = 0;
                MaskY = 0;
                MaskWidth = this.Width;
                MaskHeight = this.Height;
                SetCursor(ScrollingScreenshotWindowContainer.CurType.WindowSelection);
                WindowSelectionTimer?.Stop();
                WindowSelectionTimer = new DispatcherTimer();
                WindowSelectionTimer.Tick += new EventHandler(WindowSelectionTimer_Tick);
                // The timer runs every 100 ms, so the mask follows the cursor with at most about
                // 100 ms of lag.
                WindowSelectionTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                WindowSelectionTimer.Start();
                WindowsServices.transparent = false;
            }
        }

        /// <summary>
        /// The timer is stopped and unhooked but kept, so a later StartWindowSelection can still
        /// stop it before making a new one.
        /// </summary>
        public void StopWindowSelection() {
            WindowSelectionMode = false;
            this.InvalidateVisual();
            SetCursor();
            if (WindowSelectionTimer != null) {
                WindowSelectionTimer.Stop();
                WindowSelectionTimer.Tick -= new EventHandler(WindowSelectionTimer_Tick);
            }
        }

        private IntPtr windowhWnd { get; set; }

        /// <summary>
        /// Snaps the mask to the window under the cursor while the cursor is on this window's
        /// monitor; otherwise the mask is cleared so only one screen shows a highlight.
        /// </summary>
        private void WindowSelectionTimer_Tick(object sender, EventArgs e) {
            NativeMethods.GetCursorPos(out NativeMethods.POINT pt);
            // GetCursorPos returns physical pixels, so the test uses BoundsReal rather than the
            // scaled bounds.
            if (pt.x >= Screen.BoundsReal.Left && pt.x <= Screen.BoundsReal.Right && pt.y >= Screen.BoundsReal.Top && pt.y <= Screen.BoundsReal.Bottom) {
                Console.WriteLine(Screen.Name + " screen");
                // The overlay is made transparent only around the hit test and restored right
                // after, so WindowFromPoint can reach the window beneath the overlay.
                ChangeWindowsTransparency(true);
                IntPtr hWndUnderCursor = NativeMethods.WindowFromPoint(pt);
                ChangeWindowsTransparency(false);
                if (hWndUnderCursor != IntPtr.Zero) {
                    this.windowhWnd = hWndUnderCursor;
                    NativeMethods.RECT rc = NativeMethods.GetWindowRectangle(this.windowhWnd);
                    // Converts the window rectangle to the scaled units of BoundsScaled; for
                    // example, with ScaleX 1.5 a left edge of 300 becomes 200.
                    rc.Left = (int)(rc.Left / Screen.ScaleX);
                    rc.Top = (int)(rc.Top / Screen.ScaleY);
                    rc.Right = (int)(rc.Right / Screen.ScaleX);
                    rc.Bottom = (int)(rc.Bottom / Screen.ScaleY);
                    // Clamps the rectangle to the monitor. The right and bottom checks simply
                    // compare rc.Right and rc.Bottom with the screen edges.
                    if (rc.Left < Screen.BoundsScaled.Left) {
                        rc.Left = Screen.BoundsScaled.Left;
                    }
                    if (rc.Top < Screen.BoundsScaled.Top) {
                        rc.Top = Screen.BoundsScaled.Top;
                    }
                    if (rc.Left + (rc.Right - rc.Left) > Screen.BoundsScaled.Right) {
                        rc.Right = Screen.BoundsScaled.Right;
                    }
                    if (rc.Top + (rc.Bottom - rc.Top) > Screen.BoundsScaled.Bottom) {
                        rc.Bottom = Screen.BoundsScaled.Bottom;
                    }
                    string ActiveWindowTitle = NativeMethods.GetWindowText(this.windowhWnd);
                    double rcWidth = (rc.Right - rc.Left);
                    double rcHeight = (rc.Bottom - rc.Top);
                    Console.WriteLine("ActiveWindowTitle::: " + ActiveWindowTitle + " " + pt.x + "/" + pt.y + " - " + rc.Left + "/" + rc.Top + " - " + rcWidth + "/" + rcHeight);
                    _startPos = new Point(rc.Left, rc.Top);

                    // The mask is relative to this monitor; for example, BoundsScaled.Left 1920
                    // and rc.Left 2020 give MaskX 100.
                    double X = Math.Abs(Screen.BoundsScaled.Left - (_startPos.X));
                    double Y = Math.Abs(Screen.BoundsScaled.Top - (_startPos.Y));
                    double W = Math.Abs(rc.Right - rc.Left);
                    double H = Math.Abs(rc.Bottom - rc.Top);

                    bool isTaskbar = false;
                    try {
                        // If the rectangle's top-left equals the taskbar position (scaled and
                        // offset by the monitor origin), the whole screen is selected instead. Any
                        // failure while reading the taskbar info is ignored and counts as "not the
                        // taskbar".
                        Helpers.WindowPositioning.TaskBarInfo tbi = Helpers.WindowPositioning.GetTaskBarInfo();
                        if (Screen.BoundsScaled.Left + (tbi.Position.X / Screen.ScaleX) == rc.Left) {
                            if (Screen.BoundsScaled.Top + (tbi.Position.Y / Screen.ScaleY) == rc.Top) {
                                isTaskbar = true;
                            }
                        }
                    } catch (Exception) {
                    }

                    if (!isTaskbar) {
                        MaskX = X;
                        MaskY = Y;
                        MaskWidth = W;
                        MaskHeight = H;
                    } else {
                        MaskX = 0;
                        MaskY = 0;
                        MaskWidth = Screen.BoundsScaled.Width;
                        MaskHeight = Screen.BoundsScaled.Height;
                    }
                    _lastMousePosition.x = pt.x;
                    _lastMousePosition.y = pt.y;
                }
            } else {
                MaskX = 0;
                MaskY = 0;
                MaskWidth = 0;
                MaskHeight = 0;
            }
        }

        /// <summary>
        /// Changes the overlay's transparency only when the requested state differs from the
        /// tracked one, so balanced and repeated calls are cheap.
        /// </summary>
        private void ChangeWindowsTransparency(bool makeItTransparent) {
            if (makeItTransparent) {
                if (!transparent) {
                    transparent = true;
                    WindowsServices.MakeTransparent(new WindowInteropHelper(this).Handle);
                }
            } else {
                if (transparent) {
                    transparent = false;
                    WindowsServices.RemoveTransparent(new WindowInteropHelper(this).Handle);
                }

            }
        }

        /// <summary>
        /// Acts as a toggle: it starts recording when idle and otherwise stops, saving the result
        /// unless restart is true. The capture loop also calls it to end a capture.
        /// </summary>
        public void StartCaptureClick(object sender, RoutedEventArgs e, bool restart = false) {
            if (!IsCapturing) {
                StartRecording();
            } else {
                StopRecording(restart);
            }
        }

        /// <summary>
        /// Does nothing when no capture is running; otherwise stops and discards the current result
        /// so capturing can begin again.
        /// </summary>
        public void RestartCapture() {
            if (!IsCapturing) {
                return;
            }
            StopRecording(true);
        }

        /// <summary>
        /// The container and toolbox are told first, then the overlay becomes transparent, then the
        /// async capture loop starts and is not awaited.
        /// </summary>
        private void StartRecording() {
            _ParentContainerWindow.RecordingStarted(true);
            _ParentContainerWindow.toolbox.IsCapturing = true;
            ChangeWindowsTransparency(true);
            StartCapturingImages();
        }

        /// <summary>
        /// StopCapturingImages clears IsCapturing, so the loop ends at its next check. On restart,
        /// the joined image and auto-scroll state are reset; otherwise the image is saved under a
        /// generated name, handed on for annotation, and the overlay closes.
        /// </summary>
        void StopRecording(bool restart = false) {
            StopCapturingImages();
            _ParentContainerWindow.RecordingStarted(false);
            _ParentContainerWindow.toolbox.IsCapturing = false;
            ChangeWindowsTransparency(false);
            CapturePreview.Source = null;
            if (restart) {
                JoinedBitmap?.Dispose();
                JoinedBitmap = null;
                WaitingToMoveMouseInside = false;
                IsAutoScroll = false;
                _ParentContainerWindow.toolbox.IsAutoScroll = false;
                _ParentContainerWindow.toolbox.Restarted();
            } else {
                filename = JSHelperFuncs.GetScreenshotName();
                Console.WriteLine("Saved at " + filename);
                JSBitmapHelper.SaveBitmap(filename, JoinedBitmap);
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.AnnotateImage, filename));
                _ParentContainerWindow.CloseWindow();
            }
        }

        /// <summary>
        /// The window is marked as protected for the whole capture, and StopCapturingImages unmarks
        /// it. This method does not set IsCapturing itself, so if it is false on entry the loop
        /// ends at once and the finally block keeps it false.
        /// </summary>
        public async Task StartCapturingImages() {
            NativeMethods.ProtectWindow(new WindowInteropHelper(this).Handle, true);
            try {
                JoinedBitmap = null;
                bool IsFirstFrame = true;
                int AutoScrollIterations = 0;
                int BaseLeft = this.Screen.BoundsReal.Left;
                int BaseTop = this.Screen.BoundsReal.Top;
                // Mask converted to physical pixels once, before the loop; for example,
                // BoundsReal.Left 0, MaskX 100 and ScaleX 1.5 give left 150, and MaskWidth 400
                // gives width 600. Changes to the mask during capture are not picked up.
                double left = BaseLeft + MaskX * Screen.ScaleX;
                double top = BaseTop + MaskY * Screen.ScaleY;
                double width = MaskWidth * Screen.ScaleX;
                double height = MaskHeight * Screen.ScaleY;
                double last_width = 0;
                double last_height = 0;
                ScrollCaptureHelper.InitJoin();
                // footer stays -1, so CombineImages always gets 0 as its third argument.
                int footer = -1;
                bool PreviewWithInCaptureArea = true;
                CapturePreviewContainer.Visibility = Visibility.Collapsed;
                while (IsCapturing) {
                    Bitmap newFrame = JSBitmapHelper.GetScreenRect(new Rect(left, top, width, height));

                    Stopwatch timer = Stopwatch.StartNew();

                    // Merging runs on a thread-pool thread so the UI stays responsive; the result
                    // replaces JoinedBitmap before the preview reads it.
                    JoinedBitmap = await Task.Run(() => ScrollCaptureHelper.CombineImages(JoinedBitmap, newFrame, footer >= 0 ? footer : 0));

                    // Any change in the joined size means the last scroll brought new content, so
                    // the count of scrolls without growth goes back to zero.
                    if (JoinedBitmap.Width != last_width || JoinedBitmap.Height != last_height) {
                        AutoScrollIterations = 0;
                        last_width = JoinedBitmap.Width;
                        last_height = JoinedBitmap.Height;
                    }

                    // Preview and stop checks run on the UI thread, and the loop waits for them
                    // before it goes on.
                    await Dispatcher.BeginInvoke(new Action(() => {
                        double ScrolImageBottomOffset = 10;

                        // The preview width is based on 100 units and its height on the mask's
                        // bottom edge minus the 10-unit offset, both scaled by Dpi. The negative
                        // top margin equal to the preview height moves the container up by its own
                        // height.
                        CapturePreview.Source = JSBitmapHelper.ConvertBitmapToResizedBitmapImage(JoinedBitmap, (int)(Dpi.X * 100), (int)(Dpi.Y * (MaskHeight2 + MaskY - ScrolImageBottomOffset)));
                        CapturePreview.Width = CapturePreview.Source.Width;
                        double MaxHeight = CapturePreview.Source.Height;
                        CapturePreviewContainer.Margin = new Thickness(0, -MaxHeight, 0, 0);
                        // Placement is chosen once: to the right of the mask if it fits inside
                        // backgroundPath, else to the left, else inside the mask's right edge. In
                        // that last case it is hidden when the system cannot keep windows out of
                        // screen captures, because it would be recorded.
                        if (IsFirstFrame) {
                            CapturePreviewContainer.Visibility = Visibility.Visible;
                            if (MaskX + MaskWidth2 + ScrolImageBottomOffset + CapturePreviewContainer.Width < backgroundPath.ActualWidth) {
                                Canvas.SetLeft(CapturePreviewContainer, MaskX + MaskWidth2 + ScrolImageBottomOffset);
                                CapturePreview.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                            } else if (MaskX - ScrolImageBottomOffset - CapturePreviewContainer.Width > 0) {
                                Canvas.SetLeft(CapturePreviewContainer, MaskX - CapturePreviewContainer.Width - ScrolImageBottomOffset);
                                CapturePreview.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                            } else {
                                Canvas.SetLeft(CapturePreviewContainer, MaskX + MaskWidth2 - CapturePreviewContainer.Width - ScrolImageBottomOffset);
                                CapturePreview.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                                if (!NativeMethods.IsWDAExcludeFromCaptureSupported()) {
                                    PreviewWithInCaptureArea = false;
                                    CapturePreviewContainer.Visibility = Visibility.Collapsed;
                                }
                            }
                            IsFirstFrame = false;
                        }
                        // Once the joined image covers more than 30 times the screen's area,
                        // capture stops, the image is saved and a limit notification is shown. For
                        // example, on a 1920x1080 bounds that is about 62.2 million pixels.
                        if (JoinedBitmap.Height * JoinedBitmap.Width > Screen.Bounds.Height * Screen.Bounds.Width * 30) {
                            StartCaptureClick(null, null);
                            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.ScrollingCaptureLimitError)));
                        }
                        // Three wheel scrolls in a row without the joined image growing mean the
                        // end of the content was reached, so capture stops and saves.
                        if (AutoScrollIterations >= 3) {
                            StartCaptureClick(null, null);
                        }
                    }));

                    newFrame.Dispose();
                    newFrame = null;

                    // Recording may have been stopped in the UI callback above; the loop exits
                    // before it scrolls again.
                    if (!IsCapturing) {
                        break;
                    }

                    if (IsAutoScroll) {
                        NativeMethods.GetCursorPos(out NativeMethods.POINT pos);
                        // The cursor is converted from physical pixels to mask units so it can be
                        // compared with the mask.
                        pos.x = (int)((pos.x - BaseLeft) / Screen.ScaleX);
                        pos.y = (int)((pos.y - BaseTop) / Screen.ScaleY);
                        if (pos.x >= MaskX && pos.x <= MaskX + MaskWidth && pos.y >= MaskY && pos.y <= MaskY + MaskHeight) {
                            WaitingToMoveMouseInside = false;
                            // -240 is two standard wheel notches of 120 each; a negative value
                            // scrolls the content down.
                            InputHelper.SendMouseWheel(-240);
                            AutoScrollIterations++;
                        } else if (NativeMethods.IsWDAExcludeFromCaptureSupported()) {
                            WaitingToMoveMouseInside = true;
                        }
                    } else {
                        WaitingToMoveMouseInside = false;
                    }

                    // Keeps each iteration at about 300 ms; for example, if the work took 120 ms
                    // the loop waits 180 ms, and if it took 300 ms or more it goes on at once.
                    int sleepTime = 300 - (int)timer.ElapsedMilliseconds;
                    if (sleepTime > 0) {
                        await Task.Delay(sleepTime);
                    }
                }
            } finally {
                IsCapturing = false;
            }
        }

        /// <summary>
        /// Only clears the flag; the running loop notices it at its next check rather than being
        /// cancelled.
        /// </summary>
        public void StopCapturingImages() {
            NativeMethods.ProtectWindow(new WindowInteropHelper(this).Handle, false);
            IsCapturing = false;
        }

        /// <summary>
        /// Minimum capture area in window units; smaller drags and window snaps are enlarged to
        /// this size.
        /// </summary>
        int CaptureSpaceMinWidth => 200;
        int CaptureSpaceMinHeight => 200;

        #region PreviewMouse
        /// <summary>
        /// Tools are hidden when the press lands on the overlay itself, a Path, or a corner image.
        /// A press on the dimmed background, or any press before a selection exists, starts a new
        /// rectangle; otherwise the grabbed corner or body decides how the next moves change the
        /// mask.
        /// </summary>
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.Source.GetType() == typeof(ScrollingScreenshotWindow) || e.Source.GetType() == typeof(Path) || (e.Source.GetType() == typeof(Image) && ((Image)e.Source).Tag != null && ((Image)e.Source).Tag.ToString() == "CornerImage")) {
                ToolsVisibility = Visibility.Collapsed;
                HideControls = true;
            }
            if (backgroundPath.IsMouseOver || !SelectionStarted) {
                _ParentContainerWindow.SetSelectionStarted();
                _startPos = Mouse.GetPosition(this);
                DragMode = true;
                ResizingMode = true;
            } else {
                MoveMode = true;
                if (topLeftCorner.IsMouseOver) {
                    currentHitType = ScrollingScreenshotWindowContainer.HitType.UL;
                    ResizingMode = true;
                } else if (topRightCorner.IsMouseOver) {
                    currentHitType = ScrollingScreenshotWindowContainer.HitType.UR;
                    ResizingMode = true;
                } else if (bottomLeftCorner.IsMouseOver) {
                    currentHitType = ScrollingScreenshotWindowContainer.HitType.LL;
                    ResizingMode = true;
                } else if (bottomRightCorner.IsMouseOver) {
                    currentHitType = ScrollingScreenshotWindowContainer.HitType.LR;
                    ResizingMode = true;
                } else if (IsMouseOverCaptureArea(Mouse.GetPosition(this))) {
                    currentHitType = ScrollingScreenshotWindowContainer.HitType.Body;
                } else {
                    ResizingMode = false;
                    MoveMode = false;
                    currentHitType = ScrollingScreenshotWindowContainer.HitType.None;
                }
                LastPoint = Mouse.GetPosition(this);
            }
        }

        /// <summary>
        /// Edges count as inside; for example, with MaskX 100 and MaskWidth 200, X values from 100
        /// to 300 inclusive hit.
        /// </summary>
        private bool IsMouseOverCaptureArea(Point position) {
            try {
                double Width = MaskWidth;
                double Height = MaskHeight;
                double Left = MaskX;
                double Top = MaskY;
                if (position.X >= Left && (position.X <= Left + Width) && (position.Y >= Top) && (position.Y <= Top + Height)) {
                    return true;
                }
            } catch (Exception) {
            }
            return false;
        }

        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Finishes a new rectangle. A click without real movement (mask at most 2 by 2) places
            // the origin at the click point, and each side at or below 200 is set to 200 and moved
            // back inside the window if it would stick out.
            if (DragMode) {
                DragMode = false;
                Point screenPoint = Mouse.GetPosition(this);
                Point newPoint = this.PointToScreen(screenPoint);
                _startPos = this.PointToScreen(_startPos);
                double Width = MaskWidth;
                double Height = MaskHeight;
                if (Height <= 2) {
                    if (Width <= 2) {
                        MaskX = screenPoint.X;
                        MaskY = screenPoint.Y;
                    }
                }
                if (Width <= CaptureSpaceMinWidth) {
                    newPoint.X = _startPos.X + CaptureSpaceMinWidth;
                    MaskWidth = CaptureSpaceMinWidth;
                    // For example, MaskX 1800 with a window width of 1920 gives 1800 + 200 > 1920,
                    // so MaskX becomes 1720.
                    if (MaskX + MaskWidth > this.Width) {
                        MaskX = this.Width - MaskWidth;
                    }
                }
                if (Height <= CaptureSpaceMinHeight) {
                    newPoint.Y = _startPos.X + CaptureSpaceMinHeight;
                    MaskHeight = CaptureSpaceMinHeight;
                    if (MaskY + MaskHeight > this.Height) {
                        MaskY = this.Height - MaskHeight;
                    }
                }
                _ParentContainerWindow.SetActiveScreen(ScreenIndex);
                _ParentContainerWindow.SetSelectionCompleted();
                // Samples a physical point 10 pixels inside the mask's top-left corner to find and
                // log the window that will be captured.
                NativeMethods.POINT windowFromPoint = new NativeMethods.POINT() { x = Screen.BoundsReal.Left + (int)(MaskX * Screen.ScaleX) + 10, y = Screen.BoundsReal.Top + (int)(MaskY * Screen.ScaleY) + 10 };
                ChangeWindowsTransparency(true);
                windowhWnd = NativeMethods.WindowFromPoint(windowFromPoint);
                ChangeWindowsTransparency(false);
                if (windowhWnd != IntPtr.Zero) {
                    string ActiveWindowTitle = NativeMethods.GetWindowText(windowhWnd);
                    Console.WriteLine("ActiveWindowTitle::: " + ActiveWindowTitle + " at " + windowFromPoint.x + "/" + windowFromPoint.y);
                }
            } else if (MoveMode) {
                MoveMode = false;
                Point newPoint = Mouse.GetPosition(this);
                double offsetX = newPoint.X - LastPoint.X;
                double offsetY = newPoint.Y - LastPoint.Y;
                double newX = MaskX;
                double newY = MaskY;
                double newWidth = MaskWidth;
                double newHeight = MaskHeight;

                newX += offsetX; newY += offsetY;
                // Compares against the window's own Left and Top properties, as the move handler
                // also does.
                bool IsX = newX > Left;
                bool IsY = newY > Top;
                bool ScreenX = (newX + newWidth) < this.ActualWidth;
                bool ScreenY = (newY + newHeight) < this.ActualHeight;
                if (IsX && ScreenX) {
                    MaskX = newX;
                }
                if (IsY && ScreenY) {
                    MaskY = newY;
                }
                LastPoint = newPoint;
                if (WindowSelectionMode) {
                    _ParentContainerWindow.StopWindowSelection();
                    if (windowhWnd != IntPtr.Zero) {
                        NativeMethods.SetForegroundWindow(windowhWnd);
                        NativeMethods.SetForegroundWindow((new WindowInteropHelper(_ParentContainerWindow.toolbox).Handle));
                    }
                    if (MaskWidth < CaptureSpaceMinWidth || MaskHeight < CaptureSpaceMinHeight) {
                        if (MaskWidth < CaptureSpaceMinWidth) {
                            MaskWidth = CaptureSpaceMinWidth;
                        }
                        if (MaskHeight < CaptureSpaceMinHeight) {
                            MaskHeight = CaptureSpaceMinHeight;
                        }
                        if (MaskX + MaskWidth > this.Width) {
                            MaskX = this.Width - MaskWidth;
                        }
                        if (MaskY + MaskHeight > this.Height) {
                            MaskY = this.Height - MaskHeight;
                        }
                    }
                }
                _ParentContainerWindow.SetActiveScreen(ScreenIndex);
                _ParentContainerWindow.SetSelectionCompleted();
            }
            // Shows again the toolbox hidden on mouse down and asks the container to reposition it
            // for full screen.
            if (HideControls) {
                ToolsVisibility = Visibility.Visible;
                ToolsWindowNotify(ScrollingScreenshotWindowContainer.ToolsNotificationType.SetToFullScreen);
                HideControls = false;
            }
            ResizingMode = false;
        }

        /// <summary>
        /// Mask edits happen only while no capture is running, because the capture loop reads the
        /// mask when it starts.
        /// </summary>
        private void Window_PreviewMouseMove(object sender, MouseEventArgs e) {
            if (!IsCapturing) {
                if (DragMode) {
                    // The rectangle is rebuilt from _startPos and the cursor on every move, so
                    // dragging up or left gives a positive size with the origin moved back.
                    MaskX = _startPos.X;
                    MaskY = _startPos.Y;
                    Point currentPosition = Mouse.GetPosition(this);
                    if (Math.Abs(currentPosition.X - _startPos.X) > 0.000001) {
                        if (currentPosition.X >= _startPos.X) {
                            MaskWidth = Math.Abs(currentPosition.X - _startPos.X);
                            // An odd width is rounded up by one; for example, 101 becomes 102.
                            // Height is not rounded.
                            if (MaskWidth % 2 != 0) {
                                MaskWidth++;
                            }
                        } else if (currentPosition.X < _startPos.X) {
                            MaskWidth = Math.Abs(currentPosition.X - _startPos.X);
                            if (MaskWidth % 2 != 0) {
                                MaskWidth++;
                            }
                            MaskX = _startPos.X - MaskWidth;
                        }
                    }
                    if (Math.Abs(currentPosition.Y - _startPos.Y) > 0.000001) {
                        if (currentPosition.Y >= _startPos.Y) {
                            MaskHeight = Math.Abs(currentPosition.Y - _startPos.Y);
                            return;
                        } else {
                            if (currentPosition.Y < _startPos.Y) {
                                MaskHeight = Math.Abs(currentPosition.Y - _startPos.Y);
                                MaskY = _startPos.Y - MaskHeight;
                                return;
                            }
                        }
                    }
                } else if (MoveMode) {
                    Point newPoint = Mouse.GetPosition(this);
                    double offsetX = newPoint.X - LastPoint.X;
                    double offsetY = newPoint.Y - LastPoint.Y;
                    double newX = MaskX;
                    double newY = MaskY;
                    double newWidth = MaskWidth;
                    double newHeight = MaskHeight;
                    // Body moves the whole mask; each corner changes width and height by the
                    // offset, with the sign set by which edges it owns. The left or top edge moves
                    // only while the new size stays above the minimum.
                    switch (currentHitType) {
                        case ScrollingScreenshotWindowContainer.HitType.Body:
                            newX += offsetX;
                            newY += offsetY;
                            break;
                        case ScrollingScreenshotWindowContainer.HitType.UL:
                            newWidth -= offsetX;
                            // For example, dragging UL 10 units right on a 300-wide mask gives
                            // width 290 and moves X right by 10.
                            newHeight -= offsetY;
                            if (newWidth > CaptureSpaceMinWidth) {
                                newX += offsetX;
                            }
                            if (newHeight > CaptureSpaceMinHeight) {
                                newY += offsetY;
                            }
                            break;
                        case ScrollingScreenshotWindowContainer.HitType.UR:
                            newWidth += offsetX;
                            newHeight -= offsetY;
                            if (newHeight > CaptureSpaceMinHeight) {
                                newY += offsetY;
                            }
                            break;
                        case ScrollingScreenshotWindowContainer.HitType.LR:
                            newWidth += offsetX;
                            newHeight += offsetY;
                            break;
                        case ScrollingScreenshotWindowContainer.HitType.LL:
                            newWidth -= offsetX;
                            newHeight += offsetY;
                            if (newWidth > CaptureSpaceMinWidth) {
                                newX += offsetX;
                            }
                            break;
                    }
                    if (newWidth > 0 && newHeight > 0) {
                        bool isX = newX > Left;
                        bool isY = newY > Top;
                        bool screenX = (newX + newWidth) < this.ActualWidth;
                        bool screenY = newY + newHeight < this.ActualHeight;
                        // If the new rectangle would cross the right or bottom window edge, both
                        // flags are cleared, so nothing is applied on this move.
                        if (!screenX || !screenY) {
                            screenX = screenY = false;
                        }
                        // With a non-zero window Left, this reduces to newX > 0; the same holds
                        // for Top.
                        if (Left != 0) {
                            isX = newX > (Left - Left);
                        }
                        if (Top != 0) {
                            isY = newY > (Top - Top);
                        }
                        if (isX && screenX) {
                            MaskX = newX;
                        }
                        if (isY && screenY) {
                            MaskY = newY;
                        }
                        // Size changes below or at the minimum are dropped, which keeps the mask
                        // at least 200 by 200 while dragging corners.
                        if (newWidth > CaptureSpaceMinWidth && screenX) {
                            MaskWidth = newWidth;
                        }
                        if (newHeight > CaptureSpaceMinHeight && screenY) {
                            MaskHeight = newHeight;
                        }
                        // LastPoint moves on only when a positive size was computed, so rejected
                        // moves add up into the next offset.
                        LastPoint = newPoint;
                    }
                }
            }
        }
        #endregion
    }
}
