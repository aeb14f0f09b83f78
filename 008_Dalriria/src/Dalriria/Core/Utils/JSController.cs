/*
 * Holds part of a controller that manages queued file uploads, loads file lists, checks API
 * responses and runs the login and sign-up flows. Every login path first calls an endpoint whose
 * JSON holds a one-time "code" under "data", then trades that code through WebAPI.GetAccessToken
 * for an "access_token", stores it and runs PerformPostLoginOperations. That step sets up rate
 * limiters, app state and a timer for loading lists, then replays messages held in
 * _postLoginQueue. The shared _isServerReachable flag decides up front whether any network call is
 * tried, and results reach the rest of the app as JSMessage objects sent through messageManager.
 * Uploads leave two per-scope queues one item per call, with the personal queue served before the
 * team queue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Dalriria.Core.Helpers;
using Dalriria.Core.Lib.StreamingUpload;
using Dalriria.Core.Messenger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sentry.Protocol;
using static System.Windows.Forms.ToolTipIcon;
using Timer = System.Timers.Timer;

namespace Dalriria.Core.Utils
{
    public partial class JSController : IMessageListener, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Chooses the team or the personal file list, so callers can handle either scope with one
        /// code path.
        /// </summary>
        private FileItemList getCurrentList(bool onTeamList)
        {
            return onTeamList ? _teamFileList : _personalFileList;
        }

        /// <summary>
        /// Both queues are checked because the item may sit in either scope; an item in neither is
        /// left alone, and one in both is removed from both.
        /// </summary>
        private void cancelFile(JSItem jsItem)
        {
            // check personal
            checkAndRemoveFromQueue(jsItem, _filesQueuedToUploadPersonal, _personalFileList);
            // check team
            checkAndRemoveFromQueue(jsItem, _filesQueuedToUploadTeam, _teamFileList);
        }

        /// <summary>
        /// Only an item still waiting in the queue is removed, so an upload that has already been
        /// dequeued is not affected. The queue changes at once on the calling thread, while removal
        /// from the displayed list is queued to the dispatcher thread with BeginInvoke and happens
        /// later.
        /// </summary>
        private void checkAndRemoveFromQueue(JSItem jsItem, List<JSItem> queue, FileItemList list)
        {
            if (queue.Contains(jsItem))
            {
                queue.Remove(jsItem);
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    list.Remove(jsItem); // remove from list too
                }));
            }
        }

        /// <summary>
        /// On the first call all four lists are requested; after that only the list named by
        /// UserSettings.Default.ListSelected is fetched. The method blocks on the combined task
        /// before it updates sync, crash recovery and app state.
        /// </summary>
        private async void LoadFileList(bool toUpdate, int offset, bool initialCall = false)
        {
            var taskList = new List<Task>();
            
            if (initialCall || UserSettings.Default.ListSelected.Equals("Personal"))
            {
                taskList.Add(GetPersonalBucketList(toUpdate, offset, initialCall));
            }
            
            if (initialCall || UserSettings.Default.ListSelected.Equals("Team"))
            {
                taskList.Add(GetTeamBucketList(toUpdate, offset, initialCall));
            }

            if (initialCall || UserSettings.Default.ListSelected.Equals("Favorites"))
            {
                // The favorites request passes the loadOffset field rather than the offset
                // argument that the other three requests use.
                taskList.Add(GetFavoriteBucketList(toUpdate, loadOffset, initialCall));
            }
            
            if (initialCall || UserSettings.Default.ListSelected.Equals("Shared"))
            {
                taskList.Add(GetSharedBucketList(toUpdate, offset, initialCall));
            }

            // If ListSelected matches none of the four names, taskList is empty and WhenAll
            // returns a task that has already completed, so the success branch below still runs.
            Task whenAllTask = Task.WhenAll(taskList);


            try
            {
                // waiting to avoid possible UI and syncing issues
                whenAllTask.Wait();
            }
            catch {} // this is required to prevent an unhandled exception (aggregate exception) due to possible failure in task
            

            // After Wait returns or throws, the task is RanToCompletion, Faulted or Canceled; a
            // canceled task matches neither branch and only reaches the final state update.
            if (whenAllTask.Status == TaskStatus.RanToCompletion)
            {
                Console.WriteLine("!!!!! List fetching completed.");
                // Cache sync starts only once every requested list has loaded without error.
                JSTempCache.InitiateSync();

                // _hasRunCrashRecovery limits recovery of crashed streaming recordings to the
                // first successful load of this instance; failed loads do not set the flag, so a
                // later success can still trigger it.
                if (!_hasRunCrashRecovery)
                {
                    _hasRunCrashRecovery = true;
                    StreamingUploadCrashRecovery.RecoverCrashedRecordings();
                }

            }
            else if (whenAllTask.Status == TaskStatus.Faulted)
            {
                Console.WriteLine("!!!!! List fetching failed.");
            }

            // Runs on success, failure and cancellation alike, so the Processing state is always
            // changed once loading ends.
            UpdateAppState(JSApplicationState.Processing, toUpdate: false);
        }

        /// <summary>
        /// Each call starts at most one upload. The team queue is looked at only when the personal
        /// queue is empty, so personal items are always sent first.
        /// </summary>
        private void UploadQueuedFiles()
        {
            if (!uploadQueuedFilesFromList(_filesQueuedToUploadPersonal))
            {
                uploadQueuedFilesFromList(_filesQueuedToUploadTeam);
            }
        }

        /// <summary>
        /// Takes the oldest item (index 0) off the list and marks its Code as "processing". It then
        /// hands the item off through a FilesReadyToUpload message. Returns false, with no state
        /// change, when the list is empty, which lets the caller move on to the next queue.
        /// </summary>
        private bool uploadQueuedFilesFromList(List<JSItem> list)
        {
            if (list.Count > 0)
            {
                UpdateAppState(JSApplicationState.Uploading, toUpdate: true);
                JSItem jsItem = list[0];
                list.RemoveAt(0);

                jsItem.Code = "processing";
                messageManager.SendMessage(new JSMessage(JSMessageNames.FilesReadyToUpload, jsItem));
                
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows a ServerUnreachable warning notification; the reachability, login and API-response
        /// code below all reuse it.
        /// </summary>
        private void SentServerUnreachableMessage()
        {
            messageManager.SendMessage(new JSMessage(JSMessageNames.ShowNotification,
                new JSNotifyMessage(JSNotifyMessageNames.ServerUnreachable, Warning)));
        }
        
        /// <summary>
        /// Relies on the cached _isServerReachable flag and does not probe the network itself. When
        /// reachable, the Internet state is set before doWork runs; otherwise the user is warned
        /// and the optional cantWork fallback runs instead.
        /// </summary>
        private void HandleServerReachable(doWorkDelegate doWork, doWorkDelegate cantWork = null)
        {
            if (_isServerReachable)
            {
                UpdateAppState(JSApplicationState.Internet, toUpdate: true);
                doWork();
            }
            else
            {
                SentServerUnreachableMessage();
                if (cantWork != null)
                {
                    cantWork();
                }
            }
        }

        /// <summary>
        /// Unlike the sync version, it changes no app state and takes no fallback, so an
        /// unreachable server only produces the notification.
        /// </summary>
        private async Task HandleServerReachableAsync(Func<Task> doWork)
        {
            if (_isServerReachable)
            {
                await doWork();
            }
            else
            {
                SentServerUnreachableMessage();
            }
        }

        /// <summary>
        /// When recheck is set and the first call returns 417, the call runs a second time and its
        /// response goes through the handlers below.
        /// </summary>
        private void HandleApiResponse(bool recheck, callDelegate call, doWorkWithResponseDelegate afterCall, doWorkDelegate afterCallFailed = null)
        {
            // call runs synchronously here, and runs a second time only for a 417 on the first
            // try.
            JSWebApiResponse webApiResponse = call();

            if (recheck && webApiResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
            {
                // retry
                webApiResponse = call();
            }

            // Only 200 counts as success. A 417 that remains after the optional retry is treated
            // as an unreachable server, not as an error code.
            if (webApiResponse.HttpStatusCode == HttpStatusCode.OK)
            {
                afterCall(webApiResponse);
            }
            else if (webApiResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
            {
                JSLog.Log("API Response Code: " + webApiResponse.HttpStatusCode.ToString(), JSLog.LogType.Info);
                SentServerUnreachableMessage();
            }
            else if (webApiResponse.HttpStatusCode == HttpStatusCode.BadRequest || webApiResponse.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                JSLog.Log("API Response Code: " + webApiResponse.HttpStatusCode.ToString(), JSLog.LogType.Info);
                PerformUserLogOut(false);
            }
            else if (webApiResponse.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                JSLog.Log("API Response Code: " + webApiResponse.HttpStatusCode.ToString(), JSLog.LogType.Info);
                messageManager.SendMessage(new JSMessage(JSMessageNames.LoginResult, JSErrorCodes.FAILURE));
                PerformUserLogOut(false);
            }
            else
            {
                JSLog.Log("API Response Code: " + webApiResponse.HttpStatusCode.ToString(), JSLog.LogType.Info);
                // All other codes go to the general handler, and only this branch calls
                // afterCallFailed, so the fallback does not run for 417, 400, 401 or 403.
                HandleHttpStatusCode(webApiResponse.HttpStatusCode);
                if (afterCallFailed != null)
                {
                    afterCallFailed();
                }
            }
        }

        /// <summary>
        /// As in the sync version, a retried response flows on through the checks below. Unlike it,
        /// 400 and 403 go to HandleHttpStatusCode instead of logging the user out.
        /// </summary>
        private async Task HandleApiResponseAsync(bool recheck, callDelegate call, doWorkWithResponseAsyncDelegate afterCall)
        {
            // The order of checks differs from the sync version, but each code still reaches
            // exactly one branch because the conditions do not overlap.
            JSWebApiResponse webApiResponse = call();
            
            if (recheck && webApiResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
            {
                // retry
                webApiResponse = call();
            }

            if (webApiResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
            {
                SentServerUnreachableMessage();
            }
            else if (webApiResponse.HttpStatusCode == HttpStatusCode.OK)
            {
                // afterCall is awaited, so any exception it throws reaches the caller of this
                // method.
                await afterCall(webApiResponse);
            }
            else if (webApiResponse.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                messageManager.SendMessage(new JSMessage(JSMessageNames.LoginResult, JSErrorCodes.FAILURE));
                PerformUserLogOut(false);
            }
            else
            {
                HandleHttpStatusCode(webApiResponse.HttpStatusCode);
            }
        }

        /// <summary>
        /// Returns true only when both the login call and the token exchange return 200 and
        /// post-login setup has run; every other path returns false after reporting through
        /// messages. Failures are reported as SignUpResult, not LoginResult.
        /// </summary>
        private bool PerformGoogleLogin(string id_token)
        {
            if (_isServerReachable)
            {
                JSWebApiResponse webApiResponse = WebAPI.PerformGoogleLogin(id_token);

                // handle Login Response
                if (webApiResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
                {
                    messageManager.SendMessage(new JSMessage(JSMessageNames.SignUpResult, JSErrorCodes.FAILURE));
                }
                else if (webApiResponse.HttpStatusCode == HttpStatusCode.OK)
                {
                    // The "data" object from the first response is turned into a string dictionary
                    // and its "code" entry is exchanged for a token. Each value under "data" is
                    // converted to string, so a nested object or array there would make the
                    // conversion throw.
                    JSWebApiResponse webApiInnerResponse = WebAPI.GetAccessToken(
                        ((JObject) JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiResponse.Json)["data"])
                            .ToDictionary(pair => pair.Key, pair => (string) pair.Value)["code"]);

                    if (webApiInnerResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
                    {
                        messageManager.SendMessage(new JSMessage(JSMessageNames.SignUpResult, JSErrorCodes.FAILURE));
                    }
                    else
                    {
                        // save user data
                        if (webApiInnerResponse.HttpStatusCode == HttpStatusCode.OK)
                        {
                            // The token is stored before PerformPostLoginOperations, which needs
                            // an authenticated session for the calls it starts.
                            UserData.SetAccessToken(
                                ((JObject) JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiInnerResponse.Json)["data"])
                                    .ToDictionary(pair => pair.Key, pair => (string) pair.Value)["access_token"]);
                          
                            PerformPostLoginOperations();
                            return true;
                        }

                        // handle other http error codes
                        HandleHttpStatusCode(webApiInnerResponse.HttpStatusCode);
                    }
                }
                else if (webApiResponse.HttpStatusCode == HttpStatusCode.Unauthorized)
                {
                    // For 401 the body carries an "errors" array, and the "message" of its first
                    // entry is passed to the UI with the failure.
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiResponse.Json)["errors"] as JArray;
                    var error = errors.First; // signup only returns one error at a time
                    messageManager.SendMessage(new JSMessage(JSMessageNames.SignUpResult, JSErrorCodes.FAILURE, (string) error["message"]));
                }
                else
                {
                    // handle other http error codes
                    HandleHttpStatusCode(webApiResponse.HttpStatusCode);
                }
            }
            else
            {
                // On an unreachable server the warning is shown and the UI goes back to the login
                // control, so the user is not left on another screen.
                JSLog.Log("CheckConnectivity failed - PerformGoogleLogin", JSLog.LogType.Info);
                messageManager.SendMessage(new JSMessage(JSMessageNames.ShowNotification,
                    new JSNotifyMessage(JSNotifyMessageNames.ServerUnreachable, Warning)));
                messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl,
                    SYVAVOControlNames.UIControlLogin));
            }

            return false;
        }

        /// <summary>
        /// Takes the same path as PerformGoogleLogin, with the same response handling and return
        /// value; only the first call differs, since it sends the given JSON object through
        /// WebAPI.PerformOAuthLogin.
        /// </summary>
        private bool PerformOAuthLogin(JObject json)
        {
            if (_isServerReachable)
            {
                JSWebApiResponse webApiResponse = WebAPI.PerformOAuthLogin(json);

                // handle Login Response
                if (webApiResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
                {
                    messageManager.SendMessage(new JSMessage(JSMessageNames.SignUpResult, JSErrorCodes.FAILURE));
                }
                else if (webApiResponse.HttpStatusCode == HttpStatusCode.OK)
                {
                    JSWebApiResponse webApiInnerResponse = WebAPI.GetAccessToken(
                        ((JObject) JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiResponse.Json)["data"])
                            .ToDictionary(pair => pair.Key, pair => (string) pair.Value)["code"]);

                    if (webApiInnerResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
                    {
                        messageManager.SendMessage(new JSMessage(JSMessageNames.SignUpResult, JSErrorCodes.FAILURE));
                    }
                    else
                    {
                        // save user data
                        if (webApiInnerResponse.HttpStatusCode == HttpStatusCode.OK)
                        {
                            UserData.SetAccessToken(
                                ((JObject) JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiInnerResponse.Json)["data"])
                                    .ToDictionary(pair => pair.Key, pair => (string) pair.Value)["access_token"]);
                          
                            PerformPostLoginOperations();
                            return true;
                        }

                        // handle other http error codes
                        HandleHttpStatusCode(webApiInnerResponse.HttpStatusCode);
                    }
                }
                else if (webApiResponse.HttpStatusCode == HttpStatusCode.Unauthorized)
                {
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiResponse.Json)["errors"] as JArray;
                    var error = errors.First; // signup only returns one error at a time
                    messageManager.SendMessage(new JSMessage(JSMessageNames.SignUpResult, JSErrorCodes.FAILURE, (string) error["message"]));
                }
                else
                {
                    // handle other http error codes
                    HandleHttpStatusCode(webApiResponse.HttpStatusCode);
                }
            }
            else
            {
                JSLog.Log("CheckConnectivity failed - PerformOAuthLogin", JSLog.LogType.Info);
                messageManager.SendMessage(new JSMessage(JSMessageNames.ShowNotification,
                    new JSNotifyMessage(JSNotifyMessageNames.ServerUnreachable, Warning)));
                messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl,
                    SYVAVOControlNames.UIControlLogin));
            }

            return false;
        }

        /// <summary>
        /// Uses the same code-to-token exchange as the other login flows, so a successful sign-up
        /// leaves the user signed in at once. Its failures are reported as SignUpResult.
        /// </summary>
        private bool PerformSignUp(string first_name, string last_name, string email, string password)
        {
            if (_isServerReachable)
            {
                JSWebApiResponse webApiResponse = WebAPI.PerformUserSignUp(first_name, last_name, email, password);

                // handle Login Response
                if (webApiResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
                {
                    messageManager.SendMessage(new JSMessage(JSMessageNames.SignUpResult, JSErrorCodes.FAILURE));
                }
                else if (webApiResponse.HttpStatusCode == HttpStatusCode.OK)
                {
                    JSWebApiResponse webApiInnerResponse = WebAPI.GetAccessToken(
                        ((JObject) JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiResponse.Json)["data"])
                            .ToDictionary(pair => pair.Key, pair => (string) pair.Value)["code"]);

                    if (webApiInnerResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
                    {
                        messageManager.SendMessage(new JSMessage(JSMessageNames.SignUpResult, JSErrorCodes.FAILURE));
                    }
                    else
                    {
                        // save user data
                        if (webApiInnerResponse.HttpStatusCode == HttpStatusCode.OK)
                        {
                            UserData.SetAccessToken(
                                ((JObject) JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiInnerResponse.Json)["data"])
                                    .ToDictionary(pair => pair.Key, pair => (string) pair.Value)["access_token"]);
                        
                            PerformPostLoginOperations();
                            return true;
                        }

                        // handle other http error codes
                        HandleHttpStatusCode(webApiInnerResponse.HttpStatusCode);
                    }
                }
                else if (webApiResponse.HttpStatusCode == HttpStatusCode.Unauthorized)
                {
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiResponse.Json)["errors"] as JArray;
                    var error = errors.First; // signup only returns one error at a time
                    messageManager.SendMessage(new JSMessage(JSMessageNames.SignUpResult, JSErrorCodes.FAILURE, (string) error["message"]));
                }
                else
                {
                    // handle other http error codes
                    HandleHttpStatusCode(webApiResponse.HttpStatusCode);
                }
            }
            else
            {
                JSLog.Log("CheckConnectivity failed - PerformSignup", JSLog.LogType.Info);
                messageManager.SendMessage(new JSMessage(JSMessageNames.ShowNotification,
                    new JSNotifyMessage(JSNotifyMessageNames.ServerUnreachable, Warning)));
                messageManager.SendMessage(
                    new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlLogin));
            }

            return false;
        }

        /// <summary>
        /// The loader control is shown before anything else, and each outcome then sends a result
        /// or switches back to the login control. Failures here are reported as LoginResult, not
        /// SignUpResult.
        /// </summary>
        private bool PerformLogin(String userName, String password)
        {
            messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlLoader));
            JSWebApiResponse webApiResponse = null;

            try
            {
                if (_isServerReachable)
                {
                    // webApiResponse is declared outside the try block so the catch block below
                    // can include it in its message; it is reassigned to the token response later.
                    webApiResponse = WebAPI.PerformUserLogin(userName, password);

                    // handle Login Response
                    if (webApiResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
                    {
                        messageManager.SendMessage(new JSMessage(JSMessageNames.LoginResult,
                            JSErrorCodes.FAILURE));
                    }
                    else if (webApiResponse.HttpStatusCode == HttpStatusCode.OK)
                    {
                        webApiResponse = WebAPI.GetAccessToken(
                            ((JObject) JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiResponse.Json)["data"])
                                .ToDictionary(pair => pair.Key, pair => (string) pair.Value)["code"]);
                        if (webApiResponse.HttpStatusCode == HttpStatusCode.ExpectationFailed)
                        {
                            messageManager.SendMessage(new JSMessage(JSMessageNames.LoginResult,
                                JSErrorCodes.FAILURE));
                        }
                        else
                        {
                            // save user data
                            if (webApiResponse.HttpStatusCode == HttpStatusCode.OK)
                            {
                                // On success LoginResult SUCCESS is sent here and again inside
                                // PerformPostLoginOperations.
                                UserData.SetAccessToken(
                                    ((JObject) JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiResponse.Json)["data"])
                                        .ToDictionary(pair => pair.Key, pair => (string) pair.Value)["access_token"]);
                                messageManager.SendMessage(new JSMessage(JSMessageNames.LoginResult,
                                    JSErrorCodes.SUCCESS));
                                PerformPostLoginOperations();
                                return true;
                            }

                            // The token exchange returned a code other than 200 or 417: the UI
                            // gets a failure result and the code also goes to the general handler.
                            messageManager.SendMessage(new JSMessage(JSMessageNames.LoginResult, JSErrorCodes.FAILURE));
                            HandleHttpStatusCode(webApiResponse.HttpStatusCode);
                        }
                    }
                    else if (webApiResponse.HttpStatusCode == HttpStatusCode.Unauthorized)
                    {
                        var errors = JsonConvert.DeserializeObject<Dictionary<string, object>>(webApiResponse.Json)["errors"] as JArray;
                        var error = errors.First; // signin only returns one error at a time
                        messageManager.SendMessage(new JSMessage(JSMessageNames.LoginResult, JSErrorCodes.FAILURE, (string) error["message"]));
                    }
                    else
                    {
                        HandleHttpStatusCode(webApiResponse.HttpStatusCode);
                    }
                }
                else
                {
                    JSLog.Log("CheckConnectivity failed - PerformLogin", JSLog.LogType.Info);
                    messageManager.SendMessage(new JSMessage(JSMessageNames.ShowNotification,
                        new JSNotifyMessage(JSNotifyMessageNames.ServerUnreachable, Warning)));
                    messageManager.SendMessage(new JSMessage(JSMessageNames.UIShowControl,
                        SYVAVOControlNames.UIControlLogin));
                }
            }
            catch (Exception exception)
            {
                // Any exception inside the try is rethrown with the user name and the current
                // response and status code in its message. The new exception's inner exception is
                // the caught exception's InnerException, not the caught exception itself, which
                // appears only through its Message text.
                throw new Exception("userName: " + userName + " apiResponse : " + webApiResponse + " message : " +
                                    exception.Message + " apiResponse.HttpStatusCode : " +
                                    webApiResponse?.HttpStatusCode, exception.InnerException);
            }

            return false;
        }

        private void PerformPostLoginOperations()
        {
            // Proxy settings are read first, so the requests that follow can use them.
            JSHelperFuncs.GetProxySettings();
            
            messageManager.SendMessage(new JSMessage(JSMessageNames.LoginResult, JSErrorCodes.SUCCESS));

            // New limiter instances are created on every login, so limits counted during an
            // earlier session are not carried over.
            rateLimiter = new RateLimiter(10, 2, TimeSpan.FromMinutes(3));
            rateLimiterExtended = new RateLimiter(50, 2, TimeSpan.FromHours(1));
            GetUserInformation();

            JSLog.Log("Performing post login operations");

            // These four state updates run in a fixed order on each login.
            UpdateAppState(JSApplicationState.Processing, toUpdate: true);
            UpdateAppState(JSApplicationState.Connecting, toUpdate: false);
            UpdateAppState(JSApplicationState.Ready, toUpdate: true);
            UpdateAppState(JSApplicationState.Login, toUpdate: true);

            // List loading is started through the timer here and not with a direct call.
            LoadListWithTimer(false);

            // The loop runs once for each item in the queue as it stands here, so it empties the
            // queue and dequeues messages in the order they were added. Example: with three queued
            // messages, i goes 2, 1, 0, and the first one queued is sent first.
            for (int i = _postLoginQueue.Count - 1; i >= 0; i--)
            {
                var message = _postLoginQueue.Dequeue();
                messageManager.SendMessage(message);
            }

            // Shortcut registration runs on a separate task, so this method returns without
            // waiting for it.
            Task.Factory.StartNew(RegisterShortcuts);
        }

        /// <summary>
        /// Any previous timer is disposed first, so repeated calls leave no more than one live
        /// timer. The null check lets a new timer be created only once that disposal has cleared
        /// the field.
        /// </summary>
        private void LoadListWithTimer(bool toUpdate)
        {
            LoadListTimerDispose();

            if (loadListTimer == null)
            {
                // The toUpdate flag is stored in a field so that the timer's Elapsed handler can
                // read it later.
                listToUpdate = toUpdate;
                // each 2 seconds interval, faster initial login. (changed to x2)
                loadListTimer = new Timer {Interval = 1000 * loadListIntervalAttempt * 2};
                loadListTimer.Elapsed += LoadListTimer_Elapsed;
                loadListTimer.Start();
            }
        }
    }
}
