/*
 * Coordinates one screen-capture session across every monitor. On load it builds one
 * ScreencastWindow per screen, in screen order, and records how the screens are scaled; in
 * full-screen capture only the primary screen gets a window and the other slots hold null. A
 * single toolbox and an optional webcam window are handed between these screen windows as the
 * active screen changes. ActiveScreenIndex is the shared pointer into ScreencastWindows, and -1
 * means no screen is chosen, in which case most lookups fall back to slot 0. Closing is deferred
 * onto the dispatcher and tears down the child windows and shortcuts unless the active window is
 * restarting.
 */
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using static Dalriria.Core.Helpers.NativeMethods;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for ScreencastWindowContainer.xaml
    /// </summary>
    public partial class ScreencastWindowContainer : Window
    {
        /// <summary>
        /// Created and released only by WebCamToggle; null whenever no webcam window is open.
        /// </summary>
        public WebcamWindow WebcamWindow;
        /// <summary>
        /// Created on the first SetActiveScreen call, or in Window_Loaded for full-screen capture.
        /// The recording and confirmation methods below call it without a null check, so they
        /// expect it to exist.
        /// </summary>
        public ScreencastToolbox toolbox;
        /// <summary>
        /// Set at the end of a successful Window_Loaded. WebCamToggle does nothing until then,
        /// which is why Window_Loaded sets it before calling SetSelectionCompleted.
        /// </summary>
        bool initialized = false;

        /// <summary>
        /// Passed to ToolsWindowNotify, which turns it into four booleans; WindowSelectionMode and
        /// None leave all four false.
        /// </summary>
        public enum ToolsNotificationType
        {
            WindowSelectionMode,
            SetToFullScreen,
            TimerUpdate,
            AppState,
            WebCamToggle,
            None,
        }

        public enum CurType { WindowSelection, Draw, Default };

        public enum HitType { WebCam, Body, UL, UR, LR, LL, L, R, T, B, None };

        public bool IsCameraRecordingMode { get; set; } = false;
        public RecordingTypes CaptureType { get; set; } = RecordingTypes.Screen;
        /// <summary>
        /// Index of the screen flagged primary, set during InitScreencastWindows; -1 until then.
        /// </summary>
        public int PrimaryScreenIndex { get; set; } = -1;
        /// <summary>
        /// Indexes both Screens and ScreencastWindows, which line up slot for slot. -1 means none
        /// chosen, and readers then use slot 0.
        /// </summary>
        public int ActiveScreenIndex { get; set; } = -1;
        public Collection<CustomScreen> Screens { get; set; } = new Collection<CustomScreen>();
        /// <summary>
        /// One slot per screen, and a slot may be null, so every loop skips null entries.
        /// DestroyScreencastWindows sets the whole collection to null.
        /// </summary>
        public Collection<ScreencastWindow> ScreencastWindows { get; set; } = new Collection<ScreencastWindow>();

        /// <summary>
        /// True if and only if all the screens have the same scaling
        /// </summary>
        public bool AllScreensHaveSameScaling { get; set; } = false;

        /// <summary>
        /// True if and only if at least one screen has 100% scaling
        /// The mouse mouvement issue happens only if ALL screens are set to 100% scaling
        /// OR IF ALL SCREENS HAVE THE SAME SCALE (i.e. 125%, 150%, ...)
        /// Related to this question: https://stackoverflow.com/questions/50476842/c-sharp-net-detect-that-all-monitors-are-scaled-to-100-in-windows-10
        /// </summary>
        public bool OneScreensHas100Scaling { get; set; } = false;


        #region WebCam Settings 

        public string WebCamSelectedStyle { get; set; }
        public string WebCamSelectedSize { get; set; }
        public string WebCamSelectedPosition { get; set; }
        public string SelectedWebCamSource { get; set; }
        /// <summary>
        /// Forced to true in camera recording mode. For Screen captures it decides whether
        /// WebCamToggle opens or closes the webcam window.
        /// </summary>
        public bool RecordWebCam { get; set; }
        public bool ShowSpeakerNotes { get; set; }

        /// <summary>
        /// Write-only. Forwards the state to the active window, or to slot 0 when none is active.
        /// The value is dropped when the list is null or empty, or when the slot is null.
        /// </summary>
        public JSApplicationState AppState
        {
            set
            {
                if (ScreencastWindows != null && ScreencastWindows.Count > 0)
                {
                    var activeWindowIndex = ActiveScreenIndex == -1 ? 0 : ActiveScreenIndex;
                    if (activeWindowIndex < ScreencastWindows.Count() && ScreencastWindows[activeWindowIndex] != null)
                    {
                        ScreencastWindows[activeWindowIndex].AppState = value;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Screen windows are only built once Loaded fires. Window_Closing later detaches these
        /// same three handlers.
        /// </summary>
        public ScreencastWindowContainer()
        {
            JSLog.Log("Screencast container init", JSLog.LogType.WPF, JSLog.LogLevel.Trace);

            InitializeComponent();
            Loaded += Window_Loaded;
            Closing += Window_Closing;
            KeyDown += Window_KeyDown;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            JSLog.Log("Screencast container loading", JSLog.LogType.WPF, JSLog.LogLevel.Trace);
            
            // If setup throws (for example, no screens), the error is logged and reported, a
            // notification is shown and the container closes. The method returns early, so
            // initialized stays false and WebCamToggle stays inert.
            try
            {
                InitScreencastWindows();
            }
            catch (Exception ex)
            {
                JSLog.Log("Init Screencast Error: " + ex.ToString(), JSLog.LogType.Exception, JSLog.LogLevel.Error);
                SentryHelper.TrackException(ex);
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.ScreenCastInitFailed, System.Windows.Forms.ToolTipIcon.Error)));
                CloseWindow();
                return;
            }
            

            JSLog.Log("Screencast windows init done", JSLog.LogType.WPF, JSLog.LogLevel.Trace);


            // Camera mode always records the webcam; WebCamToggle then also forces the full size.
            if (IsCameraRecordingMode)
            {
                RecordWebCam = true;
            }

            initialized = true;

            // In full-screen capture the toolbox is created here on the primary window instead of
            // lazily in SetActiveScreen. Selection is then marked complete and full-screen capture
            // starts at once. SetSelectionCompleted opens no webcam here, because that only
            // happens for Screen captures.
            if (CaptureType == RecordingTypes.FullScreen)
            {
                toolbox = new ScreencastToolbox(ScreencastWindows[ActiveScreenIndex == -1 ? 0 : ActiveScreenIndex], CaptureType);
                toolbox.Show();
                if (ActiveScreenIndex != -1)
                {
                    toolbox.Opacity = 1;
                }
                // Runs in the background; loading continues without waiting for shortcut
                // registration.
                SetupShortcuts(new WindowInteropHelper(this).Handle);

                SetSelectionCompleted();

                toolbox.FullScreen = true;
                ScreencastWindows[ActiveScreenIndex].SetFullscreenCapture(sender, e, true);
            }
        }

        /// <summary>
        /// With -1, picks the screen under the mouse cursor. The bounds test is inclusive on every
        /// edge and the loop does not stop at the first match. For example, with screens at X 0
        /// (width 1920) and X 1920, a cursor at x=1920 matches both, and index 1 wins. If
        /// GetCursorPos fails or no screen matches, screenIndex stays -1 and nothing happens.
        /// </summary>
        public void SetFullScreenCapture(int screenIndex = -1)
        {
            if (screenIndex == -1)
            {
                if (GetCursorPos(out POINT pTmp))
                {
                    var i = 0;
                    foreach (var screen in Screens)
                    {
                        if (pTmp.x >= screen.BoundsReal.X)
                        {
                            if (pTmp.x <= screen.BoundsReal.X + screen.BoundsReal.Width)
                            {
                                if (pTmp.y >= screen.BoundsReal.Y)
                                {
                                    if (pTmp.y <= screen.BoundsReal.Y + screen.BoundsReal.Height)
                                    {
                                        screenIndex = i;
                                    }
                                }
                            }
                        }
                        i++;
                    }
                }
            }

            if (screenIndex >= 0 && screenIndex < this.Screens.Count)
            {
                // Makes the chosen window active, creating the toolbox if needed, and locks
                // selection before starting full-screen capture on that window.
                SetActiveScreen(screenIndex, true);

                SetSelectionCompleted();

                ScreencastWindows[screenIndex].SetFullscreenCapture(null, null, true);
            }
        }

        /// <summary>
        /// Places the container at 0,0 and rebuilds the screen list from ScreensHelper. It throws
        /// when there are no screens so that Window_Loaded's handler closes the container.
        /// </summary>
        private void InitScreencastWindows()
        {
            this.Left = 0;
            this.Top = 0;
            this.Screens.Clear();
            ActiveScreenIndex = -1;

            JSLog.Log("Screencast - Getting screens list", JSLog.LogType.WPF, JSLog.LogLevel.Error);

            
            var screensHelper = new ScreensHelper();
            this.Screens = screensHelper.GetScreens();

            if (this.Screens == null || this.Screens.Count < 1)
                throw new InvalidOperationException("Screens collection is null or does not contain more than one screen.");

            // Baseline scale taken from screen 0; each later screen that gets a window is compared
            // against it.
            double firstScreenXScale = 0;
            double firstScreenYScale = 0;

            AllScreensHaveSameScaling = true;
            OneScreensHas100Scaling = false;

            // Starts at -1 and is incremented at the top of the loop, so skipped screens that hit
            // continue still advance the index.
            int i = -1;
            foreach (var screen in Screens)
            {
                i++;

                // The null placeholder keeps window slots aligned with screen indexes. These
                // screens are also left out of the scaling checks.
                if (CaptureType == RecordingTypes.FullScreen && !screen.IsPrimary)
                {
                    ScreencastWindows.Add(null);
                    continue;
                }

                if (screen.IsPrimary)
                {
                    PrimaryScreenIndex = i;
                    if (CaptureType == RecordingTypes.FullScreen)
                    {
                        ActiveScreenIndex = PrimaryScreenIndex;
                    }
                }

                JSLog.Log("Screencast - initializing window " + (i+1).ToString(), JSLog.LogType.WPF, JSLog.LogLevel.Trace);
                var screenWindow = new ScreencastWindow(this)
                {
                    ScreenIndex = i,
                    ScreenName = screen.Name
                };
                JSLog.Log("Screencast - Setting up window " + (i + 1).ToString(), JSLog.LogType.WPF, JSLog.LogLevel.Trace);
                screenWindow.SetupScreencastWindow();
                if (CaptureType == RecordingTypes.FullScreen)
                {
                    // In full-screen mode the window starts with selection already started.
                    screenWindow.SelectionStarted = true;
                }
                screenWindow.Show();
                screenWindow.Activate();
                JSLog.Log("Screencast - Setting up window " + (i + 1).ToString() + " done", JSLog.LogType.WPF, JSLog.LogLevel.Trace);

                ScreencastWindows.Add(screenWindow);

                if (i == 0)
                {
                    firstScreenXScale = screen.ScaleX;
                    firstScreenYScale = screen.ScaleY;
                }

                // One mismatch in X or Y clears the flag for good. For example, screens scaled
                // 1.25 and 1.5 give false.
                if (AllScreensHaveSameScaling)
                {
                    if (firstScreenXScale != screen.ScaleX || firstScreenYScale != screen.ScaleY)
                    {
                        AllScreensHaveSameScaling = false;
                    }
                }

                // Counts as 100% only when both axes are exactly 1. Screens scaled 1.0 and 1.5
                // give true here, while AllScreensHaveSameScaling is false.
                if (OneScreensHas100Scaling == false)
                {
                    if (screen.ScaleX == 1 && screen.ScaleY == 1)
                    {
                        OneScreensHas100Scaling = true;
                    }
                }
            }
        }

        /// <summary>
        /// Closes each window and nulls its slot, then nulls the whole collection. A failure on one
        /// window is only written to the console, so the remaining windows still close. Afterwards
        /// GetActiveScreencastWindow and the AppState setter find null and do nothing.
        /// </summary>
        private void DestroyScreencastWindows()
        {
            JSLog.Log("Screencast - Destroying windows", JSLog.LogType.WPF, JSLog.LogLevel.Trace);
            Screens.Clear();

            if (ScreencastWindows != null)
            {
                for (var i = 0; ScreencastWindows != null && i < ScreencastWindows.Count(); i++)
                {
                    try
                    {
                        ScreencastWindows[i]?.CloseWindow();
                        ScreencastWindows[i] = null;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("DestroyScreencastWindows :: " + ex.ToString());
                    }
                }
                ScreencastWindows = null;
            }
        }

        /// <summary>
        /// Forwards altAction to every non-null window; each call has its own try so one failure
        /// does not skip the rest.
        /// </summary>
        internal void StartWindowSelection(bool altAction = false)
        {
            for (var i = 0; i < ScreencastWindows.Count(); i++)
            {
                try
                {
                    ScreencastWindows[i]?.StartWindowSelection(altAction);
                } catch(Exception ex)
                {
                    Console.WriteLine("StartWindowSelection :: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Clears IsActiveScreen on every window; a later SetActiveScreen call sets it again on one
        /// window.
        /// </summary>
        internal void StopWindowSelection()
        {
            for (var i = 0; i < ScreencastWindows.Count(); i++)
            {
                try
                {
                    if (ScreencastWindows[i] == null)
                    {
                        continue;
                    }
                    ScreencastWindows[i].IsActiveScreen = false;
                    ScreencastWindows[i].StopWindowSelection();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("StopWindowSelection :: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Both steps run on a thread-pool thread. The handle is read by the caller on the UI
        /// thread beforehand. Callers invoke this only when they have just created the toolbox, so
        /// shortcuts are registered once per toolbox.
        /// </summary>
        private async Task SetupShortcuts(IntPtr windowHandle)
        {
            JSLog.Log("Screencast - Setting shortcuts", JSLog.LogType.WPF, JSLog.LogLevel.Trace);

            await Task.Run(() =>
            {
                JSHelperFuncs.RegisterRecordingScreenShortcuts();
                HideWindowFromAltTabList(windowHandle);
            });
        }

        /// <summary>
        /// On the first call, creates the toolbox owned by the current active window, or by the
        /// requested one when none is active. The loop then makes the requested window active,
        /// moves the toolbox and webcam onto it, and deactivates every other window, passing the
        /// fullscreen flag to them. ActiveScreenIndex only changes when screenIndex hits a non-null
        /// slot.
        /// </summary>
        public void SetActiveScreen(int screenIndex, bool fullscreen = false)
        {
            JSLog.Log("Screencast - Setting active window", JSLog.LogType.WPF, JSLog.LogLevel.Trace);

            if (toolbox == null)
            {
                JSLog.Log("Screencast - Setting toolbox", JSLog.LogType.WPF, JSLog.LogLevel.Trace);

                toolbox = new ScreencastToolbox(ScreencastWindows[ActiveScreenIndex == -1 ? screenIndex : ActiveScreenIndex], CaptureType);
                toolbox.Show();
                if (ActiveScreenIndex != -1)
                {
                    toolbox.Opacity = 1;
                }
                SetupShortcuts(new WindowInteropHelper(this).Handle);
            }

            for (var i = 0; i < ScreencastWindows.Count(); i++)
            { 
                try
                {
                    if (ScreencastWindows[i] == null)
                    {
                        continue;
                    }

                    if (screenIndex == i)
                    {
                        ScreencastWindows[i].IsActiveScreen = true;
                        ActiveScreenIndex = screenIndex;

                        // Copies the toolbox's audio choices into the newly active window so that
                        // it records with the settings the toolbox shows.
                        ScreencastWindows[i].RecordAudio = toolbox.RecordAudio;
                        ScreencastWindows[i].SelectedAudioSource = toolbox.SelectedAudioSource;
                        ScreencastWindows[i].StereoMixDeviceName = toolbox.StereoMixDeviceName;

                        toolbox.SwitchOwner(ScreencastWindows[i]);
                        toolbox.FullScreen = fullscreen;
                        toolbox.Visibility = Visibility.Visible;
                        toolbox.Opacity = 1;

                        // None sends all four change flags as false.
                        ToolsWindowNotify(ToolsNotificationType.None);

                        if (this.WebcamWindow != null)
                        {
                            this.WebcamWindow.SwitchOwner(ScreencastWindows[i]);
                        }
                    }
                    else
                    {
                        ScreencastWindows[i].IsActiveScreen = false;
                        ScreencastWindows[i].FullscreenMode = fullscreen;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("SetActiveScreen :: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// The setting holds X,Y,W,H and a screen index separated by commas, and needs exactly five
        /// parts. For example, "100,50,800,600,1" restores an 800x600 region at 100,50 on screen 1,
        /// makes that screen active and locks selection. An index at or beyond the window count is
        /// skipped. Any exception, such as a parse error or a null slot, is swallowed.
        /// </summary>
        public void SetLastUsedRegion()
        {
            string[] lastSelectedScreen = Dalriria.Core.Settings.Default.LastSelectedRegion.Split(',');

            if (lastSelectedScreen.Length == 5)
            {
                try
                {
                    double X = System.Convert.ToDouble(lastSelectedScreen[0]);
                    double Y = System.Convert.ToDouble(lastSelectedScreen[1]);
                    double W = System.Convert.ToDouble(lastSelectedScreen[2]);
                    double H = System.Convert.ToDouble(lastSelectedScreen[3]);
                    int S = System.Convert.ToInt32(lastSelectedScreen[4]);

                    if (S < ScreencastWindows.Count())
                    {
                        ScreencastWindows[S].SelectionStarted = true;
                        ScreencastWindows[S].SetLastUsedRegion(X, Y, W, H);

                        SetActiveScreen(S);

                        SetSelectionCompleted();
                    }

                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Marks selection as started on every non-null window.
        /// </summary>
        public void SetSelectionStarted()
        {
            for (var i = 0; i < ScreencastWindows.Count(); i++)
            {
                try
                {
                    if (ScreencastWindows[i] == null)
                    {
                        continue;
                    }
                    ScreencastWindows[i].SelectionStarted = true;
                }
                catch(Exception ex)
                {
                    Console.WriteLine("SetSelectionStarted :: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// One-way latch: once true, SetSelectionCompleted returns at once, so the webcam step runs
        /// at most once per container.
        /// </summary>
        bool _SelectionCompleted = false;
        public void SetSelectionCompleted()
        {
            if (_SelectionCompleted)
            {
                return;
            }

            SetSelectionStarted();

            for (var i = 0; i < ScreencastWindows.Count(); i++)
            {
                try
                {
                    if (ScreencastWindows[i] == null)
                    {
                        continue;
                    }
                    ScreencastWindows[i].SelectionCompleted = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("SetSelectionCompleted :: " + ex.ToString());
                }
            }
            // For Screen captures the first completion opens the webcam when RecordWebCam is set;
            // otherwise it closes any open webcam window.
            if (this.CaptureType == RecordingTypes.Screen && _SelectionCompleted == false)
            {
                WebCamToggle();
            }

            // Set only after the webcam step.
            _SelectionCompleted = true;
        }

        public bool IsSelectionCompleted()
        {
            return _SelectionCompleted;
        }

        /// <summary>
        /// Keys reaching the container are handled by the active screen window, if there is one.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            GetActiveScreencastWindow()?.Child_Window_KeyDown(sender, e);
        }

        /// <summary>
        /// Waits 50 ms, then runs on the UI dispatcher, so it can be called from any thread. The
        /// six recording flags are always cleared. Only when the active window is not restarting
        /// does it destroy the screen windows, unregister shortcuts and close the container; during
        /// a restart the container stays open. Exceptions are logged without detail.
        /// </summary>
        public void CloseWindow()
        {
            Task.Delay(50).ContinueWith(_ =>
            {
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        JSApplicationStateHelper.UpdateStateRecording(false);
                        JSApplicationStateHelper.UpdateStateRecordingPaused(false);
                        JSApplicationStateHelper.UpdateStateRecordingPausing(false);
                        JSApplicationStateHelper.UpdateStateRecordingStartCounter(false);
                        JSApplicationStateHelper.UpdateStateRecordingStarting(false);
                        JSApplicationStateHelper.UpdateStateRecordingResuming(false);

                        if (!IsRestarting)
                        {
                            JSLog.Log("Screencast - CloseWindow", JSLog.LogType.WPF, JSLog.LogLevel.Trace);
                            DestroyScreencastWindows();
                            JSHelperFuncs.UnRegisterRecordingScreenShortcuts();
                            Close();
                        }
                    }
                    catch
                    {
                        JSLog.Log("Screencast - CloseWindow exception", JSLog.LogType.WPF, JSLog.LogLevel.Trace);
                    }

                }));
            });
        }

        /// <summary>
        /// Set in OnClosed after the base call.
        /// </summary>
        public bool IsClosed { get; private set; } = false;

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            this.IsClosed = true;
        }

        /// <summary>
        /// Detaches the constructor's handlers, force-closes the webcam and closes the toolbox.
        /// Before initialization the webcam step returns early.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            JSLog.Log("Screencast - WindowClosing", JSLog.LogType.WPF, JSLog.LogLevel.Trace);

            Loaded -= Window_Loaded;
            Closing -= Window_Closing;
            KeyDown -= Window_KeyDown;

            WebCamToggle(forceStop: true);

            toolbox?.CloseWindow();
        }

        /// <summary>
        /// Has three paths: forceStop closes and forgets the webcam window; Screen capture with
        /// RecordWebCam opens it or reopens it; any other case closes it. A reopen closes the
        /// current window, then 100 ms later calls again on the dispatcher. That call finds
        /// WebcamWindow null and builds a new one with the current size, position and source.
        /// </summary>
        public void WebCamToggle(bool forceStop = false)
        {
            JSLog.Log("Screencast - WebcamToggle", JSLog.LogType.WPF, JSLog.LogLevel.Trace);
            if (initialized == false)
                return;

            if (forceStop)
            {
                if (this.WebcamWindow != null)
                {
                    this.WebcamWindow.CloseWindow();
                    this.WebcamWindow = null;
                }
                return;
            }

            if (this.RecordWebCam && this.CaptureType == RecordingTypes.Screen)
            {
                if (IsCameraRecordingMode)
                {
                    // Camera mode overrides the chosen size with Full.
                    WebCamSelectedSize = WebCamType.Full.ToString();
                }

                if (this.WebcamWindow == null)
                {
                    JSLog.Log("Screencast - WebcamToggle Window setup", JSLog.LogType.WPF, JSLog.LogLevel.Trace);
                    // Owned by the active window, or by slot 0 when none is active.
                    this.WebcamWindow = new WebcamWindow(this.ScreencastWindows[ActiveScreenIndex == -1 ? 0 : ActiveScreenIndex],this.WebCamSelectedSize ,this.WebCamSelectedPosition, this.SelectedWebCamSource);
                }
                else
                {
                    WebCamToggle(true);
                    Task.Delay(100).ContinueWith(_ =>
                    {
                        Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            WebCamToggle();
                        }));
                    });
                }
            }
            else
            {
                if (this.WebcamWindow != null)
                {
                    this.WebcamWindow.CloseWindow();
                    this.WebcamWindow = null;
                }
            }
        }

        /// <summary>
        /// Does nothing when no webcam window is open.
        /// </summary>
        public void WebCamNotify(bool IsSetToFullScreen = false)
        {
            if (this.WebcamWindow != null)
            {
                this.WebcamWindow.ChangeNotificaiton(IsSetToFullScreen);
            }
        }

        /// <summary>
        /// At most one of the four flags is true; values with no flag send all false.
        /// </summary>
        public void ToolsWindowNotify(ToolsNotificationType change = ToolsNotificationType.None)
        {
            if (toolbox != null)
            {
                toolbox.ChangeNotificaiton(
                    change == ToolsNotificationType.SetToFullScreen,
                    change == ToolsNotificationType.TimerUpdate,
                    change == ToolsNotificationType.AppState,
                    change == ToolsNotificationType.WebCamToggle
                    );
            }
        }

        /// <summary>
        /// During a restart the container is kept open.
        /// </summary>
        internal void RecordingStopped()
        {
            if (!IsRestarting)
            {
                CloseWindow();
            }
        }

        /// <summary>
        /// Requires the toolbox to exist.
        /// </summary>
        internal void ToggleRecording()
        {
            toolbox.RecordClick();
        }

        /// <summary>
        /// toolbox.Record both starts and ends a recording, so the IsRecording check decides which
        /// one happens. EndRecording uses the same call under the opposite check.
        /// </summary>
        internal void StartRecording()
        {
            if (IsRecording == false)
            {
                toolbox.Record(null, null);
            }
        }

        /// <summary>
        /// Paused counts as recording in IsRecording, so this toggles the pause state through the
        /// toolbox.
        /// </summary>
        internal void ResumeRecording()
        {
            if (IsRecording == true)
            {
                toolbox.PauseResume(null, null);
            }
        }

        internal void EndRecording()
        {
            if (IsRecording == true)
            {
                toolbox.Record(null, null);
            }
        }


        /// <summary>
        /// Forwarded to the active screen window; does nothing if there is none.
        /// </summary>
        public void ExitClickAction(bool restart = false)
        {
            GetActiveScreencastWindow()?.ExitClickAction(restart);
        }

        /// <summary>
        /// Requires the toolbox; the toolbox handles the confirmation.
        /// </summary>
        public void RestartRecordingConfirmation()
        {
            toolbox.RestartConfirmation();
        }

        public void DiscardRecordingConfirmation()
        {
            toolbox.ExitConfirmation();
        }


        /// <summary>
        /// Returns the window at ActiveScreenIndex, or slot 0 when it is -1. Returns null when the
        /// collection is null or the slot is null. For example, with ActiveScreenIndex -1 and two
        /// windows, slot 0 is returned.
        /// </summary>
        private ScreencastWindow GetActiveScreencastWindow()
        {
            if (ScreencastWindows != null && ScreencastWindows.Count() > ActiveScreenIndex)
            {
                if (ScreencastWindows[ActiveScreenIndex == -1 ? 0 : ActiveScreenIndex] != null)
                {
                    return ScreencastWindows[ActiveScreenIndex == -1 ? 0 : ActiveScreenIndex];
                }
            }

            return null;
        }

        /// <summary>
        /// Same path as CloseWindow, including the restart check.
        /// </summary>
        internal void ExitRecording()
        {
            CloseWindow();
        }

        /// <summary>
        /// True when the active window's state has any of the recording, paused or start-counter
        /// flags, so a pause or a countdown still counts as recording.
        /// </summary>
        public bool IsRecording
        {
            get
            {
                var window = GetActiveScreencastWindow();
                return window != null && window.AppState.HasOneOfFlags(JSApplicationState.ScreenRecording, JSApplicationState.ScreenRecordingPaused, JSApplicationState.ScreenRecordingStartCounter);
            }
        }

        /// <summary>
        /// False when there is no active window.
        /// </summary>
        public bool IsRestarting
        {
            get
            {
                var window = GetActiveScreencastWindow();
                return window != null && window.IsRestarting;
            }
        }

        /// <summary>
        /// Sets the flag on every non-null window; pass false to clear it.
        /// </summary>
        internal void RecordingStarted(bool recordingStarted = true)
        {
            foreach(var window in ScreencastWindows)
            {
                if (window != null)
                {
                    window.RecordingStarted = recordingStarted;
                }
            }
        }
    }

}
