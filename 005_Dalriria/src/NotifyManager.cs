/*
 * Puts the application's tray icon on screen and keeps it in step with the app through messages
 * from the shared MessageManager. ApplicationState messages set _appState, and SetIconForAppState
 * turns its flags into an icon and tooltip. Upload messages either step through numbered frames or
 * drive a TrayAnimator, chosen once per upload and kept in _uploadUseArrowAnimation. On completion
 * a done icon stays for four seconds, and while doneIconTimer is set, state changes do not replace
 * it. Clicks and drops on the icon become outgoing messages, and theme changes, timer ticks and
 * disposal are run on the dispatcher captured at construction.
 */
using Dalriria.UI;
using Dalriria.CustomNotifyIcon;
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.ComponentModel;
using System.Reflection;
using Dalriria.Core.Helpers;
using Dalriria.Core;
using Dalriria.Core.Messenger;
using Dalriria.MouseHookLibrary;
using System.Timers;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using DataFormats = System.Windows.Forms.DataFormats;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;

namespace Dalriria
{
    /// <summary>
    /// Registered as a message listener through IMessageListener and owns the JSNotifyIcon, which
    /// it disposes in Dispose(bool).
    /// </summary>
    class NotifyManager : IMessageListener, IDisposable
    {
        private JSNotifyIcon notifyIcon;
        private MessageManager _messageManager = MessageManager.Shared;

        //Normal
        static String iconPathFolder = IsLightTheme() ? "Dalriria.Resources.IconsDark.big." : "Dalriria.Resources.Icons.big.";
        /// <summary>
        /// Resource name suffixes; GetNotifyIcon prefixes each with iconPathFolder to form the full
        /// manifest resource name.
        /// </summary>
        String iconPathPersonal = "Kangroo.ico";
        String iconPathTeam = "business.ico";
        String iconPathRecording = "recording.ico";
        String iconPathUpload = "upload.ico";
        /// <summary>
        /// {0} takes a two-digit frame number, so frame 7 becomes "uploading.uploading_07.ico".
        /// </summary>
        String iconPathUploading = "uploading.uploading_{0}.ico";
        String iconPathUploadingDone = "uploading.uploading_done.ico";

        bool _disposed;
        DragTooltipWindow _dragTooltip;
        /// <summary>
        /// Last state received in an ApplicationState message; until one arrives it holds the
        /// enum's default value.
        /// </summary>
        JSApplicationState _appState;

        private Dispatcher _dispatcher;
        /// <summary>
        /// Non-null only while the done icon is showing; ReceiveMessageCore and the theme handler
        /// check it before restoring the state icon.
        /// </summary>
        private System.Timers.Timer doneIconTimer;
        /// <summary>
        /// Frame number last shown, so a repeated progress value does not reload the same icon.
        /// </summary>
        private int _uploadingIconNumber;
        /// <summary>
        /// Null means not yet chosen for the current upload, true means TrayAnimator, false means
        /// numbered frames; it is cleared when uploading stops or completes so the next upload
        /// chooses again.
        /// </summary>
        private bool? _uploadUseArrowAnimation;
        private TrayAnimator _trayAnimator;
        private bool disableMouseHook;
        /// <summary>
        /// Last theme seen; OnUserPreferenceChanged compares against it so only a real switch
        /// rebuilds the icons.
        /// </summary>
        private bool _isLightTheme = IsLightTheme();

        string getNormalIconPath()
        {
            return iconPathPersonal;
        }
        public event EventHandler closing;

        public string[] ListenTo { get; set; }

        public JSNotifyIcon NotifyIcon { get { return notifyIcon; } }

        /// <summary>
        /// Created on first read; timer_Tick tests the _dragTooltip field first so it does not
        /// create a window just to read its visibility.
        /// </summary>
        public DragTooltipWindow DragTooltip
        {
            get
            {
                if (_dragTooltip == null)
                {
                    _dragTooltip = new DragTooltipWindow();
                }
                return _dragTooltip;
            }
            set
            {
                _dragTooltip = value;
            }
        }

        public Dispatcher Dispatcher { get => _dispatcher; set => _dispatcher = value; }

        private string versionApp = "";

