using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Helpers.ScreenCapture;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Dalriria.UI.Controls;
using Dalriria.UI.UIHelper;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using HitType = Dalriria.UI.ScreencastWindowContainer.HitType;
using ToolsNotificationType = Dalriria.UI.ScreencastWindowContainer.ToolsNotificationType;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Dalriria.UI
{
    /// <summary>
    /// The overlay over one screen while a recording is set up and made. The container makes one
    /// per screen. The mask (MaskX, MaskY, MaskWidth, MaskHeight) is the chosen area in this
    /// window's units, relative to its top-left corner; the toolbox, webcam and notes windows
    /// read it from here. The recording itself runs in ScreenCaptureController; this window
    /// starts it, pauses, resumes and stops it, and follows the app state it reports.
    /// </summary>
    public partial class ScreencastWindow : Window
    {
        private const int CaptureSpaceMinWidth = 200;
        private const int CaptureSpaceMinHeight = 200;
        private const int BlurAreaMinSize = 50;
        private const int HandleSize = 10;
        private const int CountdownSeconds = 3;
        private const int VK_LBUTTON = 0x01;
        private const int VK_RBUTTON = 0x02;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        public static readonly DependencyProperty MaskXProperty = Register("MaskX", 0.0);
        public static readonly DependencyProperty MaskYProperty = Register("MaskY", 0.0);
        public static readonly DependencyProperty MaskWidthProperty = Register("MaskWidth", 0.0);
        public static readonly DependencyProperty MaskHeightProperty = Register("MaskHeight", 0.0);
        public static readonly DependencyProperty SelectionStartedProperty = Register("SelectionStarted", false);
        public static readonly DependencyProperty SelectionCompletedProperty = Register("SelectionCompleted", false);
        public static readonly DependencyProperty IsActiveScreenProperty = Register("IsActiveScreen", false);
        public static readonly DependencyProperty RecordingStartedProperty = Register("RecordingStarted", false);
        public static readonly DependencyProperty WindowSelectionModeProperty = Register("WindowSelectionMode", false);
        public static readonly DependencyProperty ResizingModeProperty = Register("ResizingMode", false);
        public static readonly DependencyProperty FullscreenModeProperty = Register("FullscreenMode", false);
        public static readonly DependencyProperty DrawModeProperty = Register("DrawMode", false);
        public static readonly DependencyProperty BlurModeProperty = Register("BlurMode", false);

        public ScreencastWindowContainer _ParentContainerWindow;

        private readonly WindowsServices _windowsServices = new WindowsServices();
        private readonly List<BlurAreaControl> _blurAreas = new List<BlurAreaControl>();
        private readonly Random _random = new Random();
        private bool _initialized;
        private int _screenIndex;
        private JSApplicationState _appState;
        private bool _windowSelectionAltMode;
        private DispatcherTimer _windowSelectionTimer;
        private DispatcherTimer _countdownTimer;
        private int _countdownValue;
        private DispatcherTimer _clickTimer;
        private bool _mouseWasDown;
        private bool _timerHandlerAdded;
        private bool _captureMouseClicks;
        private bool _flipWebCam;
        private Rect _regionBeforeFullscreen = Rect.Empty;

        // Mouse work in progress: a new selection, a move or resize, a drawing or a blur area.
        private bool _dragMode;
        private bool _moveMode;
        private bool _drawing;
        private bool _blurDragging;
        private HitType _currentHitType = HitType.None;
        private Point _startPos;
        private Point _lastPoint;
        private Shape _currentShape;
        private int _badgeNumber;

        public ScreencastWindow(ScreencastWindowContainer ParentContainerWindow)
        {
            InitializeComponent();
            _ParentContainerWindow = ParentContainerWindow;
            _initialized = true;
        }

        private static DependencyProperty Register<T>(string name, T defaultValue)
        {
            return DependencyProperty.Register(name, typeof(T), typeof(ScreencastWindow), new PropertyMetadata(defaultValue, OnOverlayPropertyChanged));
        }

        private static void OnOverlayPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ScreencastWindow)d).UpdateOverlay();
        }

        #region Properties

        public double MaskX { get => (double)GetValue(MaskXProperty); set => SetValue(MaskXProperty, value); }
        public double MaskY { get => (double)GetValue(MaskYProperty); set => SetValue(MaskYProperty, value); }
        public double MaskWidth { get => (double)GetValue(MaskWidthProperty); set => SetValue(MaskWidthProperty, value); }
        public double MaskHeight { get => (double)GetValue(MaskHeightProperty); set => SetValue(MaskHeightProperty, value); }
        public bool SelectionStarted { get => (bool)GetValue(SelectionStartedProperty); set => SetValue(SelectionStartedProperty, value); }
        public bool SelectionCompleted { get => (bool)GetValue(SelectionCompletedProperty); set => SetValue(SelectionCompletedProperty, value); }
        public bool IsActiveScreen { get => (bool)GetValue(IsActiveScreenProperty); set => SetValue(IsActiveScreenProperty, value); }
        public bool WindowSelectionMode { get => (bool)GetValue(WindowSelectionModeProperty); set => SetValue(WindowSelectionModeProperty, value); }
        public bool ResizingMode { get => (bool)GetValue(ResizingModeProperty); set => SetValue(ResizingModeProperty, value); }
        public bool FullscreenMode { get => (bool)GetValue(FullscreenModeProperty); set => SetValue(FullscreenModeProperty, value); }
        public bool BlurMode { get => (bool)GetValue(BlurModeProperty); private set => SetValue(BlurModeProperty, value); }

        /// <summary>
        /// Set on every window by the container once the recorder runs (and cleared when it
        /// stops): the area is then fixed and the overlay lets the mouse through.
        /// </summary>
        public bool RecordingStarted { get => (bool)GetValue(RecordingStartedProperty); set => SetValue(RecordingStartedProperty, value); }

        /// <summary>
        /// Drawing on the recorded area; leaving draw mode clears what was drawn.
        /// </summary>
        public bool DrawMode
        {
            get => (bool)GetValue(DrawModeProperty);
            set
            {
                SetValue(DrawModeProperty, value);
                if (!value)
                {
                    DrawCanvas.Children.Clear();
                }
                SetCursor(value ? ScreencastWindowContainer.CurType.Draw : ScreencastWindowContainer.CurType.Default);
            }
        }

        public int ScreenIndex
        {
            get { return _screenIndex; }
            // The container's Screens must be filled before this is set; SetupScreencastWindow
            // reads the bounds of Screen.
            set
            {
                _screenIndex = value;
                Screen = _ParentContainerWindow.Screens[value];
                IsActiveScreen = _ParentContainerWindow.ActiveScreenIndex == value;
            }
        }

        public string ScreenName { get; set; }
        public CustomScreen Screen { get; set; }
        public bool IsRestarting { get; set; }

        /// <summary>
        /// The app state as the container passes it on. The recording flags switch the overlays
        /// between setting up and recording; the toolbox is told of every change.
        /// </summary>
        public JSApplicationState AppState
        {
            get { return _appState; }
            set
            {
                _appState = value;
                bool recording = value.HasOneOfFlags(JSApplicationState.Recording, JSApplicationState.RecordingPaused);
                if (recording != RecordingStarted)
                {
                    OnRecordingStateChanged(recording);
                }
                ToolsWindowNotify(ToolsNotificationType.AppState);
            }
        }

        /// <summary>
        /// True from the start of the countdown until the recording has stopped, paused included.
        /// </summary>
        public bool IsRecording
        {
            get { return _countdownTimer != null || AppState.HasOneOfFlags(JSApplicationState.Recording, JSApplicationState.RecordingPaused); }
        }

        /// <summary>
        /// The native recorder (Dalriria.Recorder.exe) is used unless the preferences chose ffmpeg.
        /// </summary>
        public bool IsNativeRecording
        {
            get { return Settings.Default.RecorderChoice.StartsWith("native"); }
        }

        /// <summary>
        /// 0 screen, 1 GIF, 2 audio: the index the toolboxes use for the container's capture type.
        /// </summary>
        public int CaptureTypeIndex
        {
            get { return IsCaptureType(RecordingTypes.Gif) ? 1 : IsCaptureType(RecordingTypes.Audio) ? 2 : 0; }
            set { _ParentContainerWindow.CaptureType = value == 1 ? RecordingTypes.Gif : value == 2 ? RecordingTypes.Audio : RecordingTypes.Video; }
        }

        public TimeSpan TimeCountDown { get; set; }

        public bool RecordAudio { get; set; } = true;
        public bool RecordMicAudio { get; set; } = true;
        public bool RecordSystemAudio { get; set; } = Settings.Default.UseSystemAudio;
        public string SelectedAudioSource { get; set; } = "";
        public string StereoMixDeviceName { get; set; } = "";
        public bool CaptureMouseVisibility { get; set; } = true;
        public string CaptureMouseClicksColor { get; set; } = "yellow";

        /// <summary>
        /// Click highlighting: switching it during a recording starts or stops the highlights.
        /// </summary>
        public bool CaptureMouseClicks
        {
            get { return _captureMouseClicks; }
            set
            {
                _captureMouseClicks = value;
                UpdateClickTimer();
            }
        }

        public ShapeType SelectedShape { get; set; } = ShapeType.Pencil;
        public SolidColorBrush DrawColor { get; set; } = (SolidColorBrush)new BrushConverter().ConvertFrom("#fef333");
        public Stroke SelectedThickness { get; set; } = Stroke.Medium;

        // The webcam choices belong to the container, which opens and closes the webcam window.
        public bool RecordWebCam
        {
            get { return _ParentContainerWindow.RecordWebCam; }
            set { _ParentContainerWindow.RecordWebCam = value; }
        }

        public string SelectedWebCamSource
        {
            get { return _ParentContainerWindow.SelectedWebCamSource; }
            set { _ParentContainerWindow.SelectedWebCamSource = value; }
        }

        public string WebCamSelectedSize
        {
            get { return _ParentContainerWindow.WebCamSelectedSize; }
            set { _ParentContainerWindow.WebCamSelectedSize = value; }
        }

        public string WebCamSelectedPosition
        {
            get { return _ParentContainerWindow.WebCamSelectedPosition; }
            set { _ParentContainerWindow.WebCamSelectedPosition = value; }
        }

        public string WebCamSelectedStyle
        {
            get { return _ParentContainerWindow.WebCamSelectedStyle; }
            set { _ParentContainerWindow.WebCamSelectedStyle = value; }
        }

        public bool ShowSpeakerNotes
        {
            get { return _ParentContainerWindow.ShowSpeakerNotes; }
            set { _ParentContainerWindow.ShowSpeakerNotes = value; }
        }

        public Visibility WebCamVisibility { get; set; } = Visibility.Collapsed;

        public bool FlipWebCam
        {
            get { return _flipWebCam; }
            set
            {
                _flipWebCam = value;
                if (_ParentContainerWindow.WebcamWindow != null)
                {
                    _ParentContainerWindow.WebcamWindow.FlipWebCam = value;
                }
            }
        }

        /// <summary>
        /// Kept in the settings; the webcam window saves it and moves the camera to a corner.
        /// </summary>
        public bool SnapWebCam
        {
            get { return Settings.Default.ScreenCastSnapWebCam; }
            set
            {
                Settings.Default.ScreenCastSnapWebCam = value;
                if (_ParentContainerWindow.WebcamWindow != null)
                {
                    _ParentContainerWindow.WebcamWindow.SnapWebCam = value;
                }
            }
        }

        private bool IsAudioOnly
        {
            get { return IsCaptureType(RecordingTypes.Audio); }
        }

        private bool IsCaptureType(RecordingTypes type)
        {
            return _ParentContainerWindow.CaptureType == type;
        }

        #endregion

        #region Setup and closing

        /// <summary>
        /// Covers this window's screen, starts with no area chosen and hooks the input handlers.
        /// ScreenIndex must be set first.
        /// </summary>
        public void SetupScreencastWindow()
        {
            Left = Screen.Bounds.Left;
            Top = Screen.Bounds.Top;
            Width = Screen.Bounds.Width;
            Height = Screen.Bounds.Height;
            SetMask(0, 0, 0, 0);
            SelectionStarted = false;
            WindowSelectionMode = false;
            SetCursor();
            TimeCountDown = ScreenCaptureController.Instance.GetTimeSpan(_ParentContainerWindow.CaptureType);

            Loaded += ScreencastWindow_Loaded;
            KeyDown += Window_KeyDown;
            MouseLeftButtonDown += Window_MouseLeftButtonDown;
            MouseMove += Window_MouseMove;
            MouseLeftButtonUp += Window_MouseLeftButtonUp;
            Closing += Window_Closing;
        }

        /// <summary>
        /// Audio recording needs no area: the primary screen's window takes its whole screen.
        /// Otherwise, when the preferences keep the recording position, the window of the screen
        /// last recorded on brings back that area.
        /// </summary>
        private void ScreencastWindow_Loaded(object sender, RoutedEventArgs e)
        {
            NativeMethods.HideWindowFromAltTabList(new WindowInteropHelper(this).Handle);
            UpdateOverlay();

            if (IsAudioOnly)
            {
                if (ScreenIndex == Math.Max(0, _ParentContainerWindow.PrimaryScreenIndex))
                {
                    _ParentContainerWindow.SetFullScreenCapture(ScreenIndex);
                }
            }
            else if (!IsCaptureType(RecordingTypes.FullScreen) && Settings.Default.PreserveRecordingPosition && !_ParentContainerWindow.IsSelectionCompleted())
            {
                string[] lastRegion = Settings.Default.LastSelectedRegion.Split(',');
                if (lastRegion.Length == 5 && lastRegion[4] == ScreenIndex.ToString())
                {
                    _ParentContainerWindow.SetLastUsedRegion();
                    ToolsWindowNotify(ToolsNotificationType.SetToFullScreen);
                    WebCamNotify(FullscreenMode);
                }
            }
        }

        /// <summary>
        /// Called by the container for every window it tears down.
        /// </summary>
        public void CloseWindow()
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Loaded -= ScreencastWindow_Loaded;
            KeyDown -= Window_KeyDown;
            MouseLeftButtonDown -= Window_MouseLeftButtonDown;
            MouseMove -= Window_MouseMove;
            MouseLeftButtonUp -= Window_MouseLeftButtonUp;
            Closing -= Window_Closing;

            _windowSelectionTimer?.Stop();
            _clickTimer?.Stop();
            if (_countdownTimer != null)
            {
                _countdownTimer.Stop();
                _countdownTimer = null;
            }
            if (_timerHandlerAdded)
            {
                ScreenCaptureController.Instance.RemoveTimerHandler(Timer_OnTimerTicked);
                _timerHandlerAdded = false;
            }
            // Blur windows are not owned by this window, so they are closed with it.
            CloseAllBlurWindows();
        }

        #endregion

        #region Recording

        /// <summary>
        /// Record button, hotkey and webcam click. Before a recording it starts the countdown
        /// (or the recording at once when the countdown is off); a click during the countdown
        /// cancels it; during a recording it stops and uploads.
        /// </summary>
        public void RecordClick(object sender, RoutedEventArgs e)
        {
            if (_countdownTimer != null)
            {
                StopCountdown();
                return;
            }

            if (IsRecording)
            {
                JSLog.Log("Screencast - stop recording", JSLog.LogType.Recorder, JSLog.LogLevel.Trace);
                ScreenCaptureController.Instance.SetToUpload(true);
                ScreenCaptureController.Instance.Stop();
                return;
            }

            if (!SelectionCompleted || MaskWidth <= 0 || MaskHeight <= 0)
            {
                return;
            }

            IsRestarting = false;
            if (WindowSelectionMode)
            {
                _ParentContainerWindow.StopWindowSelection();
            }

            if (Settings.Default.ShowRecordingCountdown)
            {
                StartCountdown();
            }
            else
            {
                StartRecording();
            }
        }

        /// <summary>
        /// Pause button and hotkey: pauses a running recording and resumes a paused one.
        /// </summary>
        public void PauseClick(object sender, RoutedEventArgs e)
        {
            if (!AppState.HasOneOfFlags(JSApplicationState.Recording, JSApplicationState.RecordingPaused))
            {
                return;
            }

            if (AppState.HasFlag(JSApplicationState.RecordingPaused))
            {
                ScreenCaptureController.Instance.Resume();
            }
            else
            {
                ScreenCaptureController.Instance.Pause();
            }
        }

        private void StartCountdown()
        {
            _countdownValue = CountdownSeconds;
            CountdownText.Text = _countdownValue.ToString();
            JSApplicationStateHelper.UpdateStateRecordingStartCounter(true);
            SetBlurWindowsMode(BlurWindowMode.HideBackgroundOnly);

            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += CountdownTimer_Tick;
            _countdownTimer.Start();
            UpdateOverlay();
        }

        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            _countdownValue--;
            if (_countdownValue > 0)
            {
                CountdownText.Text = _countdownValue.ToString();
                return;
            }

            StopCountdown();
            StartRecording();
        }

        private void StopCountdown()
        {
            if (_countdownTimer == null)
            {
                return;
            }

            _countdownTimer.Stop();
            _countdownTimer.Tick -= CountdownTimer_Tick;
            _countdownTimer = null;
            JSApplicationStateHelper.UpdateStateRecordingStartCounter(false);
            SetBlurWindowsMode(BlurWindowMode.ShowBackgroundOnly);
            UpdateOverlay();
        }

        /// <summary>
        /// Hands the chosen area and the toolbox's choices to ScreenCaptureController. The
        /// controller reports back through the app state (Recording, RecordingPaused) and sends
        /// RecordingStopped when done.
        /// </summary>
        private void StartRecording()
        {
            if (!FullscreenMode && !IsAudioOnly)
            {
                Settings.Default.LastSelectedRegion = string.Format("{0},{1},{2},{3},{4}", (int)MaskX, (int)MaskY, (int)MaskWidth, (int)MaskHeight, ScreenIndex);
                UserData.SaveSettings(JSSettingsType.SETTINGS_LOCAL);
            }

            if (!_timerHandlerAdded)
            {
                ScreenCaptureController.Instance.AddTimerHandler(Timer_OnTimerTicked);
                _timerHandlerAdded = true;
            }

            var captureType = IsCaptureType(RecordingTypes.FullScreen) ? RecordingTypes.Video : _ParentContainerWindow.CaptureType;
            JSLog.Log("Screencast - start recording " + captureType + " on " + Screen.Name, JSLog.LogType.Recorder, JSLog.LogLevel.Trace);

            ScreenCaptureController.Instance.SetToUpload(true);
            ScreenCaptureController.Instance.Start(
                captureType,
                GetCaptureRegion(),
                Screen.Name,
                RecordMicAudio ? SelectedAudioSource : "none",
                RecordSystemAudio,
                StereoMixDeviceName,
                CaptureMouseVisibility,
                IsNativeRecording);
        }

        /// <summary>
        /// The mask in physical pixels, with an even width and height as the encoders need. The
        /// native recorder takes it relative to its screen, ffmpeg in desktop coordinates.
        /// </summary>
        private System.Drawing.Rectangle GetCaptureRegion()
        {
            int x = (int)Math.Round(MaskX * Screen.ScaleX);
            int y = (int)Math.Round(MaskY * Screen.ScaleY);
            int width = Math.Min((int)Math.Round(MaskWidth * Screen.ScaleX), Screen.BoundsReal.Width - x);
            int height = Math.Min((int)Math.Round(MaskHeight * Screen.ScaleY), Screen.BoundsReal.Height - y);
            width -= width % 2;
            height -= height % 2;

            if (!IsNativeRecording)
            {
                x += Screen.BoundsReal.Left;
                y += Screen.BoundsReal.Top;
            }
            return new System.Drawing.Rectangle(x, y, width, height);
        }

        private void Timer_OnTimerTicked(object sender, TimerEventArgs e)
        {
            TimeCountDown = e.TimeSpan;
            ToolsWindowNotify(ToolsNotificationType.TimerUpdate);
        }

        /// <summary>
        /// Follows the recorder starting or stopping: every overlay fixes or frees its area (and
        /// starts or stops click highlights), the toolbox shrinks to its recording size, and the
        /// blur areas are locked or freed.
        /// </summary>
        private void OnRecordingStateChanged(bool recording)
        {
            _ParentContainerWindow.RecordingStarted(recording);
            if (recording && _ParentContainerWindow.toolbox != null)
            {
                _ParentContainerWindow.toolbox.RecordingStarted = true;
            }
            SetBlurWindowsMode(recording ? BlurWindowMode.Recording : BlurWindowMode.NonRecording);
            UpdateBlurAreaChrome();
        }

        /// <summary>
        /// Cancel and Restart. While recording, the recording is paused and the user is asked
        /// first (the answer comes back as DiscardRecording, RestartRecording or ResumeRecording).
        /// </summary>
        public void ExitClick(bool restart = false)
        {
            if (_countdownTimer != null)
            {
                StopCountdown();
                if (restart)
                {
                    return;
                }
            }

            if (AppState.HasOneOfFlags(JSApplicationState.Recording, JSApplicationState.RecordingPaused))
            {
                if (!AppState.HasFlag(JSApplicationState.RecordingPaused))
                {
                    ScreenCaptureController.Instance.Pause();
                }
                var question = restart
                    ? new JSNotifyMessageItem("Restart recording?", "The recording so far will be deleted and a new one started.", JSMessageNames.RestartRecording)
                    : new JSNotifyMessageItem("Discard recording?", "The recording will be deleted and not uploaded.", JSMessageNames.DiscardRecording);
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, question));
                return;
            }

            // Nothing recorded yet: Restart has nothing to do, Cancel closes.
            if (!restart)
            {
                ExitClickAction(false);
            }
        }

        public void ExitClick(object sender, RoutedEventArgs e)
        {
            ExitClick();
        }

        /// <summary>
        /// Discards the recording (nothing is uploaded). With restart the overlays stay for a new
        /// take; without, the container closes everything.
        /// </summary>
        public void ExitClickAction(bool restart = false)
        {
            StopCountdown();
            IsRestarting = restart;

            if (AppState.HasOneOfFlags(JSApplicationState.Recording, JSApplicationState.RecordingPaused))
            {
                ScreenCaptureController.Instance.SetToUpload(false);
                ScreenCaptureController.Instance.Stop();
            }

            if (restart)
            {
                DrawCanvas.Children.Clear();
                _badgeNumber = 0;
                _ParentContainerWindow.toolbox?.Restarted();
            }

            _ParentContainerWindow.ExitRecording();
        }

        #endregion

        #region Area selection

        public void Child_Window_KeyDown(object sender, KeyEventArgs e)
        {
            Window_KeyDown(sender, e);
        }

        /// <summary>
        /// Escape leaves window selection, or closes when nothing is being recorded;
        /// Ctrl+Alt+Space picks a window (again to switch between a window and the control under
        /// the cursor); Enter before any selection records the full screen under the cursor.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            bool alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (key == Key.Escape)
            {
                if (WindowSelectionMode)
                {
                    _ParentContainerWindow.StopWindowSelection();
                    SetMask(0, 0, 0, 0);
                    SelectionStarted = false;
                }
                else if (!IsRecording)
                {
                    IsRestarting = false;
                    _ParentContainerWindow.CloseWindow();
                }
            }
            else if (key == Key.Space && ctrl && alt && !RecordingStarted)
            {
                if (!SelectionStarted)
                {
                    _ParentContainerWindow.SetSelectionStarted();
                    _ParentContainerWindow.StartWindowSelection();
                }
                else if (WindowSelectionMode)
                {
                    _ParentContainerWindow.StartWindowSelection(!_windowSelectionAltMode);
                }
            }
            else if (key == Key.Enter && !SelectionStarted)
            {
                _ParentContainerWindow.SetFullScreenCapture();
            }
        }

        /// <summary>
        /// The mask follows the window under the cursor (its top-level window, or with altAction
        /// the control itself) until a click picks it. A second call only changes altAction.
        /// </summary>
        public void StartWindowSelection(bool altAction = false)
        {
            _windowSelectionAltMode = altAction;
            if (WindowSelectionMode)
            {
                return;
            }

            WindowSelectionMode = true;
            SetCursor(ScreencastWindowContainer.CurType.WindowSelection);
            _windowSelectionTimer?.Stop();
            _windowSelectionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _windowSelectionTimer.Tick += WindowSelectionTimer_Tick;
            _windowSelectionTimer.Start();
        }

        public void StopWindowSelection()
        {
            WindowSelectionMode = false;
            SetCursor();
            if (_windowSelectionTimer != null)
            {
                _windowSelectionTimer.Stop();
                _windowSelectionTimer.Tick -= WindowSelectionTimer_Tick;
                _windowSelectionTimer = null;
            }
        }

        private void WindowSelectionTimer_Tick(object sender, EventArgs e)
        {
            NativeMethods.GetCursorPos(out NativeMethods.POINT pt);
            var screen = Screen.BoundsReal;
            if (pt.x < screen.Left || pt.x >= screen.Right || pt.y < screen.Top || pt.y >= screen.Bottom)
            {
                SetMask(0, 0, 0, 0);
                return;
            }

            // The overlay lets the mouse through for the lookup, so the window below is found.
            ChangeWindowsTransparency(true);
            IntPtr hWnd = NativeMethods.WindowFromPoint(pt);
            ChangeWindowsTransparency(false);
            if (hWnd == IntPtr.Zero)
            {
                return;
            }
            if (!_windowSelectionAltMode)
            {
                hWnd = NativeMethods.FindRootWindow(hWnd);
            }

            NativeMethods.RECT rc = NativeMethods.GetWindowRectangle(hWnd);
            double left = Math.Max(0, (rc.Left - screen.Left) / Screen.ScaleX);
            double top = Math.Max(0, (rc.Top - screen.Top) / Screen.ScaleY);
            double right = Math.Min(Width, (rc.Right - screen.Left) / Screen.ScaleX);
            double bottom = Math.Min(Height, (rc.Bottom - screen.Top) / Screen.ScaleY);
            if (right > left && bottom > top)
            {
                SetMask(left, top, right - left, bottom - top);
            }
        }

        /// <summary>
        /// Called by the container with the area kept in LastSelectedRegion, in this window's
        /// units; it is kept inside the window.
        /// </summary>
        public void SetLastUsedRegion(double X, double Y, double W, double H)
        {
            W = Math.Min(Math.Max(W, CaptureSpaceMinWidth), Width);
            H = Math.Min(Math.Max(H, CaptureSpaceMinHeight), Height);
            X = Math.Max(0, Math.Min(X, Width - W));
            Y = Math.Max(0, Math.Min(Y, Height - H));
            FullscreenMode = false;
            SetMask(X, Y, W, H);
        }

        /// <summary>
        /// A centred area of 60% of the screen; with applyRatio shaped by the recording ratio
        /// setting (such as "16:9" or "Youtube (16:9)"). notifyTools moves the toolbox and webcam
        /// to the new area.
        /// </summary>
        public void SetEmptyStartupSizeAndLocation(bool applyRatio = false, bool notifyTools = false)
        {
            double width = Width * 0.6;
            double height = Height * 0.6;

            string setting = UserSettings.Default.RecordingRatio ?? "";
            string ratio = RecordingOptions.RatioFromString(setting);
            if (ratio == "custom" && setting.Contains(":"))
            {
                ratio = setting;
            }
            string[] parts = ratio.Split(':');
            if (applyRatio && parts.Length == 2 && double.TryParse(parts[0], out double rw) && double.TryParse(parts[1], out double rh) && rw > 0 && rh > 0)
            {
                height = width * rh / rw;
                if (height > Height * 0.8)
                {
                    height = Height * 0.8;
                    width = height * rw / rh;
                }
            }

            FullscreenMode = false;
            SetMask((Width - width) / 2, (Height - height) / 2, width, height);

            if (notifyTools)
            {
                ToolsWindowNotify(ToolsNotificationType.SetToFullScreen);
                WebCamNotify();
            }
        }

        /// <summary>
        /// Records this whole screen, or with fullscreen false goes back to the area chosen before
        /// (a centred one if there was none). The area cannot change once recording.
        /// </summary>
        public void SetFullscreenCapture(object sender, RoutedEventArgs e, bool fullscreen = true)
        {
            if (RecordingStarted)
            {
                return;
            }

            if (fullscreen)
            {
                if (!FullscreenMode && SelectionCompleted && MaskWidth > 0 && MaskHeight > 0)
                {
                    _regionBeforeFullscreen = new Rect(MaskX, MaskY, MaskWidth, MaskHeight);
                }
                FullscreenMode = true;
                SetMask(0, 0, Width, Height);
            }
            else if (_regionBeforeFullscreen.IsEmpty)
            {
                SetEmptyStartupSizeAndLocation(true);
            }
            else
            {
                FullscreenMode = false;
                SetMask(_regionBeforeFullscreen.X, _regionBeforeFullscreen.Y, _regionBeforeFullscreen.Width, _regionBeforeFullscreen.Height);
            }

            SelectionStarted = true;
            _ParentContainerWindow.SetActiveScreen(ScreenIndex, fullscreen);
            _ParentContainerWindow.SetSelectionCompleted();
            ToolsWindowNotify(ToolsNotificationType.SetToFullScreen);
            WebCamNotify(fullscreen);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(this);

            if (DrawMode)
            {
                BeginDrawing(p);
            }
            else if (BlurMode)
            {
                _blurDragging = true;
                _startPos = p;
                foreach (var area in _blurAreas)
                {
                    area.IsSelected = false;
                }
                PlaceAt(BlurPreview, new Rect(p, p));
                BlurPreview.Visibility = Visibility.Visible;
            }
            else if (RecordingStarted || IsAudioOnly)
            {
                return;
            }
            else if (WindowSelectionMode)
            {
                _moveMode = true;
                _currentHitType = HitType.None;
            }
            else if (e.OriginalSource is Rectangle handle && handle.Parent == HandlesCanvas && handle.Tag is string tag)
            {
                _moveMode = true;
                _currentHitType = (HitType)Enum.Parse(typeof(HitType), tag);
                ResizingMode = true;
            }
            else if (SelectionCompleted && new Rect(MaskX, MaskY, MaskWidth, MaskHeight).Contains(p))
            {
                _moveMode = !FullscreenMode;
                _currentHitType = HitType.Body;
            }
            else if (!FullscreenMode)
            {
                // A press outside the area (or before there is one) starts a new area.
                _ParentContainerWindow.SetSelectionStarted();
                _dragMode = true;
                ResizingMode = true;
                SetMask(p.X, p.Y, 0, 0);
            }

            _startPos = p;
            _lastPoint = p;
            CaptureMouse();
            e.Handled = true;
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(this);

            if (_drawing)
            {
                UpdateDrawing(p);
            }
            else if (_blurDragging)
            {
                PlaceAt(BlurPreview, new Rect(_startPos, p));
            }
            else if (_dragMode)
            {
                var area = new Rect(_startPos, new Point(Clamp(p.X, 0, Width), Clamp(p.Y, 0, Height)));
                SetMask(area.X, area.Y, area.Width, area.Height);
            }
            else if (_moveMode && _currentHitType != HitType.None)
            {
                MoveOrResizeMask(_currentHitType, p.X - _lastPoint.X, p.Y - _lastPoint.Y);
                _lastPoint = p;
            }
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();

            if (_drawing)
            {
                EndDrawing();
                return;
            }

            if (_blurDragging)
            {
                _blurDragging = false;
                BlurPreview.Visibility = Visibility.Collapsed;
                var area = new Rect(_startPos, e.GetPosition(this));
                if (area.Width >= BlurAreaMinSize && area.Height >= BlurAreaMinSize)
                {
                    AddBlurArea(area);
                }
                return;
            }

            if (!_dragMode && !_moveMode)
            {
                return;
            }

            if (WindowSelectionMode)
            {
                _ParentContainerWindow.StopWindowSelection();
                if (MaskWidth <= 0 || MaskHeight <= 0)
                {
                    _moveMode = false;
                    return;
                }
            }

            _dragMode = false;
            _moveMode = false;
            ResizingMode = false;
            EnsureMinimumMask();
            FullscreenMode = false;
            _ParentContainerWindow.SetActiveScreen(ScreenIndex);
            _ParentContainerWindow.SetSelectionCompleted();
            ToolsWindowNotify(ToolsNotificationType.SetToFullScreen);
            WebCamNotify();
        }

        /// <summary>
        /// Moves the area (Body) or drags one of its edges or corners by dx, dy. The area stays
        /// inside the window and at least the minimum size.
        /// </summary>
        private void MoveOrResizeMask(HitType hit, double dx, double dy)
        {
            double left = MaskX;
            double top = MaskY;
            double right = MaskX + MaskWidth;
            double bottom = MaskY + MaskHeight;

            if (hit == HitType.Body)
            {
                dx = Clamp(dx, -left, Width - right);
                dy = Clamp(dy, -top, Height - bottom);
                left += dx;
                right += dx;
                top += dy;
                bottom += dy;
            }
            else
            {
                if (hit == HitType.UL || hit == HitType.LL || hit == HitType.L)
                {
                    left = Clamp(left + dx, 0, right - CaptureSpaceMinWidth);
                }
                if (hit == HitType.UR || hit == HitType.LR || hit == HitType.R)
                {
                    right = Clamp(right + dx, left + CaptureSpaceMinWidth, Width);
                }
                if (hit == HitType.UL || hit == HitType.UR || hit == HitType.T)
                {
                    top = Clamp(top + dy, 0, bottom - CaptureSpaceMinHeight);
                }
                if (hit == HitType.LL || hit == HitType.LR || hit == HitType.B)
                {
                    bottom = Clamp(bottom + dy, top + CaptureSpaceMinHeight, Height);
                }
            }

            SetMask(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// A click or a small drag becomes an area of the minimum size, pushed back inside the
        /// window when it would run past the right or bottom edge.
        /// </summary>
        private void EnsureMinimumMask()
        {
            double width = Math.Min(Math.Max(MaskWidth, CaptureSpaceMinWidth), Width);
            double height = Math.Min(Math.Max(MaskHeight, CaptureSpaceMinHeight), Height);
            double x = Math.Max(0, Math.Min(MaskX, Width - width));
            double y = Math.Max(0, Math.Min(MaskY, Height - height));
            SetMask(x, y, width, height);
        }

        private void SetMask(double x, double y, double width, double height)
        {
            MaskX = x;
            MaskY = y;
            MaskWidth = width;
            MaskHeight = height;
        }

        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        #endregion

        #region Overlay

        /// <summary>
        /// Lays out the dimmed surround, the area border, its handles and labels from the mask and
        /// the mode, and decides whether the window lets the mouse through.
        /// </summary>
        private void UpdateOverlay()
        {
            if (!_initialized)
            {
                return;
            }

            var mask = new Rect(MaskX, MaskY, Math.Max(0, MaskWidth), Math.Max(0, MaskHeight));
            bool hasMask = mask.Width > 0 && mask.Height > 0;
            var whole = new RectangleGeometry(new Rect(0, 0, double.IsNaN(Width) ? 0 : Width, double.IsNaN(Height) ? 0 : Height));

            backgroundPath.Data = hasMask ? new CombinedGeometry(GeometryCombineMode.Exclude, whole, new RectangleGeometry(mask)) : (Geometry)whole;
            backgroundPath.Visibility = IsAudioOnly || (SelectionCompleted && !IsActiveScreen) ? Visibility.Collapsed : Visibility.Visible;

            PlaceAt(MaskArea, mask);
            MaskArea.Visibility = hasMask && !IsAudioOnly && (!RecordingStarted || DrawMode || BlurMode) ? Visibility.Visible : Visibility.Collapsed;

            // The border sits just outside the area, so it is not recorded.
            bool showBorder = hasMask && !FullscreenMode && !IsAudioOnly && (IsActiveScreen || !SelectionCompleted);
            var outline = new Rect(mask.X - 2, mask.Y - 2, mask.Width + 4, mask.Height + 4);
            PlaceAt(SelectionBorderDark, outline);
            PlaceAt(SelectionBorder, outline);
            SelectionBorderDark.Visibility = SelectionBorder.Visibility = showBorder ? Visibility.Visible : Visibility.Collapsed;

            bool showHandles = showBorder && SelectionCompleted && IsActiveScreen && !RecordingStarted && !WindowSelectionMode;
            PlaceHandle(HandleUL, mask.Left, mask.Top, showHandles);
            PlaceHandle(HandleUR, mask.Right, mask.Top, showHandles);
            PlaceHandle(HandleLR, mask.Right, mask.Bottom, showHandles);
            PlaceHandle(HandleLL, mask.Left, mask.Bottom, showHandles);
            PlaceHandle(HandleL, mask.Left, mask.Top + mask.Height / 2, showHandles);
            PlaceHandle(HandleR, mask.Right, mask.Top + mask.Height / 2, showHandles);
            PlaceHandle(HandleT, mask.Left + mask.Width / 2, mask.Top, showHandles);
            PlaceHandle(HandleB, mask.Left + mask.Width / 2, mask.Bottom, showHandles);

            // The size is shown in physical pixels, as it will be recorded.
            SizeLabel.Visibility = ResizingMode && hasMask ? Visibility.Visible : Visibility.Collapsed;
            if (Screen != null)
            {
                SizeText.Text = string.Format("{0} x {1}", (int)Math.Round(mask.Width * Screen.ScaleX), (int)Math.Round(mask.Height * Screen.ScaleY));
            }
            Canvas.SetLeft(SizeLabel, mask.X);
            Canvas.SetTop(SizeLabel, Math.Max(0, mask.Y - 30));

            CountdownBorder.Visibility = _countdownTimer != null ? Visibility.Visible : Visibility.Collapsed;
            Canvas.SetLeft(CountdownBorder, mask.X + mask.Width / 2 - CountdownBorder.Width / 2);
            Canvas.SetTop(CountdownBorder, mask.Y + mask.Height / 2 - CountdownBorder.Height / 2);

            SelectMessage.Visibility = SelectionStarted || IsAudioOnly ? Visibility.Collapsed : Visibility.Visible;

            // Screens not recorded, audio recording and a running recording (outside draw and blur
            // mode) let the mouse reach the windows below.
            ChangeWindowsTransparency(IsAudioOnly || (SelectionCompleted && !IsActiveScreen) || (RecordingStarted && !DrawMode && !BlurMode));
            UpdateClickTimer();
        }

        private static void PlaceAt(FrameworkElement element, Rect rect)
        {
            Canvas.SetLeft(element, rect.X);
            Canvas.SetTop(element, rect.Y);
            element.Width = rect.Width;
            element.Height = rect.Height;
        }

        private static void PlaceHandle(FrameworkElement handle, double x, double y, bool visible)
        {
            Canvas.SetLeft(handle, x - HandleSize / 2);
            Canvas.SetTop(handle, y - HandleSize / 2);
            handle.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetCursor(ScreencastWindowContainer.CurType cur = ScreencastWindowContainer.CurType.Default)
        {
            if (cur == ScreencastWindowContainer.CurType.WindowSelection)
            {
                Cursor = Cursors.Hand;
            }
            else if (cur == ScreencastWindowContainer.CurType.Draw)
            {
                Cursor = Cursors.Pen;
            }
            else
            {
                Cursor = Cursors.Cross;
            }
        }

        /// <summary>
        /// Sets or clears WS_EX_TRANSPARENT; before the window has a handle there is nothing to set
        /// (Loaded updates it again).
        /// </summary>
        private void ChangeWindowsTransparency(bool makeItTransparent)
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            if (makeItTransparent)
            {
                _windowsServices.MakeTransparent(handle);
            }
            else
            {
                _windowsServices.RemoveTransparent(handle);
            }
        }

        private void ToolsWindowNotify(ToolsNotificationType change = ToolsNotificationType.None)
        {
            _ParentContainerWindow.ToolsWindowNotify(change);
        }

        private void WebCamNotify(bool isSetToFullScreen = false)
        {
            _ParentContainerWindow.WebCamNotify(isSetToFullScreen);
        }

        #endregion

        #region Webcam

        public void WebCamToggle(bool forceStop = false)
        {
            _ParentContainerWindow.WebCamToggle(forceStop);
        }

        /// <summary>
        /// The webcam window's close button: the toolbox switches the camera off, so its menus
        /// show it off too.
        /// </summary>
        public void WebCamClose()
        {
            if (_ParentContainerWindow.toolbox != null)
            {
                ToolsWindowNotify(ToolsNotificationType.WebCamToggle);
            }
            else
            {
                SelectedWebCamSource = "none";
                RecordWebCam = false;
                WebCamToggle();
            }
        }

        #endregion

        #region Draw mode

        private double StrokeWidth
        {
            get { return SelectedThickness == Stroke.Thin ? 4 : SelectedThickness == Stroke.Thick ? 14 : 8; }
        }

        private void BeginDrawing(Point p)
        {
            if (SelectedShape == ShapeType.NumberBadge)
            {
                AddNumberBadge(p);
                return;
            }

            if (SelectedShape == ShapeType.Rectangle)
            {
                _currentShape = new Rectangle();
                PlaceAt(_currentShape, new Rect(p, p));
            }
            else if (SelectedShape == ShapeType.Arrow)
            {
                _currentShape = new Path { Fill = DrawColor };
            }
            else
            {
                var line = new Polyline { StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                line.Points.Add(p);
                _currentShape = line;
            }

            _currentShape.Stroke = DrawColor;
            _currentShape.StrokeThickness = StrokeWidth;
            DrawCanvas.Children.Add(_currentShape);
            _startPos = p;
            _drawing = true;
        }

        private void UpdateDrawing(Point p)
        {
            if (_currentShape is Polyline line)
            {
                line.Points.Add(p);
            }
            else if (_currentShape is Path arrow)
            {
                arrow.Data = ArrowGeometry(_startPos, p, StrokeWidth);
            }
            else if (_currentShape != null)
            {
                PlaceAt(_currentShape, new Rect(_startPos, p));
            }
        }

        private void EndDrawing()
        {
            _drawing = false;
            if (_currentShape != null)
            {
                FadeOutLater(_currentShape);
                _currentShape = null;
            }
        }

        /// <summary>
        /// A line from start to end with a filled head at the end, sized by the stroke.
        /// </summary>
        private static Geometry ArrowGeometry(Point start, Point end, double thickness)
        {
            var group = new GeometryGroup();
            group.Children.Add(new LineGeometry(start, end));
            Vector direction = end - start;
            if (direction.Length < 1)
            {
                return group;
            }
            direction.Normalize();
            var normal = new Vector(-direction.Y, direction.X);
            double headLength = thickness * 3 + 10;
            var figure = new PathFigure { StartPoint = end, IsClosed = true, IsFilled = true };
            figure.Segments.Add(new LineSegment(end - direction * headLength + normal * headLength / 2, true));
            figure.Segments.Add(new LineSegment(end - direction * headLength - normal * headLength / 2, true));
            group.Children.Add(new PathGeometry(new[] { figure }));
            return group;
        }

        private void AddNumberBadge(Point p)
        {
            _badgeNumber++;
            double size = 24 + StrokeWidth * 2;
            var color = DrawColor.Color;
            bool light = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) > 150;
            var badge = new Grid { Width = size, Height = size };
            badge.Children.Add(new Ellipse { Fill = DrawColor });
            badge.Children.Add(new TextBlock
            {
                Text = _badgeNumber.ToString(),
                Foreground = light ? Brushes.Black : Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = size / 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            Canvas.SetLeft(badge, p.X - size / 2);
            Canvas.SetTop(badge, p.Y - size / 2);
            DrawCanvas.Children.Add(badge);
            FadeOutLater(badge);
        }

        /// <summary>
        /// Drawings fade out after the toolbox's drawing timer (DrawingDuration seconds); with the
        /// timer off ("0") they stay until draw mode ends.
        /// </summary>
        private void FadeOutLater(UIElement element)
        {
            if (!int.TryParse(Settings.Default.DrawingDuration, out int seconds) || seconds <= 0)
            {
                return;
            }

            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500)) { BeginTime = TimeSpan.FromSeconds(seconds) };
            fade.Completed += (s, e) => DrawCanvas.Children.Remove(element);
            element.BeginAnimation(OpacityProperty, fade);
        }

        #endregion

        #region Blur mode

        /// <summary>
        /// In blur mode a drag over the screen adds a blur area (a BlurAreaControl here with a
        /// BlurWindow over it); the areas can then be moved, resized and deleted.
        /// </summary>
        public void SetBlurMode(bool value)
        {
            BlurMode = value;
            BlurCanvas.IsHitTestVisible = value;
            if (!value)
            {
                foreach (var area in _blurAreas)
                {
                    area.IsSelected = false;
                }
            }
            UpdateBlurAreaChrome();
        }

        /// <summary>
        /// The areas' borders and buttons lie inside the recorded area: while recording they are
        /// shown only in blur mode. Their blur windows stay visible.
        /// </summary>
        private void UpdateBlurAreaChrome()
        {
            foreach (var area in _blurAreas)
            {
                area.Opacity = BlurMode || !RecordingStarted ? 1 : 0;
            }
        }

        private void AddBlurArea(Rect rect)
        {
            var blurWindow = new BlurWindow { ShowActivated = false };
            var area = new BlurAreaControl
            {
                Width = rect.Width,
                Height = rect.Height,
                AssociatedBlurWindow = blurWindow,
                IsRecording = RecordingStarted
            };
            Canvas.SetLeft(area, rect.X);
            Canvas.SetTop(area, rect.Y);
            area.DeleteRequested += BlurArea_DeleteRequested;
            area.Selected += BlurArea_Selected;
            BlurCanvas.Children.Add(area);
            _blurAreas.Add(area);

            // The blur window goes just behind this overlay, so the area's handles stay on top.
            blurWindow.Loaded += (s, e) =>
            {
                NativeMethods.SetWindowPos(new WindowInteropHelper(blurWindow).Handle, new WindowInteropHelper(this).Handle, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                area.SyncBlurWindowPosition();
            };
            blurWindow.Show();
            BlurArea_Selected(area, EventArgs.Empty);
        }

        private void BlurArea_Selected(object sender, EventArgs e)
        {
            foreach (var area in _blurAreas)
            {
                area.IsSelected = area == sender;
            }
        }

        private void BlurArea_DeleteRequested(object sender, EventArgs e)
        {
            RemoveBlurArea((BlurAreaControl)sender);
        }

        private void RemoveBlurArea(BlurAreaControl area)
        {
            area.DeleteRequested -= BlurArea_DeleteRequested;
            area.Selected -= BlurArea_Selected;
            area.AssociatedBlurWindow?.Close();
            BlurCanvas.Children.Remove(area);
            _blurAreas.Remove(area);
        }

        public void CloseAllBlurWindows()
        {
            foreach (var area in _blurAreas.ToArray())
            {
                RemoveBlurArea(area);
            }
        }

        /// <summary>
        /// Puts every blur area in one state: shown or hidden, blur background on or off (off
        /// during the countdown), locked while recording.
        /// </summary>
        public void SetBlurWindowsMode(BlurWindowMode mode)
        {
            foreach (var area in _blurAreas)
            {
                var blurWindow = area.AssociatedBlurWindow;
                switch (mode)
                {
                    case BlurWindowMode.HideAll:
                        blurWindow.HideBlurWindow();
                        area.Visibility = Visibility.Collapsed;
                        break;
                    case BlurWindowMode.ShowAll:
                    case BlurWindowMode.MASKED:
                        area.Visibility = Visibility.Visible;
                        blurWindow.ShowBlurWindow();
                        blurWindow.ShowBackgroundOnly();
                        break;
                    case BlurWindowMode.HideBackgroundOnly:
                        area.ShowBlurEffect = false;
                        break;
                    case BlurWindowMode.ShowBackgroundOnly:
                        area.ShowBlurEffect = true;
                        break;
                    case BlurWindowMode.Recording:
                        area.IsRecording = true;
                        break;
                    case BlurWindowMode.NonRecording:
                        area.IsRecording = false;
                        break;
                }
            }
        }

        #endregion

        #region Confetti and click highlighting

        /// <summary>
        /// Coloured pieces fall through the recorded area for about three seconds.
        /// </summary>
        public void ShowConfettiCelebration()
        {
            string[] colors = { "#fef333", "#ff3b30", "#ff9500", "#34c759", "#007aff", "#af52de", "#ff2d55" };
            var converter = new BrushConverter();
            for (int i = 0; i < 150; i++)
            {
                var rotation = new RotateTransform(_random.Next(360));
                var piece = new Rectangle
                {
                    Width = 6 + _random.Next(6),
                    Height = 10 + _random.Next(8),
                    Fill = (Brush)converter.ConvertFrom(colors[_random.Next(colors.Length)]),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = rotation
                };
                double x = MaskX + _random.NextDouble() * MaskWidth;
                Canvas.SetLeft(piece, x);
                Canvas.SetTop(piece, MaskY - 20);
                EffectsCanvas.Children.Add(piece);

                var duration = TimeSpan.FromSeconds(1.5 + _random.NextDouble() * 1.5);
                var delay = TimeSpan.FromMilliseconds(_random.Next(600));
                var fall = new DoubleAnimation(MaskY - 20, MaskY + MaskHeight, duration) { BeginTime = delay };
                fall.Completed += (s, e) => EffectsCanvas.Children.Remove(piece);
                piece.BeginAnimation(Canvas.TopProperty, fall);
                piece.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(x, x + (_random.NextDouble() - 0.5) * 200, duration) { BeginTime = delay });
                rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, _random.Next(2) == 0 ? 720 : -720, duration) { BeginTime = delay });
            }
        }

        /// <summary>
        /// The overlay lets clicks through while recording, so the mouse buttons are polled; the
        /// active screen's window shows a ring where a click lands.
        /// </summary>
        private void UpdateClickTimer()
        {
            bool run = CaptureMouseClicks && RecordingStarted && IsActiveScreen;
            if (run && _clickTimer == null)
            {
                _clickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
                _clickTimer.Tick += ClickTimer_Tick;
                _clickTimer.Start();
            }
            else if (!run && _clickTimer != null)
            {
                _clickTimer.Stop();
                _clickTimer.Tick -= ClickTimer_Tick;
                _clickTimer = null;
            }
        }

        private void ClickTimer_Tick(object sender, EventArgs e)
        {
            bool down = (NativeMethods.GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0 || (NativeMethods.GetAsyncKeyState(VK_RBUTTON) & 0x8000) != 0;
            if (down && !_mouseWasDown && NativeMethods.GetCursorPos(out NativeMethods.POINT pt))
            {
                var screen = Screen.BoundsReal;
                if (pt.x >= screen.Left && pt.x < screen.Right && pt.y >= screen.Top && pt.y < screen.Bottom)
                {
                    ShowClickHighlight(new Point((pt.x - screen.Left) / Screen.ScaleX, (pt.y - screen.Top) / Screen.ScaleY));
                }
            }
            _mouseWasDown = down;
        }

        private void ShowClickHighlight(Point p)
        {
            const double size = 40;
            var color = (Color)ColorConverter.ConvertFromString(CaptureMouseClicksColor);
            var scale = new ScaleTransform(0.5, 0.5);
            var ring = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(Color.FromArgb(0x80, color.R, color.G, color.B)),
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 2,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = scale
            };
            Canvas.SetLeft(ring, p.X - size / 2);
            Canvas.SetTop(ring, p.Y - size / 2);
            EffectsCanvas.Children.Add(ring);

            var duration = TimeSpan.FromMilliseconds(600);
            var fade = new DoubleAnimation(1, 0, duration);
            fade.Completed += (s, e) => EffectsCanvas.Children.Remove(ring);
            ring.BeginAnimation(OpacityProperty, fade);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.5, 1.5, duration));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.5, 1.5, duration));
        }

        #endregion
    }
}
