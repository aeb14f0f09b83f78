/*
 * Code-behind for a WPF user control that lists the user's files and turns clicks, menu choices,
 * key presses and drags on its items into app messages, web redirects and shell drag-and-drop.
 * Most handlers take the JSItem from the sender's DataContext. They then either post a JSMessage
 * to MessageManager.Shared or _uiManager, or build a relative URL, often prefixed by
 * UriWorkspacePrefix, for WebAPI.RedirectToURLWithToken. The field _lastLockRename is shared by
 * the rename and lock-password flows, and visibility changes and Escape reset it. Infinite scroll
 * is gated by loadMore: reaching the bottom clears it, and assigning FileList or calling
 * ListCanUpdate sets it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Shell;
using System.Windows.Threading;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Newtonsoft.Json;
using Dalriria.UI;

namespace Dalriria.UI
{
    public partial class FilesUserControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Wires both bars to the same handlers; only the top bar gets Activity_Clicked, and it
        /// also receives a reference back to this control. The saved list name is restored through
        /// the ListSelected setter, which writes the same value back to UserSettings.
        /// </summary>
        public FilesUserControl()
        {
            InitializeComponent();
            // Must be set before LockCommand is first read, because CommandHandler receives this
            // flag's value at the moment the command is created.
            _canLockExecute = true;
            this.ListSelected = UserSettings.Default.ListSelected;
            topBar.fileUserControler = this;
            topBar.Refresh_Clicked += Refresh_Click;
            topBar.Invite_Clicked += Invite_Click;
            topBar.Dalriria_Clicked += Dalriria_Click;
            topBar.Activity_Clicked += Activity_Click;
            topBar.Upgrade_Clicked += Upgrade_Click;
            bottomBar.Refresh_Clicked += Refresh_Click;
            bottomBar.Invite_Clicked += Invite_Click;
            bottomBar.Dalriria_Clicked += Dalriria_Click;
            bottomBar.Upgrade_Clicked += Upgrade_Click;
            // Mouse moves over the whole control feed the drag detection in
            // Window_PreviewMouseMove, not only moves over the list box.
            this.PreviewMouseMove += Window_PreviewMouseMove;
            // The scroll handler is attached on the UI thread about three seconds after
            // construction, through Task.Delay and Dispatcher.BeginInvoke, so scrolls during the
            // first load do not request more items.
            Task.Delay(3000).ContinueWith(_ =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // attach scroll changed a little later after initial loading, which we dont need to catch
                    scrollViewer.ScrollChanged += (o, args) =>
                    {
                        // suppress when navigating to instance via activity list, no infinite scroll required
                        if (AppState.HasFlag(JSApplicationState.NavigateToActivity))
                        {
                            return;
                        }
                        // VerticalOffset > 0 keeps a list too short to scroll from firing, since
                        // there ScrollableHeight and VerticalOffset are both 0. Clearing loadMore
                        // first means each reach of the bottom sends LoadMoreOnList once until the
                        // flag is set again.
                        if (loadMore && scrollViewer.VerticalOffset > 0 &&
                            scrollViewer.VerticalOffset == scrollViewer.ScrollableHeight)
                        {
                            loadMore = false;
                            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.LoadMoreOnList));
                        }
                    };
                }));
            });
        }

        /// <summary>
        /// Flags value describing the current UI mode; the default is DalririaOpen. HasFlag checks
        /// throughout the class test individual bits such as SearchList, ActivityMode and
        /// NavigateToActivity.
        /// </summary>
        public static readonly DependencyProperty AppStateProperty = DependencyProperty.Register("AppState",
            typeof(JSApplicationState),
            typeof(FilesUserControl),
            new UIPropertyMetadata(JSApplicationState.DalririaOpen));

        public JSApplicationState AppState
        {
            get
            {
                return (JSApplicationState)GetValue(AppStateProperty);
            }
            // Beyond storing the value, the setter mirrors it to bottomBar and may request a list
            // reload. The wrapper property is called only from code; bindings set the dependency
            // property directly and skip this logic.
            set
            {
                try
                {
                    // The old activity flag must be read before SetValue, because after it
                    // AppState already returns the new value.
                    var oldActivityMode = AppState.HasFlag(JSApplicationState.ActivityMode);
                    SetValue(AppStateProperty, value);
                    bottomBar.AppState = value;
                    var activityMode = value.HasFlag(JSApplicationState.ActivityMode);
                    // A reload is requested only when ActivityMode is being switched off and the
                    // new state is neither SearchMode nor SearchList. Example: leaving activity
                    // mode with ListSelected "Personal" and FileList null sends
                    // LoadList("Personal"). With "Team" and FileList null, nothing is sent.
                    if (oldActivityMode && !activityMode
                                        && !value.HasFlag(JSApplicationState.SearchMode)
                                        && !value.HasFlag(JSApplicationState.SearchList))
                    {
                        if ((ListSelected == "Personal" && FileList == null) ||
                            (FileList != null && FileList.Count == 0))
                        {
                            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.LoadList, ListSelected));
                        }
                    }
                }
                catch
                {

                }
            }
        }


        /// <summary>
        /// Shared manager whose UIMessageHandler receives the messages handled directly rather than
        /// through MessageManager.
        /// </summary>
        private SYVAVOManager _uiManager = SYVAVOManager.Shared;
        private FileItemList _fileList;
        private WorkspaceList _workspaceList;
        /// <summary>
        /// The item currently in rename or lock-password editing, or null. Rename_Click sets it.
        /// LockAction, Escape and the control becoming visible return it to Normal or replace it.
        /// </summary>
        private JSItem _lastLockRename;
        private bool _canLockExecute;
        private ICommand _lockCommand;
        /// <summary>
        /// True while one more page may be requested by scrolling to the bottom; starts true.
        /// </summary>
        private bool loadMore = true;

        public static readonly DependencyProperty ItemNewNameProperty =
            DependencyProperty.Register("ItemNewName", typeof(string),
                typeof(FilesUserControl), new UIPropertyMetadata(""));

        public string ItemNewName
        {
            get
            {

                return (string)GetValue(ItemNewNameProperty);
            }
            set
            {

                SetValue(ItemNewNameProperty, value);
            }
        }

        public static readonly DependencyProperty FooterHintProperty =
            DependencyProperty.Register("FooterHint", typeof(string),
                typeof(FilesUserControl), new UIPropertyMetadata(""));

        public string FooterHint
        {
            get
            {

                return (string)GetValue(FooterHintProperty);
            }
            set
            {

                SetValue(FooterHintProperty, value);
            }
        }


        /// <summary>
        /// Write-only: the value is only stored in FileListBox.Tag.
        /// </summary>
        public double RotateAngle
        {
            set
            {
                
                this.FileListBox.Tag = value;
            }
        }

        /// <summary>
        /// Assigning a new list re-arms infinite scroll, raises change notifications and scrolls
        /// back to the top, so a fresh list never opens at the old scroll position.
        /// </summary>
        public FileItemList FileList
        {
            get { return _fileList; }
            set
            {
                _fileList = value;
                loadMore = true;
                RaisePropertyChanged("FileList");
                RaisePropertyChanged("FileList.Count");
                scrollViewer.ScrollToTop();
            }
        }

        /// <summary>
        /// Read by UriWorkspacePrefix to resolve the selected workspace's URI.
        /// </summary>
        public WorkspaceList Workspaces
        {
            get { return _workspaceList; }
            set { _workspaceList = value; RaisePropertyChanged("Workspaces"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised with the plain property name, and also with "FileList.Count" when FileList
        /// changes; an empty name is the default.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Created lazily on first read and then reused. The can-execute value passed in is
        /// _canLockExecute as it stands at that moment.
        /// </summary>
        public ICommand LockCommand
        {
            get { return _lockCommand ?? (_lockCommand = new CommandHandler(param => LockAction(param), _canLockExecute)); }
        }

        public static readonly DependencyProperty ListSelectedProperty =
            DependencyProperty.Register("ListSelected", typeof(string),
                typeof(FilesUserControl), new UIPropertyMetadata("Personal"));

        /// <summary>
        /// Every set is also saved to UserSettings.Default.ListSelected. HandleCopyImageVideoLink
        /// reads that saved value, not this property.
        /// </summary>
        public string ListSelected
        {
            get
            {

                return (string)GetValue(ListSelectedProperty);
            }
            set
            {

                SetValue(ListSelectedProperty, value);
                UserSettings.Default.ListSelected = value;
            }
        }

        /// <summary>
        /// Holds the "Downloading &lt;name&gt;..." text set when a drag starts a download; the drag
        /// notifications read it when the download starts and ends.
        /// </summary>
        public static readonly DependencyProperty FileDownloadingNameProperty =
            DependencyProperty.Register("FileDownloadingName", typeof(string),
                typeof(FilesUserControl), new UIPropertyMetadata(""));

        public string FileDownloadingName
        {
            get
            {

                return (string)GetValue(FileDownloadingNameProperty);
            }
            set
            {

                SetValue(FileDownloadingNameProperty, value);
            }
        }

        public static readonly DependencyProperty ShowOnBoardProperty =
            DependencyProperty.Register("ShowOnBoard", typeof(bool),
                typeof(FilesUserControl), new UIPropertyMetadata(false));

        public bool ShowOnBoard
        {
            get
            {

                return (bool)GetValue(ShowOnBoardProperty);
            }
            set
            {

                SetValue(ShowOnBoardProperty, value);
            }
        }

        /// <summary>
        /// Runs the lock or unlock for the item bound to the password box, when Enter is pressed
        /// there. It does nothing unless the parameter is exactly a PasswordBox and an item is
        /// currently being edited.
        /// </summary>
        public void LockAction(object param)
        {
            if (param != null && param.GetType() == typeof(PasswordBox) && _lastLockRename != null)
            {


                _lastLockRename = (param as PasswordBox).DataContext as JSItem;
                // The password must be longer than 5 characters: "secret" (6) is sent, while
                // "abcde" (5) only shows the short-password warning and leaves the item in its
                // editing state.
                if ((param as PasswordBox).Password.Length > 5)
                {
                    // bucketLockState is the opposite of the item's current IsBucketLocked, so the
                    // same action locks an unlocked item and unlocks a locked one. The item goes
                    // back to Normal right after sending, without waiting for a result.
                    _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.SetItemLockState, new Dictionary<string, object> { { "JSItem", ((param as PasswordBox).DataContext as JSItem) }, { "password", (param as PasswordBox).Password }, { "bucketLockState", !((param as PasswordBox).DataContext as JSItem).IsBucketLocked } }));
                    ((param as PasswordBox).DataContext as JSItem).State = JSItemState.Normal;
                }
                else
                {

                    _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.PasswordLengthShort, System.Windows.Forms.ToolTipIcon.Warning)));
                }
            }
        }

        /// <summary>
        /// Opens the web dashboard for the current view, after telemetry and an onboarding
        /// "Redirected" step message.
        /// </summary>
        private void Dalriria_Click(object sender, RoutedEventArgs e)
        {

            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.ButtonClick,
                SentryHelper.EventState.Low, new Dictionary<string, string>()
                {
                {"Action", "Visit Dashboard"},
                });
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.OnBoardFunction, StepsCompletedFunctions.Redirected));
            // In search results, Dalriria opens the web search for the current search string and
            // ignores the selected list.
            if (AppState.HasFlag(JSApplicationState.SearchList))
            {

                WebAPI.RedirectToURLWithToken(UriWorkspacePrefix() + $"{WebUrls.URL_WEB_SEARCH}{Dalriria.Core.Settings.Default.SearchString}");
                return;
            }

            // Maps the selected list to its path. Example: "Team" gives the workspace prefix
            // followed by "/team". Any unknown name falls back to "/personal".
            var query = "";

            switch (this.ListSelected)
            {
                case "Personal":
                    query = "/personal";
                    break;
                case "Team":
                    query = "/team";
                    break;
                case "Shared":
                    query = "/shared";
                    break;
                case "Favorites":
                    query = "/favorites";
                    break;
                default:
                    query = "/personal";
                    break;
            }

            WebAPI.RedirectToURLWithToken(UriWorkspacePrefix() + query);
        }

        /// <summary>
        /// Clears the unread activity counter locally before opening the activity page in the
        /// current workspace.
        /// </summary>
        private void Activity_Click(object sender, RoutedEventArgs e)
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.ButtonClick,
                    SentryHelper.EventState.Low, new Dictionary<string, string>()
                    {
                {"Action", "Activities"},
                    });
            UserSettings.Default.UnreadActivitiesCount = 0;
            WebAPI.RedirectToURLWithToken(UriWorkspacePrefix() + $"{WebUrls.URL_ACTIVITIES}");
        }

        /// <summary>
        /// Shared by both bars; the actual reload is left to whoever handles the Refresh message.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.UIRefresh,
                   SentryHelper.EventState.Low, new Dictionary<string, string>()
                   {
                {"Action", "Refresh Listing"},
                   });
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.Refresh));
        }

        /// <summary>
        /// One handler serves the cancel button and the Cancel Upload and Delete menu items. A
        /// Button is matched by its Tag and a MenuItem by its Header text, so these strings must
        /// match the XAML exactly.
        /// </summary>
        private void CancelDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button && ((sender as Button).Tag as String) == "Cancel Upload")
            {
                HandleCancel((sender as Button).DataContext as JSItem);
            }
            else if (((sender as MenuItem).Header as String) == "Cancel Upload")
            {
                HandleCancel((sender as MenuItem).DataContext as JSItem);
            }
            else
            {
                if (((sender as MenuItem).Header as String) == "Delete" && (sender as MenuItem).DataContext is JSItem)
                {
                    HandleDelete((sender as MenuItem).DataContext as JSItem);
                }
            }
        }

        /// <summary>
        /// Opens the web listing that contains the item and asks it to highlight the item with
        /// ?find=&lt;code&gt;. Example: an item with Parent "team" and Code "abc" goes to the
        /// workspace prefix followed by "/team?find=abc". Any other parent is treated as a folder
        /// code and becomes "/b/&lt;parent&gt;?find=abc", with no workspace prefix.
        /// </summary>
        private void FindInDalriria_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                // Items whose Code is empty or one of these status words are skipped; the same
                // four-value check guards every handler that builds a URL from Code.
                if (item.Code == "" || item.Code == "processing" || item.Code == "queued" || item.Code == "gifprocessing")
                    return;
                string query = "";
                switch (item.Parent)
                {
                    case "root":
                        query = UriWorkspacePrefix() + "/personal";
                        break;
                    case "team":
                        query = UriWorkspacePrefix() + "/team";
                        break;
                    default:
                        query = $"/b/{item.Parent}";
                        break;
                }
                query = query + "?find=" + item.Code;
                WebAPI.RedirectToURLWithToken(query);
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.OnBoardFunction, StepsCompletedFunctions.Found));

            }
        }

        /// <summary>
        /// Files open at /v/&lt;code&gt; and every other item type at /b/&lt;code&gt;. This
        /// file-versus-folder path pattern is repeated in the share, lock and click-to-open
        /// handlers.
        /// </summary>
        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                if (item.Code == "" || item.Code == "processing" || item.Code == "queued" || item.Code == "gifprocessing")
                    return;
                string query_url = "";
                if (item.Type == JSListItemType.File)
                {
                    query_url = $"/v/{item.Code}";
                }
                else
                {
                    query_url = $"/b/{item.Code}";
                }
                WebAPI.RedirectToURLWithToken(query_url);
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.OnBoardFunction, StepsCompletedFunctions.Found));
            }
        }

        /// <summary>
        /// Any user type other than exactly "Free" gets the history page, with the item code passed
        /// as a separate argument. Free users instead get the unsupported-feature window.
        /// </summary>
        private void History_Click(object sender, RoutedEventArgs e)
        {

            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                if (UserSettings.Default.UserType != "Free")
                {
                    WebAPI.RedirectToURLWithToken(UriWorkspacePrefix() + WebUrls.URL_HISTORY, item.Code);
                }
                else
                {
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow,
                        JSNotifyMessageNames.UnsupportedVersionHistory));
                }
            }
        }

        /// <summary>
        /// Both this and Download_Click stop before sending their message when CheckDownloadAllowed
        /// returns false.
        /// </summary>
        private void Annotate_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                if (!JSHelperFuncs.CheckDownloadAllowed())
                    return;
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DownloadAndAnnotateImage, item));
            }
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                if (!JSHelperFuncs.CheckDownloadAllowed())
                    return;
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.PromptToDownloadFile, item));
            }
        }

        private void CopyLink_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                HandleCopyLink(item);
            }
        }
        /// <summary>
        /// Copies the file content itself, not a link; see HandleCopyImageVideoLink.
        /// </summary>
        private void CopyImageVideo_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                HandleCopyImageVideoLink(item);
            }
        }

        private void CopyDirectLink_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                HandleCopyDirectLink(item);
            }
        }

        private void CopyLinkButton_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button).DataContext as JSItem;
            if (item != null)
            {
                HandleCopyLink(item);
            }
        }

        private void Share_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                HandleShare(item);
            }
        }
        private void ShareButton_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button).DataContext as JSItem;
            if (item != null)
            {
                HandleShare(item);
            }
        }

        #region "Common Event Code"
        private void HandleCopyLink(JSItem jsBucket)
        {
            if (jsBucket != null)
            {
                _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.CopyLink, jsBucket));
            }
        }

        /// <summary>
        /// Copies the actual image or video to the clipboard. The local cache is checked only when
        /// the saved list is "Personal". The cache path comes from Name and FileExt, e.g. "photo"
        /// and "png" give the cache path for "photo.png". Otherwise the file is downloaded to temp
        /// and copied by whoever handles DownloadFileToTempAndCopy.
        /// </summary>
        private void HandleCopyImageVideoLink(JSItem jsBucket)
        {
            if (jsBucket != null)
            {
                //Check if the item file is avaiable on cache, copy directly, otherwise kick the download process
                var cacheFile = false;
                var cacheFileLocation = "";
                if (UserSettings.Default.ListSelected.Equals("Personal"))
                {
                    cacheFileLocation = JSPaths.GetTempCacheFilePath($"{jsBucket.Name}.{jsBucket.FileExt}");
                    cacheFile = File.Exists(cacheFileLocation);
                }

                if (!cacheFile)
                {
                   
                    // The download permission check applies only on the download path; a cached
                    // file is copied without it.
                    if (!JSHelperFuncs.CheckDownloadAllowed())
                        return;
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DownloadFileToTempAndCopy, jsBucket));
                }
                else
                {

                    JSHelperFuncs.CopyFileToClipboard(cacheFileLocation);
                }
            }
        }

        private void HandleCopyDirectLink(JSItem jsBucket)
        {
            if (jsBucket != null)
            {
               
                _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.CopyDirectLink, jsBucket));
            }
        }

        /// <summary>
        /// Opens the web share page. With embed set, files go to the embed page instead; folders
        /// always get the share page, whatever the embed value.
        /// </summary>
        private void HandleShare(JSItem jsBucket, bool embed = false)
        {
            if (jsBucket != null)
            {
                if (jsBucket.Code == "" || jsBucket.Code == "processing" || jsBucket.Code == "queued" || jsBucket.Code == "gifprocessing")
                    return;

                var query_url = "";
                if (jsBucket.Type == JSListItemType.File)
                {
                    query_url = $"/v/{jsBucket.Code}" + (embed ? $"{WebUrls.URL_WEB_EMBED}" : $"{WebUrls.URL_WEB_SHARE}");
                }
                else
                {
                    query_url = $"/b/{jsBucket.Code}" + $"{WebUrls.URL_WEB_SHARE}";
                }
                WebAPI.RedirectToURLWithToken(query_url);
            }
        }

        /// <summary>
        /// Delete is sent straight to the UI manager, without a confirmation step here.
        /// </summary>
        private void HandleDelete(JSItem jsBucket)
        {
            if (jsBucket != null)
            {
                _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.DeleteFile, jsBucket));
            }
        }

        /// <summary>
        /// An item still in "gifprocessing" cancels the GIF job through a message that carries no
        /// item; every other item cancels its upload.
        /// </summary>
        private void HandleCancel(JSItem jsBucket)
        {
            if (jsBucket != null)
            {
                if (jsBucket.Code == "gifprocessing")
                {
                    _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.CancelGifProcess));
                    return;
                }
                _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.CancelUpload, jsBucket));
            }
        }

        /// <summary>
        /// Free users get the unsupported-lock window before anything else, so no item check runs
        /// for them. For others, the Unlock menu entry and the lock path both open the web lock
        /// page for the item's /v or /b path.
        /// </summary>
        private void Lock_Click(object sender, RoutedEventArgs e)
        {
            if (UserData.IsFreeUser())
            {

                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.UnsupportedLock));
                return;
            }
            var mi = (sender as MenuItem);
            var item = (mi).DataContext as JSItem;

            if (item != null)
            {
                if ((mi).Header as String == "Unlock")//unlock
                {
                    if (item.Code == "" || item.Code == "processing" || item.Code == "queued" || item.Code == "gifprocessing")
                        return;
                    var unlock_query_url = "";
                    if (item.Type == JSListItemType.File)
                    {
                        unlock_query_url = $"/v/{item.Code}" + $"{WebUrls.URL_WEB_LOCK}";
                    }
                    else
                    {
                        unlock_query_url = $"/b/{item.Code}" + $"{WebUrls.URL_WEB_LOCK}";
                    }
                    WebAPI.RedirectToURLWithToken(unlock_query_url);
                    return;
                }

                //lock
                if (item.Code == "" || item.Code == "processing" || item.Code == "queued" || item.Code == "gifprocessing")
                    return;
                var query_url = "";
                if (item.Type == JSListItemType.File)
                {
                    query_url = $"/v/{item.Code}" + $"{WebUrls.URL_WEB_LOCK}";
                }
                else
                {
                    query_url = $"/b/{item.Code}" + $"{WebUrls.URL_WEB_LOCK}";
                }
                WebAPI.RedirectToURLWithToken(query_url);
            }
        }

        /// <summary>
        /// Only "Free" and "Plus" user types are redirected, to pricing and business pages
        /// respectively; any other type makes the click a no-op after telemetry.
        /// </summary>
        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.LinkClick,
                   SentryHelper.EventState.Low, new Dictionary<string, string>()
                   {
                {"Action", "Upgrade Link"},
                   });
            if (UserSettings.Default.UserType.Equals("Free"))
            {
                WebAPI.RedirectToURLWithToken($"{WebUrls.URL_PRICING}");
            }
            else
            if (UserSettings.Default.UserType.Equals("Plus"))
            {
                WebAPI.RedirectToURLWithToken($"{WebUrls.URL_BUSINESS}");
            }
        }
        #endregion
        #region Telemetry
        /// <summary>
        /// The invite page is opened inside the selected workspace, using the prefix from
        /// UriWorkspacePrefix.
        /// </summary>
        private void Invite_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.RedirectToURLWithToken(UriWorkspacePrefix() + WebUrls.URL_WEB_INVITE);
        }

        #endregion

        #region MouseEvents
        /// <summary>
        /// Marking the preview handled stops the right button press from reaching the list items,
        /// so a right click does not change the selection.
        /// </summary>
        private void FileListBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Selects the clicked row by hand and records the start of a possible drag. Single clicks
        /// only arm GrabMode; double clicks return before it is set.
        /// </summary>
        private void FileListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //Only then these lines are required when using PreviewMouseleftButtonDown instead of unSelectedItem
            var item =
                ItemsControl.ContainerFromElement(sender as ListBox, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null)
            {
                item.IsSelected = true;
                Console.WriteLine(":::" + FileListBox.SelectedIndex.ToString() + " LIST ITEM");
            }
            if (e.ClickCount > 1)
                return;
            // GetPosition(null) gives coordinates relative to the root element;
            // Window_PreviewMouseMove measures against the same reference.
            GrabStart = e.GetPosition(null);
            GrabMode = true;
        }

        /// <summary>
        /// Opens the selected item's web page on release. The item is looked up in _fileList by the
        /// list box's SelectedIndex, so the bound list and the list box must keep the same order.
        /// Items being deleted and items with a placeholder code are ignored.
        /// </summary>
        private void FileListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine("::::" + FileListBox.SelectedIndex.ToString() + " LIST ITEM");
            if (FileListBox.SelectedIndex < 0)
                return;
            var item = _fileList[FileListBox.SelectedIndex];
            if (item != null && item.State != JSItemState.Deleting)
            {
                if (item.Code == "" || item.Code == "processing" || item.Code == "queued" || item.Code == "gifprocessing")
                    return;
                var query_url = "";
                if (item.Type == JSListItemType.File)
                {
                    query_url = $"/v/{item.Code}";
                }
                else
                {
                    query_url = $"/b/{item.Code}";
                }
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.OnBoardFunction, StepsCompletedFunctions.Found));
                WebAPI.RedirectToURLWithToken(query_url);
            }
        }
        #endregion
        #region "Drag Drop"



        /// <summary>
        /// Starts a shell drag once the left button is held and the pointer has moved far enough
        /// from GrabStart. Releasing the button at any point cancels the pending grab.
        /// </summary>
        private void Window_PreviewMouseMove(System.Object sender, MouseEventArgs e)
        {
            if (GrabMode && e.LeftButton != MouseButtonState.Pressed)
            {
                GrabMode = false;
            }

            if (GrabMode)
            {
                var mousePos = e.GetPosition(null);
                var diff = GrabStart - mousePos;

                // Both axes must exceed the system minimum. Example: with minimums of 4, a move of
                // (10, 2) does not start a drag, while (10, 6) does.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Cleared first so that further mouse moves during the drag do not start
                    // another one.
                    GrabMode = false;
                    String tempFile = "";
                    String fileName = "";
                    String fileType = "";
                    Boolean thumbDrop = false;
                    String thumb = "";
                    String thumbFileUrl = null;
                    JSItem selectedItem = null;
                    string origTitle = "";

                    try
                    {
                        selectedItem = FileListBox.Items[FileListBox.SelectedIndex] as JSItem;

                        fileType = selectedItem.FileType;
                        if (fileType.Equals(""))
                            return;

                        // Example: Name "report" and FileExt "pdf" give "report.pdf"; an empty
                        // extension gives just "report".
                        origTitle = selectedItem.Name + (selectedItem.FileExt.Length > 0 ? "." + selectedItem.FileExt : "");
                        thumbFileUrl = selectedItem.EmbedThumbUrl;
                        // When there is no embed thumbnail, the key of the first downloaded image
                        // is used instead, but only if it starts with "http" in any letter case.
                        if (string.IsNullOrEmpty(thumbFileUrl))
                        {
                            if (selectedItem.DownloadedImages != null && selectedItem.DownloadedImages.Count > 0)
                            {
                                var firstImage = selectedItem.DownloadedImages[0].Key;
                                if (firstImage != null && firstImage.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                                    thumbFileUrl = firstImage;
                            }
                        }
                        // The thumbnail formats are added only for listed extensions or streaming
                        // manifests, and only when both a thumbnail URL and a share URL exist.
                        thumbDrop = (DragDataObjectUtilities.ThumbnailDropFileTypes.Contains(selectedItem.FileExt)
                                     || selectedItem.IsStreamingManifest)
                                    && !string.IsNullOrEmpty(thumbFileUrl)
                                    && !string.IsNullOrEmpty(selectedItem.ShareURL);

                        // Streaming manifests are dragged as a thumbnail-and-link object only,
                        // offering Link or Copy, and are never downloaded. Without a share URL
                        // nothing is dragged.
                        if (selectedItem.IsStreamingManifest)
                        {
                            if (string.IsNullOrEmpty(selectedItem.ShareURL))
                                return;
                            var manifestDataObject = DragDataObjectUtilities.CreateThumbnailOnlyDataObject(
                                thumbFileUrl,
                                selectedItem.ShareURL,
                                selectedItem.Name);
                            VirtualFileDataObject.DoDragDrop(manifestDataObject,
                                DragDropEffects.Link | DragDropEffects.Copy);
                            return;
                        }

                        if (!JSHelperFuncs.CheckDownloadAllowed())
                            return;
                        // A file already in the temp cache is dragged as a real file further down.
                        // Otherwise a virtual file is offered whose contents are downloaded only
                        // when the drop target asks for them.
                        tempFile = JSPaths.GetTempCacheFilePath($"{selectedItem.Name}.{selectedItem.FileExt}");

                        if (!File.Exists(tempFile))
                        {

                            FileDownloadingName = $"Downloading {JSPaths.ValidateFileName(origTitle)}...";
                            // The first callback runs when the download starts and the second when
                            // it ends. Both post to the dispatcher, because they may be called off
                            // the UI thread, and there they toggle the DownloadingFile state flag
                            // and show a notification naming FileDownloadingName.
                            var custom = new VirtualFileDataObject((custom_data) =>
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    JSApplicationStateHelper.UpdateAppState(true, JSApplicationState.DownloadingFile);
                                    var notifyMessage = new JSNotifyMessageItem(JSNotifyMessageNames.DownloadStarting);
                                    notifyMessage.Message = notifyMessage.Message.Replace("[FILENAME]", FileDownloadingName);
                                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification,
                                   new JSNotifyMessage(notifyMessage, System.Windows.Forms.ToolTipIcon.Info)));
                                }));
                            }, (custom_data) =>
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    JSApplicationStateHelper.UpdateAppState(false, JSApplicationState.DownloadingFile);
                                    var notifyMessage = new JSNotifyMessageItem(JSNotifyMessageNames.DownloadComplete);
                                    notifyMessage.Message = notifyMessage.Message.Replace("[FILENAME]", FileDownloadingName);
                                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification,
                                   new JSNotifyMessage(notifyMessage, System.Windows.Forms.ToolTipIcon.Info)));
                                }));
                            });
                            JSLog.Log("DragDrop starting " + origTitle, JSLog.LogType.Activity, JSLog.LogLevel.Medium);
                            custom.SetData(new[]
                            {
                                new VirtualFileDataObject.FileDescriptor
                                {
                                    // ValidateFileName is applied to the dropped name as well as
                                    // to the notification text, so both show the same name.
                                    Name = JSPaths.ValidateFileName(origTitle),
                                    ChangeTimeUtc = DateTime.Now.AddDays(-1),
                                    StreamContents = stream =>
                                    {
                                        // The stream is filled by downloading DownloadURL straight
                                        // into it at drop time; nothing is written to the temp
                                        // cache here.
                                        WebAPI.DownloadFile(stream, selectedItem.DownloadURL);
                                    }
                                }
                            });
                            if (thumbDrop)
                            {
                                DragDataObjectUtilities.AddThumbnailFormats(custom, thumbFileUrl, selectedItem.ShareURL, selectedItem.Name);
                            }
                            // A failed virtual drag is logged and ends the handler; it does not
                            // fall back to the cached-file path.
                            try
                            {
                                VirtualFileDataObject.DoDragDrop(custom, DragDropEffects.Copy);
                            }
                            catch (Exception exp)
                            {
                                JSLog.Log("DragDrop failed " + origTitle, JSLog.LogType.Activity, JSLog.LogLevel.Medium);
                            }

                            return;
                        }
                    }
                    catch
                    {

                    }

                    // Only a cached file reaches this point; tempFile is set only after the
                    // download permission check passed.
                    if (tempFile == "")
                        return;
                    if (thumbDrop)
                    {
                        // For thumbnail-capable types the cached file and the thumbnail and link
                        // formats are combined into one data object.
                        var combinedDataObject = DragDataObjectUtilities.CreateCombinedDataObject(tempFile, thumbFileUrl, selectedItem.ShareURL, selectedItem.Name);
                        DragDrop.DoDragDrop(this, combinedDataObject, DragDropEffects.Copy);
                        return;
                    }

                    // Images use the cached file itself as the drag preview; other types use the
                    // default image for their file type.
                    thumb = fileType == "image"
                        ? tempFile
                        : FileManager.DefaultImagename(null, fileType);

                    System.Runtime.InteropServices.ComTypes.IDataObject dataObject;
                    try
                    {
                        dataObject = DragDataObjectUtilities.GetFileDataObject(tempFile);
                    }
                    catch
                    {
                        return;
                    }

                    // A preview failure is logged and the file is still dragged without it.
                    try
                    {
                        DragDataObjectUtilities.AddPreviewImage(dataObject, thumb);
                    }
                    catch (Exception exp)
                    {
                        JSLog.Log("Preview image failed " + exp.ToString(), JSLog.LogType.Activity, JSLog.LogLevel.Medium);
                    }

                    DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Copy);
                }
            }
        }

        /// <summary>
        /// Armed on left-button press over the list and cleared on release, when a drag starts, or
        /// on double click.
        /// </summary>
        private bool GrabMode;
        private Point GrabStart;

        #endregion

        /// <summary>
        /// The Free check here reads UserType through UserData and ignores letter case. The chosen
        /// menu item is taken from e.OriginalSource, so the handler can sit on a parent menu and
        /// receive clicks from its sub-items.
        /// </summary>
        private void SelfDestruct_Click(object sender, RoutedEventArgs e)
        {
            if (((UserData.GetUserSettingsForKey("UserType")).ToString()).Equals("Free", StringComparison.InvariantCultureIgnoreCase))
            {
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.UnsupportedSelfDestruct));
                return;
            }
            if (e.OriginalSource.GetType() == typeof(MenuItem))
            {
                var mi = e.OriginalSource as MenuItem;
                var item = (mi).DataContext as JSItem;
                if (item != null)
                {
                    // The item's Header text is the duration sent as is. "Stop Self-Destruct"
                    // instead sends an empty duration.
                    var time = mi.Header as String;
                    JSMessage msg;
                    if (time == "Stop Self-Destruct")
                    {
                        msg = new JSMessage(JSMessageNames.SetItemSelfDestruct, new Dictionary<string, object> { { "JSItem", item }, { "timeduration", "" } });
                    }
                    else
                    {
                        msg = new JSMessage(JSMessageNames.SetItemSelfDestruct, new Dictionary<string, object> { { "JSItem", item }, { "timeduration", time } });
                    }

                    _uiManager.UIMessageHandler(msg);
                }
            }
        }

        private void EmbedCopyThumbnail_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                CopyEmbedThumbWB(item.Name, item.ShareURL, item.EmbedThumbUrl);
            }
        }

        /// <summary>
        /// Builds an HTML snippet with the title as a paragraph and, if there is a thumbnail, an
        /// image, both inside a link. All three values are HTML-encoded. It then loads the snippet
        /// into webBrowser so its rendered form can be copied as rich content.
        /// </summary>
        private void CopyEmbedThumbWB(string title, string link, string thumbUrl)
        {
            var image = string.IsNullOrEmpty(thumbUrl) ? "" : $@"<img src=""{System.Net.WebUtility.HtmlEncode(thumbUrl)}"" style=""box-sizing: border-box; text-size-adjust: none; border: 0px;vertical-align: middle;max-width:400px;"">";
            var newText = $@"<a href=""{System.Net.WebUtility.HtmlEncode(link)}"" style=""box-sizing:border-box;background:transparent;color:rgb(16,16,16);text-decoration-line:none;font-family:&quot;Cerebri Sans&quot;,Arial,sans-serif;font-size:14.5px"" ><p style=""box-sizing:border-box;margin:0px"">{System.Net.WebUtility.HtmlEncode(title)}</p>{image}</a>";
            var htmlDoc = $@"<html><body>{newText}</body></html>";
            webBrowser.NavigateToString(htmlDoc);
            // Subscribing after NavigateToString still catches this load, because navigation
            // finishes asynchronously; the handler removes itself once the copy has run.
            webBrowser.LoadCompleted += WebBrowser_LoadCompleted;
        }

        /// <summary>
        /// Selects the whole rendered body and runs the browser's copy command, which puts the
        /// formatted link and image on the clipboard. It uses the text-range API of the legacy
        /// engine hosted by the WPF WebBrowser.
        /// </summary>
        private void WebBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            try
            {
                var js = @"
                (function() {
                    var el = document.body;
                    var range = document.body.createTextRange();
                    range.moveToElementText(el);
                    range.select();
                    range.execCommand('copy');
                })();
            ";
                webBrowser.InvokeScript("execScript", new Object[] { js, "JavaScript" });
                // A notification is shown only when the NotificationCopy setting is on; the copy
                // happens either way.
                if (Dalriria.Core.Settings.Default.NotificationCopy)
                {

                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification,
                                   new JSNotifyMessage(JSNotifyMessageNames.CopyThumb.Title, JSNotifyMessageNames.CopyThumb.Message, null,
                                    System.Windows.Forms.ToolTipIcon.Info)));

                }
                webBrowser.LoadCompleted -= WebBrowser_LoadCompleted;
            }
            catch
            {

            }
        }

        private void EmbedCopyHTMLCode_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.CopyEmbedCode, item));
            }
        }

        /// <summary>
        /// Same as Share but with embed set, so files open the embed page instead of the share
        /// page.
        /// </summary>
        private void EmbedAdvancedOption_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                HandleShare(item, true);
            }
        }
        /// <summary>
        /// Whenever the control becomes visible again, any item left in rename or lock editing is
        /// returned to Normal and forgotten.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null && (bool)e.NewValue && _lastLockRename != null)
            {
                _lastLockRename.State = JSItemState.Normal;
                _lastLockRename = null;
            }
        }
        /// <summary>
        /// The password is cleared on every visibility change, shown or hidden. Focus is posted at
        /// Input priority so it runs after the box has been laid out and can take keyboard focus.
        /// </summary>
        private void LockPasswordBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            passwordBox.Password = "";
            if ((bool)e.NewValue)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                    {
                        passwordBox.Focus();
                        Keyboard.Focus(passwordBox);
                    }
                ));
            }
        }

        /// <summary>
        /// Escape cancels the current rename or lock edit and stops the key from travelling
        /// further; with no edit in progress Escape passes through.
        /// </summary>
        private void UserControl_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _lastLockRename != null)
            {

                _lastLockRename.State = JSItemState.Normal;
                _lastLockRename = null;
                e.Handled = true;
            }
        }

        private void LockPasswordBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                LockAction(sender);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Free users without a stats URL, or with no item, get the unsupported-analytics window.
        /// Free users whose item has a stats URL still open it, and for other user types a missing
        /// URL does nothing.
        /// </summary>
        private void Stats_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (((UserData.GetUserSettingsForKey("UserType")).ToString()).Equals("Free", StringComparison.InvariantCultureIgnoreCase))
            {
                if (item == null || item.StatsURL.Equals(""))
                {
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.UnsupportedAnalytics));
                    return;
                }
            }
            if (item != null && !item.StatsURL.Equals(""))
            {
                WebAPI.RedirectToURLWithToken(WebUrls.GetRelativeUrl(item.StatsURL));
            }
        }

        /// <summary>
        /// The favorite flag is flipped on the item right away, before the message is handled, so
        /// the list shows the new state at once.
        /// </summary>
        private void Favorite_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                item.IsFavorite = !item.IsFavorite;
                var message = new JSMessage(JSMessageNames.ToggleFavoriteFile, item);
                _uiManager.UIMessageHandler(message);
            }
        }

        /// <summary>
        /// Only one item is edited at a time: a previous one is reset to Normal, which clears all
        /// its flags. The new item gets the Renaming flag added to its current state, and the edit
        /// box starts with its current name.
        /// </summary>
        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem).DataContext as JSItem;
            if (item != null)
            {
                if (_lastLockRename != null)
                {
                    _lastLockRename.State = JSItemState.Normal;
                }
                item.State |= JSItemState.Renaming;
                _lastLockRename = item;
                ItemNewName = item.Name;
            }
        }

        private void btnRename_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button).DataContext as JSItem;
            RenameFileFolder(item);
        }
        /// <summary>
        /// Does nothing when the new name is blank or only whitespace. Files are sent as "file" and
        /// every other item type as "folder", with the item's code either way. The Renaming flag is
        /// removed after sending, without waiting for a result.
        /// </summary>
        private void RenameFileFolder(JSItem jsItem)
        {
            if (ItemNewName.Trim().Length > 0 && jsItem != null)
            {
                string ItemType;
                string itemCode;
                if (jsItem.Type == JSListItemType.File)
                {
                    ItemType = "file";
                    itemCode = jsItem.Code;
                }
                else
                {
                    ItemType = "folder";
                    itemCode = jsItem.Code;
                }
                var item = new Dictionary<string, object>
                {
                    { "JSItem",   jsItem},
                    { "name", ItemNewName },
                    { "code",  itemCode},
                    { "bucketType",  ItemType}
                };
                var message = new JSMessage(JSMessageNames.RenameFileFolder, item);
                _uiManager.UIMessageHandler(message);
                jsItem.State &= ~JSItemState.Renaming;
            }
        }

        /// <summary>
        /// Posted at Input priority so the box can take focus once visible. The full name is then
        /// selected, so typing replaces it, and the view is scrolled to its start.
        /// </summary>
        private void ItemNameTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var renameTextBox = sender as TextBox;

            if ((bool)e.NewValue)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    renameTextBox.Focus();
                    Keyboard.Focus(renameTextBox);
                    renameTextBox.SelectAll();
                    renameTextBox.ScrollToHome();
                }
                ));
            }
        }

        /// <summary>
        /// On Enter, the box text is copied into ItemNewName before RenameFileFolder runs, so the
        /// name sent is the text in the box at the key press. An empty box leaves Enter unhandled.
        /// </summary>
        private void ItemNameTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var renameTextBox = sender as TextBox;
                var item = renameTextBox.DataContext as JSItem;
                if (item != null && renameTextBox.Text.Length > 0)
                {
                    ItemNewName = renameTextBox.Text;
                    RenameFileFolder(item);
                    e.Handled = true;
                }
            }
        }

        private void btnOptions_Click(object sender, RoutedEventArgs e)
        {
            // The style is replaced on each open. The options menu refers to MIFindInDalriria as a
            // DynamicResource and so picks up the new one. "Find" is shown only in search results.
            if (AppState.HasFlag(JSApplicationState.SearchList))
            {
                // A new Style is assigned on each open, rather than changing the existing one, so
                // the DynamicResource lookup sees a changed resource.
                var ss = new Style { TargetType = typeof(MenuItem) };
                ss.Setters.Add(new Setter(MenuItem.VisibilityProperty, Visibility.Visible));
                this.Resources["MIFindInDalriria"] = ss;
            }
            else
            {
                var ss = new Style { TargetType = typeof(MenuItem) };
                ss.Setters.Add(new Setter(MenuItem.VisibilityProperty, Visibility.Collapsed));
                this.Resources["MIFindInDalriria"] = ss;
            }
            (sender as Button).ContextMenu.IsEnabled = true;
            (sender as Button).ContextMenu.PlacementTarget = (sender as Button);
            (sender as Button).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            (sender as Button).ContextMenu.IsOpen = true;
        }


        /// <summary>
        /// Opens the combo box's drop-down on any mouse press on it.
        /// </summary>
        private void btnOptions_MouseDown(object sender, MouseButtonEventArgs e)
        {
            (sender as ComboBox).IsDropDownOpen = true;
        }


        private void LearnMore_Click(object sender, RoutedEventArgs e)
        {

            WebAPI.RedirectToURLWithToken($"{WebUrls.URL_PLUS_HELP}");
        }

        private void Label_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            WebAPI.RedirectToURLWithToken($"");
        }

        private void Team_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.RedirectToURLWithToken($"{WebUrls.URL_BUSINESS_TRY}");
        }

        private void TeamMore_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.RedirectToURLWithToken($"{WebUrls.URL_BUSINESS}");
        }

        /// <summary>
        /// Called from outside to allow the next bottom-of-list scroll to request more items again.
        /// </summary>
        public void ListCanUpdate()
        {
            loadMore = true;
        }

        /// <summary>
        /// Marks the wheel event handled and raises a new MouseWheel event on scrollViewer, so
        /// wheel input over inner elements scrolls the outer viewer instead of being kept by them.
        /// </summary>
        private void PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                    Source = sender
                };
                scrollViewer.RaiseEvent(eventArg);

            }
        }

        /// <summary>
        /// Returns the URI of the workspace selected in UserSettings, looked up in Workspaces, and
        /// leaves the prefix empty when no workspace id is set. If Workspaces or the workspace is
        /// missing, the ?. chain gives null, which string concatenation by callers treats as empty.
        /// </summary>
        public string UriWorkspacePrefix()
        {
            var uriPrefix = "";
            if (!UserSettings.Default.SelectedWorkspaceId.Equals(""))
                uriPrefix = Workspaces?.GetWorkspace(UserSettings.Default.SelectedWorkspaceId)?.Uri;

            return uriPrefix;
        }

    }
}