        /// <summary>
        /// SetupNotifier must run first because TrayAnimator needs notifyIcon.notifyicon. A failing
        /// TrayAnimator is only logged and leaves the field null, which is why every later use is
        /// written _trayAnimator?. The dispatcher comes from the constructing thread, and every
        /// later BeginInvoke goes there.
        /// </summary>
        public NotifyManager()
        {

            SetupNotifier();
            try
            {
                _trayAnimator = new TrayAnimator(notifyIcon.notifyicon, IsLightTheme());
            }
            catch (Exception ex)
            {
                Console.WriteLine("TrayAnimator init failed: " + ex.Message);
            }
            // Hands the created icon to other listeners.
            _messageManager.SendMessage(new JSMessage(JSMessageNames.SetupNotifier, notifyIcon));
            _dispatcher = Dispatcher.CurrentDispatcher;

            Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

            OperatingSystem os = Environment.OSVersion;
            Version v = os.Version;
            // Version 6.1 is Windows 7, which gets its own icon folder.
            if (v.Major == 6 && v.Minor == 1)
            {
                iconPathFolder = iconPathFolder.Replace(".Icons.", ".IconsWin7.");
            }
            else if (IsLightTheme())
            {
                iconPathFolder = iconPathFolder.Replace(".Icons.", ".IconsDark.");
            }
        }

        /// <summary>
        /// True only when the RecorderChoice setting is the string "native-chunks"; a missing or
        /// non-string value becomes null through the as cast and gives false.
        /// </summary>
        private static bool IsStreamingUploadEnabled() =>
            "native-chunks".Equals(UserData.GetSettingsForKey("RecorderChoice") as string);

        /// <summary>
        /// Reads SystemUsesLightTheme from the current user's Personalize key; only the value "1"
        /// means light. A missing key makes Registry.GetValue return null, and any exception is
        /// swallowed, so both cases give false.
        /// </summary>
        private static bool IsLightTheme()
        {
            bool isLight = false;
            try
            {
                const string kKey = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize";
                Microsoft.Win32.Registry.GetValue(kKey, "AppsUseLightTheme", "0");
                var system = Microsoft.Win32.Registry.GetValue(kKey, "SystemUsesLightTheme", "0");
                if (system != null && system.ToString() == "1")
                {
                    isLight = true;
                }
            }
            catch { }
            return isLight;
        }

        private void OnUserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            // Theme switches arrive in the General category; other categories are ignored.
            if (e.Category != Microsoft.Win32.UserPreferenceCategory.General) return;
            bool newTheme = IsLightTheme();
            if (newTheme == _isLightTheme) return;
            _isLightTheme = newTheme;
            // All icon work is posted to the captured dispatcher, where the icon was created.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Resets to the base folder names, replacing any variant the constructor
                    // chose.
                    iconPathFolder = newTheme
                        ? "Dalriria.Resources.IconsDark.big."
                        : "Dalriria.Resources.Icons.big.";

                    // The animator is rebuilt for the new theme because its theme is fixed when it
                    // is created.
                    _trayAnimator?.Dispose();
                    try
                    {
                        _trayAnimator = new TrayAnimator(notifyIcon.notifyicon, newTheme);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("TrayAnimator theme-reload failed: " + ex.Message);
                    }

