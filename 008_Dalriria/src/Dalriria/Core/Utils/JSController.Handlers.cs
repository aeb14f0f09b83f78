/*
 * Messages reach the controller through ReceiveMessage, which logs any exception, and
 * HandleMessage runs at most one branch chosen by the message's name. Many branches wrap a server
 * call in HandleServerReachable and HandleApiResponse and act on the answer in a callback.
 * Realtime events come in through three handlers subscribed in the constructor. State shared
 * between threads (the application flags, the waiting queues, the list paging, the streamed
 * recordings and the item being uploaded) is changed under one lock, while the file lists are
 * changed only through Invoke on the dispatcher captured at construction. Uploads go one at a
 * time: QueueFilesForUpload fills the personal and team queues, DispatchNextUpload hands one item
 * on, and UploadFinished replaces its placeholder and dispatches the next.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;
using Dalriria.Core.Helpers;
using Dalriria.Core.Lib.Realtime;
using Dalriria.Core.Lib.StreamingUpload;
using Dalriria.Core.Messenger;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using static System.Windows.Forms.ToolTipIcon;
using Timer = System.Timers.Timer;

namespace Dalriria.Core.Utils
{
    /// <summary>
    /// The app's controller: it starts the app, signs the user in and out, keeps the file lists of
    /// the selected workspace (personal, team, favorites, shared) up to date from the server and the
    /// realtime channel, acts on items, queues uploads one at a time for the UploadManager, downloads
    /// files and caches, and keeps the preferences it is told to change. Lists are changed on the
    /// dispatcher of the thread that made the controller (the UI thread), as their views need.
    /// </summary>
    public partial class JSController
    {
        /// <summary>
        /// Work with no result, used for the undo actions that put an item's state back when a
        /// change fails.
        /// </summary>
        private delegate void doWorkDelegate();

        /// <summary>
        /// A server request to run; HandleApiResponse and ChangeItem take it so the call itself
        /// happens inside their reachability and answer handling.
        /// </summary>
        private delegate JSWebApiResponse callDelegate();

        /// <summary>
        /// Callbacks that receive the server's answer; the async form is the one
        /// HandleApiResponseAsync takes in GetBucketList.
        /// </summary>
        private delegate void doWorkWithResponseDelegate(JSWebApiResponse response);

        private delegate Task doWorkWithResponseAsyncDelegate(JSWebApiResponse response);

        /// <summary>
        /// Items asked for per page of a list.
        /// </summary>
        private const int ListPageSize = 50;

        /// <summary>
        /// The list names the server accepts; ApiListName sends these lowercased and maps any other
        /// name, null included, to "personal".
        /// </summary>
        private static readonly string[] _listNames = { "Personal", "Team", "Favorites", "Shared" };

        private readonly MessageManager messageManager = MessageManager.Shared;
        /// <summary>
        /// Captured from the constructing thread; Invoke queues every list change on it, so the
        /// controller must be created on the thread that owns the list views.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Guards the application flags, both upload queues, the waiting message queues, the paging
        /// data, the streamed recordings and the item being uploaded; the FileItemLists are not
        /// guarded by it, being changed only on the dispatcher.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// The four lists the user can select; GetList maps "Personal", "Team", "Favorites" and
        /// "Shared" to them.
        /// </summary>
        private readonly FileItemList _personalFileList = new FileItemList();
        private readonly FileItemList _teamFileList = new FileItemList();
        private readonly FileItemList _favoriteFileList = new FileItemList();
        private readonly FileItemList _sharedFileList = new FileItemList();
        /// <summary>
        /// Search results: Search shows this list but GetList never returns it, so it is never the
        /// selected list; AllLists includes it, so updates, removals and sign-out reach it too.
        /// </summary>
        private readonly FileItemList _searchFileList = new FileItemList();

        /// <summary>
        /// Files waiting to upload, split by the list selected when they were queued;
        /// DispatchNextUpload takes from the personal queue first, so team files wait until it is
        /// empty.
        /// </summary>
        private readonly List<JSItem> _filesQueuedToUploadPersonal = new List<JSItem>();
        private readonly List<JSItem> _filesQueuedToUploadTeam = new List<JSItem>();
        /// <summary>
        /// Messages that need a signed-in user, held while there is none; sign-out clears it, so
        /// anything still waiting then is dropped.
        /// </summary>
        private readonly Queue<JSMessage> _postLoginQueue = new Queue<JSMessage>();
        /// <summary>
        /// Messages held while the server is out of reach; CheckConnectivity sends them, oldest
        /// first, once the server answers.
        /// </summary>
        private readonly Queue<JSMessage> _postConnectivityQueue = new Queue<JSMessage>();

        /// <summary>
        /// Per list: the offset of its next page and its total, as the server last answered.
        /// </summary>
        private readonly Dictionary<string, int[]> _listPages = new Dictionary<string, int[]>();

        /// <summary>
        /// Streamed recordings by their temporary id and, once created, by their code.
        /// </summary>
        private readonly Dictionary<string, JSItem> _streamingItems = new Dictionary<string, JSItem>();

        /// <summary>
        /// The item handed to the UploadManager, until it reports it complete, failed or cancelled.
        /// </summary>
        private JSItem _uploadingItem;

        /// <summary>
        /// Flags combined with |; changed only in UpdateAppState, under _lock, which broadcasts
        /// each new value.
        /// </summary>
        private JSApplicationState _appState = JSApplicationState.None;
        /// <summary>
        /// Result of the last CheckConnectivity; false until the first check.
        /// </summary>
        private bool _isServerReachable;
        /// <summary>
        /// MinValue makes the first RecheckConnectivity after an unreachable start check at once,
        /// as far more than ten seconds have passed since it.
        /// </summary>
        private DateTime _lastConnectivityCheck = DateTime.MinValue;
        private bool _hasRunCrashRecovery;
        /// <summary>
        /// True between StartRealtime and StopRealtime; GetUserInformation joins the channel only
        /// while it is false, and Dispose leaves it only while it is true.
        /// </summary>
        private bool _realtimeStarted;
        /// <summary>
        /// The signed-in user's id from GetUserInformation; RealtimeItemUpdated adds a created root
        /// item to the personal list only when its owner_id equals it.
        /// </summary>
        private string _userId = "";

        /// <summary>
        /// Refresh needs a grant from both limiters, built with a three-minute and a one-hour span;
        /// the || means the extended one is not asked when the first refuses.
        /// </summary>
        private RateLimiter rateLimiter = new RateLimiter(10, 2, TimeSpan.FromMinutes(3));
        private RateLimiter rateLimiterExtended = new RateLimiter(50, 2, TimeSpan.FromHours(1));

        /// <summary>
        /// Disposed and set to null by LoadListTimerDispose, which LoadListTimer_Elapsed calls
        /// before anything else, so each timer runs its handler once.
        /// </summary>
        private Timer loadListTimer;
        /// <summary>
        /// Whether the timed load adds to the lists (true) or replaces them; passed unchanged to
        /// LoadFileList, or to LoadListWithTimer on a retry.
        /// </summary>
        private bool listToUpdate;
        /// <summary>
        /// Retry count for the timed load, starting at 1: each unreachable try adds one up to 15,
        /// so after twenty failures it stays at 15, and a reachable try resets it to 1.
        /// LoadListWithTimer reads it.
        /// </summary>
        private int loadListIntervalAttempt = 1;
        /// <summary>
        /// Offset of the page LoadFileList is asked for: 0 for a fresh load, the stored next offset
        /// for LoadMoreOnList. One field serves every list.
        /// </summary>
        private int loadOffset;

        public event PropertyChangedEventHandler PropertyChanged;

        public string[] ListenTo { get; set; }

        /// <summary>
        /// Must run on the thread owning the list views, since its dispatcher is kept; the three
        /// realtime subscriptions made here are undone in Dispose.
        /// </summary>
        public JSController()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            RealtimeChannel.Shared.ItemUpdated += RealtimeItemUpdated;
            RealtimeChannel.Shared.PreviewUpdated += RealtimePreviewUpdated;
            RealtimeChannel.Shared.NotificationReceived += RealtimeNotificationReceived;
        }

        /// <summary>
        /// CloseApp runs this before QuitDalriria is sent: unsubscribing first keeps realtime
        /// events from reaching the lists, then the list timer stops and, if joined, the realtime
        /// channel.
        /// </summary>
        public void Dispose()
        {
            RealtimeChannel.Shared.ItemUpdated -= RealtimeItemUpdated;
            RealtimeChannel.Shared.PreviewUpdated -= RealtimePreviewUpdated;
            RealtimeChannel.Shared.NotificationReceived -= RealtimeNotificationReceived;
            LoadListTimerDispose();
            if (_realtimeStarted)
            {
                StopRealtime();
            }
        }

        /// <summary>
        /// Runs on the thread that delivers the message and holds it for as long as any synchronous
        /// server call or download in the handler takes.
        /// </summary>
        public void ReceiveMessage(JSMessage msg)
        {
            try
            {
                HandleMessage(msg);
            }
            catch (Exception e)
            {
                // Messages arrive on pool threads, where an exception would end the app.
                JSLog.Log("JSController > " + msg.Name + " failed: " + e, JSLog.LogType.Exception, JSLog.LogLevel.Error);
            }
        }

        /// <summary>
        /// One if-else chain by name: at most one branch runs, and a name none matches does
        /// nothing. Casts of msg.Data assume the payload each sender uses; a wrong type throws and
        /// ReceiveMessage logs it.
        /// </summary>
        private void HandleMessage(JSMessage msg)
        {
            #region start and state
            if (msg.Name == JSMessageNames.InitApplication)
            {
                // The payload says whether the app started minimized.
                InitApplication((bool)msg.Data);
            }
            else if (msg.Name == JSMessageNames.UpdateApplicationState)
            {
                var data = (Dictionary<string, object>)msg.Data;
                // The payload must hold both keys; a missing one throws KeyNotFoundException,
                // which ReceiveMessage logs.
                UpdateAppState((JSApplicationState)data["AppStateEnum"], (bool)data["AppStateValue"]);
            }
            else if (msg.Name == JSMessageNames.UpdateApplicationStates)
            {
                // Pairs apply in turn, so each one that alters the flags is broadcast on its own.
                foreach (var state in (List<KeyValuePair<object, bool>>)msg.Data)
                {
                    UpdateAppState((JSApplicationState)state.Key, state.Value);
                }
            }
            else if (msg.Name == JSMessageNames.PostLoginQueue)
            {
                // Sent at once when signed in; otherwise kept until the next sign-in.
                var inner = (JSMessage)msg.Data;
                // The check and the enqueue share the lock, so sign-out's clearing of the queue
                // cannot fall between them.
                lock (_lock)
                {
                    if (!_appState.HasFlag(JSApplicationState.Login))
                    {
                        _postLoginQueue.Enqueue(inner);
                        return;
                    }
                }
                // Sent after the lock is released, so the send does not happen while _lock is
                // held.
                messageManager.SendMessage(inner);
            }
            else if (msg.Name == JSMessageNames.PostConnectivityQueue)
            {
                var inner = (JSMessage)msg.Data;
                lock (_lock)
                {
                    // Same pattern as the sign-in queue, keyed on the last connectivity check; a
                    // message queued here waits for the next check that reaches the server.
                    if (!_isServerReachable)
                    {
                        _postConnectivityQueue.Enqueue(inner);
                        return;
                    }
                }
                messageManager.SendMessage(inner);
            }
            else if (msg.Name == JSMessageNames.ReConnectRealTime)
            {
                // Rejoins the realtime channel only while a token is stored.
                if (UserData.GetAccessToken() != "")
                {
                    StartRealtime();
                }
            }
            else if (msg.Name == JSMessageNames.CloseApp)
            {
                // The closing flag is broadcast first, so listeners see it before the controller
                // unsubscribes and stops its timer and channel.
                UpdateAppState(JSApplicationState.ApplicationClosing, toUpdate: true);
                Dispose();
                messageManager.SendMessage(new JSMessage(JSMessageNames.QuitDalriria));
            }
            else if (msg.Name == JSMessageNames.Refresh)
            {
                // Refreshing is limited, so a held key or many clicks do not flood the server.
                if (!rateLimiter.TryAcquire() || !rateLimiterExtended.TryAcquire())
                {
                    JSLog.Log("JSController > Refresh skipped: too many in a short time", JSLog.LogType.Info);
                    return;
                }
                // An unreachable server is checked again first; when reachable, the user (plan and
                // limits) is read again synchronously, then LoadFileList starts from offset 0 with
                // initialCall set.
                RecheckConnectivity();
                HandleServerReachable(() =>
                {
                    GetUserInformation();
                    UpdateAppState(JSApplicationState.Processing, toUpdate: true);
                    loadOffset = 0;
                    LoadFileList(false, loadOffset, initialCall: true);
                });
            }
            #endregion

            #region accounts
            else if (msg.Name == JSMessageNames.LoginUser)
            {
                // Two strings, passed in order to PerformLogin; an array shorter than two throws
                // IndexOutOfRangeException, which ReceiveMessage logs.
                var credentials = (string[])msg.Data;
                RecheckConnectivity();
                // Only success is acted on here, by showing the files panel.
                if (PerformLogin(credentials[0], credentials[1]))
                {
                    messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlFilePanel));
                }
            }
            else if (msg.Name == JSMessageNames.SignUpUser)
            {
                // First name, last name, e-mail, password.
                var fields = (string[])msg.Data;
                RecheckConnectivity();
                // SignUpResult with SUCCESS is sent only when PerformSignUp succeeds.
                if (PerformSignUp(fields[0], fields[1], fields[2], fields[3]))
                {
                    messageManager.SendMessage(new JSMessage(JSMessageNames.SignUpResult, JSErrorCodes.SUCCESS));
                }
            }
            else if (msg.Name == JSMessageNames.SignUpUserSSO || msg.Name == JSMessageNames.SignUpUserGoogle || msg.Name == JSMessageNames.SignUpUserMicrosoft
                || msg.Name == JSMessageNames.SignUpUserApple || msg.Name == JSMessageNames.SigninUserByEmail || msg.Name == JSMessageNames.SignupUserByEmail)
            {
                // The sign-in window opens the site; its answer comes back as OAuthResponse or
                // GoogleOAuthResponse. Without the server there is nothing to open.
                RecheckConnectivity();
                // Reachable: only logged. Unreachable: the login control is shown again.
                HandleServerReachable(() => JSLog.Log("JSController > Browser sign-in started: " + msg.Name), ShowLoginControl);
            }
            else if (msg.Name == JSMessageNames.GoogleOAuthResponse)
            {
                RecheckConnectivity();
                // The payload is the sign-in answer as a JObject; its id_token string goes to
                // PerformGoogleLogin, null when the key is absent.
                if (PerformGoogleLogin((string)((JObject)msg.Data)["id_token"]))
                {
                    messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlFilePanel));
                }
            }
            else if (msg.Name == JSMessageNames.OAuthResponse)
            {
                // The site's answer, decoded from the dalriria:// link: a JSON object.
                RecheckConnectivity();
                // Invalid JSON throws here and ReceiveMessage logs it; no sign-in is attempted.
                JObject json = JObject.Parse((string)msg.Data);
                if (PerformOAuthLogin(json))
                {
                    messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlFilePanel));
                }
            }
            else if (msg.Name == JSMessageNames.AuthenticateUser)
            {
                // An access token given is taken as the user's; then the stored token signs in.
                if (msg.Data is string token && token != "")
                {
                    // Only a non-empty string replaces the stored token; any other payload leaves
                    // it as it is.
                    UserData.SetAccessToken(token);
                }
                RecheckConnectivity();
                if (UserData.GetAccessToken() != "")
                {
                    // With a token, the post-login work runs when the server is reachable, else
                    // the login control comes back; without a token the login form is shown.
                    HandleServerReachable(PerformPostLoginOperations, ShowLoginControl);
                }
                else
                {
                    messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlLogin));
                }
            }
            else if (msg.Name == JSMessageNames.LogOutUser)
            {
                // callServer is true: the server is told of the sign-out while the token is still
                // stored.
                PerformUserLogOut(true);
            }
            else if (msg.Name == JSMessageNames.ChangeEmail)
            {
                // Another e-mail means another account: the user is signed out to the sign-up form.
                PerformUserLogOut(true, toSignup: true);
            }
            else if (msg.Name == JSMessageNames.ResendVerificationEmail)
            {
                ResendVerificationEmail();
            }
            else if (msg.Name == JSMessageNames.RefreshUserInformation)
            {
                // A window that asked names itself under "updateUI" and is told the outcome.
                string updateUI = msg.Data is Dictionary<string, string> data && data.ContainsKey("updateUI") ? data["updateUI"] : null;
                // Either outcome sends a reply carrying updateUI, which is null when the payload
                // is not a dictionary or lacks the key.
                HandleServerReachable(() =>
                {
                    bool refreshed = GetUserInformation();
                    messageManager.SendMessage(new JSMessage(refreshed ? JSMessageNames.UserInformationRefreshed : JSMessageNames.UserInformationNotRefreshed, updateUI));
                }, () => messageManager.SendMessage(new JSMessage(JSMessageNames.UserInformationNotRefreshed, updateUI)));
            }
            else if (msg.Name == JSMessageNames.RefreshUserInformationAndResendVerificationEmail)
            {
                HandleServerReachable(() =>
                {
                    // The e-mail is sent again only when the refresh worked and the user is still
                    // unverified.
                    if (GetUserInformation() && !UserSettings.Default.Verified)
                    {
                        ResendVerificationEmail();
                    }
                });
            }
            else if (msg.Name == JSMessageNames.SetCustomUserData)
            {
                string json = (string)msg.Data;
                // The body of the server's answer is not used.
                HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.SetCustomUserData(json), response => { }));
            }
            #endregion

            #region lists and items
            else if (msg.Name == JSMessageNames.LoadList)
            {
                // The tray sends a bool with this name; only a list name is a request.
                string listName = msg.Data as string;
                // GetList returns null for anything but the four list names, a null payload
                // included, so such messages change nothing.
                if (GetList(listName) == null)
                {
                    return;
                }
                // The choice is stored and the list as held is shown before the load, so the panel
                // has items at once; GetBucketList sends the list again when its page arrives.
                UserSettings.Default.ListSelected = listName;
                messageManager.SendMessage(new JSMessage(JSMessageNames.SetupListSource, GetList(listName)));
                RecheckConnectivity();
                HandleServerReachable(() =>
                {
                    UpdateAppState(JSApplicationState.Processing, toUpdate: true);
                    loadOffset = 0;
                    LoadFileList(false, loadOffset);
                });
            }
            else if (msg.Name == JSMessageNames.LoadMoreOnList)
            {
                int[] page;
                lock (_lock)
                {
                    // page[0] is the offset of the next page and page[1] the total; a list never
                    // loaded has no entry.
                    _listPages.TryGetValue(UserSettings.Default.ListSelected, out page);
                }
                // Only a list with more items than loaded gets another page; search results (the
                // list shown while searching) are not the selected list and get none.
                if (page != null && page[0] < page[1] && !_appState.HasFlag(JSApplicationState.SearchList))
                {
                    HandleServerReachable(() =>
                    {
                        UpdateAppState(JSApplicationState.Processing, toUpdate: true);
                        // Example: a next offset of 50 with a total of 120 loads from 50; once the
                        // next offset reaches 120 it no longer is below the total, and nothing
                        // more is asked.
                        loadOffset = page[0];
                        LoadFileList(true, loadOffset);
                    });
                }
            }
            else if (msg.Name == JSMessageNames.Search)
            {
                // A non-string payload becomes null, which Search treats as no text.
                Search(msg.Data as string);
            }
            else if (msg.Name == JSMessageNames.ClearLists)
            {
                lock (_lock)
                {
                    // Paging data goes first, so LoadMoreOnList asks for nothing until a fresh
                    // load stores it again.
                    _listPages.Clear();
                }
                // Runs on the dispatcher; ToList takes a snapshot so removing while going through
                // a list does not throw.
                Invoke(() =>
                {
                    foreach (FileItemList list in AllLists())
                    {
                        // Files still waiting to upload stay in view.
                        foreach (JSItem item in list.Where(i => !IsPending(i)).ToList())
                        {
                            list.Remove(item);
                        }
                    }
                });
            }
            else if (msg.Name == JSMessageNames.RenameFileFolder)
            {
                var data = (Dictionary<string, object>)msg.Data;
                var item = (JSItem)data["JSItem"];
                string code = (string)data["code"], name = (string)data["name"];
                // Taken before the rename, since ParseItemInfo changes Name while the cached copy
                // is still under the old name.
                string oldFileName = item.Name + "." + item.FileExt;
                HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.RenameItem(code, name), response =>
                {
                    JObject json = Data(response);
                    item.ParseItemInfo(json);
                    // Every listed copy, in every list, takes the server's values on the
                    // dispatcher.
                    Invoke(() => UpdateEverywhere(json));
                    JSTempCache.RemoveTempFile(oldFileName);
                }));
            }
            else if (msg.Name == JSMessageNames.DeleteFile)
            {
                var item = (JSItem)msg.Data;
                // A file not yet on the server is an upload to cancel.
                if (IsPending(item))
                {
                    // Cancelling goes through the CancelUpload branch, which drops a queued item
                    // from its queue.
                    messageManager.SendMessage(new JSMessage(JSMessageNames.CancelUpload, item));
                    return;
                }
                // The list shows the item as being deleted at once; undo clears the flag when the
                // server is out of reach or refuses.
                item.State |= JSItemState.Deleting;
                doWorkDelegate undo = () => item.State &= ~JSItemState.Deleting;
                HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.DeleteItem(item.Code), response =>
                {
                    // On success the item leaves every list, and its cached copy under "name.ext"
                    // is removed.
                    Invoke(() => RemoveEverywhere(item.Code));
                    JSTempCache.RemoveTempFile(item.Name + "." + item.FileExt);
                }, undo), undo);
            }
            else if (msg.Name == JSMessageNames.ToggleFavoriteFile)
            {
                // The list has already shown the new state; it is put back if the server refuses.
                var item = (JSItem)msg.Data;
                // Read after the UI flipped it, so this is the value wanted; undo flips it back.
                bool favorite = item.IsFavorite;
                ChangeItem(() => WebAPI.SetFavorite(item.Code, favorite), () => item.IsFavorite = !favorite);
            }
            else if (msg.Name == JSMessageNames.SetItemLockState)
            {
                var data = (Dictionary<string, object>)msg.Data;
                var item = (JSItem)data["JSItem"];
                bool locked = (bool)data["bucketLockState"];
                string password = (string)data["password"];
                // The code, the new lock state and the password go to the server as given; every
                // listed copy takes its answer.
                ChangeItem(() => WebAPI.SetItemLockState(item.Code, locked, password));
            }
            else if (msg.Name == JSMessageNames.SetItemSelfDestruct)
            {
                var data = (Dictionary<string, object>)msg.Data;
                var item = (JSItem)data["JSItem"];
                string timeduration = (string)data["timeduration"];
                // The duration goes to the server as the string the sender gave.
                ChangeItem(() => WebAPI.SetItemSelfDestruct(item.Code, timeduration));
            }
            else if (msg.Name == JSMessageNames.CopyLink || msg.Name == JSMessageNames.CopyDirectLink)
            {
                var item = (JSItem)msg.Data;
                // CopyDirectLink copies DownloadURL, CopyLink the ShareURL.
                bool direct = msg.Name == JSMessageNames.CopyDirectLink;
                // An upload still running copies its link when it is done.
                if (IsPending(item))
                {
                    // DoPostUploadAction copies the link when the upload completes; this replaces
                    // whatever post-upload action the item had.
                    item.PostUploadAction = direct ? JSPostUploadAction.GetRawFileLink : JSPostUploadAction.GenShareableLink;
                    return;
                }
                // An empty link makes CopyToClipboard show CannotGenerateLink instead.
                CopyToClipboard(direct ? item.DownloadURL : item.ShareURL, JSNotifyMessageNames.LinkCopied);
            }
            else if (msg.Name == JSMessageNames.CopyEmbedCode)
            {
                var item = (JSItem)msg.Data;
                // Without a share link the text is empty and CopyToClipboard shows
                // CannotGenerateLink; otherwise the embed suffix is appended to the share link
                // inside a 640 by 360 frame.
                CopyToClipboard(string.IsNullOrEmpty(item.ShareURL) ? "" : "<iframe src=\"" + item.ShareURL + WebUrls.URL_WEB_EMBED
                    + "\" width=\"640\" height=\"360\" frameborder=\"0\" allowfullscreen></iframe>", JSNotifyMessageNames.EmbedCodeCopied);
            }
            else if (msg.Name == JSMessageNames.CopyEmbedThumb)
            {
                var item = (JSItem)msg.Data;
                // The item's name is HTML-encoded for the alt text; with no share link nothing is
                // copied and CannotGenerateLink shows.
                CopyToClipboard(string.IsNullOrEmpty(item.ShareURL) ? "" : "<a href=\"" + item.ShareURL + "\"><img src=\"" + item.EmbedThumbUrl
                    + "\" alt=\"" + WebUtility.HtmlEncode(item.Name) + "\"></a>", JSNotifyMessageNames.CopyThumb);
            }
            else if (msg.Name == JSMessageNames.SendShare)
            {
                SendShare((Dictionary<string, object>)msg.Data);
            }
            else if (msg.Name == JSMessageNames.SendInvite)
            {
                var invite = (NameValueCollection)msg.Data;
                // emails and message are read from the collection as the sender set them; on
                // success the files panel is shown again.
                HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.SendInvite(invite["emails"], invite["message"]), response =>
                {
                    ShowNotification(JSNotifyMessageNames.InviteSent, Info);
                    messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlFilePanel));
                }));
            }
            else if (msg.Name == JSMessageNames.GetContactsSuggestion)
            {
                var data = (Dictionary<string, object>)msg.Data;
                string match = (string)data["match"];
                HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.GetContactsSuggestion(match), response =>
                {
                    // The answer's data is an array of strings; the match is sent back with it so
                    // the window can tell which query the result answers.
                    string[] result = ((JArray)JObject.Parse(response.Json)["data"]).Select(e => (string)e).ToArray();
                    messageManager.SendMessage(new JSMessage(JSMessageNames.SetContactsSuggestion,
                        new Dictionary<string, object> { { "match", match }, { "result", result } }));
                }));
            }
            else if (msg.Name == JSMessageNames.SetUrlShortener)
            {
                bool shortUrl = (bool)msg.Data;
                HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.UpdateUserInformation(new { short_url = shortUrl }), response =>
                {
                    // The setting is changed and saved only after the server has accepted it.
                    UserSettings.Default.ShortUrl = shortUrl;
                    UserData.SaveSettings(JSSettingsType.Account);
                }));
            }
            else if (msg.Name == JSMessageNames.UpdateViewerTheme)
            {
                string theme = (string)msg.Data;
                HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.UpdateUserInformation(new { theme }), response =>
                {
                    // As with the short-link setting, the theme is kept locally only once the
                    // server took it.
                    UserSettings.Default.Theme = theme;
                    UserData.SaveSettings(JSSettingsType.Account);
                }));
            }
            #endregion

            #region uploads
            else if (msg.Name == JSMessageNames.FilesReceivedForUpload)
            {
                QueueFilesForUpload(msg);
            }
            else if (msg.Name == JSMessageNames.FilesQueuedToUpload)
            {
                // Sent by QueueFilesForUpload after queueing; DispatchNextUpload does nothing
                // while an upload is already under way.
                DispatchNextUpload();
            }
            else if (msg.Name == JSMessageNames.UploadProgress)
            {
                // Any progress report sets the uploading flag; it is cleared once the queues and
                // the streams are empty.
                UpdateAppState(JSApplicationState.Uploading, toUpdate: true);
            }
            else if (msg.Name == JSMessageNames.UploadComplete)
            {
                // The item carries the server's values; UploadFinished puts it in its
                // placeholder's place and dispatches the next file.
                UploadFinished((JSItem)msg.Data, complete: true);
            }
            else if (msg.Name == JSMessageNames.UploadFailed)
            {
                var item = (JSItem)msg.Data;
                // The placeholder leaves the lists and the next file goes before the copy and the
                // notice below.
                UploadFinished(item, complete: false);
                // A copy of what failed is kept, so the user can send it again.
                try
                {
                    if (item.UploadType != JSUploadType.JSUploadTypeLink && File.Exists(item.FilePath))
                    {
                        // Links have no file to keep; a kept copy with the same name is
                        // overwritten, and any failure is only logged.
                        File.Copy(item.FilePath, Path.Combine(JSPaths.GetFailedUploadsFolder(), Path.GetFileName(item.FilePath)), true);
                    }
                }
                catch (Exception e)
                {
                    JSLog.Log("JSController > Failed upload not kept: " + e.Message, JSLog.LogType.Info);
                }
                // The notice names the file as "name.ext", or just the name when there is no
                // extension.
                ShowNotification(Named(JSNotifyMessageNames.UploadFailed, FileName(item)), Error);
            }
            else if (msg.Name == JSMessageNames.UploadCancelled)
            {
                UploadFinished((JSItem)msg.Data, complete: false);
            }
            else if (msg.Name == JSMessageNames.UploadReadyAction)
            {
                DoPostUploadAction((JSItem)msg.Data);
            }
            else if (msg.Name == JSMessageNames.CancelUpload)
            {
                // A file still in the queue leaves it here; the UploadManager stops the one it sends.
                var item = (JSItem)msg.Data;
                // Only items still queued leave a queue here; a streamed recording is cancelled
                // through its crash-recovery record by code.
                if (item.Code == "queued")
                {
                    lock (_lock)
                    {
                        cancelFile(item);
                    }
                }
                else if (item.IsChunkRecording)
                {
                    StreamingUploadCrashRecovery.Cancel(item.Code);
                }
            }
            else if (msg.Name == JSMessageNames.ReplaceItem)
            {
                // The file being uploaded takes the place of the listed one of the same name.
                var item = (JSItem)msg.Data;
                // Runs on the dispatcher; an old item must match name, extension and type, and
                // pending items, the given one included, are kept.
                Invoke(() =>
                {
                    foreach (FileItemList list in AllLists())
                    {
                        foreach (JSItem old in list.Where(i => !ReferenceEquals(i, item) && !IsPending(i) && i.Name == item.Name
                            && i.FileExt == item.FileExt && i.Type == item.Type).ToList())
                        {
                            list.Remove(old);
                        }
                    }
                });
            }
            else if (msg.Name == JSMessageNames.FileIsBeingProcessed)
            {
                // A GIF being made shows in the list until it is done or cancelled.
                string file = (string)msg.Data;
                // The "gifprocessing" code makes IsPending treat it as pending, so list reloads
                // and ClearLists keep it; FileFinishedProcess and CancelGifProcess find it by that
                // code.
                var item = new JSItem
                {
                    Code = "gifprocessing", Name = Path.GetFileNameWithoutExtension(file), FileExt = "gif", Type = JSListItemType.File,
                    State = JSItemState.ProcessingInternal, FilePath = file
                };
                // New placeholders go to the top of the personal list.
                Invoke(() => _personalFileList.Insert(0, item));
            }
            else if (msg.Name == JSMessageNames.FileFinishedProcess || msg.Name == JSMessageNames.CancelGifProcess)
            {
                string file = msg.Data as string;
                Invoke(() =>
                {
                    // With no file named (a non-string payload) every GIF placeholder goes;
                    // otherwise only those for that file.
                    foreach (JSItem item in _personalFileList.Where(i => i.Code == "gifprocessing" && (file == null || i.FilePath == file)).ToList())
                    {
                        _personalFileList.Remove(item);
                    }
                });
            }
            else if (msg.Name == JSMessageNames.UpdateFreeActions)
            {
                HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.UseFreeAction(), response =>
                {
                    // The server's answer holds the count left, which replaces the stored one.
                    UserSettings.Default.FreeActionsAvailable = Data(response).Value<int>("free_actions_available");
                    UserData.SaveSettings(JSSettingsType.Account);
                }));
            }
            else if (msg.Name == JSMessageNames.StreamingUploadQueued)
            {
                var args = (StreamingUploadItemCreatedEventArgs)msg.Data;
                // A recording being streamed shows as a "queued" MP4 at the top of the personal
                // list, held under its temporary id until the server names it.
                var item = new JSItem
                {
                    Code = "queued", Name = args.RecordingName, FileExt = "mp4", Type = JSListItemType.File, FileType = "file",
                    State = JSItemState.Uploading, IsChunkRecording = true, IsStreamingManifest = true
                };
                lock (_lock)
                {
                    _streamingItems[args.TempId] = item;
                }
                Invoke(() => _personalFileList.Insert(0, item));
                UpdateAppState(JSApplicationState.Uploading, toUpdate: true);
            }
            else if (msg.Name == JSMessageNames.StreamingUploadItemCreated)
            {
                var args = (StreamingUploadItemCreatedEventArgs)msg.Data;
                JSItem item = null;
                bool isNew;
                lock (_lock)
                {
                    // No temporary id, or one not held, means the server made an item this
                    // controller did not queue, so a new one is made and listed.
                    isNew = args.TempId == null || !_streamingItems.TryGetValue(args.TempId, out item);
                    if (isNew)
                    {
                        item = new JSItem();
                    }
                    item.ParseItemInfo((JObject)args.Item);
                    item.IsChunkRecording = true;
                    item.State |= JSItemState.Uploading;
                    // Held under its code too, so StreamingUploadCompleted, which names only the
                    // code, finds the same object.
                    _streamingItems[args.BucketFileCode] = item;
                }
                // A copy the realtime channel listed meanwhile goes.
                Invoke(() =>
                {
                    foreach (FileItemList list in AllLists())
                    {
                        // Any other entry with the same code goes, leaving only this object
                        // listed.
                        foreach (JSItem copy in list.Where(i => i.Code == item.Code && !ReferenceEquals(i, item)).ToList())
                        {
                            list.Remove(copy);
                        }
                    }
                    if (isNew)
                    {
                        _personalFileList.Insert(0, item);
                    }
                });
                UpdateAppState(JSApplicationState.Uploading, toUpdate: true);
            }
            else if (msg.Name == JSMessageNames.StreamingUploadProgress)
            {
                var args = (StreamingUploadProgressEventArgs)msg.Data;
                UpdateAppState(JSApplicationState.Uploading, toUpdate: true);
                // The percentage is forwarded for the tray's progress display.
                messageManager.SendMessage(new JSMessage(JSMessageNames.StreamingTrayProgress, args.ProgressPercentage));
            }
            else if (msg.Name == JSMessageNames.StreamingUploadCompleted)
            {
                var args = (StreamingUploadCompletedEventArgs)msg.Data;
                JSItem item;
                lock (_lock)
                {
                    // An unknown code still gets a fresh item, so the post-upload action runs with
                    // whatever the answer holds.
                    if (!_streamingItems.TryGetValue(args.BucketFileCode, out item))
                    {
                        item = new JSItem();
                    }
                    // Every key pointing at this item, temporary id and code alike, is removed.
                    foreach (var key in _streamingItems.Where(p => ReferenceEquals(p.Value, item)).Select(p => p.Key).ToList())
                    {
                        _streamingItems.Remove(key);
                    }
                }
                // The item JSON in the answer is optional; without it the item keeps its last
                // values.
                if (args.Item is JObject json)
                {
                    item.ParseItemInfo(json);
                    Invoke(() => UpdateEverywhere(json));
                }
                item.State &= ~JSItemState.Uploading;
                UpdateUploadsAvailable();
                DoPostUploadAction(item);
                lock (_lock)
                {
                    // Uploading is cleared only when neither a regular upload nor another stream
                    // is under way.
                    if (_uploadingItem == null && _streamingItems.Count == 0)
                    {
                        UpdateAppState(JSApplicationState.Uploading, toUpdate: false);
                    }
                }
            }
            #endregion

            #region downloads and caches
            else if (msg.Name == JSMessageNames.DownloadFile)
            {
                var data = (Dictionary<string, object>)msg.Data;
                var item = (JSItem)data["JSItem"];
                string location = (string)data["FileLocation"];
                // Both optional flags are false when absent.
                bool toClipboard = data.ContainsKey("CopyToClipboard") && (bool)data["CopyToClipboard"];
                bool annotate = data.ContainsKey("Annotate") && (bool)data["Annotate"];
                // When downloads are not allowed nothing is downloaded.
                if (!JSHelperFuncs.CheckDownloadAllowed())
                {
                    return;
                }
                // Download holds this thread until the file is written; its notices are left out
                // when the file goes to the clipboard or the editor, which have their own
                // follow-up.
                if (Download(item, location, () => WebAPI.DownloadFile(item.DownloadURL, location), notify: !toClipboard && !annotate))
                {
                    if (toClipboard)
                    {
                        // The clipboard needs an STA thread; RunOnStaThread waits for it to
                        // finish.
                        JSClipboardManager.RunOnStaThread(() => JSHelperFuncs.CopyFileToClipboard(location));
                        ShowNotification(JSNotifyMessageNames.ImageCopiedSimple, Info);
                    }
                    if (annotate)
                    {
                        // The file is already there, so the editor opens it with Downloading
                        // false.
                        messageManager.SendMessage(new JSMessage(JSMessageNames.AnnotateImage,
                            new Dictionary<string, object> { { "JSItem", item }, { "Filepath", location }, { "Downloading", false } }));
                    }
                }
            }
            else if (msg.Name == JSMessageNames.DownloadHLSFile)
            {
                var data = (Dictionary<string, object>)msg.Data;
                var item = (JSItem)data["JSItem"];
                string location = (string)data["FileLocation"];
                if (JSHelperFuncs.CheckDownloadAllowed())
                {
                    // DownloadHLS joins the playlist's parts into one file at the location.
                    Download(item, location, () => DownloadHLS(item, location), notify: true);
                }
            }
            else if (msg.Name == JSMessageNames.DownloadAndAnnotateImage)
            {
                DownloadAndAnnotate((JSItem)msg.Data);
            }
            else if (msg.Name == JSMessageNames.GetItemDetailsDownloadAndAnnotateImage)
            {
                // An item opened from the site: its code. Before sign-in it waits for it.
                string code = (string)msg.Data;
                lock (_lock)
                {
                    if (!_appState.HasFlag(JSApplicationState.Login))
                    {
                        // The whole message waits, so after sign-in it comes back to this branch.
                        _postLoginQueue.Enqueue(msg);
                        return;
                    }
                }
                HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.GetItem(code), response =>
                    DownloadAndAnnotate(new JSItem().ParseItemInfo(Data(response)))));
            }
            else if (msg.Name == JSMessageNames.DownloadTempCache)
            {
                // Each cache message runs that cache's DoSync; InitApplication starts three of
                // these caches with InitiateSync instead.
                JSTempCache.DoSync();
            }
            else if (msg.Name == JSMessageNames.DownloadTourCache)
            {
                JSTourCache.DoSync();
            }
            else if (msg.Name == JSMessageNames.DownloadBackgroundImagesCache)
            {
                JSBackgroundImagesCache.DoSync();
            }
            else if (msg.Name == JSMessageNames.DownloadCameraBackgroundImagesCache)
            {
                JSCameraBackgroundImagesCache.DoSync();
            }
            else if (msg.Name == JSMessageNames.DownloadFFmpeg)
            {
                JSFFmpegCache.DoSync();
            }
            else if (msg.Name == JSMessageNames.RemoveTempCache)
            {
                // The cached copy of an item (or of a "name.ext").
                JSTempCache.RemoveTempFile(msg.Data is JSItem item ? item.Name + "." + item.FileExt : (string)msg.Data);
            }
            else if (msg.Name == JSMessageNames.CleanTempCache)
            {
                JSTempCache.RemoveTempFiles(0);
            }
            #endregion

            #region preferences
            else if (msg.Name == JSMessageNames.SetLaunchAtStartup)
            {
                // Writes or removes the registry entry that starts the app at sign-in.
                SetLaunchAtStartup((bool)msg.Data);
            }
            else if (msg.Name == JSMessageNames.ToggleNoiseCancellation)
            {
                // Each toggle below stores the payload's bool under its key through UserData.
                UserData.SetSettingsForKey("NoiseCancellation", (bool)msg.Data);
            }
            else if (msg.Name == JSMessageNames.ToggleMonoRecording)
            {
                UserData.SetSettingsForKey("MonoRecording", (bool)msg.Data);
            }
            else if (msg.Name == JSMessageNames.ToggleGifOptimization)
            {
                UserData.SetSettingsForKey("GifOptimization", (bool)msg.Data);
            }
            else if (msg.Name == JSMessageNames.TogglePreserveRecordingPosition)
            {
                UserData.SetSettingsForKey("PreserveRecordingPosition", (bool)msg.Data);
            }
            else if (msg.Name == JSMessageNames.ToggleShowRecordingCountdown)
            {
                UserData.SetSettingsForKey("ShowRecordingCountdown", (bool)msg.Data);
            }
            else if (msg.Name == JSMessageNames.ToggleUseSystemAudio)
            {
                UserData.SetSettingsForKey("UseSystemAudio", (bool)msg.Data);
            }
            else if (msg.Name == JSMessageNames.ToggleOpenBrowserAfterUpload)
            {
                UserData.SetSettingsForKey("OpenBrowserAfterUpload", (bool)msg.Data);
            }
            else if (msg.Name == JSMessageNames.ToggleHideFullScreenRecordingControls)
            {
                // The toolbox reads "Hidden" (or "Exclude") as hidden.
                UserData.SetSettingsForKey("ControlsVisibility", (bool)msg.Data ? "Hidden" : "Show");
            }
            else if (msg.Name == JSMessageNames.TogglePrintScreen)
            {
                // The PrintScreen key captures with Dalriria, or not.
                bool enable = !Settings.Default.CaptureScreenShot;
                // The payload is ignored: the stored value is flipped, saved, then sent as
                // PrintScreenShortcut.
                UserData.SetSettingsForKey("CaptureScreenShot", enable);
                messageManager.SendMessage(new JSMessage(JSMessageNames.PrintScreenShortcut, enable));
            }
            else if (msg.Name == JSMessageNames.SendFeedback)
            {
                SendFeedback((Dictionary<string, string>)msg.Data);
            }
            #endregion
        }

        #region start, connectivity and state

        /// <summary>
        /// Checks the connection, starts the updater and the caches, then signs in with the stored
        /// token or shows the login (or, on the first run, the tour).
        /// </summary>
        private void InitApplication(bool isMinimized)
        {
            // Connecting stays set while CheckConnectivity holds this thread for name resolution
            // and a server call; Ready follows whatever the result.
            UpdateAppState(JSApplicationState.Connecting, toUpdate: true);
            CheckConnectivity();
            UpdateAppState(JSApplicationState.Ready, toUpdate: true);

            // The updater and three caches start before any sign-in, so they run whether or not a
            // user is signed in.
            messageManager.SendMessage(new JSMessage(JSMessageNames.StartUpdater));
            JSFFmpegCache.InitiateSync();
            JSCameraBackgroundImagesCache.InitiateSync();
            JSBackgroundImagesCache.InitiateSync();

            if (UserData.GetAccessToken() != "")
            {
                // A token the server no longer takes signs the user out, to the login form.
                if (_isServerReachable && WebAPI.GetUserInformation().HttpStatusCode == HttpStatusCode.Unauthorized)
                {
                    // The token was refused, so the server is not called again to sign out.
                    PerformUserLogOut(false);
                    return;
                }
                // An unreachable server skips the token check: the stored token is used as it is.
                PerformPostLoginOperations();
                // A minimized start sends UISetWindowControl instead of UIShowControl, for the
                // files panel here and the login form below.
                messageManager.SendMessage(new JSMessage(isMinimized ? JSMessageNames.UISetWindowControl : JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlFilePanel));
            }
            else
            {
                // No token: the Connecting flag set above is cleared.
                UpdateAppState(JSApplicationState.Connecting, toUpdate: false);
                if (Settings.Default.FirstRun)
                {
                    // The tour window shows the login when it closes.
                    messageManager.SendMessage(new JSMessage(JSMessageNames.UISetWindowControl, SYVAVOControlNames.UIControlLogin));
                    messageManager.SendMessage(new JSMessage(JSMessageNames.TourFirstRun));
                }
                else
                {
                    messageManager.SendMessage(new JSMessage(isMinimized ? JSMessageNames.UISetWindowControl : JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlLogin));
                }
            }
        }

        /// <summary>
        /// Any answer of the server (even "unauthenticated") means it is up; 417 means it was not
        /// reached. Sets Internet, DNSResolved and IsHostAlive, and sends what waited for it.
        /// </summary>
        private bool CheckConnectivity()
        {
            bool resolved = false;
            try
            {
                // An IP-address host counts as resolved without a DNS lookup; any exception (a
                // malformed base URL, a failed lookup) leaves resolved false.
                string host = new Uri(WebUrls.URL_BASE_REQUEST).Host;
                resolved = IPAddress.TryParse(host, out _) || Dns.GetHostAddresses(host).Length > 0;
            }
            catch (Exception)
            {
            }
            // The server is asked only when the name resolved; the && skips the call otherwise.
            bool reachable = resolved && WebAPI.GetUserInformation().HttpStatusCode != HttpStatusCode.ExpectationFailed;
            _isServerReachable = reachable;
            _lastConnectivityCheck = DateTime.UtcNow;
            JSLog.Log("JSController > Server " + (reachable ? "reachable" : "unreachable"), JSLog.LogType.Info);

            // Internet stays set when the server is unreachable but some network interface is up.
            UpdateAppState(JSApplicationState.Internet, reachable || NetworkInterface.GetIsNetworkAvailable());
            UpdateAppState(JSApplicationState.DNSResolved, resolved);
            UpdateAppState(JSApplicationState.IsHostAlive, reachable);

            if (reachable)
            {
                // The waiting messages are taken out under the lock and sent after it, oldest
                // first.
                var waiting = new List<JSMessage>();
                lock (_lock)
                {
                    while (_postConnectivityQueue.Count > 0)
                    {
                        waiting.Add(_postConnectivityQueue.Dequeue());
                    }
                }
                waiting.ForEach(messageManager.SendMessage);
            }
            return reachable;
        }

        /// <summary>
        /// An unreachable server is asked again before a request, at most every ten seconds.
        /// </summary>
        private void RecheckConnectivity()
        {
            // Example: last check 4 seconds ago, nothing happens; 11 seconds ago, it checks again.
            // A reachable server is never checked again here.
            if (!_isServerReachable && DateTime.UtcNow - _lastConnectivityCheck > TimeSpan.FromSeconds(10))
            {
                CheckConnectivity();
            }
        }

        /// <summary>
        /// After HandleServerReachable's unreachable notice: back to the login control.
        /// </summary>
        private void ShowLoginControl()
        {
            messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlLogin));
        }

        /// <summary>
        /// Sets (toUpdate) or clears one flag and broadcasts the whole state as ApplicationState
        /// when it changed.
        /// </summary>
        private void UpdateAppState(JSApplicationState state, bool toUpdate)
        {
            JSApplicationState newState;
            lock (_lock)
            {
                // Example: with Login and Ready set, clearing Uploading leaves the value
                // unchanged, so nothing is broadcast.
                newState = toUpdate ? _appState | state : _appState & ~state;
                if (newState == _appState)
                {
                    return;
                }
                _appState = newState;
            }
            // Broadcast after the lock, carrying every flag, not only the one changed.
            messageManager.SendMessage(new JSMessage(JSMessageNames.ApplicationState, newState));
        }

        private void StartRealtime()
        {
            // The flag is set before starting, so GetUserInformation does not start the channel
            // again.
            _realtimeStarted = true;
            RealtimeChannel.Shared.Start();
        }

        private void StopRealtime()
        {
            _realtimeStarted = false;
            RealtimeChannel.Shared.Stop();
        }

        #endregion

        #region accounts

        /// <summary>
        /// Signs the user out: on the server too when callServer (a token the server refused needs
        /// no call), then forgets the token, the lists and the uploads waiting, and shows the login
        /// (or the sign-up) form through LoggedOut.
        /// </summary>
        private void PerformUserLogOut(bool callServer, bool toSignup = false)
        {
            // The server call uses the stored token, so it comes before the token is cleared.
            if (callServer && UserData.GetAccessToken() != "")
            {
                WebAPI.PerformUserLogOut();
            }
            // Realtime and the timed list load stop before the state is cleared, so neither starts
            // new work on the old account.
            StopRealtime();
            LoadListTimerDispose();
            UserData.SetAccessToken("");
            // Workspace and verification go with the user; the selected list and the other
            // settings stay.
            UserSettings.Default.SelectedWorkspaceId = "";
            UserSettings.Default.SelectedWorkspaceURI = "";
            UserSettings.Default.Verified = false;
            UserData.SaveSettings(JSSettingsType.Account);
            JSAvatarCache.Clear();
            // Message queues, upload queues, paging, streams and the item being uploaded are
            // forgotten together under the lock.
            lock (_lock)
            {
                _postLoginQueue.Clear();
                _filesQueuedToUploadPersonal.Clear();
                _filesQueuedToUploadTeam.Clear();
                _listPages.Clear();
                _streamingItems.Clear();
                _uploadingItem = null;
            }
            // Every list, search results included, empties on the dispatcher, pending items too.
            Invoke(() =>
            {
                foreach (FileItemList list in AllLists())
                {
                    list.Clear();
                }
            });
            // Both flags are cleared, each broadcast only if it changed.
            UpdateAppState(JSApplicationState.Login, toUpdate: false);
            UpdateAppState(JSApplicationState.Uploading, toUpdate: false);
            JSLog.Log("JSController > Logged out", JSLog.LogType.User);
            // No data shows the sign-up form, ok the login form.
            messageManager.SendMessage(new JSMessage(JSMessageNames.LoggedOut, toSignup ? null : (object)JSErrorCodes.ok));
        }

        /// <summary>
        /// A refused request other than the sign-in ones: a plan limit offers the upgrade, the rest
        /// tells that the request failed.
        /// </summary>
        private void HandleHttpStatusCode(HttpStatusCode httpStatusCode)
        {
            JSLog.Log("JSController > Request answered " + (int)httpStatusCode, JSLog.LogType.Info);
            // 402 brings the upgrade offer; 417 means the server was not reached, as
            // CheckConnectivity also reads it; anything else brings a warning that the request
            // failed.
            if (httpStatusCode == HttpStatusCode.PaymentRequired)
            {
                messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.PlanUpgradeRequired));
            }
            else if (httpStatusCode == HttpStatusCode.ExpectationFailed)
            {
                SentServerUnreachableMessage();
            }
            else
            {
                ShowNotification(JSNotifyMessageNames.RequestFailed, Warning);
            }
        }

        /// <summary>
        /// Reads the user and its workspaces: keeps the user's details and the selected workspace's
        /// plan and limits in the user settings, hands the workspaces and the custom user data on,
        /// caches the avatar and, on the first call after sign-in, joins the realtime channel.
        /// </summary>
        private bool GetUserInformation()
        {
            bool refreshed = false;
            // refreshed is read after HandleApiResponse returns, so it is true only when the
            // success callback has run by then.
            HandleApiResponse(true, () => WebAPI.GetUserInformation(), response =>
            {
                JObject user = Data(response);
                // Missing strings become "" and missing flags false, so these settings never get
                // null from here.
                _userId = user.Value<string>("id") ?? "";
                UserSettings.Default.UserName = user.Value<string>("name") ?? "";
                UserSettings.Default.Email = user.Value<string>("email") ?? "";
                UserSettings.Default.Verified = user.Value<bool?>("verified") ?? false;
                UserSettings.Default.ShortUrl = user.Value<bool?>("short_url") ?? false;
                UserSettings.Default.Theme = user.Value<string>("theme") ?? "";
                UserSettings.Default.TeamInviteUrl = user.Value<string>("team_invite_url") ?? "";

                var workspaces = new WorkspaceList();
                // A missing or non-array workspaces value gives no workspaces; entries that are
                // not objects are skipped.
                foreach (JObject workspace in (user["workspaces"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    workspaces.Add(new Workspace().ParseWorkspaceInfo(workspace));
                }
                // The stored workspace id wins, else the one marked Default, else the first; a
                // stored id no longer listed falls to the default. With no workspaces the plan
                // settings stay as they were.
                Workspace selected = workspaces.GetWorkspace(UserSettings.Default.SelectedWorkspaceId)
                    ?? workspaces.FirstOrDefault(w => w.Default) ?? workspaces.FirstOrDefault();
                if (selected != null)
                {
                    SetUserDataBasedOnWorkspacePlan(selected);
                }
                UserData.SaveSettings(JSSettingsType.Account);

                messageManager.SendMessage(new JSMessage(JSMessageNames.SetupWorkspaces, workspaces));
                if (user["custom_data"] is JObject customData)
                {
                    messageManager.SendMessage(new JSMessage(JSMessageNames.GetCustomUserData, customData));
                }
                string avatarUrl = user.Value<string>("avatar_url");
                // The avatar is cached on a pool thread and not awaited.
                Task.Run(() => JSAvatarCache.Sync(avatarUrl));
                refreshed = true;
            });
            // Only the first successful refresh joins the channel; later ones find
            // _realtimeStarted set.
            if (refreshed && !_realtimeStarted)
            {
                StartRealtime();
            }
            return refreshed;
        }

        /// <summary>
        /// The workspace's plan limits and usage, as the server sends them, become the user's
        /// settings (TopBar does the same when the user picks a workspace).
        /// </summary>
        private void SetUserDataBasedOnWorkspacePlan(Workspace workspace)
        {
            UserSettings.Default.SelectedWorkspaceId = workspace.Id;
            UserSettings.Default.SelectedWorkspaceURI = workspace.Uri;
            // Example: "BUSINESS" is lowered to "business" and title-cased to "Business" with the
            // current culture's rules.
            UserSettings.Default.UserType = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(workspace.Plan.ToLower());
            UserSettings.Default.TeamName = workspace.Name;
            UserSettings.Default.FileSizeLimit = workspace.Max_File_Size;
            UserSettings.Default.UploadsAvailable = workspace.Uploads_Available;
            UserSettings.Default.UploadAllowed = workspace.Upload_Allowed;
            UserSettings.Default.DownloadAllowed = workspace.Download_Allowed;
            // A missing trial type is stored as "".
            UserSettings.Default.TrialType = workspace.Trial_Type ?? "";
            UserSettings.Default.FreeActionsAvailable = workspace.Free_Actions_Available;
            UserSettings.Default.StorageSize = workspace.Total_Storage;
            UserSettings.Default.StorageUsed = workspace.Storage_Used;
            UserSettings.Default.PercentageUsed = workspace.Percentage_Used;
            UserSettings.Default.UnreadActivitiesCount = workspace.Unread_Activities_Count;
        }

        private void ResendVerificationEmail()
        {
            HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.ResendVerificationEmail(), response =>
                messageManager.SendMessage(new JSMessage(JSMessageNames.ResendedVerificationEmail))));
        }

        /// <summary>
        /// Asks the shortcut manager for the app's saved global shortcuts (the recording and
        /// annotation ones are registered while their windows are open), and for the PrintScreen
        /// key when the user gave it to Dalriria.
        /// </summary>
        private void RegisterShortcuts()
        {
            JSHelperFuncs.RegisterAppShortcuts();
            if (Settings.Default.CaptureScreenShot)
            {
                // Sent only while the key is given to the app; nothing is sent otherwise.
                messageManager.SendMessage(new JSMessage(JSMessageNames.PrintScreenShortcut, true));
            }
        }

        private void SendFeedback(Dictionary<string, string> data)
        {
            // A copy of the fields, so the caller's dictionary is not changed; any app_version or
            // windows_version already given is overwritten.
            var fields = new Dictionary<string, string>(data)
            {
                ["app_version"] = JSHelperFuncs.GetAppVersion(),
                ["windows_version"] = JSHelperFuncs.GetWindowsVersion()
            };
            // Logs are zipped only when send_logs is exactly "true".
            string logs = fields.TryGetValue("send_logs", out string sendLogs) && sendLogs == "true" ? ZipLogs() : null;
            HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.SendFeedback(fields, logs), response =>
                ShowNotification(JSNotifyMessageNames.FeedbackSent, Info)));
            // The zip is deleted after HandleServerReachable returns, whether the feedback went or
            // not.
            if (logs != null)
            {
                File.Delete(logs);
            }
        }

        /// <summary>
        /// The log folder as a zip in the temp folder; the log being written is read as it stands.
        /// </summary>
        private static string ZipLogs()
        {
            // The name carries the local date and time to the second; File.Create overwrites a zip
            // of the same name.
            string zip = Path.Combine(JSPaths.GetTempFolder(), "Dalriria Logs " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ".zip");
            using (ZipArchive archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            {
                // Only files directly in the log folder go in; subfolders are not read.
                foreach (string file in Directory.GetFiles(JSLog.GetLogFolder()))
                {
                    // FileShare.ReadWrite lets a file be opened while the logger still holds it
                    // for writing.
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (Stream entry = archive.CreateEntry(Path.GetFileName(file)).Open())
                    {
                        source.CopyTo(entry);
                    }
                }
            }
            return zip;
        }

        #endregion

        #region lists

        private Task GetPersonalBucketList(bool toUpdate, int offset, bool initialCall)
        {
            // Each of these wrappers fixes a list name for GetBucketList.
            return GetBucketList("Personal", toUpdate, offset);
        }

        private Task GetTeamBucketList(bool toUpdate, int offset, bool initialCall)
        {
            return GetBucketList("Team", toUpdate, offset);
        }

        private Task GetFavoriteBucketList(bool toUpdate, int offset, bool initialCall)
        {
            return GetBucketList("Favorites", toUpdate, offset);
        }

        private Task GetSharedBucketList(bool toUpdate, int offset, bool initialCall)
        {
            return GetBucketList("Shared", toUpdate, offset);
        }

        /// <summary>
        /// Fetches one page of the list. A fresh load (not toUpdate) replaces the list's items but
        /// keeps uploads still waiting; a further page is added. The selected list is then handed
        /// to the files panel (SetupListSource) or its new page (UpdateListSource). The task fails
        /// when the page was not loaded.
        /// </summary>
        private Task GetBucketList(string listName, bool toUpdate, int offset)
        {
            // Runs on a pool thread, so the caller gets a task at once.
            return Task.Run(async () =>
            {
                bool loaded = false;
                // One page of ListPageSize items from offset is asked for, under the list's server
                // name.
                await HandleApiResponseAsync(true, () => WebAPI.GetItemList(ApiListName(listName), offset, ListPageSize), response =>
                {
                    JObject json = JObject.Parse(response.Json);
                    var items = ((JArray)json["data"]).OfType<JObject>().ToList();
                    var page = new FileItemList();
                    items.ForEach(item => page.Add(new JSItem().ParseItemInfo(item)));
                    lock (_lock)
                    {
                        // Missing values: the next offset becomes offset plus the items received
                        // (offset 50 with 20 items gives 70), and the total becomes 0, which stops
                        // LoadMoreOnList.
                        _listPages[listName] = new[] { json.Value<int?>("next_offset") ?? offset + page.Count, json.Value<int?>("total") ?? 0 };
                    }
                    FileItemList list = GetList(listName);
                    Invoke(() =>
                    {
                        // Listed items take the server's values in place, so their views keep them.
                        if (!toUpdate)
                        {
                            // A fresh load drops listed items the page lacks, pending uploads
                            // excepted, so items beyond the first page go too.
                            foreach (JSItem old in list.Where(i => !IsPending(i) && page.GetItem(i.Code) == null).ToList())
                            {
                                list.Remove(old);
                            }
                        }
                        // items and page share one order, so items[i] is the JSON of page[i]; a
                        // listed item is updated in place, any other added at the end.
                        for (int i = 0; i < items.Count; i++)
                        {
                            JSItem listed = list.GetItem(page[i].Code);
                            if (listed != null)
                            {
                                listed.ParseItemInfo(items[i]);
                            }
                            else
                            {
                                list.Add(page[i]);
                            }
                        }
                    });
                    if (listName == UserSettings.Default.ListSelected)
                    {
                        // Only the selected list reaches the panel: a further page goes as just
                        // that page, a fresh load as the whole list.
                        messageManager.SendMessage(toUpdate ? new JSMessage(JSMessageNames.UpdateListSource, page) : new JSMessage(JSMessageNames.SetupListSource, list));
                    }
                    loaded = true;
                    return Task.CompletedTask;
                });
                if (!loaded)
                {
                    // Throwing faults the task, so its caller can tell the page was not loaded.
                    throw new WebException("The " + listName + " list was not loaded.");
                }
            });
        }

        /// <summary>
        /// The workspace's items whose name holds the text become the list shown; no text shows
        /// the selected list again.
        /// </summary>
        private void Search(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                messageManager.SendMessage(new JSMessage(JSMessageNames.SetupListSource, GetList(UserSettings.Default.ListSelected)));
                return;
            }
            // One page from offset 0 is searched, under the selected list's server name.
            HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.GetItemList(ApiListName(UserSettings.Default.ListSelected), 0, ListPageSize, text), response =>
            {
                var found = ((JArray)JObject.Parse(response.Json)["data"]).OfType<JObject>().Select(i => new JSItem().ParseItemInfo(i)).ToList();
                Invoke(() =>
                {
                    // The results replace the search list on the dispatcher, then it is shown.
                    _searchFileList.Clear();
                    found.ForEach(_searchFileList.Add);
                });
                messageManager.SendMessage(new JSMessage(JSMessageNames.SetupListSource, _searchFileList));
            }));
        }

        /// <summary>
        /// Loads the lists when its timer fires; with the server out of reach it tries again, each
        /// time a little later.
        /// </summary>
        private void LoadListTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer goes first, so each timer runs this once; a retry makes a new one.
            LoadListTimerDispose();
            // Signed out: nothing loads and no retry is set.
            if (!_appState.HasFlag(JSApplicationState.Login))
            {
                return;
            }
            RecheckConnectivity();
            HandleServerReachable(() =>
            {
                loadListIntervalAttempt = 1;
                loadOffset = 0;
                LoadFileList(listToUpdate, loadOffset, initialCall: true);
            }, () =>
            {
                // Example: after the fourteenth failure this reaches 15 and stays there for every
                // later failure.
                loadListIntervalAttempt = Math.Min(loadListIntervalAttempt + 1, 15);
                LoadListWithTimer(listToUpdate);
            });
        }

        private void LoadListTimerDispose()
        {
            // The field is read once into a local, and the handler unhooked before Stop, so a
            // later Elapsed does not reach the controller.
            Timer timer = loadListTimer;
            if (timer != null)
            {
                timer.Elapsed -= LoadListTimer_Elapsed;
                timer.Stop();
                timer.Dispose();
                loadListTimer = null;
            }
        }

        private FileItemList GetList(string listName)
        {
            // Exact, case-sensitive names; anything else, null included, gives null. The search
            // list is never returned.
            return listName == "Personal" ? _personalFileList : listName == "Team" ? _teamFileList
                : listName == "Favorites" ? _favoriteFileList : listName == "Shared" ? _sharedFileList : null;
        }

        private IEnumerable<FileItemList> AllLists()
        {
            return new[] { _personalFileList, _teamFileList, _favoriteFileList, _sharedFileList, _searchFileList };
        }

        private static string ApiListName(string listName)
        {
            // Example: "Team" becomes "team"; "team" or null becomes "personal", since the match
            // is case-sensitive.
            return _listNames.Contains(listName) ? listName.ToLowerInvariant() : "personal";
        }

        /// <summary>
        /// A file waiting, uploading or being made, not yet an item of the server.
        /// </summary>
        private static bool IsPending(JSItem item)
        {
            // An item with no code, such as a new JSItem, counts as pending too; list reloads and
            // ClearLists keep pending items, and DeleteFile cancels them.
            return item.Code == "queued" || item.Code == "processing" || item.Code == "gifprocessing" || string.IsNullOrEmpty(item.Code);
        }

        /// <summary>
        /// Runs on the dispatcher the lists belong to.
        /// </summary>
        private void Invoke(Action action)
        {
            // BeginInvoke only queues the action and returns; an exception in it is logged on the
            // dispatcher and never reaches the caller.
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    JSLog.Log("JSController > List change failed: " + e, JSLog.LogType.Exception, JSLog.LogLevel.Error);
                }
            }));
        }

        /// <summary>
        /// Call on the dispatcher: every listed copy of the item takes the server's values, and the
        /// favorites list follows its favorite flag. True when the item was listed.
        /// </summary>
        private bool UpdateEverywhere(JObject json)
        {
            string code = json.Value<string>("code");
            JSItem found = null;
            foreach (FileItemList list in AllLists())
            {
                // Every copy takes the values; the last copy found decides the favorites step.
                foreach (JSItem item in list.Where(i => i.Code == code))
                {
                    item.ParseItemInfo(json);
                    found = item;
                }
            }
            if (found != null)
            {
                JSItem favorite = _favoriteFileList.GetItem(code);
                if (found.IsFavorite && favorite == null)
                {
                    // The favorites list gets a new item of its own, not an object shared with
                    // another list.
                    _favoriteFileList.Insert(0, new JSItem().ParseItemInfo(json));
                }
                else if (!found.IsFavorite && favorite != null)
                {
                    _favoriteFileList.Remove(favorite);
                }
            }
            return found != null;
        }

        /// <summary>
        /// Call on the dispatcher.
        /// </summary>
        private void RemoveEverywhere(string code)
        {
            foreach (FileItemList list in AllLists())
            {
                // ToList takes a snapshot, so removing while going through the list does not
                // throw.
                foreach (JSItem item in list.Where(i => i.Code == code).ToList())
                {
                    list.Remove(item);
                }
            }
        }

        private void RealtimeItemUpdated(JObject json)
        {
            // Read from the event's JSON before the work is queued on the dispatcher.
            string action = json.Value<string>("action");
            string code = json.Value<string>("code");
            Invoke(() =>
            {
                if (action == "deleted")
                {
                    RemoveEverywhere(code);
                }
                else if (!UpdateEverywhere(json) && action == "created")
                {
                    // Only a created item that no list holds yet is added.
                    var item = new JSItem().ParseItemInfo(json);
                    // Matched by name and extension against the item being uploaded: its
                    // placeholder stands for it, and UploadFinished puts the server's item in its
                    // place.
                    JSItem uploading = _uploadingItem;
                    // The file being uploaded is already listed as its placeholder.
                    if (uploading != null && uploading.Name == item.Name && uploading.FileExt == item.FileExt)
                    {
                        return;
                    }
                    // Team items go to the team list, root items only when the signed-in user owns
                    // them; items under any other parent are not added.
                    if (item.Parent == "team")
                    {
                        _teamFileList.Insert(0, item);
                    }
                    else if (item.Parent == "root" && json.Value<string>("owner_id") == _userId)
                    {
                        _personalFileList.Insert(0, item);
                    }
                }
            });
        }

        private void RealtimePreviewUpdated(JObject json)
        {
            string code = json.Value<string>("code"), thumb = json.Value<string>("thumb_url");
            Invoke(() =>
            {
                foreach (FileItemList list in AllLists())
                {
                    foreach (JSItem item in list.Where(i => i.Code == code))
                    {
                        // Only the thumbnail URL changes, in every list's copy.
                        item.EmbedThumbUrl = thumb;
                    }
                }
            });
        }

        /// <summary>
        /// A notice for the user (an item shared with them, say) shows as a balloon that opens its
        /// link; the shared list is read again.
        /// </summary>
        private void RealtimeNotificationReceived(JObject json)
        {
            ShowNotification(new JSNotifyMessage("Dalriria", json.Value<string>("message") ?? "", json.Value<string>("link"), Info));
            // The files panel shows it too.
            messageManager.SendMessage(new JSMessage(JSMessageNames.Notification, new JSNotification("Dalriria", json.Value<string>("message") ?? "")));
            // The shared list reloads from offset 0; the empty continuation observes the task's
            // exception, so a failed load is dropped rather than left unobserved.
            GetSharedBucketList(false, 0, false).ContinueWith(task => { });
        }

        #endregion

        #region items

        /// <summary>
        /// Sends a change of an item; every listed copy takes the server's answer. undo puts the
        /// list's state back when the server is out of reach or refuses the change.
        /// </summary>
        private void ChangeItem(callDelegate call, doWorkDelegate undo = null)
        {
            // The same undo goes to both wrappers, one for each way the change can fail.
            HandleServerReachable(() => HandleApiResponse(false, call, response =>
            {
                JObject json = Data(response);
                Invoke(() => UpdateEverywhere(json));
            }, undo), undo);
        }

        private void SendShare(Dictionary<string, object> share)
        {
            // A link share is one whose sharePlatformType holds SharePlatformType.CopyLink; a
            // missing key or any other value counts as an e-mail share.
            bool isLink = share.ContainsKey("sharePlatformType") && share["sharePlatformType"] is SharePlatformType type && type == SharePlatformType.CopyLink;
            HandleServerReachable(() => HandleApiResponse(false, () => WebAPI.SendShare(share), response =>
            {
                // A link share answers the link to hand out; an e-mail share was sent.
                if (isLink)
                {
                    // The answer's data holds the url to copy.
                    CopyToClipboard(Data(response).Value<string>("url"), JSNotifyMessageNames.LinkCopied);
                }
                else
                {
                    ShowNotification(JSNotifyMessageNames.ShareSent, Info);
                }
            }));
        }

        /// <summary>
        /// Puts the text on the clipboard (from an STA thread, as the clipboard needs) and tells the
        /// user when they asked to be told. No text means the link is not there yet.
        /// </summary>
        private void CopyToClipboard(string text, JSNotifyMessageItem notice)
        {
            if (string.IsNullOrEmpty(text))
            {
                ShowNotification(JSNotifyMessageNames.CannotGenerateLink, Error);
                return;
            }
            // RunOnStaThread waits until the text is set.
            JSClipboardManager.RunOnStaThread(() => System.Windows.Forms.Clipboard.SetText(text));
            // This notice depends on the NotificationCopy setting; the CannotGenerateLink error
            // above shows regardless.
            if (Settings.Default.NotificationCopy)
            {
                ShowNotification(notice, Info);
            }
        }

        private void ShowNotification(JSNotifyMessageItem item, System.Windows.Forms.ToolTipIcon icon)
        {
            ShowNotification(new JSNotifyMessage(item, icon));
        }

        private void ShowNotification(JSNotifyMessage notice)
        {
            messageManager.SendMessage(new JSMessage(JSMessageNames.ShowNotification, notice));
        }

        private static JSNotifyMessageItem Named(JSNotifyMessageItem item, string name)
        {
            // A copy, so the shared template keeps its [FILENAME] placeholder; every occurrence is
            // replaced, e.g. with "poster.png".
            var named = new JSNotifyMessageItem(item);
            named.Message = named.Message.Replace("[FILENAME]", name);
            return named;
        }

        private static string FileName(JSItem item)
        {
            // Folders and other items with no extension show just their name.
            return string.IsNullOrEmpty(item.FileExt) ? item.Name : item.Name + "." + item.FileExt;
        }

        private static JObject Data(JSWebApiResponse response)
        {
            // The answer's data object; null when the answer has no data, and InvalidCastException
            // when data is not an object.
            return (JObject)JObject.Parse(response.Json)["data"];
        }

        #endregion

        #region uploads

        /// <summary>
        /// Makes a waiting item of each file, folder or link received and queues it (the team
        /// queue while the team list is shown). Uploads must be allowed in the workspace, and a free
        /// plan queues no more than the uploads it has left. Before sign-in the request waits for
        /// it.
        /// </summary>
        private void QueueFilesForUpload(JSMessage msg)
        {
            lock (_lock)
            {
                // Before sign-in the whole message waits in the post-login queue.
                if (!_appState.HasFlag(JSApplicationState.Login))
                {
                    _postLoginQueue.Enqueue(msg);
                    return;
                }
            }
            var data = (Dictionary<string, object>)msg.Data;
            // When uploads are not allowed nothing is queued.
            if (!JSHelperFuncs.CheckUploadAllowed())
            {
                return;
            }
            // Absent options fall back: the default action and source, no destination, not a
            // chunked recording.
            var action = data.ContainsKey("PostAction") ? (JSPostUploadAction)data["PostAction"] : JSPostUploadAction.Default;
            var source = data.ContainsKey("UploadSource") ? (UploadSource)data["UploadSource"] : UploadSource.Default;
            string destination = data.ContainsKey("Destination") ? (string)data["Destination"] : null;
            bool isChunkRecording = data.ContainsKey("IsChunkRecording") && (bool)data["IsChunkRecording"];
            JSItem given = data.ContainsKey("JSItem") ? data["JSItem"] as JSItem : null;
            // Where files go is fixed by the list selected at the moment of queueing.
            bool team = UserSettings.Default.ListSelected == "Team";

            var uploads = new List<JSItem>();
            if (data.ContainsKey("FileList"))
            {
                foreach (string path in (string[])data["FileList"])
                {
                    bool isFolder = Directory.Exists(path);
                    // Example: "Photos\" is a folder named "Photos" with no extension;
                    // "poster.psd" is a file named "poster" with extension "psd".
                    uploads.Add(new JSItem
                    {
                        Name = isFolder ? Path.GetFileName(path.TrimEnd('\\', '/')) : Path.GetFileNameWithoutExtension(path),
                        FileExt = isFolder ? "" : Path.GetExtension(path).TrimStart('.'),
                        Type = isFolder ? JSListItemType.JSListItemTypeFolder : JSListItemType.File,
                        FileType = isFolder ? "" : "file",
                        FilePath = path,
                        UploadType = JSUploadType.JSUploadTypeFile
                    });
                }
                // A tool re-uploading a listed item hands that item.
                if (given != null && uploads.Count == 1)
                {
                    // The listed item takes the single file's path and is queued instead of a new
                    // item.
                    given.FilePath = uploads[0].FilePath;
                    given.UploadType = JSUploadType.JSUploadTypeFile;
                    uploads[0] = given;
                }
            }
            else if (data.ContainsKey("URL"))
            {
                string url = (string)data["URL"];
                // A link serves as its own name and path, with no extension.
                uploads.Add(new JSItem { Name = url, FileExt = "", Type = JSListItemType.File, FileType = "file", FilePath = url, UploadType = JSUploadType.JSUploadTypeLink });
            }

            int queued = 0;
            foreach (JSItem item in uploads)
            {
                lock (_lock)
                {
                    // Pending counts both queues and the item being uploaded. Example: 3 slots
                    // left, 2 queued and 1 uploading gives 0, so the limit notice shows once and
                    // this and later files are not queued; files queued before stay.
                    int pending = _filesQueuedToUploadPersonal.Count + _filesQueuedToUploadTeam.Count + (_uploadingItem != null ? 1 : 0);
                    if (JSHelperFuncs.ShouldEnforceUploadsLimit() && JSHelperFuncs.GetRemainingUploadSlots() - pending <= 0)
                    {
                        JSHelperFuncs.NotifyUploadsLimitReached();
                        break;
                    }
                    // The "queued" code marks it pending until the server's item replaces it.
                    item.Code = "queued";
                    item.State = JSItemState.Uploading;
                    item.Parent = team ? "team" : "root";
                    item.PostUploadAction = action;
                    item.UploadSource = source;
                    item.Destination = destination;
                    item.IsChunkRecording = isChunkRecording;
                    (team ? _filesQueuedToUploadTeam : _filesQueuedToUploadPersonal).Add(item);
                }
                FileItemList list = getCurrentList(team);
                // Shown at the top of the current list, on the dispatcher.
                Invoke(() => list.Insert(0, item));
                queued++;
            }
            if (queued > 0)
            {
                // The count goes with the message; its handler starts the next upload.
                messageManager.SendMessage(new JSMessage(JSMessageNames.FilesQueuedToUpload, queued));
            }
        }

        /// <summary>
        /// Hands the next waiting file to the UploadManager, unless one is on its way.
        /// </summary>
        private void DispatchNextUpload()
        {
            lock (_lock)
            {
                if (_uploadingItem != null)
                {
                    return;
                }
                // Personal first: a team file goes only when the personal queue is empty.
                // _uploadingItem keeps the item until UploadFinished clears it.
                _uploadingItem = _filesQueuedToUploadPersonal.Count > 0 ? _filesQueuedToUploadPersonal[0] : _filesQueuedToUploadTeam.FirstOrDefault();
                if (_uploadingItem == null)
                {
                    if (_streamingItems.Count == 0)
                    {
                        // UpdateAppState takes _lock again; the lock is re-entrant, so this inner
                        // lock on the same thread does not block.
                        UpdateAppState(JSApplicationState.Uploading, toUpdate: false);
                    }
                    return;
                }
                // Called with _lock held.
                UploadQueuedFiles();
            }
        }

        /// <summary>
        /// The UploadManager is done with an item (the one it was handed, filled with the server's
        /// values): a completed one stays listed, once, and gets its post-upload action and the
        /// shares that waited for it; any other leaves the list. Then the next file goes.
        /// </summary>
        private void UploadFinished(JSItem item, bool complete)
        {
            JSItem placeholder;
            lock (_lock)
            {
                // Taken and cleared under the lock, so DispatchNextUpload below can hand on the
                // next file.
                placeholder = _uploadingItem;
                _uploadingItem = null;
            }
            item.State &= ~JSItemState.Uploading;
            Invoke(() =>
            {
                foreach (FileItemList list in AllLists())
                {
                    // The placeholder's index in this list, or -1 when it is not there.
                    int index = placeholder == null ? -1 : list.ToList().FindIndex(i => ReferenceEquals(i, placeholder));
                    if (complete)
                    {
                        // A copy the realtime channel listed meanwhile goes; a placeholder other
                        // than the item is replaced by it.
                        foreach (JSItem copy in list.Where(i => i.Code == item.Code && !ReferenceEquals(i, item) && !ReferenceEquals(i, placeholder)).ToList())
                        {
                            list.Remove(copy);
                        }
                        // When the UploadManager returned a different object, it takes the
                        // placeholder's place, at the same position.
                        if (index >= 0 && !ReferenceEquals(placeholder, item))
                        {
                            list[list.ToList().FindIndex(i => ReferenceEquals(i, placeholder))] = item;
                        }
                    }
                    else
                    {
                        // A failed or cancelled upload leaves every list, both as returned and as
                        // placeholder.
                        foreach (JSItem gone in list.Where(i => ReferenceEquals(i, item) || ReferenceEquals(i, placeholder)).ToList())
                        {
                            list.Remove(gone);
                        }
                    }
                }
            });
            if (complete)
            {
                UpdateUploadsAvailable();
                DoPostUploadAction(item);
                // Shares asked for during the upload are sent now with the item's new code under
                // "id", then forgotten.
                foreach (JSMessage share in item.ShareQueue.ToList())
                {
                    ((Dictionary<string, object>)share.Data)["id"] = item.Code;
                    messageManager.SendMessage(share);
                }
                item.ShareQueue.Clear();
            }
            // Runs in both cases, so a failure does not stall the queue.
            DispatchNextUpload();
        }

        /// <summary>
        /// One upload less is left on a free plan.
        /// </summary>
        private static void UpdateUploadsAvailable()
        {
            if (JSHelperFuncs.ShouldEnforceUploadsLimit())
            {
                // Example: 1 left becomes 0, and 0 stays 0.
                UserSettings.Default.UploadsAvailable = Math.Max(0, UserSettings.Default.UploadsAvailable - 1);
                UserData.SaveSettings(JSSettingsType.Account, false);
            }
        }

        /// <summary>
        /// What follows an upload: its action (or the UploadAction setting) copies the share or
        /// direct link or opens the item, the browser opens when the user asked for it, and the
        /// ...AndDelete actions delete the file (the ...TempFile one only from the temp folder).
        /// </summary>
        private void DoPostUploadAction(JSItem item)
        {
            // Default takes the action stored in the UploadAction setting.
            var action = item.PostUploadAction == JSPostUploadAction.Default ? (JSPostUploadAction)Settings.Default.UploadAction : item.PostUploadAction;
            if (action == JSPostUploadAction.GetRawFileLink || action == JSPostUploadAction.GetRawFileLinkAndDelete)
            {
                CopyToClipboard(item.DownloadURL, JSNotifyMessageNames.LinkCopied);
            }
            else if (action == JSPostUploadAction.Open)
            {
                WebAPI.OpenUrlInBrowser(item.ShareURL);
            }
            else if (action == JSPostUploadAction.GenShareableLink || action == JSPostUploadAction.GenShareableLinkAndDelete
                || action == JSPostUploadAction.GenShareableLinkAndDeleteTempFile)
            {
                CopyToClipboard(item.ShareURL, JSNotifyMessageNames.LinkCopied);
            }
            else
            {
                // Any other action shows the upload-complete notice with the file name.
                ShowNotification(Named(JSNotifyMessageNames.UploadComplete, FileName(item)), Info);
            }
            // The browser setting opens the share link too, unless the Open action has already
            // done so.
            if (Settings.Default.OpenBrowserAfterUpload && action != JSPostUploadAction.Open && !string.IsNullOrEmpty(item.ShareURL))
            {
                WebAPI.OpenUrlInBrowser(item.ShareURL);
            }

            // The temp-file variant deletes only a file whose full path starts with the temp
            // folder, compared without regard to case.
            bool delete = action == JSPostUploadAction.GenShareableLinkAndDelete || action == JSPostUploadAction.GetRawFileLinkAndDelete
                || (action == JSPostUploadAction.GenShareableLinkAndDeleteTempFile && item.FilePath != null
                    && Path.GetFullPath(item.FilePath).StartsWith(JSPaths.GetTempFolder(), StringComparison.OrdinalIgnoreCase));
            // Links have no file; a folder is deleted with its contents; any failure is only
            // logged.
            if (delete && item.UploadType != JSUploadType.JSUploadTypeLink && !string.IsNullOrEmpty(item.FilePath))
            {
                try
                {
                    if (Directory.Exists(item.FilePath))
                    {
                        Directory.Delete(item.FilePath, true);
                    }
                    else
                    {
                        File.Delete(item.FilePath);
                    }
                }
                catch (Exception e)
                {
                    JSLog.Log("JSController > Uploaded file not deleted: " + e.Message, JSLog.LogType.Info);
                }
            }
        }

        #endregion

        #region downloads and preferences

        /// <summary>
        /// Runs a download with the DownloadingFile state and its notices; true when it worked.
        /// </summary>
        private bool Download(JSItem item, string location, Func<bool> download, bool notify)
        {
            // The flag brackets the blocking download, and a failure is always announced, even
            // when notify is false.
            UpdateAppState(JSApplicationState.DownloadingFile, toUpdate: true);
            if (notify)
            {
                ShowNotification(Named(JSNotifyMessageNames.DownloadStarting, Path.GetFileName(location)), Info);
            }
            bool downloaded = download();
            UpdateAppState(JSApplicationState.DownloadingFile, toUpdate: false);
            if (!downloaded)
            {
                ShowNotification(Named(JSNotifyMessageNames.DownloadFailed, Path.GetFileName(location)), Error);
            }
            else if (notify)
            {
                ShowNotification(Named(JSNotifyMessageNames.DownloadComplete, Path.GetFileName(location)), Info);
            }
            return downloaded;
        }

        /// <summary>
        /// A streamed recording: its playlist's init segment and media segments, written one after
        /// another, make one fragmented MP4 file.
        /// </summary>
        private bool DownloadHLS(JSItem item, string location)
        {
            // The playlist is read into memory, split into lines and trimmed, so \r\n endings work
            // as well.
            var manifest = new MemoryStream();
            if (!WebAPI.DownloadFile(manifest, item.DownloadURL))
            {
                return false;
            }
            var baseUri = new Uri(item.DownloadURL);
            var parts = new List<string>();
            foreach (string line in System.Text.Encoding.UTF8.GetString(manifest.ToArray()).Split('\n').Select(l => l.Trim()))
            {
                if (line.StartsWith("#EXT-X-MAP:"))
                {
                    int start = line.IndexOf("URI=\"") + 5;
                    // The init segment named by #EXT-X-MAP goes first. Example: lines
                    // "#EXT-X-MAP:URI=\"init.mp4\"", "seg1.m4s" and "seg2.m4s" give init.mp4,
                    // seg1.m4s, seg2.m4s.
                    parts.Insert(0, line.Substring(start, line.IndexOf('"', start) - start));
                }
                else if (line.Length > 0 && !line.StartsWith("#"))
                {
                    // Every other non-empty line that is not a tag is a segment, kept in playlist
                    // order.
                    parts.Add(line);
                }
            }
            try
            {
                // The target folder is made if missing.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(location)));
                using (FileStream output = File.Create(location))
                {
                    for (int i = 0; i < parts.Count; i++)
                    {
                        messageManager.SendMessage(new JSMessage(JSMessageNames.UpdateDownloadStatus,
                            "Downloading " + item.Name + ".mp4 (" + (i + 1) + " of " + parts.Count + ")..."));
                        // Each part is resolved against the playlist's own URL, so a bare
                        // "seg1.m4s" comes from the playlist's folder, and is appended to the same
                        // file stream.
                        if (!WebAPI.DownloadFile(output, new Uri(baseUri, parts[i]).ToString()))
                        {
                            throw new WebException("Part " + (i + 1) + " was not downloaded.");
                        }
                    }
                }
                // A playlist with no parts counts as a failed download.
                return parts.Count > 0;
            }
            catch (Exception e)
            {
                JSLog.Log("JSController > HLS download failed: " + e.Message, JSLog.LogType.Exception);
                // A part that fails ends the download, and the partial file is deleted.
                File.Delete(location);
                return false;
            }
        }

        /// <summary>
        /// Opens the editor at once, waiting for the image, downloads the image to the temp folder
        /// and hands it to the editor.
        /// </summary>
        private void DownloadAndAnnotate(JSItem item)
        {
            if (!JSHelperFuncs.CheckDownloadAllowed())
            {
                return;
            }
            // The item's name is made valid for a file name, and the file goes in the temp folder.
            string path = Path.Combine(JSPaths.GetTempFolder(), JSHelperFuncs.GetValidName(item.Name) + "." + item.FileExt);
            // The editor opens first with Downloading true; a second message, sent only when the
            // download works, tells it the file is ready.
            messageManager.SendMessage(new JSMessage(JSMessageNames.AnnotateImage,
                new Dictionary<string, object> { { "JSItem", item }, { "Filepath", path }, { "Downloading", true } }));
            if (Download(item, path, () => WebAPI.DownloadFile(item.DownloadURL, path), notify: false))
            {
                messageManager.SendMessage(new JSMessage(JSMessageNames.AnnotateImage,
                    new Dictionary<string, object> { { "JSItem", item }, { "Filepath", path }, { "Downloading", false }, { "ReOpen", false } }));
            }
        }

        /// <summary>
        /// Starts the app (minimized) when the user signs in to Windows, or not.
        /// </summary>
        private static void SetLaunchAtStartup(bool launch)
        {
            // CreateSubKey opens the current user's Run key, making it if missing.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The entry assembly is null in some hosts; the executing assembly's location is
                // used then.
                string exe = (System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).Location;
                if (launch)
                {
                    // The path is quoted so a folder with spaces stays one argument, followed by
                    // /minimized.
                    run.SetValue("Dalriria", "\"" + exe + "\" /minimized");
                }
                else if (run.GetValue("Dalriria") != null)
                {
                    // DeleteValue throws for a value that is not there, hence the check.
                    run.DeleteValue("Dalriria");
                }
            }
        }

        #endregion
    }
}
