/*
 * Routes application messages to the WPF windows and controls of the tray app, keeping one manager
 * instance that Create builds and Shared returns. ReceiveMessage handles messages from the message
 * system and usually posts its work to the dispatcher captured at construction. UIMessageHandler
 * serves calls from the UI, forwarding some messages and acting on others directly. Both funnel
 * into ShowControl, which picks a window to show or swaps the main window's Content and records
 * that choice in _currentControl. Windows are built on first property access and cached, and
 * Destroy messages and Closed handlers null the cached reference so the next access builds a fresh
 * one.
 */
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Dalriria.CustomNotifyIcon;
using Dalriria.MouseHookLibrary;
using Dalriria.UI.Controls;
using Dalriria.UI.Helpers;
using Syroot.Windows.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using MessageBox = System.Windows.MessageBox;
using Screen = System.Windows.Forms.Screen;

namespace Dalriria.UI
{
    /// <summary>
    /// Implements IMessageListener so the message system can hand messages to ReceiveMessage.
    /// Implements IDisposable, whose Dispose only drops the notify icon reference; the cached
    /// windows are neither closed nor released there.
    /// </summary>
    public class SYVAVOManager : IMessageListener, IDisposable
    {
        /// <summary>
        /// Dispatcher of the thread that ran the constructor. Handlers that may be called from
        /// other threads post their UI work through it with BeginInvoke, so every posted action
        /// runs on that one thread in the order it was queued.
        /// </summary>
        private Dispatcher _dispatcher;
        /// <summary>
        /// Last state received in an ApplicationState message, written only inside a dispatcher
        /// post. MainWindow_IsVisibleChanged and the DownloadFile branch test it with HasFlag.
        /// Until the first such message it holds the enum's default value.
        /// </summary>
        private JSApplicationState _appState;

        /// <summary>
        /// Created eagerly in InitControls with its visibility handler attached; the Window
        /// property rebuilds it the same way if the field is ever set to null.
        /// </summary>
        private MainWindow _window;

        /// <summary>
        /// Notify icon handed over by a SetupNotifier message; Dispose sets it back to null.
        /// </summary>
        private JSNotifyIcon _notifier;

        /// <summary>
        /// Built on demand by LoginControl and destroyed and nulled after a successful login, so a
        /// later logout shows a freshly built login screen.
        /// </summary>
        private LoginUserControl _loginControl;

        /// <summary>
        /// Treated like the login control: it is destroyed and nulled on a successful login. The
        /// Loader branch of ShowControl compares the window content against it.
        /// </summary>
        private SignupUserControl _signupControl;

        private LoaderUserControl _loader;

        /// <summary>
        /// The main panel of the window. Many branches write to it through the FilesControl
        /// property, which builds it on first use, so any of them can be the one that creates it.
        /// </summary>
        private FilesUserControl _filesControl;

        private ScheduleUserControl _scheduleControl;

        /// <summary>
        /// Cleared by PrefWindow_Closed and by the IsLoaded check in ShowControl, so a closed
        /// preferences window is never shown again.
        /// </summary>
        private PreferencesWindowV2 _preferenceWindow;

        /// <summary>
        /// Cached by the ConfirmationWindow property. The confirmation-related messages in
        /// ReceiveMessage call the static UpgradeWindow.Show with the message item and do not use
        /// this instance.
        /// </summary>
        private UpgradeWindow _confirmationWindow;

        private SnapperWindowContainer _snapWindowContainer;

        private DragTooltipWindow _dragTooltip;

        /// <summary>
        /// Wraps the notify icon and is created only by a SetupNotifier message. ShowNotification
        /// dereferences it directly, so that message must have arrived first.
        /// </summary>
        private JSNotifier _jsNotifier;

        private FeedbackUserControl _feedbackControl;

        private TourWindow _jsTourWindow;

        private ScrollingScreenshotTourWindow _jsSSTourWindow;

        private VerificationEmailWindow _jsVerificationWindow;
        /// <summary>
        /// Receives a file name and URL from UIShowStats before ShowControl shows and refreshes it.
        /// </summary>
        private StatsWindow _statsWindow;

        /// <summary>
        /// Not built lazily. Each UIShowUpdateWindow message constructs a new one with the update
        /// details, and the UIWindowUpdate branch of ShowControl shows whatever was stored here
        /// last.
        /// </summary>
        private UpdateWindow _updateWindow;

        /// <summary>
        /// Built fresh by each UIShowUpdateDownloadWindow message and shown by the
        /// UIWindowDownloadUpdate branch of ShowControl. That branch requires this field to be set
        /// already.
        /// </summary>
        private UpdateDownloadWindow _updateDownloadWindow;

        /// <summary>
        /// Debug view of the application state. It exists only when showDebugAppStateWindow is
        /// true, and the ApplicationState branch pushes updates to it only while it is non-null.
        /// </summary>
        private AppStateWindow _appStateWindow;

        /// <summary>
        /// One dialog instance is reused for every file upload. ShowControl clears FileName before
        /// each showing so the previous pick is not offered again.
        /// </summary>
        private OpenFileDialog _openFileDialog;

        private FolderBrowserDialog _openFolderDialog;

        private BookmarkWindow _bookmarkWindow;

        private TextWindow _textWindow;

        /// <summary>
        /// A non-null value also acts as an "already open" marker: the UIUploadAudio branch of
        /// ShowControl returns early while it is set, and DestroyAudioRecorder clears it.
        /// </summary>
        private RecordAudioWindow _recordAudioWindow;
        /// <summary>
        /// Read both directly and through the ImageAnnotation property. The preset and shortcut
        /// branches use the field so that they act only on an annotation window that already
        /// exists.
        /// </summary>
        private ImageAnnotation _imageAnnotation;
        /// <summary>
        /// The ScreenCastContainer property replaces this not only when it is null but also when
        /// the cached container reports IsClosed.
        /// </summary>
        private ScreencastWindowContainer _screenCastContainer;
        private ScrollingScreenshotWindowContainer _scrollingScreenshotWindowContainer;

        private ShareWithDalririaWindow _shareWithDalririaWindow;

        private DuplicateReplaceUserControl _duplicateReplaceControl;

        private OAuthWindow _OAuthWindow;

        /// <summary>
        /// Set once by Dispose(bool) so repeated Dispose calls do nothing further.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Captured once at construction, and used to send messages that other listeners, or this
        /// manager itself, then handle.
        /// </summary>
        private MessageManager messageManager = MessageManager.Shared;

        /// <summary>
        /// Filled only by Create; read by Shared.
        /// </summary>
        private static SYVAVOManager instance = null;

        /// <summary>
        /// Name of the control last placed in the main window by ShowControl, SetWindowControl or
        /// the visibility handler. The feedback screen copies it as LastControlName, and it starts
        /// out as an empty string.
        /// </summary>
        private string _currentControl = "";

        /// <summary>
        /// Always false as written, so the constructor skips opening the debug AppStateWindow.
        /// </summary>
        private bool showDebugAppStateWindow = false;

        /// <summary>
        /// Required by IMessageListener. This class never assigns it, so its value comes from
        /// whoever creates or registers the manager.
        /// </summary>
        public string[] ListenTo { get; set; }

        /// <summary>
        /// Private so that instances come only from Create. Because InitControls reads
        /// Dispatcher.CurrentDispatcher, the calling thread becomes the thread all UI work is
        /// posted to.
        /// </summary>
        private SYVAVOManager()
        {
            InitControls();

            if (showDebugAppStateWindow)
            {
                _appStateWindow = new AppStateWindow();
                _appStateWindow.Show();
            }
        }
      
        /// <summary>
        /// Throws until Create has run at least once; after that it returns the most recently
        /// created manager.
        /// </summary>
        public static SYVAVOManager Shared
        {
            get
            {
                if (instance == null)
                {
                    throw new Exception("Object not created");
                }
                else
                {
                    return instance;
                }
            }
        }

        /// <summary>
        /// Every call constructs a new manager and overwrites the stored instance. It should be
        /// called on the UI thread, since the constructor binds the manager to the current thread's
        /// dispatcher.
        /// </summary>
        public static SYVAVOManager Create()
        {
            return instance = new SYVAVOManager();
        }

        private void InitControls()
        {
            // CurrentDispatcher returns the dispatcher of the calling thread and creates one if
            // that thread has none, so this line fixes which thread every later BeginInvoke
            // targets.
            _dispatcher = Dispatcher.CurrentDispatcher;

            _window = new MainWindow();
            // The same handler is attached by the Window property when it rebuilds the main
            // window, so both paths keep the hide and show behaviour.
            _window.IsVisibleChanged += MainWindow_IsVisibleChanged;
        }

        #region UI_Controls_Objects

        /// <summary>
        /// Lazy accessor: the getter builds a control only when the field is null, and the setter
        /// accepts null so the next read builds a replacement. The other lazy properties below
        /// follow the same pattern.
        /// </summary>
        public LoginUserControl LoginControl
        {
            get
            {
                if (_loginControl == null)
                {
                    _loginControl = new LoginUserControl();
                }
                return _loginControl;
            }
            set
            {
                _loginControl = value;
            }
        }

        public SignupUserControl SignupControl
        {
            get
            {
                if (_signupControl == null)
                {
                    _signupControl = new SignupUserControl();
                }
                return _signupControl;
            }
            set
            {
                _signupControl = value;
            }
        }

        public LoaderUserControl Loader
        {
            get
            {
                if (_loader == null)
                {
                    _loader = new LoaderUserControl();
                }
                return _loader;
            }
            set
            {
                _loader = value;
            }
        }

        public FilesUserControl FilesControl
        {
            get
            {
                if (_filesControl == null)
                {
                    _filesControl = new FilesUserControl();
                }
                return _filesControl;
            }
            set
            {
                _filesControl = value;
            }
        }

        public ScheduleUserControl ScheduleControl
        {
            get
            {
                if (_scheduleControl == null)
                {
                    _scheduleControl = new ScheduleUserControl();
                }
                return _scheduleControl;
            }
            set
            {
                _scheduleControl = value;
            }
        }

