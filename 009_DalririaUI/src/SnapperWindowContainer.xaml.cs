/*
 * Builds a full-screen capture overlay from one SnapperWindow per display, with this window acting
 * as their shared owner and coordinator. Init records the active native window, saves a screenshot
 * of every screen's bounds to a numbered PNG in the temp folder, then creates, sets up, shows and
 * activates a SnapperWindow for each screen before deleting those files. Screens and
 * SnapperWindows share the same order, so ActiveScreenIndex and PrimaryScreenIndex index both. The
 * other methods pass one action on to every child window, and key presses on this window go only
 * to the active screen's window. CloseWindow destroys the children before closing this window.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System.ComponentModel;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for SnapperWindowContainer.xaml
    /// </summary>
    public partial class SnapperWindowContainer : Window
    {
        public bool AnnotateCapturedRect { get; set; } = false;
        /// <summary>
        /// TimerMode and AutoUploadMode are copied into each SnapperWindow only when it is created,
        /// so a change after Init does not reach windows that already exist.
        /// </summary>
        public bool TimerMode { get; set; } = false;
        public bool AutoUploadMode { get; set; } = false;
        public bool TimerStarted { get; set; } = false;
        public Collection<CustomScreen> Screens { get; set; } = new Collection<CustomScreen>();
        public Collection<SnapperWindow> SnapperWindows { get; set; } = new Collection<SnapperWindow>();
        public int PrimaryScreenIndex { get; set; }
        /// <summary>
        /// Set to -1 at the start of InitSnapperWindows and changed only when a primary screen is
        /// found there, or by SetActiveScreen with an in-range index.
        /// </summary>
        public int ActiveScreenIndex { get; set; }
        /// <summary>
        /// Captured from NativeMethods.GetActiveWindow before any overlay window is shown; nothing
        /// in this class reads it afterwards.
        /// </summary>
        public IntPtr LastActiveWindow { get; set; }
        public SnapperWindowContainer()
        {
            InitializeComponent();

            Loaded += Window_Loaded;
            Closing += Window_Closing;
            KeyDown += Window_KeyDown;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded, once the window has a native handle to pass to the helper.
            NativeMethods.HideWindowFromAltTabList(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // The container receives the keys and forwards them to the SnapperWindow at
            // ActiveScreenIndex, so that index decides which screen's window handles keyboard
            // input.
            if (SnapperWindows[ActiveScreenIndex] != null)
                SnapperWindows[ActiveScreenIndex].SnapperWindow_KeyDown(sender, e);
        }

        /// <summary>
        /// Init SnapperWindows
        /// </summary>
        public void Init()
        {
            // The child windows are created and shown before the container itself is shown.
            InitSnapperWindows();
            Show();
        }

        /// <summary>
        /// Creates SnapperWindows for all screens
        /// </summary>
        private void InitSnapperWindows()
        {
            LastActiveWindow = NativeMethods.GetActiveWindow();
            Left = 0;
            Top = 0;
            // This empties the old collection; the next line replaces it with the list returned by
            // ScreensHelper.
            Screens.Clear();
            ActiveScreenIndex = -1;
            Screens = new ScreensHelper().GetScreens();
            int i = 0;
            foreach (var screen in Screens)
            {
                // The counter i is the screen's position, so with three screens the files are
                // _0.png, _1.png and _2.png in the temp folder, and the same counter gives each
                // SnapperWindow its ScreenIndex in the next loop.
                JSBitmapHelper.SaveScreenRect(JSPaths.GetTempFolder() + "\\_" + i + ".png", screen.BoundsReal.ToRect());
                ++i;
            }
            i = 0;
            foreach (var screen in Screens)
            {
                // With the primary display in second place, ActiveScreenIndex and
                // PrimaryScreenIndex both become 1; if no screen reports IsPrimary,
                // ActiveScreenIndex stays -1 and PrimaryScreenIndex keeps its earlier value.
                if (screen.IsPrimary)
                    ActiveScreenIndex = PrimaryScreenIndex = i;
                SnapperWindow snapperWindow = new SnapperWindow(this)
                {
                    ScreenIndex = i,
                    TimerMode = TimerMode,
                    AutoUploadMode = AutoUploadMode
                };
                // Setup, Show and Activate all run before Add, so the new window is not yet in
                // SnapperWindows while it sets itself up.
                snapperWindow.SetupSnapperWindow();
                snapperWindow.Show();
                snapperWindow.Activate();
                SnapperWindows.Add(snapperWindow);
                ++i;
            }
            i = 0;
            foreach (var screen in Screens)
            {
                try
                {
                    // The screenshots are removed only after every window has been set up, and any
                    // failure to delete is ignored so the remaining files are still tried.
                    System.IO.File.Delete(JSPaths.GetTempFolder() + "\\_" + i + ".png");
                }
                catch
                {
                }
                ++i;
            }
        }


        /// <summary>
        /// Hide Snapper, stop Snapping
        /// </summary>
        public void HideSnapper()
        {
            foreach (SnapperWindow snapperWindow in SnapperWindows)
            {
                snapperWindow.HideSnapper();
            }
            // After every window has hidden itself, the DestroySnapper message is handed to the
            // shared manager.
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.DestroySnapper));
        }

        /// <summary>
        /// Hides the backgrounds of all SnapperWindows
        /// </summary>
        public void HideBackgrounds(bool hideTopLayer = false)
        {
            foreach (SnapperWindow snapperWindow in SnapperWindows)
            {
                snapperWindow.HideBackground(hideTopLayer);
            }
        }

        /// <summary>
        /// Turns off snapping capability, destroys all SnapperWindows
        /// </summary>
        private void DestroySnapperWindows()
        {
            // Each close is wrapped on its own, so one failing window is logged and the loop goes
            // on with the rest; the list itself is set to null at the end.
            Screens.Clear();
            if (SnapperWindows != null)
            {
                for (int i = 0; i < SnapperWindows.Count; i++)
                {
                    try
                    {
                        SnapperWindows[i].CloseWindow();
                        SnapperWindows[i] = null;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("DestroySnapperWindows :: " + e.ToString());
                    }
                }
                SnapperWindows = null;
            }
        }

        public void SetActiveScreen(int screenIndex)
        {
            for (int i = 0; i < SnapperWindows.Count; i++)
            {
                try
                {
                    // Only the window whose position equals screenIndex is marked active; an
                    // out-of-range index marks every window inactive and leaves ActiveScreenIndex
                    // unchanged.
                    if (screenIndex == i)
                    {
                        SnapperWindows[i].IsActiveScreen = true;
                        ActiveScreenIndex = screenIndex;
                    }
                    else
                    {
                        SnapperWindows[i].IsActiveScreen = false;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("SetActiveScreen :: " + e.ToString());
                }

            }
        }

        internal void CaptureStarted()
        {
            for (int i = 0; i < SnapperWindows.Count; i++)
            {
                try
                {
                    SnapperWindows[i].CaptureStarted = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("CaptureStarted :: " + e.ToString());
                }

            }
        }

        internal void StartWindowSelection(bool altAction = false)
        {
            for (int i = 0; i < SnapperWindows.Count; i++)
            {
                try
                {
                    SnapperWindows[i].StartWindowSelection(altAction);
                }
                catch (Exception e)
                {
                    Console.WriteLine("StartWindowSelection :: " + e.ToString());
                }


            }
        }

        public void CloseWindow()
        {
            DestroySnapperWindows();
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // All three handlers attached in the constructor are removed here.
            Closing -= Window_Closing;
            KeyDown -= Window_KeyDown;
            Loaded -= Window_Loaded;
        }

    }
}
