/*
 * Creates one ScrollingScreenshotWindow for each screen reported by ScreensHelper, records which
 * screen is primary, and works out whether all screens share one scaling and whether any screen is
 * at 1.0. The container then passes state changes out to every child window: window selection,
 * selection started and completed, and the recording flag. Null slots are skipped, and each
 * window's exception is logged on its own so the loop goes on to the rest. A single toolbox is
 * made on the first SetActiveScreen call and is re-owned by whichever child becomes active. Key
 * presses, IsCapturing and exit actions go to the active child, which is index 0 while no screen
 * has been chosen. CloseWindow closes the children, unregisters shortcuts and then closes the
 * container, whose Closing handler unhooks its events and closes the toolbox.
 */
using Dalriria;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Dalriria.UI
{
    public partial class ScrollingScreenshotWindowContainer : Window
    {
        /// <summary>
        /// Stays null until the first SetActiveScreen call creates it. StartRecording, EndRecording
        /// and the confirmation methods use it without a null check, so that call must come first.
        /// </summary>
        public ScrollingScreenshotToolbox toolbox = null;

        private Boolean initialized = false;

        /// <summary>
        /// Set to the index of the last screen whose IsPrimary is true. It keeps its previous
        /// value, 0 at first, if no screen reports itself as primary.
        /// </summary>
        public int PrimaryScreenIndex { get; set; }
        public Collection<Core.Helpers.CustomScreen> Screens { get; set; } = new Collection<Core.Helpers.CustomScreen>();
        /// <summary>
        /// A value of -1 means no screen has been chosen yet. Lookups such as
        /// GetActiveScrollingScreenshotWindow then fall back to index 0.
        /// </summary>
        public int ActiveScreenIndex { get; set; } = -1;
        /// <summary>
        /// Slot i holds the window for Screens[i], because both are filled in the same loop with
        /// the same counter. DestroyScrollingScreenshotWindows nulls each slot and then the whole
        /// collection.
        /// </summary>
        public Collection<ScrollingScreenshotWindow> ScrollingScreenshotWindows { get; set; } = new Collection<ScrollingScreenshotWindow>();
        /// <summary>
        /// Guard so SetSelectionCompleted does its work only once for each container instance.
        /// </summary>
        Boolean _SelectionCompleted = false;
        public bool AllScreensHaveSameScaling { get; set; }
        public bool OneScreensHas100Scaling { get; set; }

        public ScrollingScreenshotWindowContainer()
        {
            InitializeComponent();
            // These three handlers are removed again in Window_Closing.
            Loaded += Window_Loaded;
            Closing += Window_Closing;
            KeyDown += Window_KeyDown;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            InitScrollingScreenshotWindows();
            initialized = true;
        }

        private void InitScrollingScreenshotWindows()
        {
            
            // Pins the container to the 0,0 coordinate before the per-screen windows are created.
            Left = 0;
            Top = 0;

            Screens.Clear();
            // The reset to -1 means a toolbox created after a rebuild starts on window 0 and stays
            // transparent until a screen is chosen.
            ActiveScreenIndex = -1;
            Screens = new ScreensHelper().GetScreens();

            // These hold the baseline scaling, which is copied from the first screen inside the
            // loop.
            double first_screen_scaleX = 0, first_screen_scaleY = 0;
            AllScreensHaveSameScaling = true;
            OneScreensHas100Scaling = false;
            
            // Starts at -1 so the first increment gives 0, which keeps cntr equal to the screen's
            // index in Screens and in ScrollingScreenshotWindows.
            int cntr = -1;
            foreach (var screen in Screens)
            {
                cntr += 1;
                if (screen.IsPrimary)
                {
                    PrimaryScreenIndex = cntr;
                }

                var scrollingScreenshotWindow = new ScrollingScreenshotWindow(this)
                {
                    ScreenIndex = cntr,
                    ScreenName = screen.Name
                };
                // The window is set up before it is shown, and activated only after Show.
                scrollingScreenshotWindow.SetupWindow();
                scrollingScreenshotWindow.Show();
                scrollingScreenshotWindow.Activate();

                ScrollingScreenshotWindows.Add(scrollingScreenshotWindow);

                // On the first pass the baseline is copied from this screen, so the comparison
                // below matches and the flag stays true.
                if (cntr == 0)
                {
                    first_screen_scaleX = screen.ScaleX;
                    first_screen_scaleY = screen.ScaleY;
                }

                // Once this flag turns false it stays false. The comparison is exact: screens at
                // 1.0/1.0 and 1.5/1.5 make the second screen clear the flag.
                if (AllScreensHaveSameScaling)
                {
                    if (first_screen_scaleX != screen.ScaleX || first_screen_scaleY != screen.ScaleY)
                    {
                        AllScreensHaveSameScaling = false;
                    }
                }

                // Set when any single screen is exactly 1.0 on both axes. For example, screens at
                // 1.25 and 1.0 give true.
                if (!OneScreensHas100Scaling && screen.ScaleX == 1 && screen.ScaleY == 1)
                {
                    OneScreensHas100Scaling = true;
                }
            }
        }

        /// <summary>
        /// Closes each child window and nulls its slot, logging any exception so the loop goes on
        /// to the next window. Afterwards the collection itself is set to null.
        /// </summary>
        private void DestroyScrollingScreenshotWindows()
        {
            Screens.Clear();

            if (ScrollingScreenshotWindows != null)
            {
                for (int i = 0; ScrollingScreenshotWindows != null && i < ScrollingScreenshotWindows.Count; i++)
                {
                    try
                    {
                        ScrollingScreenshotWindows[i]?.CloseWindow();
                        ScrollingScreenshotWindows[i] = null;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("DestroyScrollingScreenshotWindows :: " + ex.ToString());
                    }
                }

                ScrollingScreenshotWindows = null;
            }
        }

        /// <summary>
        /// Passes altAction on to every non-null child window.
        /// </summary>
        internal void StartWindowSelection(bool altAction = false)
        {
            for (int i = 0; i < ScrollingScreenshotWindows.Count; i++)
            {
                try
                {
                    ScrollingScreenshotWindows[i]?.StartWindowSelection(altAction);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("StartWindowSelection :: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Clears IsActiveScreen on each window before telling it to stop selecting.
        /// </summary>
        internal void StopWindowSelection()
        {
            for (int i = 0; i < ScrollingScreenshotWindows.Count; i++)
            {
                try
                {
                    if (ScrollingScreenshotWindows[i] != null)
                    {
                        ScrollingScreenshotWindows[i].IsActiveScreen = false;
                        ScrollingScreenshotWindows[i].StopWindowSelection();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("StopWindowSelection :: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread: registers the recording shortcuts, then hides the
        /// container's handle from the Alt+Tab list.
        /// </summary>
        private async Task SetupShortcuts(IntPtr windowHandle)
        {
            await Task.Run(() => {
                JSHelperFuncs.RegisterRecordingScreenShortcuts();
                NativeMethods.HideWindowFromAltTabList(windowHandle);
            });
        }

        /// <summary>
        /// The first call creates the toolbox, owned by the window at ActiveScreenIndex (or 0 if
        /// that is -1), and registers shortcuts. The loop then marks only the window at screenIndex
        /// active and all others inactive. An index out of range leaves every window inactive, and
        /// ActiveScreenIndex keeps its old value.
        /// </summary>
        public void SetActiveScreen(int screenIndex)
        {
            if (toolbox == null)
            {
                toolbox = new ScrollingScreenshotToolbox(this.ScrollingScreenshotWindows[(ActiveScreenIndex == -1) ? 0 : ActiveScreenIndex]);
                toolbox.Show();
                if (ActiveScreenIndex != -1)
                {
                    // Opacity is set to 1 here only if a screen was already active; otherwise it
                    // is set once the matching window is found below.
                    toolbox.Opacity = 1;
                }

                // Uses the container's own window handle, not a child's.
                SetupShortcuts(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            }

            for (int i = 0; i < ScrollingScreenshotWindows.Count; i++)
            {
                try
                {
                    if (ScrollingScreenshotWindows[i] != null)
                    {
                        if (screenIndex == i)
                        {
                            ScrollingScreenshotWindows[i].IsActiveScreen = true;
                            ActiveScreenIndex = screenIndex;

                            // The toolbox moves to the newly active window and is made visible.
                            // The notification with None results in ChangeNotificaiton(false).
                            toolbox.SwitchOwner(ScrollingScreenshotWindows[i]);
                            toolbox.Visibility = Visibility.Visible;
                            toolbox.Opacity = 1;

                            ToolsWindowNotify();
                        }
                        else
                        {
                            ScrollingScreenshotWindows[i].IsActiveScreen = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("SetActiveScreen :: " + ex.ToString());
                }
            }
        }

        public void SetSelectionStarted()
        {
            for (int i = 0; i < ScrollingScreenshotWindows.Count; i++)
            {
                try
                {
                    if (ScrollingScreenshotWindows[i] != null)
                    {
                        ScrollingScreenshotWindows[i].SelectionStarted = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("SetSelectionStarted :: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// The first call sets SelectionStarted and then SelectionCompleted on every window. Any
        /// later call returns at once because of _SelectionCompleted.
        /// </summary>
        public void SetSelectionCompleted()
        {
            if (_SelectionCompleted == true)
            {
                return;
            }

            SetSelectionStarted();

            for (int i = 0; i < ScrollingScreenshotWindows.Count; i++)
            {
                try
                {
                    if (ScrollingScreenshotWindows[i] != null)
                    {
                        ScrollingScreenshotWindows[i].SelectionCompleted = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("SetSelectionCompleted :: " + ex.ToString());
                }
            }

            _SelectionCompleted = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Key presses on the container are passed on to the active child window.
            GetActiveScrollingScreenshotWindow()?.Child_Window_KeyDown(sender, e);
        }

        /// <summary>
        /// Order: close the children, unregister shortcuts, then close the container. Any exception
        /// in these steps is swallowed.
        /// </summary>
        public void CloseWindow()
        {
            try
            {
                DestroyScrollingScreenshotWindows();
                JSHelperFuncs.UnRegisterRecordingScreenShortcuts();
                Close();
            }
            catch { }
        }

        /// <summary>
        /// Set only in OnClosed, after the base close has finished.
        /// </summary>
        public bool IsClosed { get; private set; }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            IsClosed = true;
        }

        /// <summary>
        /// Unhooks the handlers added in the constructor and closes the toolbox if one was created.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Loaded -= Window_Loaded;
            Closing -= Window_Closing;
            KeyDown -= Window_KeyDown;

            toolbox?.CloseWindow();
        }

        public enum CurType { WindowSelection, Draw, Default };
        /// <summary>
        /// Only SetToFullScreen is turned into true when ToolsWindowNotify passes it to the
        /// toolbox.
        /// </summary>
        public enum ToolsNotificationType { WindowSelectionMode, SetToFullScreen, None };

        public void ToolsWindowNotify(ToolsNotificationType change = ToolsNotificationType.None)
        {
            toolbox?.ChangeNotificaiton(change == ToolsNotificationType.SetToFullScreen);
        }

        /// <summary>
        /// Does nothing unless the active window is capturing. If it is, it shows a
        /// RecordingStopped error notification and then closes everything through ExitCapture.
        /// </summary>
        internal void CaptureInterrupted()
        {
            if (IsCapturing)
            {
                MessageManager.Shared.SendMessage(
                    new JSMessage(JSMessageNames.ShowNotification, 
                        new JSNotifyMessage(JSNotifyMessageNames.RecordingStopped, System.Windows.Forms.ToolTipIcon.Error)));
                this.ExitCapture();
            }
        }

        /// <summary>
        /// Starts a capture only when the active window is not already capturing. The toolbox must
        /// already exist.
        /// </summary>
        internal void StartRecording()
        {
            if (!IsCapturing)
            {
                toolbox.StartCapture(null, null);
            }
        }

        internal void EndRecording()
        {
            if(IsCapturing)
            {
                toolbox.StartCapture(null, null);
            }
        }

        public enum HitType
        {
            Body, UL, UR, LR, LL, None
        };

        /// <summary>
        /// Passes restart on to the active window, if there is one.
        /// </summary>
        public void ExitClickAction(bool restart = false)
        {
            GetActiveScrollingScreenshotWindow()?.ExitClickAction(restart);
        }

        /// <summary>
        /// Hands the prompt to the toolbox, which must already have been created by
        /// SetActiveScreen.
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
        /// Returns the window at ActiveScreenIndex, or at 0 when the index is -1. It returns null
        /// when the collection is null, too short for the index, or the slot is null.
        /// </summary>
        private ScrollingScreenshotWindow GetActiveScrollingScreenshotWindow()
        {
            if (this.ScrollingScreenshotWindows != null && this.ScrollingScreenshotWindows.Count > this.ActiveScreenIndex)
            {
                if (this.ScrollingScreenshotWindows[(ActiveScreenIndex == -1) ? 0 : ActiveScreenIndex] != null)
                {
                    return this.ScrollingScreenshotWindows[(ActiveScreenIndex == -1) ? 0 : ActiveScreenIndex];
                }
            }
            return null;
        }

        /// <summary>
        /// Exiting a capture closes the whole container, just as CloseWindow does.
        /// </summary>
        internal void ExitCapture()
        {
            CloseWindow();
        }

        /// <summary>
        /// False when there is no active window; otherwise it is the active window's own
        /// IsCapturing.
        /// </summary>
        public bool IsCapturing
        {
            get
            {
                var activeWindow = GetActiveScrollingScreenshotWindow();
                return activeWindow != null && activeWindow.IsCapturing;                
            }
        }

        /// <summary>
        /// Sets the flag on every non-null window. Passing false clears it everywhere.
        /// </summary>
        internal void RecordingStarted(bool recordingStarted = true)
        {
            foreach (var screenshotWindow in ScrollingScreenshotWindows)
            {
                if(screenshotWindow != null)
                {
                    screenshotWindow.RecordingStarted = recordingStarted;
                }
            }
        }
    }
}