        /// <summary>
        /// Besides lazy creation, this getter subscribes to Closed so that closing the window
        /// clears the cache. WPF cannot show a Window again once it has closed, so a stale
        /// reference must not be reused.
        /// </summary>
        public PreferencesWindowV2 PrefWindow
        {
            get
            {
                if (_preferenceWindow == null)
                {
                    _preferenceWindow = new PreferencesWindowV2();
                    _preferenceWindow.Closed += PrefWindow_Closed;
                }
                return _preferenceWindow;
            }
            set
            {
                _preferenceWindow = value;
            }
        }

        /// <summary>
        /// Unsubscribes before dropping the reference so the closed window holds no handler
        /// pointing back at this manager.
        /// </summary>
        private void PrefWindow_Closed(object sender, EventArgs e)
        {
            _preferenceWindow.Closed -= PrefWindow_Closed;
            _preferenceWindow = null;
        }

        public FeedbackUserControl FeedbackControl
        {
            get
            {
                if (_feedbackControl == null)
                {
                    _feedbackControl = new FeedbackUserControl();
                }
                return _feedbackControl;
            }
            set
            {
                _feedbackControl = value;
            }
        }

        /// <summary>
        /// Follows the preferences pattern: a closed tour window is dropped by TourWindow_Closed,
        /// and the next read builds a new one.
        /// </summary>
        public TourWindow JSTourWindow
        {
            get
            {
                if (_jsTourWindow == null)
                {
                    _jsTourWindow = new TourWindow();
                    _jsTourWindow.Closed += TourWindow_Closed;
                }
                return _jsTourWindow;
            }
            set
            {
                _jsTourWindow = value;
            }
        }

        /// <summary>
        /// Clears the cached tour window after it closes so ShowTourAgain or TourFirstRun gets a
        /// window that can still be shown.
        /// </summary>
        private void TourWindow_Closed(object sender, EventArgs e)
        {
            _jsTourWindow.Closed -= TourWindow_Closed;
            _jsTourWindow = null;
        }

        /// <summary>
        /// Rebuilt after close in the same way through SSTourWindow_Closed.
        /// </summary>
        public ScrollingScreenshotTourWindow JSSSTourWindow
        {
            get
            {
                if (_jsSSTourWindow == null)
                {
                    _jsSSTourWindow = new ScrollingScreenshotTourWindow();
                    _jsSSTourWindow.Closed += SSTourWindow_Closed;
                }
                return _jsSSTourWindow;
            }
            set
            {
                _jsSSTourWindow = value;
            }
        }

        private void SSTourWindow_Closed(object sender, EventArgs e)
        {
            _jsSSTourWindow.Closed -= SSTourWindow_Closed;
            _jsSSTourWindow = null;
        }

        public VerificationEmailWindow JSVerificationWindow
        {
            get
            {
                if (_jsVerificationWindow == null)
                {
                    _jsVerificationWindow = new VerificationEmailWindow();
                }
                return _jsVerificationWindow;
            }
            set
            {
                _jsVerificationWindow = value;
            }
        }

        public SnapperWindowContainer SnapWindowContainer
        {
            get
            {
                if (_snapWindowContainer == null)
                {
                    _snapWindowContainer = new SnapperWindowContainer();
                }
                return _snapWindowContainer;
            }
            set
            {
                _snapWindowContainer = value;
            }
        }

        public UpgradeWindow ConfirmationWindow
        {
            get
            {
                if (_confirmationWindow == null)
                {
                    _confirmationWindow = new UpgradeWindow();
                }
                return _confirmationWindow;
            }
            set
            {
                _confirmationWindow = value;
            }
        }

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

        /// <summary>
        /// Configured for multiple selection of any file type. The same dialog is reused, so
        /// FileName is reset in ShowControl before each use.
        /// </summary>
        public OpenFileDialog FileDialog
        {
            get
            {
                if (_openFileDialog == null)
                {
                    _openFileDialog = new OpenFileDialog()
                    {
                        Title = "Dalriria - Select files to upload",
                        Filter = "All Files (*.*)|*.*",
                        Multiselect = true
                    };
                }
                return _openFileDialog;
            }
            set
            {
                _openFileDialog = value;
            }
        }

        /// <summary>
        /// Picks a single folder, which UploadFiles receives as a one-element array.
        /// </summary>
        public FolderBrowserDialog FolderDialog
        {
            get
            {
                if (_openFolderDialog == null)
                {
                    _openFolderDialog = new FolderBrowserDialog()
                    {
                        Description = "Dalriria - Select a folder to upload"
                    };
                }
                return _openFolderDialog;
            }
            set
            {
                _openFolderDialog = value;
            }
        }

        public BookmarkWindow BookmarkWindow
        {
            get
            {
                if (_bookmarkWindow == null)
                {
                    _bookmarkWindow = new BookmarkWindow();
                }
                return _bookmarkWindow;
            }
            set
            {
                _bookmarkWindow = value;
            }
        }

        public StatsWindow StatsWindow
        {
            get
            {
                if (_statsWindow == null)
                {
                    _statsWindow = new StatsWindow();
                }
                return _statsWindow;
            }
            set => _statsWindow = value;
        }

        public ImageAnnotation ImageAnnotation
        {
            get
            {
                if (_imageAnnotation == null)
                {
                    _imageAnnotation = new ImageAnnotation();
                }
                return _imageAnnotation;
            }
            set
            {
                _imageAnnotation = value;
            }
        }

        public TextWindow TextWindow
        {
            get
            {
                if (_textWindow == null)
                {
                    _textWindow = new TextWindow();
                }
                return _textWindow;
            }
            set
            {
                _textWindow = value;
            }
        }

        public RecordAudioWindow RecordAudioWindow
        {
            get
            {
                if (_recordAudioWindow == null)
                {
                    _recordAudioWindow = new RecordAudioWindow();
                }
                return _recordAudioWindow;
            }
            set
            {
                _recordAudioWindow = value;
            }
        }

        /// <summary>
        /// Rebuilds not only when the field is null but also when the cached container reports
        /// IsClosed, so callers never receive a closed container.
        /// </summary>
        public ScrollingScreenshotWindowContainer ScrollingScreenshotContainer
        {
            get
            {
                if (_scrollingScreenshotWindowContainer == null || _scrollingScreenshotWindowContainer.IsClosed)
                {
                    _scrollingScreenshotWindowContainer = new ScrollingScreenshotWindowContainer();
                }
                return _scrollingScreenshotWindowContainer;
            }
            set
            {
                _scrollingScreenshotWindowContainer = value;
            }
        }

        /// <summary>
        /// Works like ScrollingScreenshotContainer. Reading this property anywhere can therefore
        /// build a new screencast container, including in branches that only mean to test or update
        /// it.
        /// </summary>
        public ScreencastWindowContainer ScreenCastContainer
        {
            get
            {
                if (_screenCastContainer == null || _screenCastContainer.IsClosed)
                {
                    _screenCastContainer = new ScreencastWindowContainer();
                }
                return _screenCastContainer;
            }
            set
            {
                _screenCastContainer = value;
            }
        }

        public DuplicateReplaceUserControl DuplicateReplaceControl
        {
            get
            {
                if (_duplicateReplaceControl == null)
                {
                    _duplicateReplaceControl = new DuplicateReplaceUserControl();
                }
                return _duplicateReplaceControl;
            }
            set
            {
                _duplicateReplaceControl = value;
            }
        }

        /// <summary>
        /// One OAuth window serves every provider; ShowControl passes a provider key to its Refresh
        /// method.
        /// </summary>
        public OAuthWindow OAuth
        {
            get
            {
                if (_OAuthWindow == null)
                {
                    _OAuthWindow = new OAuthWindow();
                }
                return _OAuthWindow;
            }
            set
            {
                _OAuthWindow = value;
            }
        }

        public ShareWithDalririaWindow ShareWithDalririaWindow
        {
            get
            {
                if (_shareWithDalririaWindow == null)
                {
                    _shareWithDalririaWindow = new ShareWithDalririaWindow();
                }
                return _shareWithDalririaWindow;
            }
            set => _shareWithDalririaWindow = value;
        }

        #endregion

        #region Main_Window_Object
        /// <summary>
        /// Normally already built by InitControls. If it is set to null, the next read builds a new
        /// main window and reattaches the visibility handler.
        /// </summary>
        public MainWindow Window
        {
            get
            {
                if (_window == null)
                {
                    _window = new MainWindow();
                    _window.IsVisibleChanged += MainWindow_IsVisibleChanged;
                }
                return _window;
            }
            set
            {
                _window = value;
            }
        }
        #endregion

        #region Event_Handling

        /// <summary>
        /// Reacts to the main window being hidden or shown. When hidden, it puts the files panel
        /// back as content if the application state has the files-panel flag. When shown, it turns
        /// the files panel's rotation to match the taskbar edge.
        /// </summary>
        void MainWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue arrives boxed, so it is unboxed to bool for both the hidden test and the
            // shown test.
            if ((bool)e.NewValue == false)
            {
                // The comparison is on the exact runtime type, so content that is a Border leaves
                // the window untouched and the handler returns before reading the state.
                if(_window.Content.GetType() == typeof(System.Windows.Controls.Border))
                {
                    return;
                }
                // Uses the cached _appState, which ApplicationState messages keep current. Without
                // the flag, hiding leaves whatever content was there, for example the
                // duplicate-replace screen.
                if (this._appState.HasFlag(JSApplicationState.filespanel))
                {
                    try
                    {
                        // The name is recorded and the list is focused before Content is swapped.
                        // Any exception here is only logged, so the window may keep its old
                        // content.
                        _currentControl = SYVAVOControlNames.UIControlFilePanel;
                        FilesControl.FileListBox.Focus();
                        _window.Content = FilesControl;//we need to unloc the window if we closed the window in Replace Duplicate
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("!!! Visibility change exception: " + ex.ToString());
                    }
                }
            }
            if ((bool)e.NewValue == true)
            {
                try
                {
                    // Mapping from taskbar edge to angle: Left gives 90, Bottom 0, Top 180 and
                    // Right 270. An alignment outside these four leaves RotateAngle at its
                    // previous value.
                    var GetTaskBarPosition = WindowPositioning.GetTaskBarInfo();
                    switch (GetTaskBarPosition.Alignment)
                    {
                        case WindowPositioning.TaskBarAlignment.Left:
                            FilesControl.RotateAngle = 90;
                            break;
                        case WindowPositioning.TaskBarAlignment.Bottom:
                            FilesControl.RotateAngle = 0;
                            break;
                        case WindowPositioning.TaskBarAlignment.Top:
                            FilesControl.RotateAngle = 180;
                            break;
                        case WindowPositioning.TaskBarAlignment.Right:
                            FilesControl.RotateAngle = 270;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("!!! RotateAngle exception: " + ex.ToString());
                    // On any failure while reading the taskbar, the panel falls back to angle 0,
                    // the bottom-edge layout.
                    if (FilesControl != null)
                    {
                        FilesControl.RotateAngle = 0;
                    }
                }
            }
        }


