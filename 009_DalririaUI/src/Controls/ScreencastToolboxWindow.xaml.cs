/*
 * A floating toolbox window for a screencast window: it starts, stops and pauses recording,
 * toggles draw mode and picks the draw colour. It does this by writing flags through
 * JSApplicationStateHelper and by setting properties on the owning ScreencastWindow. The
 * constructor wires the event handlers and turns draw mode off. Window_Loaded starts a fade-out
 * timer, subscribes to the capture controller's timer to show the countdown, and places the
 * toolbox near the taskbar inside the owner's mask. Closing unhooks the handlers and clears the
 * recording flags. The Mask* and ScreencastAppState properties read the owner live, and their
 * setters discard values.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Dalriria.Core.Helpers;
using Dalriria.Core.Utils;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Timers;
using Dalriria.UI.Helpers;


namespace Dalriria.UI.Controls
{
    /// <summary>
    ///     Interaction logic for ScreencastToolboxWindow.xaml
    /// </summary>
    public partial class ScreencastToolboxWindow : Window
    {
        public static readonly DependencyProperty AppStateProperty = DependencyProperty.Register("AppState", typeof(JSApplicationState),
            typeof(ScreencastToolboxWindow), new UIPropertyMetadata(JSApplicationState.HomeScreenTabMyUploadsOpen));
        private static readonly DependencyProperty TimeCountDownProperty = DependencyProperty.Register("TimeCountDown", typeof(TimeSpan),
                    typeof(ScreencastToolboxWindow), new UIPropertyMetadata(new TimeSpan(0, 0, 0)));
        private static readonly DependencyProperty DrawModeProperty = DependencyProperty.Register("DrawMode", typeof(bool), typeof(ScreencastToolboxWindow), new UIPropertyMetadata(false));

        /// <summary>
        /// The owning capture window; draw mode, colour, mask geometry, key handling and app state
        /// all go through it, so it must be non-null before any of them is used.
        /// </summary>
        private ScreencastWindow _ParentWindow;

        private readonly double windowOpacity = 0.3;
        private readonly double DrawModeWidth = 425;
        private readonly double NonDrawModeWidth = 288;

        public ScreencastToolboxWindow(ScreencastWindow ParentWindow)
        {
            Owner = _ParentWindow = ParentWindow;
            InitializeComponent();


            KeyDown += Window_KeyDown;
            MouseDown += Window_MouseDown;
            MouseLeave += Window_MouseLeave;
            MouseEnter += Window_MouseEnter;
            Deactivated += Window_Deactivated;
            Loaded += Window_Loaded;
            Closing += Window_Closing;
            // Writes false to both this window's property and the owner's DrawMode, so the two
            // start in agreement.
            DrawMode = false;


            // DrawMode was just set to false, so this always starts at 288.
            MainContainer.Width = DrawMode ? DrawModeWidth : NonDrawModeWidth;
            YellowColor.IsChecked = true;
        }

        /// <summary>
        /// The owner's mask offset plus the screen's bounds gives screen coordinates; for example,
        /// mask X 100 on a screen whose left bound is 1920 yields 2020.
        /// </summary>
        public double MaskX { get => _ParentWindow.MaskX + _ParentWindow.Screen.Bounds.Left; set => _ = value; }
        public double MaskY { get => _ParentWindow.MaskY + _ParentWindow.Screen.Bounds.Top; set => _ = value; }
        public double MaskWidth { get => _ParentWindow.MaskWidth; set => _ = value; }
        public double MaskHeight { get => _ParentWindow.MaskHeight; set => _ = value; }

        public void SwitchOwner(ScreencastWindow ParentWindow)
        {
            Owner = _ParentWindow = ParentWindow;
        }

        /// <summary>
        /// This reads the owner's state on every access; ChangeNotificaiton copies it into the
        /// local AppState dependency property.
        /// </summary>
        public JSApplicationState ScreencastAppState { get => _ParentWindow.AppState; set => _ = value; }

        public JSApplicationState AppState
        {
            get => (JSApplicationState)GetValue(AppStateProperty);
            set => SetValue(AppStateProperty, value);
        }

        public TimeSpan TimeCountDown
        {
            get => (TimeSpan)GetValue(TimeCountDownProperty);
            set => SetValue(TimeCountDownProperty, value);
        }

        public bool DrawMode
        {
            get => (bool)GetValue(DrawModeProperty);
            set
            {
                SetValue(DrawModeProperty, value);
                _ParentWindow.DrawMode = value;
            }
        }

        /// <summary>
        /// Recording counts as true while recording, while paused, or while the paused-recording
        /// card is open.
        /// </summary>
        private bool IsRecording => AppState.HasOneOfFlags(JSApplicationState.Recording, JSApplicationState.RecordingPaused, JSApplicationState.PausedRecordingCardOpen);

        private void ExitClick(object sender, RoutedEventArgs e)
        {
            ScreenCaptureController.Instance.SetToUpload(false);
            Close();
        }


        /// <summary>
        /// This acts as a toggle. When idle it sets the recording and fullscreen flags; otherwise
        /// it marks the capture for upload and clears the recording, paused and fullscreen flags
        /// together.
        /// </summary>
        private void RecordClick(object sender, RoutedEventArgs e)
        {
            if (!IsRecording)
            {
                JSApplicationStateHelper.UpdateStateRecording(true);
                JSApplicationStateHelper.UpdateStateRecordingFullscreen(true);
            }
            else
            {
                ScreenCaptureController.Instance.SetToUpload(true);
                JSApplicationStateHelper.UpdateStateRecording(false);
                JSApplicationStateHelper.UpdateStateRecordingPaused(false);
                JSApplicationStateHelper.UpdateStateRecordingFullscreen(false);
            }
        }

        private void PauseClick(object sender, RoutedEventArgs e)
        {
            AppCenterHelper.TrackEvent(AppCenterHelper.TrackEventTypes.PauseRecording, AppCenterHelper.EventState.Desktop);

            // This sets the flag rather than flipping it: it writes true only while recording with
            // no paused card open, and writes false in every other case.
            JSApplicationStateHelper.UpdateStateRecordingPaused(IsRecording && !AppState.HasFlag(JSApplicationState.PausedRecordingCardOpen));
        }

        public void ToggleDrawMode()
        {
            // Passing nulls is harmless because DrawClick never reads sender or e.
            DrawClick(null, null);
        }
        private void DrawClick(object sender, RoutedEventArgs e)
        {
            AppCenterHelper.TrackEvent(AppCenterHelper.TrackEventTypes.ToggleDrawMode, AppCenterHelper.EventState.Desktop);

            DrawMode = !DrawMode;
            MainContainer.Width = DrawMode ? DrawModeWidth : NonDrawModeWidth;
            // The window shifts by the 137-pixel width difference so its right edge stays put. For
            // example, Left 1000 with width 288 ends at 1288; in draw mode Left becomes 863 and
            // the width 425 still ends at 1288.
            if (DrawMode)
                Left -= DrawModeWidth - NonDrawModeWidth;
            else
                Left += DrawModeWidth - NonDrawModeWidth;
            // This clamps the toolbox so it never extends past the right edge of the mask.
            if (Left + MainContainer.Width > MaskWidth + MaskX)
            {
                Left = (MaskWidth + MaskX) - MainContainer.Width;
            }
        }

        private void Color_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                var radioButton = (RadioButton)sender;
                // The radio button's content text is parsed as a colour name, such as "Red". A
                // non-RadioButton sender, null content or an unparsable name throws, and the catch
                // falls back to yellow.
                var newColor = (SolidColorBrush)new BrushConverter().ConvertFrom(radioButton.Content.ToString());
                _ParentWindow.DrawColor = newColor;

            }
            catch
            {
                _ParentWindow.DrawColor = (SolidColorBrush)new BrushConverter().ConvertFrom(Colors.Yellow);
            }

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Handlers are removed before the window goes away, and the recording flags are
            // cleared so closing the toolbox ends the recording state.
            KeyDown -= Window_KeyDown;
            MouseDown -= Window_MouseDown;
            MouseLeave -= Window_MouseLeave;
            MouseEnter -= Window_MouseEnter;
            Deactivated -= Window_Deactivated;
            Loaded -= Window_Loaded;
            Closing -= Window_Closing;
            JSApplicationStateHelper.UpdateStateRecording(false);
            JSApplicationStateHelper.UpdateStateRecordingPaused(false);
            JSApplicationStateHelper.UpdateStateRecordingFullscreen(false);

        }

        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            fadeIn();
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            fadeOut();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            _ParentWindow.Child_Window_KeyDown(sender, e);
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }


        private void fadeOut()
        {
            // Fades to 0.3 opacity over 0.2 seconds; a new BeginAnimation replaces any fade still
            // running.
            var fadeAnimation = new DoubleAnimation(windowOpacity, TimeSpan.FromSeconds(0.2));
            BeginAnimation(OpacityProperty, fadeAnimation);
        }

        private void fadeIn()
        {
            var fadeAnimation = new DoubleAnimation(1, TimeSpan.FromSeconds(0.2));
            BeginAnimation(OpacityProperty, fadeAnimation);
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Turning Topmost off and on again re-asserts the window above others after it loses
            // activation.
            Topmost = false;
            Topmost = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This timer fires once: its handler disables it first. Elapsed runs off the UI
            // thread, so fadeOut is marshalled through the Dispatcher.
            var opacityTimer = new System.Timers.Timer();
            opacityTimer.Elapsed += (source, args) =>
            {
                opacityTimer.Enabled = false;
                Dispatcher.BeginInvoke((Action)(() => fadeOut()));
            };
            opacityTimer.Interval = 1000;
            opacityTimer.Enabled = true;

            ScreenCaptureController.Instance.AddTimerHandler(Timer_OnTimerTicked);
            // The countdown is seeded here so it shows a value before the first timer tick
            // arrives.
            TimeCountDown = ScreenCaptureController.Instance.GetTimeSpan();

            try
            {
                var windowPos = WindowPositioning.GetTaskBarInfo();
                // With a top or bottom taskbar, the toolbox is right-aligned inside the mask with
                // a 10-pixel margin and moved clear of the taskbar's height.
                if (windowPos.Alignment == WindowPositioning.TaskBarAlignment.Top || windowPos.Alignment == WindowPositioning.TaskBarAlignment.Bottom)
                {
                    Left = (MaskWidth + MaskX) - ActualWidth - 10;
                    if (windowPos.Alignment == WindowPositioning.TaskBarAlignment.Top)
                    {
                        Top = windowPos.Position.Height + 10;
                    }
                    else
                    {
                        Top = (MaskHeight + MaskY) - ActualHeight - windowPos.Position.Height - 10;
                    }
                }
                else if (windowPos.Alignment == WindowPositioning.TaskBarAlignment.Left || windowPos.Alignment == WindowPositioning.TaskBarAlignment.Right)
                {
                    // With a side taskbar, the vertical position uses the primary screen's height
                    // rather than the mask, and the horizontal offset clears the taskbar's width.
                    Top = SystemParameters.PrimaryScreenHeight - ActualHeight - 10;
                    if (windowPos.Alignment == WindowPositioning.TaskBarAlignment.Left)
                    {
                        Left = windowPos.Position.Width + 10;
                    }
                    else
                    {
                        Left = (MaskWidth + MaskX) - ActualWidth - windowPos.Position.Width - 10;
                    }
                }
            }
            catch (Exception ex)
            {
                // If the taskbar query or placement throws, the error is logged and the window
                // keeps whatever position it already had.
                Console.WriteLine("setFullscreenCapture exception :" + ex.Message);
            }
        }

        private void Timer_OnTimerTicked(object sender, Core.Helpers.ScreenCapture.TimerEventArgs e)
        {
            // This is called from the capture controller's timer registration and mirrors each
            // tick's remaining time into the bound property.
            TimeCountDown = e.TimeSpan;
        }

        public void ChangeNotificaiton(bool AppStateUpdate = false)
        {
            // The local AppState changes only when the caller passes true; otherwise the call does
            // nothing.
            if (AppStateUpdate)
            {
                AppState = ScreencastAppState;
            }
        }
    }
}