                    // If the done icon is currently showing, its completed frame is redrawn in the
                    // new theme; otherwise the state icon is rebuilt.
                    if (doneIconTimer != null)
                        _trayAnimator?.ShowComplete();
                    else
                        SetIconForAppState();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("NotifyManager theme apply failed: " + ex.Message);
                }
            }));
        }

        // Never rethrow: any exception leaking out crashes the host app.
        public void ReceiveMessage(JSMessage msg)
        {
            try
            {
                ReceiveMessageCore(msg);
            }
            catch (Exception ex)
            {
                Console.WriteLine("NotifyManager.ReceiveMessage failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing until the icon exists, then branches on the message name; only
        /// ApplicationState changes _appState.
        /// </summary>
        private void ReceiveMessageCore(JSMessage msg)
        {
            if (notifyIcon == null) return;

            if (msg.Name == JSMessageNames.ApplicationState)
            {
                // The payload is cast directly to JSApplicationState.
                _appState = (JSApplicationState)msg.Data;
                if (_appState.HasFlag(JSApplicationState.IsRecordingScreen))
                {
                    // A paused or idle recording leaves both icon and tooltip as they were.
                    if (_appState.HasFlag(JSApplicationState.IsRecordingPaused) || _appState.HasFlag(JSApplicationState.IsIdle))
                    {
                        return;
                    }
                    try
                    {
                        notifyIcon.Text = "Dalriria " + VersionApp + "\nClick here to end recording";
                        notifyIcon.Icon = GetNotifyIcon(iconPathRecording);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
                else
                {
                    // Outside an upload the animation is stopped and the frame and mode are
                    // cleared; when an upload starts, the mode is chosen once and kept until then.
                    if (!_appState.HasFlag(JSApplicationState.IsUploading))
                    {
                        _trayAnimator?.Stop();
                        _uploadingIconNumber = 0;
                        _uploadUseArrowAnimation = null;
                    }
                    else if (_uploadUseArrowAnimation == null)
                    {
                        _uploadUseArrowAnimation = IsStreamingUploadEnabled();
                    }
                    // While the done icon's four seconds run, state changes only update fields;
                    // timer_Tick applies them later.
                    if (doneIconTimer == null)
                    {
                        try
                        {
                            SetIconForAppState();
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            else if (msg.Name == JSMessageNames.UploadProgress)
            {
                // Progress can arrive before any uploading state, so the mode may be chosen here
                // instead.
                if (_uploadUseArrowAnimation == null)
                {
                    _uploadUseArrowAnimation = IsStreamingUploadEnabled();
                }

                // In animator mode the percentage is ignored and only the animation is kept
                // running.
                if (_uploadUseArrowAnimation == true)
                {
                    _trayAnimator?.Start();
                    return;
                }

                // Progress 42 loads "uploading.uploading_42.ico"; the "00" format pads single
                // digits but lets 100 through as "100".
                int i = Convert.ToInt32(msg.Data);
                if (i == _uploadingIconNumber) return;
                _uploadingIconNumber = i;
                notifyIcon.Icon = GetNotifyIcon(string.Format(iconPathUploading, _uploadingIconNumber.ToString("00")));
            }
            else if (msg.Name == JSMessageNames.StreamingTrayProgress)
            {
                // Stops the animation only when no upload is flagged and progress is zero or
                // below; any other value starts it.
                int progress = Convert.ToInt32(msg.Data);
                if (!_appState.HasFlag(JSApplicationState.IsUploading) && progress <= 0)
                {
                    _trayAnimator?.Stop();
                    return;
                }
                _trayAnimator?.Start();
            }
            else if (msg.Name == JSMessageNames.UploadComplete)
            {
                try
                {
                    // The done icon shows for 4 seconds. timer_Tick then restores the state icon.
                    // A new timer replaces any earlier one, which is disposed first.
                    doneIconTimer?.Dispose();
                    doneIconTimer = new System.Timers.Timer();
                    doneIconTimer.Elapsed += timer_Tick;
                    doneIconTimer.Interval = 4000;

                    // The mode chosen for this upload decides between the animator's completed
                    // frame and the static done icon.
                    if (_uploadUseArrowAnimation == true)
                    {
                        _trayAnimator?.ShowComplete();
                    }
                    else
                    {
                        notifyIcon.Icon = GetNotifyIcon(iconPathUploadingDone);
                    }

                    // Cleared so the next upload chooses its mode again.
                    _uploadingIconNumber = 0;
                    _uploadUseArrowAnimation = null;
                    doneIconTimer.Start();
                }
                catch (Exception e)
                {
                    Console.WriteLine("UploadComplete tray update failed: " + e.Message);
                }
            }
            else if (msg.Name == JSMessageNames.StreamingUploadCompleted)
            {
                // Streaming completion always uses the animator and leaves the frame number and
                // mode untouched.
                try
                {
                    doneIconTimer?.Dispose();
                    doneIconTimer = new System.Timers.Timer();
                    doneIconTimer.Elapsed += timer_Tick;
                    doneIconTimer.Interval = 4000;

                    _trayAnimator?.ShowComplete();
                    doneIconTimer.Start();
                }
                catch (Exception e)
                {
                    Console.WriteLine("StreamingUploadCompleted tray update failed: " + e.Message);
                }
            }
            else if (msg.Name == JSMessageNames.LoadList && msg.Data is bool)
            {
                try
                {
                    SetIconForAppState();
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Built once from the entry assembly as "Major.Minor.Build", for example 3.4.12; the empty
        /// string marks it as not yet built.
        /// </summary>
        private string VersionApp
        {
            get
            {
                if (versionApp.Equals(""))
                {
                    versionApp = Assembly.GetEntryAssembly().GetName().Version.Major + "." + Assembly.GetEntryAssembly().GetName().Version.Minor + "." + Assembly.GetEntryAssembly().GetName().Version.Build;
                }
                return versionApp;
            }
        }

        /// <summary>
        /// The normal icon is set first so every branch starts from it, then a recording or
        /// uploading icon may replace it. The non-recording chain is checked in order: an upload
        /// with host alive, DNS resolved and connected fails each earlier test and reaches the
        /// uploading branch. A combination that matches no branch keeps the previous tooltip text.
        /// </summary>
        private void SetIconForAppState()
        {
            notifyIcon.Icon = GetNotifyIcon(getNormalIconPath());

            if (_appState.HasFlag(JSApplicationState.IsRecordingScreen))
            {
                if (_appState.HasFlag(JSApplicationState.IsRecordingPaused) || _appState.HasFlag(JSApplicationState.IsIdle))
                {
                    return;
                }
                try
                {
                    notifyIcon.Text = "Dalriria " + VersionApp + "\nClick here to end recording";
                    notifyIcon.Icon = GetNotifyIcon(iconPathRecording);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            else
            {
                if (_appState.HasFlag(JSApplicationState.IsHostAlive) && _appState.HasFlag(JSApplicationState.DNSResolved) && _appState.HasFlag(JSApplicationState.IsConnected) && !_appState.HasFlag(JSApplicationState.IsUploading) && !_appState.HasFlag(JSApplicationState.IsRecordingScreen))
                {
                    notifyIcon.Text = "Dalriria " + VersionApp;
                }
                else if (_appState.HasFlag(JSApplicationState.IsHostAlive) && !_appState.HasFlag(JSApplicationState.DNSResolved) && _appState.HasFlag(JSApplicationState.IsConnected))
                {
                    notifyIcon.Text = "Dalriria " + VersionApp + "\nCannot reach Dalriria. Please check your Internet connection";
                }
                else if (_appState.HasFlag(JSApplicationState.DNSResolved) && !_appState.HasFlag(JSApplicationState.IsConnected))
                {
                    notifyIcon.Text = "Dalriria " + VersionApp;
                }
                //NO INTERNET CONNECTION
                else if (!_appState.HasFlag(JSApplicationState.DNSResolved) && !_appState.HasFlag(JSApplicationState.IsConnected))
                {
                    notifyIcon.Text = "Dalriria " + VersionApp + "\nNo Internet connectivity";
                }
                //UPLOADING!
                else if (_appState.HasFlag(JSApplicationState.IsUploading) && _appState.HasFlag(JSApplicationState.IsHostAlive) && _appState.HasFlag(JSApplicationState.DNSResolved) && _appState.HasFlag(JSApplicationState.IsConnected))
                {
                    notifyIcon.Text = "Dalriria " + VersionApp + "\nUploading...";
                    // Animator mode restarts the animation; frame mode shows the last frame
                    // number, which is 00 right after a reset.
                    if (_uploadUseArrowAnimation == true)
                    {
                        _trayAnimator?.Start();
                    }
                    else
                    {
                        notifyIcon.Icon = GetNotifyIcon(string.Format(iconPathUploading, _uploadingIconNumber.ToString("00")));
                    }
                }
            }
        }

        /// <summary>
        /// System.Timers.Timer repeats by default, so the tick stops and disposes it. The
        /// ReferenceEquals test drops a tick from a timer that a newer completion message has
        /// already replaced.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // Elapsed runs on a thread-pool thread, so this block is marshalled to the UI
                // thread. Clearing doneIconTimer is what lets ReceiveMessageCore and theme changes
                // go back to setting the state icon themselves.
                if (doneIconTimer == null || !ReferenceEquals(sender, doneIconTimer))
                    return;
                doneIconTimer.Stop();
                doneIconTimer.Dispose();
                doneIconTimer = null;

                //only navigate back to old-icon if user won't drag stuff
                if (_dragTooltip == null || DragTooltip.Visibility != Visibility.Visible)
                    SetIconForAppState();
            }));
        }

        /// <summary>
        /// Loads the 32x32 image from the manifest resource named by the current folder plus the
        /// given suffix. A missing resource or bad data returns null instead of throwing, so
        /// callers may assign null to the icon.
        /// </summary>
        private static Icon GetNotifyIcon(string iconResourcePath)
        {
            Icon icon = null;
            try
            {
                using (Stream iconStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(iconPathFolder + iconResourcePath))
                    icon = new Icon(iconStream, 32, 32); ;
            }
            catch (Exception ex)
            {
                return null;
            }
            return icon;
        }
        
        /// <summary>
        /// The icon is created only if absent, but each call subscribes the drag, drop and mouse
        /// handlers again; the constructor calls it once.
        /// </summary>
        public void SetupNotifier()
        {
            if (notifyIcon == null)
                notifyIcon = new JSNotifyIcon(GetNotifyIcon(getNormalIconPath()));

            notifyIcon.InitDragAndDrop();
            notifyIcon.Window.Drop += NotifyIcon_DragDrop;
            notifyIcon.Window.DragEnter += NotifyIcon_DragEnter;
            notifyIcon.Window.DragLeave += NotifyIcon_DragLeave;
            notifyIcon.notifyicon.MouseUp += NotifyIcon_MouseUp;

            notifyIcon.Text = "Dalriria " + VersionApp;

            // The global low-level mouse hook events are passed to the icon. The hook itself is
            // started five seconds later through the current dispatcher, unless disableMouseHook
            // is set.
            MouseHook.MouseMove += new EventHandler<MouseHook.MSLLHOOKSTRUCTEventArgs>(notifyIcon.MouseMove);
            MouseHook.MouseDown += new EventHandler<MouseHook.MSLLHOOKSTRUCTEventArgs>(notifyIcon.MouseDown);
            MouseHook.MouseUp += new EventHandler<MouseHook.MSLLHOOKSTRUCTEventArgs>(notifyIcon.MouseUp);

            //Start MouseHook after inject is done running
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(async () => { if (!disableMouseHook) { await System.Threading.Tasks.Task.Delay(5000); MouseHook.Start(); } }));
                
    	}

        private void MouseHook_Begin()
        {
            if (!disableMouseHook)
            {
                System.Threading.Thread.Sleep(5000);
                MouseHook.Start();
            }
        }
        private static void ShowNotifyIcon()
        {
            Process notificationWindow = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    FileName = "JSNotificationManager.exe",
                    Arguments = AppDomain.CurrentDomain.FriendlyName,
                    WorkingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)
                }
            };
            notificationWindow.Start();
        }

        /// <summary>
        /// Left click with either Ctrl key toggles print screen. A left click during any screen,
        /// GIF or streaming recording stops it, and any other left click or a right click toggles
        /// the main window. Other buttons do nothing.
        /// </summary>
        private void NotifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                //CTRL+LEFTCLICK -> Print screen
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.TogglePrintScreen));
                }
                //ALREADY RECORDING
                else if (_appState.HasOneOfFlags(JSApplicationState.IsRecordingScreen, JSApplicationState.IsRecordingGif, JSApplicationState.IsRecordingStreaming))
                {
                    JSLog.Log("NotifyIcon - Current State: " + _appState.ToString());
                    _messageManager.SendMessage(new JSMessage(JSMessageNames.StopRecording));
                }
                else
                {
                    _messageManager.SendMessage(new JSMessage(JSMessageNames.ToggleWindowVisibility));
                }            
            }
            else if (e.Button == MouseButtons.Right)
            {
                _messageManager.SendMessage(new JSMessage(JSMessageNames.ToggleWindowVisibility));
            }
        }

        /// <summary>
        /// Acts only when connected, DNS resolved and host alive, the same test DragEnter uses
        /// before showing the tooltip.
        /// </summary>
        private void NotifyIcon_DragLeave(object sender, DragEventArgs e)
        {
            if (_appState.HasFlag(JSApplicationState.IsConnected) && _appState.HasFlag(JSApplicationState.DNSResolved) && _appState.HasFlag(JSApplicationState.IsHostAlive))
            {
                DragTooltip.Visibility = Visibility.Hidden;
                this.SetIconForAppState();
            }
        }

        /// <summary>
        /// Accepts files, text or bitmaps in that order of preference; any other data is refused
        /// without changing the icon. Accepted data shows the upload icon and a tooltip placed
        /// beside the icon according to the taskbar edge. For example, with a bottom taskbar and an
        /// icon rectangle at left 1800, the tooltip's left is 1805 and its top is 5 below the
        /// rectangle's bottom.
        /// </summary>
        private void NotifyIcon_DragEnter(object sender, DragEventArgs e)
        {
            if (_appState.HasFlag(JSApplicationState.IsConnected) && _appState.HasFlag(JSApplicationState.DNSResolved) && _appState.HasFlag(JSApplicationState.IsHostAlive))
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    e.Effects = DragDropEffects.All; // Files/Folders 
                else if (e.Data.GetDataPresent(DataFormats.Text))
                    e.Effects = DragDropEffects.Copy;  // Text
                else if (e.Data.GetDataPresent(DataFormats.Bitmap))
                    e.Effects = DragDropEffects.Copy;  // Image capture from FireFox/Chrome
                else
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                notifyIcon.Icon = GetNotifyIcon(iconPathUpload);

                //NotifyIcon will not provide icon position if TaskBar not visible or not existant
                try
                {
                    Dalriria.UI.Helpers.WindowPositioning.TaskBarInfo taskbarInfo = Dalriria.UI.Helpers.WindowPositioning.GetTaskBarInfo();

                    //LEFT
                    if (taskbarInfo.Alignment == UI.Helpers.WindowPositioning.TaskBarAlignment.left)
                    {
                        DragTooltip.Left = notifyIcon.IconPositionRect.Left - 150;
                        DragTooltip.Top = notifyIcon.IconPositionRect.Top - 20;
                    }
                    //RIGHT
                    else if (taskbarInfo.Alignment == UI.Helpers.WindowPositioning.TaskBarAlignment.right)
                    {
                        DragTooltip.Left = notifyIcon.IconPositionRect.Left + 25;
                        DragTooltip.Top = notifyIcon.IconPositionRect.Top;
                    }
                    //BOTTOM
                    else if (taskbarInfo.Alignment == UI.Helpers.WindowPositioning.TaskBarAlignment.bottom)
                    {
                        DragTooltip.Left = notifyIcon.IconPositionRect.Left + 5;
                        DragTooltip.Top = notifyIcon.IconPositionRect.Bottom + 5;
                    }
                    //TOP
                    else if (taskbarInfo.Alignment == UI.Helpers.WindowPositioning.TaskBarAlignment.top)
                    {
                        DragTooltip.Left = notifyIcon.IconPositionRect.Left + 5;
                        DragTooltip.Top = notifyIcon.IconPositionRect.Top - 20;
                    }
                }
                catch (Exception)
                {
                    DragTooltip.Visibility = Visibility.Hidden;
                    return;
                }

                DragTooltip.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The tooltip is hidden first whatever the data is. The guard lets the drop through unless
        /// there is a non-empty access token and the Verified setting is false, so a signed-in
        /// unverified user's drop is ignored.
        /// </summary>
        private void NotifyIcon_DragDrop(object sender, DragEventArgs e)
        {
            DragTooltip.Visibility = Visibility.Hidden;

            //Users can only drag and drop content after has been verified
            if (!(UserData.GetAccessToken().Length > 0 && !(bool)UserData.GetUserSettingsForKey("Verified"))) {
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.OnBoardFunction, StepsCompletedFunctions.DragDrop));
                JSLog.Log(string.Format("File formats dropped {0}", e.Data.GetFormats().ToString().Trim()), JSLog.LogType.User, JSLog.LogLevel.Info);

                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // Holding either Alt key while dropping switches to the secondary upload
                    // action. The destination comes from the DesktopUploads setting, and the file
                    // list goes out unchanged in a FilesReceivedForUpload message.
                    string[] fileList = (string[])e.Data.GetData(DataFormats.FileDrop, false);
                    bool useSecondaryAction = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

                    SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.FilesDropped, SentryHelper.EventState.Tapped, new Dictionary<string, string> { { "Action", fileList.Length > 1 ? "Multiple Files Dropped" : "Single File Dropped"} });

                    var uploadAction = (JSPostUploadAction)UserData.GetSettingsForKey("UploadAction");

                    // The ALT key selects the secondary upload action
                    if (useSecondaryAction)
                        uploadAction = (JSPostUploadAction)UserData.GetSettingsForKey("SecondaryUploadAction");

                    JSMessage msg = new JSMessage(JSMessageNames.FilesReceivedForUpload, new Dictionary<string, object> { { "FileList", fileList }, { "PostAction", uploadAction }, { "Destination", (Dalriria.Core.Settings.Default.DesktopUploads ? "Desktop Uploads" : "My Uploads") } });
                    _messageManager.SendMessage(msg);
                }
                else if (e.Data.GetDataPresent(DataFormats.Text))
                {
                    e.Effects = DragDropEffects.Copy;
                    string fileName = JSHelperFuncs.GetNoteFileName();
                    string dataText = (string)e.Data.GetData(DataFormats.Text, false);

                    // A valid URL is sent as a URL entry with the user's upload action. Any other
                    // text is written as UTF-16 to a new note file, which is then sent with
                    // UploadFileAndDelete.
                    if (JSHelperFuncs.ValidateUrl(dataText))
                    {
                        var uploadAction = (JSPostUploadAction)UserData.GetSettingsForKey("UploadAction");
                        if (uploadAction == JSPostUploadAction.Copy)
                            uploadAction = JSPostUploadAction.Copy;
                        else if (uploadAction == JSPostUploadAction.Open)
                            uploadAction = JSPostUploadAction.Open;

                        JSMessage msg = new JSMessage(JSMessageNames.FilesReceivedForUpload, new Dictionary<string, object> { { "URL", dataText }, { "PostAction", uploadAction } });
                        _messageManager.SendMessage(msg);
                    }
                    else
                    {
                        File.WriteAllText(fileName, dataText, Encoding.Unicode);
                        JSMessage msg = new JSMessage(JSMessageNames.UploadFileAndDelete, fileName);
                        _messageManager.SendMessage(msg);
                    }
                }
                else if (e.Data.GetDataPresent(DataFormats.Bitmap))
                {
                    // Dropped images are saved as PNG under a generated screenshot name and sent
                    // with UploadFileAndDelete.
                    e.Effects = DragDropEffects.Copy;
                    string fileName = JSHelperFuncs.GetScreenshotName();
                    Bitmap screenShotBitmap = (Bitmap)e.Data.GetData(DataFormats.Bitmap);
                    screenShotBitmap.Save(fileName, ImageFormat.Png);
                    JSMessage msg = new JSMessage(JSMessageNames.UploadFileAndDelete, fileName);
                    _messageManager.SendMessage(msg);
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Runs synchronously on the captured dispatcher: listeners of closing are told first, then
        /// the mouse hook is stopped and resources are released.
        /// </summary>
        public void Dispose()
        {
            this.Dispatcher.Invoke(() => {
                if (closing != null)
                {
                    closing(this, new System.EventArgs());
                }

                MouseHook.Stop();
                Dispose(true);
                GC.SuppressFinalize(this);
            });

        }

        /// <summary>
        /// _disposed makes repeated calls do nothing. Removing the UserPreferenceChanged handler
        /// matters because a static event keeps this instance reachable; the closing subscribers
        /// are then removed one by one.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            // process only if mananged and unmanaged resources have
            // not been disposed of.
            if (!_disposed)
            {
                if (disposeManagedResources)
                {
                    Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
                    _trayAnimator?.Dispose();
                    notifyIcon.Dispose();

                    if (closing != null)
                    {
                        foreach (Delegate d in closing.GetInvocationList())
                        {
                            closing -= (EventHandler)d;
                        }
                    }
                }

                _disposed = true;
            }
        }
        #endregion
    }
}