        /// <summary>
        /// A single if/else chain keyed on msg.Name, so at most one branch runs per message. Most
        /// branches copy what they need and post the UI work with BeginInvoke, because the caller
        /// may not be on the UI thread. ShowNotification and SetupNotifier run inline, and unknown
        /// names are ignored.
        /// </summary>
        public void ReceiveMessage(JSMessage msg)
        {
            if (msg.Name == JSMessageNames.ShowNotification)
            {
                // A direct cast, so Data must be a JSNotifyMessage. The notifier must already
                // exist from a SetupNotifier message.
                JSNotifyMessage ntMsg = (JSNotifyMessage)msg.Data;
                _jsNotifier.Show(ntMsg);
            }
            else if (msg.Name == JSMessageNames.PinMainWindow)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.Window.ReversePin();
                }));
            }
            else if(msg.Name == JSMessageNames.SetupNotifier)
            {
				// The same icon goes to the main window and to _notifier, and its notifyicon
				// member is wrapped in a new JSNotifier that ShowNotification uses later.
				this.Window.Notifier = (JSNotifyIcon)msg.Data;
                _notifier = (JSNotifyIcon)msg.Data;
                this._jsNotifier = new JSNotifier(_notifier.notifyicon);
            }
            else if (msg.Name == JSMessageNames.UnlockWindow)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.Window.Unlock();
                }));
            }
            else if (msg.Name == JSMessageNames.LockWindow)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.Window.Lock();
                }));
            }
            else if (msg.Name == JSMessageNames.LockWindowForTime)
            {
                // Converts Data to seconds scaled by 100 into milliseconds. For example, the 0.2
                // sent when the login screen appears gives Convert.ToInt32(20.0…) = 20 ms, and
                // signup's 0.1 gives 10 ms.
                double interval = Convert.ToDouble(msg.Data);
                // A background task sleeps for the interval and then sends UnlockWindow through
                // the message manager. That message is handled by the UnlockWindow branch, which
                // posts Unlock to the dispatcher.
                Task.Factory.StartNew(() =>
                {
                    System.Threading.Thread.Sleep(Convert.ToInt32(interval * 100));
                    messageManager.SendMessage(new JSMessage(JSMessageNames.UnlockWindow));
                });
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.Window.Lock();
                }));
            } else if (msg.Name == JSMessageNames.ToggleWindowVisibility)
            {
                // A signed-in user (non-empty access token) whose Verified setting is false gets
                // the verification window instead, and the requested visibility change is dropped.
                // With no token, this check is skipped.
                if (UserData.GetAccessToken().Length > 0)
                {
                    if (!(bool)UserData.GetUserSettingsForKey("Verified")) {
                        _dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.JSVerificationWindow.Show();
                            this.JSVerificationWindow.Activate();
                        }));
                        return;
                    }
                }
                // Null Data toggles visibility. Otherwise Data is compared by its lower-cased
                // ToString, so a boxed false ("False") hides the window, and true or "wakeup"
                // shows and activates it. Any other value does nothing.
                if(msg.Data == null)
                {
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        this.Window.ChangeWindowVisibility();
                    }));
                }
				else if (msg.Data.ToString().ToLower() == "false")
                {
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        this.Window.Visibility = Visibility.Hidden;
                    }));
                }
                else if (msg.Data.ToString().ToLower() == "true" || msg.Data.ToString().ToLower() == "wakeup")
                {
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        this.Window.Visibility = Visibility.Visible;
                        this.Window.Activate();

                        // Called after the window becomes visible and active, so it refreshes what
                        // an already open window displays.
                        this.Window.UpdateWindowDisplayIfOpen(true);
                    }));
                }
            }
            else if (msg.Name == JSMessageNames.LoadList)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Cancels any running search in the files panel's top bar when a list is being
                    // loaded.
                    FilesControl.topBar.searchUC.CancelSearch();
                }));
            }
            else if (msg.Name == JSMessageNames.UIShowControl)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    ShowControl((string)msg.Data);
                }));
            }
            else if (msg.Name == JSMessageNames.UIShowReplaceDuplicate)
            {
                // ShowReplaceDuplicate does its own dispatching, so this call runs on the caller's
                // thread.
                ShowReplaceDuplicate(msg);
            }
            else if (msg.Name == JSMessageNames.UISetWindowControl)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Unlike UIShowControl, this only swaps the main window content and does not
                    // show the window.
                    SetWindowControl((string)msg.Data);
                }));
            }
            else if (msg.Name == JSMessageNames.SetupWorkspaces)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    FilesControl.Workspaces = (WorkspaceList)msg.Data;
                }));
            }
            else if (msg.Name == JSMessageNames.SetupListSource)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    FilesControl.FileList = (FileItemList)msg.Data;
                }));
            }
            else if (msg.Name == JSMessageNames.UpdateListSource)
            {
                // Appends a page of items to the existing list and lets the control refresh. If no
                // list has been set yet, the update is dropped.
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (FilesControl.FileList != null)
                    {
                        FilesControl.FileList.AddMore((FileItemList)msg.Data);
                        FilesControl.ListCanUpdate();
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.LoginResult)
            {
                // A direct cast, so Data must be a JSErrorCodes. Codes other than ok and error are
                // ignored.
                JSErrorCodes data = (JSErrorCodes)msg.Data;
                if (data == JSErrorCodes.ok)
                {
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Both controls are torn down and nulled after a successful login, so a
                        // later login or signup screen starts from a fresh control.
                        LoginControl.Destroy();
                        SignupControl.Destroy();
                        LoginControl = null;
                        SignupControl = null;

                    }));
                }
                else if (data == JSErrorCodes.error)
                {
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        // The error text is set only when the message is longer than one
                        // character, but the login screen is shown in every error case.
                        if (msg.Message.Length > 1)
                        {
                            LoginControl.State = "Error";
                            LoginControl.ErrorMessage = msg.Message;
                        }
                        ShowControl(SYVAVOControlNames.UIControlLogin);
                    }));
                }
            }
            else if (msg.Name == JSMessageNames.SignUpResult)
            {
                JSErrorCodes data = (JSErrorCodes)msg.Data;
                if (data == JSErrorCodes.ok)
                {
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        ShowControl(SYVAVOControlNames.UIControlFilePanel);
                    }));
                }
                else if (data == JSErrorCodes.error)
                {
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Unlike the login branch, the Error state is set even without a message;
                        // only the text is conditional.
                        SignupControl.State = "Error";

                        if (msg.Message.Length > 1)
                        {
                            SignupControl.ErrorMessage = msg.Message;
                        }
                        ShowControl(SYVAVOControlNames.UIControlSignup);
                    }));
                }
            }
            else if (msg.Name == JSMessageNames.LoggedOut)
            {
                // Null Data leads to the signup screen, and Data equal to ok leads to the login
                // screen. The cast runs only when Data is non-null, because || short-circuits. Any
                // other code leaves the UI unchanged.
                if (msg.Data == null || (JSErrorCodes)msg.Data == JSErrorCodes.ok)
                {
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        FilesControl.NotificationPanelUC.Notification = null;
                        if (msg.Data == null)
                        {
                            ShowControl(SYVAVOControlNames.UIControlSignup);
                        }
                        else
                        {
                            ShowControl(SYVAVOControlNames.UIControlLogin);
                        }

                        if (this._preferenceWindow != null)
                        {
                            // The field is tested rather than the property, so an open preferences
                            // window is closed without building a new one just to close it.
                            PrefWindow.Close();
                        }
                    }));
                }
            }
            else if (msg.Name == JSMessageNames.ApplicationState)
            {
                // Requires Data to be exactly a JSApplicationState. The value is copied into a
                // local before posting so the queued action uses the state as it was when the
                // message arrived.
                if (msg.Data.GetType() == typeof(JSApplicationState))
                {
                    var appState = (JSApplicationState)msg.Data;
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        this._appState = appState;
                        // Each consumer is updated only if its field is already set, so an
                        // application state change does not create a files panel or container. The
                        // ScreenCastContainer property still replaces a container that reports
                        // IsClosed before assigning to it.
                        if (this._filesControl != null)
                        {
                            FilesControl.AppState = appState;
                        }

                        if (this._screenCastContainer != null)
                        {
                            ScreenCastContainer.AppState = appState;
                        }

                        if (this._appStateWindow != null)
                        {
                            this._appStateWindow.AppState = appState;
                        }
                    }));
                }
            }
            else if (msg.Name == JSMessageNames.UIUploadText)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    ShowControl(SYVAVOControlNames.UIUploadText);
                }));
            }
            else if (msg.Name == JSMessageNames.UIUploadScreenshot)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Only an int counts as the mode. Anything else becomes 0, which in
                    // ShowControl means neither timer nor auto-upload. For example, Data 1 turns
                    // on TimerMode, and 2 turns on AutoUploadMode.
                    int data = 0;
                    if(msg.Data is int)
                    {
                        data = Convert.ToInt32(msg.Data);
                    }
                    this.ShowControl(SYVAVOControlNames.UIUploadScreenshot, data);
                }));
            }
            else if (msg.Name == JSMessageNames.UIUploadScrollingScreenshot)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.ShowControl(SYVAVOControlNames.UIUploadScrollingScreenshot);
                }));
            }
            else if (msg.Name == JSMessageNames.AnnotateImageActions)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Keyboard shortcuts for the annotation window: save, copy and upload act only
                    // when an annotation window already exists (field check). Any other
                    // ShortcutType is ignored.
                    if(msg.Data is ShortcutType data)
                    {
                        if (data == ShortcutType.ANNOTATE_SAVE_EVENT && this._imageAnnotation != null) {
                            this.ImageAnnotation.SaveAnnotation();
                        }
                        else if (data == ShortcutType.ANNOTATE_COPY_EVENT && this._imageAnnotation != null)
                        {
                            this.ImageAnnotation.CopyAnnotation();
                        }
                        else if (data == ShortcutType.ANNOTATE_UPLOAD_EVENT && this._imageAnnotation != null)
                        {
                            this.ImageAnnotation.UploadAnnotation();
                        }
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.AnnotateImage)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    string fileToAnnotate = "";
                    bool downloading = false;
                    bool reOpen = true;
                    JSItem JSItem = null;
                    // A plain path is first copied into the temp folder under the name
                    // getFileFolderName returns, so annotation works on a copy. If the path
                    // already equals that temp location, no copy is made.
                    if (msg.Data is string)
                    {
                        string filepath = (string)msg.Data;
                        fileToAnnotate = Path.Combine(JSPaths.GetTempFolder(), FileManager.getFileFolderName(filepath));

                        if(fileToAnnotate != filepath)
                        {
                            try
                            {
                                // The overwrite flag replaces an earlier temp copy with the same
                                // name.
                                File.Copy(filepath, fileToAnnotate, true);
                            }catch(Exception ex)
                            {
                                Console.WriteLine("**else if (msg.Name == JSMessageNames.AnnotateImage)**" + ex.Message);
								if (messageManager != null)
								{
									// If the copy fails, the same annotate request is wrapped in a
									// PostLoginQueue message so it can be retried later, and
									// nothing is shown now.
									messageManager.SendMessage(new JSMessage(JSMessageNames.PostLoginQueue, new JSMessage(JSMessageNames.AnnotateImage, filepath)));
								}
								return;
                            }
                           
                        }
                    }
                    else if (msg.Data is Dictionary<string, object>)
                    {
                        // Dictionary form: Filepath and Downloading are required keys, and the
                        // indexer throws if either is missing. JSItem is optional (null when
                        // absent), and ReOpen is optional with a default of true. Downloading and
                        // ReOpen are parsed from their string forms, so "True" and "false" both
                        // work.
                        Dictionary<string, object> tempData = (Dictionary<string, object>)msg.Data;
                        JSItem = tempData.ContainsKey("JSItem") ? tempData["JSItem"] as JSItem : null;
                        fileToAnnotate = tempData["Filepath"].ToString();
                        downloading = Boolean.Parse(tempData["Downloading"].ToString());
                        if (tempData.ContainsKey("ReOpen"))
                        {
                            reOpen = Boolean.Parse(tempData["ReOpen"].ToString());
                        }
                    }
                    
                    int screenId = 0;
                    // msg.Message carries the screen number as text. An empty string means screen
                    // 0, and any other text must parse as an int or Convert throws.
                    if (msg.Message != "")
                    {
                        screenId = Convert.ToInt32(msg.Message);
                    }
                    this.ImageAnnotation.InitialScreenId = screenId;
                    this.ImageAnnotation.Downloading = downloading;
                    this.ImageAnnotation.IsNewImage = true;
                    this.ImageAnnotation.ItemDetails = JSItem;

                    // For a file that is already present, the image is normalised to 96 DPI in
                    // place (source and target are the same path) before being handed to the
                    // window. While downloading, the window gets an empty path and re-lays itself
                    // out.
                    if (downloading == false)
                    {
                        JSBitmapHelper.ConvertImageToDPI(fileToAnnotate, fileToAnnotate, 96d);
                        this.ImageAnnotation.FileToAnnotate = fileToAnnotate;
                    }
                    else
                    {
                        this.ImageAnnotation.FileToAnnotate = "";
                        this.ImageAnnotation.ReLayout(true);
                    }
                    // With ReOpen false, the annotation window is updated but not shown again.
                    if (reOpen == true)
                    {
                        ShowControl(SYVAVOControlNames.UIAnnotateImage);
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.CopyImage)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // Data must be a path or URI string that BitmapImage can load. The image
                        // is placed on the clipboard as a DataObject, and load or clipboard errors
                        // are caught and logged.
                        BitmapSource source = new BitmapImage(new Uri((string)msg.Data));
                        var dataObj = new DataObject();
                        dataObj.SetImage(source);
                        Clipboard.SetDataObject(dataObj);
                    }
                    catch
                    {

                        Console.WriteLine("JSMessageNames.CopyImage error");
                    }
                    // Sends the image-copied notification through the shared manager after the
                    // copy attempt.
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.ImageCopiedSimple, ToolTipIcon.Info)));
                }));
            }
            else if (msg.Name == JSMessageNames.UIUploadScreencastOrGif)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    ShowControl(SYVAVOControlNames.UIUploadScreencastOrGif);
                }));
            }
            else if (msg.Name == JSMessageNames.UIUploadScreencast)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // While ScreenCaptureController reports processing, a new recording is refused
                    // and the user gets a "video/GIF in process" notification instead. The GIF and
                    // new-audio branches use the same check.
                    if(ScreenCaptureController.Instance.isProcessing == false)
                    {
                        this.ShowControl(SYVAVOControlNames.UIUploadScreencast);
                    }
                    else
                    {
                        MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.VideoGIFInProcess, ToolTipIcon.Info)));
                    }

                }));
            }
            else if (msg.Name == JSMessageNames.UIUploadScreencastActions)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Recording shortcuts take effect only once the capture area has been
                    // selected. Each ShortcutType is turned into its own message, for example
                    // RECORDING_PAUSE_EVENT into ToggleRecording, which the matching branch
                    // further down handles.
                    if (msg.Data is ShortcutType data)
                    {
                        // Reading ScreenCastContainer builds a new container if none is cached or
                        // the cached one is closed, and that new container is then asked whether
                        // its selection is complete.
                        if (ScreenCastContainer.IsSelectionCompleted())
                        {
                            if (data == ShortcutType.RECORDING_PAUSE_EVENT)
                            {
                                this.messageManager.SendMessage(new JSMessage(JSMessageNames.ToggleRecording));
                            }
                            else if (data == ShortcutType.RECORDING_RESTART_EVENT)
                            {
                                this.messageManager.SendMessage(new JSMessage(JSMessageNames.RestartRecordingConfirmation));
                            }
                            else if (data == ShortcutType.RECORDING_DISCARD_EVENT)
                            {
                                this.messageManager.SendMessage(new JSMessage(JSMessageNames.DiscardRecordingConfirmation));
                            }
                            else if (data == ShortcutType.RECORDING_RESUME_EVENT)
                            {
                                this.messageManager.SendMessage(new JSMessage(JSMessageNames.ResumeRecording));
                            }
                            else if (data == ShortcutType.RECORDING_DRAW_EVENT)
                            {
                                this.messageManager.SendMessage(new JSMessage(JSMessageNames.ToggleDrawMode));
                            }
                            else if (data == ShortcutType.RECORDING_SPEAKER_NOTES_PLAY_PAUSE_EVENT)
                            {
                                this.messageManager.SendMessage(new JSMessage(JSMessageNames.PlayPauseSpeakerNotes));
                            }
                            else if (data == ShortcutType.RECORDING_SPEAKER_NOTES_TOGGLE_EVENT)
                            {
                                this.messageManager.SendMessage(new JSMessage(JSMessageNames.ToggleSpeakerNotes));
                            }
                            else if(data == ShortcutType.RECORDING_BLUR_EVENT)
                            {
                                this.messageManager.SendMessage(new JSMessage(JSMessageNames.ToggleBlurMode));
                            }
                            else if(data == ShortcutType.RECORDING_CONFETTI_EVENT)
                            {
                                this.messageManager.SendMessage(new JSMessage(JSMessageNames.ShowConfetti));
                            }

                        }
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.UIUploadGif)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {

                    if (ScreenCaptureController.Instance.isProcessing == false)
                    {
                        this.ShowControl(SYVAVOControlNames.UIUploadGif);
                    }
                    else
                    {
                        MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.VideoGIFInProcess, ToolTipIcon.Info)));
                    }

                }));
            }
            else if (msg.Name == JSMessageNames.UIUploadAudio)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    ShowControl(SYVAVOControlNames.UIUploadAudio);
                }));
            }
            else if (msg.Name == JSMessageNames.UIUploadAudioNew)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // The check is posted a second time from inside a dispatcher action, so it
                    // runs as a separate queue item after work that was queued in between.
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (ScreenCaptureController.Instance.isProcessing == false)
                        {
                            this.ShowControl(SYVAVOControlNames.UIUploadAudioNew);
                        }
                        else
                        {
                            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.VideoGIFInProcess, ToolTipIcon.Info)));
                        }
                    }));
                }));
            }
            else if (msg.Name == JSMessageNames.UIShowStats)
            {
                // Requires exactly a Dictionary<string, string> with Filename and URL keys; a
                // missing key makes the indexer throw. The stats window opens only if both values
                // are non-null.
                if(msg.Data.GetType() == typeof(Dictionary<string, string>))
                {
                    Dictionary<string, string> dictdata = ((Dictionary<string, string>)msg.Data);
                    String filename = dictdata["Filename"];
                    String url = dictdata["URL"];

                    if (filename != null && url != null)
                    {
                        _dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.StatsWindow.File = filename;
                            this.StatsWindow.URL = url;
                            this.ShowControl(SYVAVOControlNames.UIWindowStats);
                        }));
                    }
                }
            }
            else if (msg.Name == JSMessageNames.UIShowUpdateWindow)
            {
                if (msg.Data.GetType() == typeof(Dictionary<string, string>))
                {
                    Dictionary<string, string> dictdata = ((Dictionary<string, string>)msg.Data);
                    // TryGetValue leaves any missing entry null, so the update window may receive
                    // null fields rather than failing here.
                    dictdata.TryGetValue("Changelog", out string Changelog);
                    dictdata.TryGetValue("InstallerURL", out string InstallerURL);
                    dictdata.TryGetValue("InstallerVersion", out string InstallerVersion);
                    dictdata.TryGetValue("InstallerName", out string InstallerName);
                    dictdata.TryGetValue("InstallerHash", out string InstallerHash);

                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        // A version the user chose to skip (UserSettings.SkippedVersion)
                        // suppresses the window. Otherwise a new UpdateWindow is stored and
                        // ShowControl shows it.
                        if(Dalriria.Core.UserSettings.Default.SkippedVersion != InstallerVersion)
                        {
                            this._updateWindow = new UpdateWindow(Changelog, InstallerURL, InstallerName, InstallerHash, InstallerVersion);
                            this.ShowControl(SYVAVOControlNames.UIWindowUpdate);
                        }
                    }));
                }
            }
            else if (msg.Name == JSMessageNames.UIShowUpdateDownloadWindow)
            {
                if (msg.Data.GetType() == typeof(Dictionary<string, string>))
                {
                    Dictionary<string, string> dictdata = ((Dictionary<string, string>)msg.Data);
                    dictdata.TryGetValue("InstallerURL", out string InstallerURL);
                    dictdata.TryGetValue("InstallerName", out string InstallerName);
                    dictdata.TryGetValue("InstallerHash", out string InstallerHash);

                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Stores a new download window before ShowControl shows it, since that
                        // branch reads _updateDownloadWindow directly.
                        this._updateDownloadWindow = new UpdateDownloadWindow(InstallerURL, InstallerName, InstallerHash);
                        this.ShowControl(SYVAVOControlNames.UIWindowDownloadUpdate);
                    }));
                }
            }
            else if (msg.Name == JSMessageNames.UIShowConfirmationWindow)
            {
                // This branch and the next two share the same behaviour: an exact
                // JSNotifyMessageItem payload is shown through the static UpgradeWindow.Show, and
                // other payloads are ignored.
                if (msg.Data.GetType() == typeof(JSNotifyMessageItem))
                {
                    JSNotifyMessageItem jmi = msg.Data as JSNotifyMessageItem;
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        UpgradeWindow.Show(jmi);
                    }));
                }
            }
            else if (msg.Name == JSMessageNames.AddPresetPopup)
            {
                if (msg.Data.GetType() == typeof(JSNotifyMessageItem))
                {
                    JSNotifyMessageItem jmi = msg.Data as JSNotifyMessageItem;
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        UpgradeWindow.Show(jmi);
                    }));
                }
            }
            else if (msg.Name == JSMessageNames.DeletePresetConfirmation)
            {
                if (msg.Data.GetType() == typeof(JSNotifyMessageItem))
                {
                    JSNotifyMessageItem jmi = msg.Data as JSNotifyMessageItem;
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        UpgradeWindow.Show(jmi);
                    }));
                }
            }
            else if (msg.Name == JSMessageNames.SaveNewPreset)
            {
                // The name is read before posting. The preset is created on the existing
                // annotation window field, which this branch expects to be set.
                string name = msg.Data as string;

                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this._imageAnnotation.CreateNewPreset(name);
                }));
            }
            else if (msg.Name == JSMessageNames.DeletePresetConfirmed)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this._imageAnnotation.DeletePresetConfirmed();
                }));
            }
            else if (msg.Name == JSMessageNames.OpenSavedPopup)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    PopupNotificationWindow.Show();
                }));
            }
            else if (msg.Name == JSMessageNames.SetListSelection)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.FilesControl.ListSelected = (string)msg.Data;
                }));
            }
            else if (msg.Name == JSMessageNames.CancelSearch)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.FilesControl.topBar.searchUC.CancelSearch();
                }));
            }
            else if (msg.Name == JSMessageNames.QuitDalriria)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    QuitApplication();
                }));
            }
            else if (msg.Name == JSMessageNames.Notification)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    FilesControl.NotificationPanelUC.Notification = msg.Data as JSNotification;
                }));
            }
            else if (msg.Name == JSMessageNames.DestroySnapper)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Closes the snapper and drops it so the next screenshot builds a new
                    // container. Going through the property means one is built first if none is
                    // cached.
                    this.SnapWindowContainer.CloseWindow();
                    this.SnapWindowContainer = null;
                }));
            }
            else if (msg.Name == JSMessageNames.DestroyImageAnnotation)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Only the reference is dropped here; the window itself is not closed by this
                    // branch.
                    this._imageAnnotation= null;
                }));
            }
            else if (msg.Name == JSMessageNames.DestroyBookmark)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.BookmarkWindow.Close();
                    this.BookmarkWindow = null;
                }));
            }
            else if (msg.Name == JSMessageNames.DestroyScreencast)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Setting the property to null makes the next read of ScreenCastContainer
                    // build a fresh container.
                    ScreenCastContainer.Close();
                    ScreenCastContainer = null;
                }));
            }
            else if (msg.Name == JSMessageNames.DestroyAudioRecorder)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.RecordAudioWindow.Close();
                    this.RecordAudioWindow = null;
                }));
            }
            else if (msg.Name == JSMessageNames.DestroyTextComposer)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.TextWindow.Close();
                    this.TextWindow = null;
                }));
            }
            else if (msg.Name == JSMessageNames.RecordingStopped)
            {

                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if(ScreenCastContainer != null)
                    {
                        // The recording control branches below follow one pattern: act on the
                        // current container through the property, which replaces a closed one.
                        ScreenCastContainer.RecordingStopped();
                    }
                }));
            }
            
            else if (msg.Name == JSMessageNames.ToggleRecording)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ScreenCastContainer != null)
                    {
                        ScreenCastContainer.ToggleRecording();
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.StartRecording)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ScreenCastContainer != null)
                    {
                        ScreenCastContainer.StartRecording();
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.ResumeRecording)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ScreenCastContainer != null)
                    {
                        ScreenCastContainer.ResumeRecording();
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.StopRecording)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ScreenCastContainer != null)
                    {
                        ScreenCastContainer.EndRecording();
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.DiscardRecording)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ScreenCastContainer != null)
                    {
                        // Discard and restart share ExitClickAction: false discards the recording,
                        // and true (in the RestartRecording branch) restarts it.
                        ScreenCastContainer.ExitClickAction(false);
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.DiscardRecordingConfirmation)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if(ScreenCastContainer != null)
                    {
                        ScreenCastContainer.DiscardRecordingConfirmation();
                    }
                }));
            }
            else if(msg.Name == JSMessageNames.RestartRecording)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ScreenCastContainer != null)
                    {
                        ScreenCastContainer.ExitClickAction(true);
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.RestartRecordingConfirmation)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ScreenCastContainer != null)
                    {
                        ScreenCastContainer.RestartRecordingConfirmation();
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.ToggleDrawMode)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // The toolbox actions are gated by capture type: draw mode is off for
                    // audio-only, blur and confetti are off for audio-only and GIF, and speaker
                    // notes are off for GIF only. The toolbox itself may be null, hence the ?.
                    // calls.
                    if (ScreenCastContainer != null && ScreenCastContainer.CaptureType != RecordingTypes.audio_only)
                    {
                        ScreenCastContainer.toolbox?.ToggleDrawMode();
                    }
                }));
            }
            else if(msg.Name == JSMessageNames.ToggleBlurMode)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ScreenCastContainer != null && ScreenCastContainer.CaptureType != RecordingTypes.audio_only && ScreenCastContainer.CaptureType != RecordingTypes.gif)
                    {
                        ScreenCastContainer.toolbox?.ToggleBlurMode();
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.ShowConfetti)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ScreenCastContainer != null && ScreenCastContainer.CaptureType != RecordingTypes.audio_only && ScreenCastContainer.CaptureType != RecordingTypes.gif)
                    {
                        ScreenCastContainer.toolbox?.ShowConfetti();
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.ToggleSpeakerNotes)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ScreenCastContainer != null && ScreenCastContainer.CaptureType != RecordingTypes.gif)
                    {
                        ScreenCastContainer.toolbox?.ToggleSpeakerNotes();
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.PlayPauseSpeakerNotes)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ScreenCastContainer != null && ScreenCastContainer.CaptureType != RecordingTypes.gif)
                    {
                        ScreenCastContainer.toolbox?.PlayPauseSpeakerNotes();
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.CancelGifProcess)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Stops the GIF processing run on the shared capture controller.
                    ScreenCaptureController.Instance.StopGifProcessing();
                }));
            }
            else if (msg.Name == JSMessageNames.ShowUpgradeTab)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    ShowControl(SYVAVOControlNames.UIControlPreference);
                }));
            }
            else if (msg.Name == JSMessageNames.TourFirstRun)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // track Tour Started
                    SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tour, SentryHelper.EventState.Started, new Dictionary<string, string>() { { "Action", "Started" } });

                    // The first-run tour is marked as automatic. The main window is asked to hide
                    // with a false payload, which the ToggleWindowVisibility branch reads as
                    // "false", before the tour window opens.
                    this.JSTourWindow.TouringManually = false;
                    this.messageManager.SendMessage(new JSMessage(JSMessageNames.ToggleWindowVisibility, false));
                    ShowControl(SYVAVOControlNames.UIControlTour);
                }));
            }
            else if (msg.Name == JSMessageNames.ShowTourAgain)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Marks the tour as started by the user, unlike TourFirstRun.
                    this.JSTourWindow.TouringManually = true;
                    this.ShowControl(SYVAVOControlNames.UIControlTour);
                }));
            }
            else if(msg.Name == JSMessageNames.ShowScrollingScreenshotTour)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    ShowControl(SYVAVOControlNames.UIControlSSTour);
                }));
            }
            else if (msg.Name == JSMessageNames.PromptToDownloadFile)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (msg.Data is JSItem)
                    {
                        // Download permission is checked before any dialog appears; when it is
                        // refused, nothing happens.
                        if (!JSHelperFuncs.CheckDownloadAllowed())
                        {
                            return;
                        }

                        var currentItem = msg.Data as JSItem;

                        var downloadDialog = new SaveFileDialog();
                        downloadDialog.Filter = "All files *.*|*.*";
                        downloadDialog.Title = "Save File";
                        // For HLS streaming manifests, always default to .mp4
                        string defaultExt = currentItem.IsStreamingManifest ? "mp4" : currentItem.FileExt;
                        // The suggested name is the sanitised item name plus an extension, and
                        // streaming manifests always get mp4. For example, an item named Report
                        // with FileExt pdf is offered as Report.pdf if GetValidName leaves the
                        // name unchanged.
                        downloadDialog.FileName = JSHelperFuncs.GetValidName(currentItem.Name) + "." + defaultExt;

                        downloadDialog.RestoreDirectory = true;

                        // Syroot's KnownFolder resolves the user's Downloads folder, which becomes
                        // the dialog's starting location.
                        var downloadsFolder = new Syroot.Windows.IO.KnownFolder(Syroot.Windows.IO.KnownFolderType.Downloads);
                        downloadDialog.InitialDirectory = downloadsFolder.ExpandedPath;

                        if (downloadDialog.ShowDialog() == DialogResult.OK && downloadDialog.FileName != "")
                        {
                            // [DIAG] Log the file info for debugging HLS download path
                            JSLog.Log($"[HLS Download] PromptToDownloadFile: FileExt={currentItem.FileExt}, OriginalFileExt={currentItem.OriginalFileExt}, Code={currentItem.Code}", JSLog.LogType.AppState, JSLog.LogLevel.Info);

                            // Both routes send a dictionary carrying the item and the chosen path.
                            // The HLS route goes to DownloadHLSFile, and the standard route sends
                            // DownloadFile with Annotate false. The matching branches below then
                            // update the status text and switch to the files panel.
                            if (currentItem.IsStreamingManifest)
                            {
                                // HLS streaming file - route to HLS download handler
                                JSLog.Log("[HLS Download] Routing to DownloadHLSFile message", JSLog.LogType.AppState, JSLog.LogLevel.Info);
                                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DownloadHLSFile, new Dictionary<string, object>
                                {
                                    { "JSItem", currentItem },
                                    { "FileLocation", downloadDialog.FileName }
                                }));
                            }
                            else
                            {
                                // Standard batch file download
                                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DownloadFile, new Dictionary<string, object>
                                {
                                    { "JSItem", currentItem },
                                    { "FileLocation", downloadDialog.FileName },
                                    { "Annotate", false }
                                }));
                            }
                        }
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.DownloadFileToTempAndCopy)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (msg.Data is JSItem)
                    {
                        var currentItem = msg.Data as JSItem;

                        // Downloads to the temp folder as name.ext, built with a literal
                        // backslash. The CopyToClipboard flag tells the DownloadFile handler to
                        // copy the result afterwards, and the DownloadFile branch here shows
                        // progress in the files panel.
                        MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DownloadFile, new Dictionary<string, object>
                        {
                            { "JSItem", currentItem },
                            { "FileLocation", JSPaths.GetTempFolder() + "\\" + JSHelperFuncs.GetValidName(currentItem.Name) + "." + currentItem.FileExt },
                            { "Annotate", false },
                            { "CopyToClipboard", true }
                        }));
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.DownloadFile)
            {
                if (msg.Data != null && msg.Data is Dictionary<string, object>)
                {
                    var dict = msg.Data as Dictionary<string, object>;
                    // The JSItem key is required; the indexer throws if it is missing.
                    if (dict["JSItem"] is JSItem)
                    {
                        JSItem jsItem = (JSItem)dict["JSItem"];

                        _dispatcher.BeginInvoke((Action)(() =>
                        {
                            FilesControl.FileDownloadingName = "Downloading " + jsItem.Name + "." + jsItem.FileExt + "...";
                            // Switches to the files panel when Annotate is absent or false, or
                            // when Annotate is true and the files panel flag is off. Annotate true
                            // with the files panel already showing only updates the status text.
                            if (dict.ContainsKey("Annotate") && (bool)dict["Annotate"] && !_appState.HasFlag(JSApplicationState.filespanel))
                            {
                                this.messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlFilePanel));
                            }
                            else if (!dict.ContainsKey("Annotate") || (dict.ContainsKey("Annotate") && (bool)dict["Annotate"] == false))
                            {
                                this.messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlFilePanel));
                            }
                        }));

                    }
                }
            }
            else if (msg.Name == JSMessageNames.DownloadHLSFile)
            {
                if (msg.Data != null)
                {
                    var dict = msg.Data as Dictionary<string, object>;
                    if (dict != null)
                    {
                        JSItem jsItem = dict["JSItem"] as JSItem;
                        if (jsItem != null)
                        {
                            // The status text uses the item name plus .mp4, matching the extension
                            // the save dialog forces for streaming manifests.
                            string mp4Name = jsItem.Name + ".mp4";
                            _dispatcher.BeginInvoke((Action)(() =>
                            {
                                FilesControl.FileDownloadingName = "Preparing download for " + mp4Name + "...";

                                // Switch to the file panel so the user can see batch download progress
                                messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlFilePanel));
                            }));
                        }
                    }
                }
            }
            else if (msg.Name == JSMessageNames.UpdateDownloadStatus)
            {
                object statusData = msg.Data;
                // Only string payloads update the files panel's download status; others are
                // ignored.
                if (statusData is string statusText)
                {
                    _dispatcher.BeginInvoke((Action)(() =>
                    {
                        FilesControl.FileDownloadingName = statusText;
                    }));
                }
            }
            else if (msg.Name == JSMessageNames.ApplicationStarted)
            {
                if (msg.Data is String)
                {
                    string data = msg.Data as String;

                    // Only these two names trigger the share window. SetApp is posted first. If
                    // the UIShowControl message comes back through this listener, its show is
                    // posted later, so the app is set before the window appears.
                    if (data == "photoshop" || data == "illustrator")
                    {
                        _dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.ShareWithDalririaWindow.SetApp(data);
                        }));
                        this.messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIAppShareWithDalriria));
                    }
                }
            }
            else if (msg.Name == JSMessageNames.ShowOnBoard)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // A StepsCompletedStatus shows the onboarding checklist at its steps; null
                    // (onboarding over or off) hides it.
                    FilesControl.ShowOnBoard = msg.Data is StepsCompletedStatus;
                    if (msg.Data is StepsCompletedStatus status)
                    {
                        FilesControl.onBoardUC.StepsCompletedStatus = status;
                    }
                }));
            }
            else if (msg.Name == JSMessageNames.ShowNoActivityBoard)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // A new window is created for each message rather than cached.
                    new NoActivityWindow().Show();
                }));
            }
            else if (msg.Name == JSMessageNames.ChangeEmail)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Blocks the UI thread for one second before closing the verification window.
                    System.Threading.Thread.Sleep(1000);
                    this.JSVerificationWindow.Close();
                }));
            }
            else if (msg.Name == JSMessageNames.ResendedVerificationEmail)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.JSVerificationWindow.ResendMailDone();
                }));
            }
            else if (msg.Name == JSMessageNames.UserInformationRefreshed || msg.Name == JSMessageNames.UserInformationNotRefreshed)
            {
                // Both refreshed and not-refreshed results are handled the same way. The string
                // payload says which screen asked: the verification window, or the share control,
                // which is shown with the "NoServerCheck" data.
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    if (msg.Data is String)
                    {
                        if ((String)msg.Data == "VerificationEmailWindow")
                        {
                            this.JSVerificationWindow.UserInformationRefreshed();
                        }
                        else if ((String)msg.Data == "ShowUIControlShare")
                        {
                            this.ShowControl(SYVAVOControlNames.UIControlShare, "NoServerCheck");
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Runs on the caller's thread: ReceiveMessage calls it from dispatcher posts, and
        /// UIMessageHandler calls it directly. Every call is reported to SentryHelper first, so a
        /// name that matches no branch is only tracked.
        /// </summary>
        private void ShowControl(string controlName, object data = null)
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.ShowControl, SentryHelper.EventState.Started, new Dictionary<string, string>() { { "ControlName", controlName } });

            if (controlName == SYVAVOControlNames.UIControlLogin)
            {
                _currentControl = SYVAVOControlNames.UIControlLogin;
                // The login control becomes the window content and the window is shown. Then a
                // short lock is requested: 0.2 here gives 20 ms, and signup's 0.1 gives 10 ms, per
                // the LockWindowForTime arithmetic.
                this.Window.Content = LoginControl;
                this.Window.Show();
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.LockWindowForTime, 0.2));

            }
            else if (controlName == SYVAVOControlNames.UIControlSignup)
            {
                _currentControl = SYVAVOControlNames.UIControlSignup;
                this.Window.Content = SignupControl;
                this.Window.Show();
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.LockWindowForTime, 0.1));

            }
            else if (controlName == SYVAVOControlNames.UIControlFilePanel)
            {
                _currentControl = SYVAVOControlNames.UIControlFilePanel;
                // Content is switched first. A signed-in but unverified user then gets the
                // verification window and the main window is not shown, although it now holds the
                // files panel.
                this.Window.Content = this.FilesControl;
                if (UserData.GetAccessToken().Length > 0)
                {
                    if (!(bool)UserData.GetUserSettingsForKey("Verified"))
                    {
                        _dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.JSVerificationWindow.Show();
                            this.JSVerificationWindow.Activate();
                        }));
                        return;
                    }
                }

                this.Window.Activate();
                this.Window.Show();
            }
            else if (controlName == SYVAVOControlNames.UIControlLoader)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    this.Window.Activate();
                    this.Window.Show();

                    // The loader text depends on which form was on screen, so it is decided before
                    // Content is replaced. After the swap, the comparison would always see the
                    // loader. Reading SignupControl builds one if none exists, which then fails
                    // the comparison and yields "Logging in...".
                    if (this.Window.Content == SignupControl)
                    {
                        this.Loader.Message = "Signing up...";
                    }
                    else
                    {
                        this.Loader.Message = "Logging in...";
                    }
                    this.Window.Content = this.Loader;
                }));
            }
            else if (controlName == SYVAVOControlNames.UIControlFeedback)
            {
                // Passes the previous control's name and leaves _currentControl unchanged, so it
                // still names the screen that was shown before feedback.
                this.FeedbackControl.LastControlName = _currentControl;
                this.Window.Content = this.FeedbackControl;
                this.Window.Show();
                this.Window.Activate();
            }
            else if (controlName == SYVAVOControlNames.UIControlPreference)
            {
                // A cached preferences window that is not loaded is discarded, so PrefWindow
                // builds a new one rather than showing a stale instance.
                if (this._preferenceWindow != null && !PrefWindow.IsLoaded) {
                    _preferenceWindow = null;
                }

                PrefWindow.Show();
                PrefWindow.Activate();
            }
            else if (controlName == SYVAVOControlNames.UIControlShedule)
            {
                // Only swaps the content and activates the window; the window is not shown here.
                this.Window.Content = this.ScheduleControl;
                this.Window.Activate();
            }
            else if (controlName == SYVAVOControlNames.UISnapperWindow)
            {
                this.SnapWindowContainer.Init();
                this.SnapWindowContainer.Activate();
                // Plain snapper mode leaves captures unannotated, while the screenshot branch
                // below sets AnnotateCapturedRect to true.
                this.SnapWindowContainer.AnnotateCapturedRect = false;
            }
            else if (controlName == SYVAVOControlNames.UIControlTour)
            {
                this.JSTourWindow.Show();
                this.JSTourWindow.Activate();
            }
            else if (controlName == SYVAVOControlNames.UIControlSSTour)
            {
                this.JSSSTourWindow.Show();
                this.JSSSTourWindow.Activate();
            }
            else if (controlName == SYVAVOControlNames.UIWindowStats)
            {
                this.StatsWindow.Show();
                this.StatsWindow.Activate();
                this.StatsWindow.refresh();
            }
            else if (controlName == SYVAVOControlNames.UIWindowUpdate)
            {
                // _updateWindow must already be set by a UIShowUpdateWindow message before this
                // name is requested.
                this._updateWindow.Show();
                this._updateWindow.Activate();
            }
            else if (controlName == SYVAVOControlNames.UIWindowDownloadUpdate)
            {
                this._updateDownloadWindow.Show();
                this._updateDownloadWindow.Activate();
            }
            else if (controlName == SYVAVOControlNames.UIUploadFile)
            {
                if (!JSHelperFuncs.CheckUploadAllowed())
                {
                    return;
                }

                // Clearing FileName keeps the reused dialog from pre-filling the previous
                // selection. On OK, all picked files are uploaded and the desktop onboarding step
                // is reported.
                this.FileDialog.FileName = "";
                if (this.FileDialog.ShowDialog() == DialogResult.OK)
                {
                    this.UploadFiles(this.FileDialog.FileNames);
                    this.messageManager.SendMessage(new JSMessage(JSMessageNames.OnBoardFunction, StepsCompletedFunctions.Desktop));
                }
            }
            else if (controlName == SYVAVOControlNames.UIUploadFolder)
            {
                if (!JSHelperFuncs.CheckUploadAllowed())
                {
                    return;
                }

                if (this.FolderDialog.ShowDialog() == DialogResult.OK)
                {
                    this.UploadFiles(new string[] { this.FolderDialog.SelectedPath });
                    this.messageManager.SendMessage(new JSMessage(JSMessageNames.OnBoardFunction, StepsCompletedFunctions.Desktop));
                }
            }
            else if (controlName == SYVAVOControlNames.UIUploadLink)
            {

                this.BookmarkWindow.Show();
                this.BookmarkWindow.Activate();
            }
            else if (controlName == SYVAVOControlNames.UIUploadText)
            {
                this.TextWindow.Show();
                this.TextWindow.Activate();
            }
            else if (controlName == SYVAVOControlNames.UIUploadScreenshot)
            {
                // data is converted with Convert.ToInt32. From ReceiveMessage an int arrives (1
                // means timer, 2 means auto-upload). From UIMessageHandler a bool arrives, where
                // true becomes 1 (timer) and false becomes 0. A null would also become 0, setting
                // neither mode.
                this.SnapWindowContainer.TimerMode = Convert.ToInt32(data) == 1;
                this.SnapWindowContainer.AutoUploadMode = Convert.ToInt32(data) == 2;
                this.SnapWindowContainer.Init();
                this.SnapWindowContainer.Activate();
                this.SnapWindowContainer.AnnotateCapturedRect = true;
            }
            else if (controlName == SYVAVOControlNames.UIAnnotateImage)
            {
                // Previous annotations are cleared before the window is prepared and shown, so a
                // reused window starts empty.
                this.ImageAnnotation.ClearAnnotations();
                this.ImageAnnotation.PrepareForShow();
                this.ImageAnnotation.Show();

                this.ImageAnnotation.Activate();
            }
            else if (controlName == SYVAVOControlNames.UIUploadScrollingScreenshot)
            {
                try
                {
                    // If showing fails, the container is closed and dropped so the next request
                    // builds a new one. The screencast branches below do the same.
                    this.ScrollingScreenshotContainer.Show();
                    this.ScrollingScreenshotContainer.Activate();
                }catch
                {
                    this.ScrollingScreenshotContainer.Close();
                    this.ScrollingScreenshotContainer = null;
                }
            }
            else if (controlName == SYVAVOControlNames.UIUploadScreencastOrGif)
            {
                try
                {
                    this.ScreenCastContainer.Show();
                    this.ScreenCastContainer.Activate();
                }
                catch
                {
                    this.ScreenCastContainer.Close();
                    this.ScreenCastContainer = null;
                }
            }
            else if (controlName == SYVAVOControlNames.UIUploadScreencast)
            {
                try
                {
                    // Camera mode is on only when data converts to 1. A bool true from
                    // UIMessageHandler gives 1, while the ReceiveMessage path passes no data,
                    // which gives 0.
                    this.ScreenCastContainer.IsCameraRecordingMode = Convert.ToInt32(data) == 1;
                    this.ScreenCastContainer.CaptureType = RecordingTypes.video;
                    this.ScreenCastContainer.Show();
                    this.ScreenCastContainer.Activate();
                }catch
                {
                    this.ScreenCastContainer.Close();
                    this.ScreenCastContainer = null;
                }
            }
            else if (controlName == SYVAVOControlNames.UIUploadGif)
            {
                try
                {
                    this.ScreenCastContainer.CaptureType = RecordingTypes.gif;
                    this.ScreenCastContainer.Show();
                    this.ScreenCastContainer.Activate();
                }
                catch
                {
                    this.ScreenCastContainer.Close();
                    this.ScreenCastContainer = null;
                }
            }
            else if (controlName == SYVAVOControlNames.UIUploadAudio)
            {
                // Only one audio recorder at a time: a request while the field is set is ignored
                // until DestroyAudioRecorder clears it.
                if(_recordAudioWindow != null)
                {
                    return;
                }
                this.RecordAudioWindow.Show();
                this.RecordAudioWindow.Activate();
                this.RecordAudioWindow.LoadDefaultTimerValue();
                this.RecordAudioWindow.StartPlot();
            }
            else if (controlName == SYVAVOControlNames.UIUploadAudioNew)
            {
                try
                {
                    this.ScreenCastContainer.CaptureType = RecordingTypes.audio_only;
                    this.ScreenCastContainer.Show();
                    this.ScreenCastContainer.Activate();
                }
                catch
                {
                    this.ScreenCastContainer.Close();
                    this.ScreenCastContainer = null;
                }
            }
            else if (controlName == SYVAVOControlNames.UIReplaceDuplicate)
            {
                _currentControl = SYVAVOControlNames.UIReplaceDuplicate;
                this.Window.Content = this.DuplicateReplaceControl;
                this.Window.Show();
                this.Window.Activate();
                this.Window.Lock();
            }
            else if (controlName == SYVAVOControlNames.UIWindowSSOOAuth)
            {
                // Each OAuth control name maps to a provider key passed to Refresh on the shared
                // OAuth window. The same pattern covers the branches below.
                this.OAuth.Refresh("sso");
            }
            else if (controlName == SYVAVOControlNames.UIWindowGoogleOAuth)
            {
                this.OAuth.Refresh("google");
            }
            else if (controlName == SYVAVOControlNames.UIWindowMicrosoftOAuth)
            {
                this.OAuth.Refresh("microsoft");
            }
            else if (controlName == SYVAVOControlNames.UIWindowAppleOAuth)
            {
                this.OAuth.Refresh("apple");
            }
            else if (controlName == SYVAVOControlNames.UIWindowEmailSigninOAuth)
            {
                this.OAuth.Refresh("email_signin");
            }
            else if (controlName == SYVAVOControlNames.UIWindowEmailSignupOAuth)
            {
                this.OAuth.Refresh("email_signup");
            }
            else if (controlName == SYVAVOControlNames.UIAppShareWithDalriria)
            {
                this.ShareWithDalririaWindow.Show();
                this.ShareWithDalririaWindow.Activate();
            }
        }

        /// <summary>
        /// Changes the main window's content without showing the window. Names other than login and
        /// files panel are ignored.
        /// </summary>
        private void SetWindowControl(string controlName)
        {
            if (controlName == SYVAVOControlNames.UIControlLogin)
            {
                _currentControl = SYVAVOControlNames.UIControlLogin;
                this.Window.Content = LoginControl;
            }
            else if (controlName == SYVAVOControlNames.UIControlFilePanel)
            {
                // For a signed-in, unverified user, the verification window opens unless this is
                // the first run; on the first run nothing changes at all. In every other case,
                // including having no token, the files panel becomes the content.
                if (UserData.GetAccessToken().Length > 0 && !(bool)UserData.GetUserSettingsForKey("Verified"))
                {
                    if (!(bool)UserData.GetSettingsForKey("FirstRun"))
                    {
                        this.JSVerificationWindow.Show();
                        this.JSVerificationWindow.Activate();
                        return;
                    }
                }
                else
                {
                    _currentControl = SYVAVOControlNames.UIControlFilePanel;
                    this.Window.Content = this.FilesControl;
                }
            }
        }

        /// <summary>
        /// Sends a TryUploadFiles request rather than uploading here. The destination label depends
        /// on the DesktopUploads setting: "Desktop Uploads" when it is true, otherwise "My
        /// Uploads".
        /// </summary>
        private void UploadFiles(string[] files)
        {
            this.messageManager.SendMessage(new JSMessage(JSMessageNames.TryUploadFiles, new Dictionary<string, object>()
                    {
                        { "FileList", files },
                        { "Destination", Dalriria.Core.Settings.Default.DesktopUploads ? "Desktop Uploads" : "My Uploads" }
                    }));
        }

        /// <summary>
        /// Entry point for calls from the UI. It returns the synchronous reply for
        /// CanRegisterShortcut and null for everything else. Most branches call ShowControl on the
        /// caller's thread. Names not matched here are forwarded unchanged to the message manager.
        /// </summary>
        public Object UIMessageHandler(JSMessage msg)
        {
            if (msg.Name == JSMessageNames.UIShowControl)
            {
                // Passes msg.Message as the control data, so for screenshot or screencast names
                // that string feeds Convert.ToInt32 in ShowControl.
                ShowControl((string)msg.Data, msg.Message);
            }
            else if (msg.Name == JSMessageNames.QuitDalriria)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    QuitApplication();
                }));
            }
            else if (msg.Name == JSMessageNames.RelaunchDalririaAsAdmin)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    RelaunchDalririaAsAdmin();
                }));
            }
            else if (msg.Name == JSMessageNames.LoginUser)
            {
                // The login or signup request is forwarded for processing while the loader screen
                // replaces the form. The SSO and provider branches below forward the request in
                // the same way and open the OAuth window.
                messageManager.SendMessage(msg);
                ShowControl(SYVAVOControlNames.UIControlLoader);
            }
            else if (msg.Name == JSMessageNames.SignUpUser)
            {
                messageManager.SendMessage(msg);
                ShowControl(SYVAVOControlNames.UIControlLoader);
            }
            else if (msg.Name == JSMessageNames.SignUpUserSSO)
            {
                messageManager.SendMessage(msg);
                ShowControl(SYVAVOControlNames.UIWindowSSOOAuth);
            }
            else if (msg.Name == JSMessageNames.SignUpUserGoogle)
            {
                messageManager.SendMessage(msg);
                ShowControl(SYVAVOControlNames.UIWindowGoogleOAuth);
            }
            else if (msg.Name == JSMessageNames.SignUpUserMicrosoft)
            {
                messageManager.SendMessage(msg);
                ShowControl(SYVAVOControlNames.UIWindowMicrosoftOAuth);
            }
            else if (msg.Name == JSMessageNames.SignUpUserApple)
            {
                messageManager.SendMessage(msg);
                ShowControl(SYVAVOControlNames.UIWindowAppleOAuth);
            }
            else if (msg.Name == JSMessageNames.SigninUserByEmail)
            {
                messageManager.SendMessage(msg);
                ShowControl(SYVAVOControlNames.UIWindowEmailSigninOAuth);
            }
            else if (msg.Name == JSMessageNames.SignupUserByEmail)
            {
                messageManager.SendMessage(msg);
                ShowControl(SYVAVOControlNames.UIWindowEmailSignupOAuth);
            }
            else if (msg.Name == JSMessageNames.ShowSchedule)
            {
                // Data must be a JSItem; it becomes the schedule control's bucket before that
                // control is shown.
                ScheduleControl.CurrentBucket = (JSItem)msg.Data;
                ShowControl(SYVAVOControlNames.UIControlShedule);
            }
            else if (msg.Name == JSMessageNames.CopyLink || msg.Name == JSMessageNames.CopyDirectLink || msg.Name == JSMessageNames.SendShare || msg.Name == JSMessageNames.SendFeedback || msg.Name == JSMessageNames.SendInvite)
            {
                messageManager.SendMessage(msg);
                // After a copy, share, feedback or invite request is forwarded, the main window is
                // hidden.
                this.Window.Visibility = Visibility.Hidden;
            }
            else if (msg.Name == JSSynchronousMessageNames.CanRegisterShortcut)
            {
                // The only branch with a non-null result: the answer comes from the message
                // manager's synchronous response.
                return messageManager.GetMessageResponse(msg);
            }
            else if (msg.Name == JSMessageNames.UIUploadFile)
            {
                ShowControl(SYVAVOControlNames.UIUploadFile);
            }
            else if (msg.Name == JSMessageNames.UIUploadFolder)
            {
                ShowControl(SYVAVOControlNames.UIUploadFolder);
            }
            else if (msg.Name == JSMessageNames.UIUploadLink)
            {
                ShowControl(SYVAVOControlNames.UIUploadLink);
            }
            else if (msg.Name == JSMessageNames.UIUploadText)
            {
                ShowControl(SYVAVOControlNames.UIUploadText);
            }
            else if (msg.Name == JSMessageNames.UIUploadScreenshot)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // The main window is hidden first, and after a 100 ms delay the snapper is
                    // opened through a second dispatcher post, so the window is gone before the
                    // capture overlay appears.
                    this.Window.Visibility = Visibility.Hidden;
                    Task.Delay(100).ContinueWith(t =>
                    {
                        _dispatcher.BeginInvoke((Action)(() =>
                        {
                            var data = false;
                            // A non-null Data must be a bool or the cast throws. true becomes
                            // timer mode in ShowControl.
                            if (msg.Data != null && (bool)msg.Data)
                            {
                                data = true;
                            }
                            this.ShowControl(SYVAVOControlNames.UIUploadScreenshot, data);
                        }));
                    });
                }));
            }
            else if (msg.Name == JSMessageNames.UIUploadScreencast)
            {

                // Same processing gate as in ReceiveMessage, but applied on the caller's thread
                // without a dispatcher post.
                if (ScreenCaptureController.Instance.isProcessing == false)
                {
                    var data = false;
                    if (msg.Data != null && (bool)msg.Data)
                    {
                        data = true;
                    }
                    this.ShowControl(SYVAVOControlNames.UIUploadScreencast, data);
                }
                else
                {
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.VideoGIFInProcess, ToolTipIcon.Info)));
                }
            }
            else if (msg.Name == JSMessageNames.UIUploadGif)
            {
                if (ScreenCaptureController.Instance.isProcessing == false)
                {
                    this.ShowControl(SYVAVOControlNames.UIUploadGif);
                }
                else
                {
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.VideoGIFInProcess, ToolTipIcon.Info)));
                }
            }
            else if (msg.Name == JSMessageNames.UIUploadAudio)
            {
                ShowControl(SYVAVOControlNames.UIUploadAudio);
            }
            else if (msg.Name == JSMessageNames.UIUploadAudioNew)
            {
                if(ScreenCaptureController.Instance.isProcessing == false)
                {
                    this.ShowControl(SYVAVOControlNames.UIUploadAudioNew);
                }
                else
                {
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.VideoGIFInProcess, ToolTipIcon.Info)));
                }
            }
            else
            {
                messageManager.SendMessage(msg);
            }


            return null;
        }

        /// <summary>
        /// Starts a second copy of the program with the runas verb, which asks Windows for
        /// elevation, and then quits this copy. Any exception, such as the one Process.Start throws
        /// when the elevation prompt is declined, is swallowed before QuitApplication runs, so the
        /// app keeps running.
        /// </summary>
        private void RelaunchDalririaAsAdmin()
        {
            try
            {
                // The path is the entry assembly's directory joined with the AppDomain friendly
                // name, which for the default domain is normally the executable's file name.
                var ps = new ProcessStartInfo(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + AppDomain.CurrentDomain.FriendlyName)
                {
                    Verb = "runas"
                };
                Process.Start(ps);
                QuitApplication();
            }
            catch { }
        }

        /// <summary>
        /// The mouse hook is always stopped first. When an update is pending for the next launch,
        /// the flag is cleared and ApplyUpdates is sent instead of closing; otherwise the main
        /// window closes and the WPF application shuts down.
        /// </summary>
        private void QuitApplication()
        {
            MouseHook.Stop();
            if (Dalriria.Core.Settings.Default.ApplyUpdateOnNextLaunch)
            {
                UserData.SetSettingsForKey("ApplyUpdateOnNextLaunch", false);
                messageManager.SendMessage(new JSMessage(JSMessageNames.ApplyUpdates, false));
            }
            else
            {
                this.Window.Close();
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Only a JSItem payload is acted on. On the dispatcher, the item and its name.ext
        /// description (for example photo and png give photo.png) are given to the duplicate
        /// control, which ShowControl then shows and locks.
        /// </summary>
        private void ShowReplaceDuplicate(JSMessage msg)
        {
            JSItem _item = null;
            if (msg.Data is JSItem)
            {
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    _item = msg.Data as JSItem;
                    DuplicateReplaceControl.jsItem = _item;
                    DuplicateReplaceControl.SetDescription(_item.Name + "." + _item.FileExt);
                    ShowControl(SYVAVOControlNames.UIReplaceDuplicate);
                }));
            }
        }
        #endregion


        #region IDisposable_Mehod
        /// <summary>
        /// Runs the managed cleanup once and tells the GC that no finaliser run is needed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposeManagedResources)
        {
            // process only if mananged and unmanaged resources have
            // not been disposed of.
            if (!disposed)
            {
                // The only managed cleanup is dropping the notify icon reference; cached windows
                // are left as they are.
                if (disposeManagedResources)
                {
                    // dispose managed resources
                    _notifier = null;
                }

                disposed = true;
            }
        }
        #endregion
    }
}
