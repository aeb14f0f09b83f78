using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Dalriria;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Dalriria.MouseHookLibrary;
using Dalriria.ShellExtension.Helpers;
using Dalriria.UI;
using Dalriria.UI.UIHelper;
using Microsoft.Win32;
using WpfApp = Dalriria.App;
using FormsApp = System.Windows.Forms.Application;
using DalririaSettings = Dalriria.Core.Settings;

namespace Dalriria
{
    /// <summary>
    /// Holds the static entry point and the helpers it calls. All state is local to Main, except
    /// the updater, which the session-ending handler also needs.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Static so that SystemEvents_SessionEnding can reach the updater Main creates. It stays
        /// null in a process that hands off to a running instance, and until Main assigns it.
        /// </summary>
        private static JSUpdater updater;

        [STAThread]
        static void Main(string[] args)
        {
            // Every launch of the app opens a mutex with this name. Whichever process owns it is
            // the primary instance.
            string appMutexName = @"Dalriria.WindowsApp.Mutex.Lock";

            // Sets the working directory to the executable's folder, converting the CodeBase URI
            // to a local path first, so relative paths used later resolve there. UploadFromCL also
            // roots relative file arguments against this directory.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath));
            // Runs before the single-instance check, so every launch rewrites the registration
            // with the path of the executable that is currently running.
            RegisterUriScheme();
            // Also runs before the mutex check, so it happens in processes that only forward their
            // arguments and exit too.
            JSTempCache.RemoveTempFiles(-2);
            // DEV_MODE is recognised only as the first argument.
            if (args.Length > 0 && args[0].Equals("DEV_MODE"))
                JSHelperFuncs.DEV_MODE = true;

            var version = Assembly.GetEntryAssembly().GetName().Version;
            var versionString = $"Version: {version.Major}.{version.Minor}.{version.Build}{(version.Revision > 0 ? $".{version.Revision}" : "")}";
            JSLog.Log("Launching Dalriria " + versionString);
            JSLog.Log("Launch Arguments: " + (args.Length > 0 ? (args[0].StartsWith("dalriria://") && args[0].IndexOf('?') >= 0 ? args[0].Substring(0, args[0].IndexOf('?')) : args[0]) : ""));

            // initiallyOwned is false, so creating the mutex takes no ownership; ownership comes
            // only from WaitOne below. The using block closes the handle in every case.
            using (Mutex mutex = new Mutex(false, appMutexName))
            {
                // Starts as true so that the finally block releases the mutex when WaitOne throws
                // AbandonedMutexException, because ownership is still granted in that case. It is
                // set to false only when another process holds the mutex.
                bool hasHandle = true;
                // These are declared outside the try so the finally block can dispose whichever
                // ones were created. Any still null at that point are skipped.
                NotifyManager notifyManager = null;
                MessageManager msgManager = null;
                ShortcutManager shortcutManager = null;
                JSController controller = null;
                UploadManager uploadManager = null;
                SnapshotManager snapshotManager = null;
                CaptureApplicationManager appSnapshotManager = null;
                SYVAVOManager uiManager = null;
                SYVAVOUploaderHelper uploadHelper = null;
                JSClipboardManager clipManager = null;
                JSShellManager shellManager = null;

                // Subscribed before the instance check, so the handler is attached in forwarding
                // processes as well.
                SystemEvents.SessionEnding += SystemEvents_SessionEnding;

                try
                {
                    try
                    {
                        // Waits only 10 ms. If another live process owns the mutex, this launch
                        // forwards its arguments to that process and returns without building any
                        // UI.
                        if (!mutex.WaitOne(TimeSpan.FromMilliseconds(10), false))
                        {
                            // Cleared so the finally block neither releases a mutex this process
                            // does not own nor disposes anything.
                            hasHandle = false;
                            if (args.Length > 0)
                            {
                                string oAuthToken = null;
                                string annotateParam = null;
                                if (args.Length > 0 && args[0].Contains("dalriria://annotate/"))
                                {
                                    annotateParam = ProcessAnnotate(args[0]);
                                }
                                else if (args.Length > 0 && args[0].StartsWith("dalriria://"))
                                {
                                    oAuthToken = ProcessOAuth(args[0]);
                                }
                                if (oAuthToken != null)
                                    OAuthFromCL(oAuthToken);
                                else if (annotateParam != null)
                                    AnnotateFromCL(annotateParam);
                                else
                                    UploadFromCL(args);
                            }
                            else
                            {
                                // A launch with no arguments only asks the running instance to
                                // wake up.
                                WakeUpFromCL();
                            }
                            // The return still runs the finally block. hasHandle is false here, so
                            // nothing is released or disposed.
                            return;
                        }
                    }
                    catch (AbandonedMutexException)
                    {

                    }

                    // The WPF Application object is created before settings are checked and before
                    // any manager is built. Its Run call further down starts the UI loop that all
                    // of them share.
                    WpfApp wpfApp = new WpfApp();
                    wpfApp.Exit += Application_Exit;

                    // Can restart the process and kill this one when a settings file fails to
                    // load, so it must run before any manager reads settings.
                    CheckAppSettings();
                    // Runs on every primary launch, after any restored settings have been applied.
                    // The workspace selection and the limits below are overwritten each time,
                    // whatever was saved before.
                    ResetUserSettings();

                    uiManager = SYVAVOManager.Create();

                    // One shared broker. Every listener below is added to it after its ListenTo
                    // list is assigned, and messages sent later through SendMessage are matched
                    // against those lists.
                    msgManager = MessageManager.Shared;

                    // The shortcut manager is the only listener here that is also registered for
                    // synchronous messages. It answers CanRegisterShortcut through that path.
                    shortcutManager = new ShortcutManager();
                    shortcutManager.ListenTo = new string[] { JSMessageNames.RegisterShortcut, JSMessageNames.PrintScreenShortcut, JSMessageNames.UnregisterShortcut };
                    shortcutManager.SynchronousListenTo = new string[] { JSSynchronousMessageNames.CanRegisterShortcut };
                    msgManager.AddMessageListener(shortcutManager);
                    msgManager.AddSynchronusMessageListener(shortcutManager);

                    controller = new JSController();
                    uploadManager = new UploadManager();
                    snapshotManager = new SnapshotManager();
                    clipManager = new JSClipboardManager();
                    updater = new JSUpdater();
                    shellManager = new JSShellManager();
                    uploadHelper = new SYVAVOUploaderHelper();
                    appSnapshotManager = new CaptureApplicationManager();

                    // The controller takes the largest list, covering login and sign-up, upload
                    // lifecycle, file actions, recording toggles, cache downloads and list
                    // loading. Several names here also appear in the uiManager list, such as
                    // SendShare, SetLaunchAtStartup and the Toggle entries.
                    controller.ListenTo = new string[]{JSMessageNames.InitApplication,
                                                 JSMessageNames.LoginUser,
                                                 JSMessageNames.SignUpUser,
                                                 JSMessageNames.SignUpUserSSO,
                                                 JSMessageNames.SignUpUserGoogle,
                                                 JSMessageNames.SignUpUserMicrosoft,
                                                 JSMessageNames.SignUpUserApple,
                                                 JSMessageNames.SigninUserByEmail,
                                                 JSMessageNames.SignupUserByEmail,
                                                 JSMessageNames.UploadComplete,
                                                 JSMessageNames.CopyEmbedCode,
                                                 JSMessageNames.CopyEmbedThumb,
                                                 JSMessageNames.CopyLink,
                                                 JSMessageNames.DeleteFile,
                                                 JSMessageNames.ToggleFavoriteFile,
                                                 JSMessageNames.CopyDirectLink,
                                                 JSMessageNames.FilesReceivedForUpload,
                                                 JSMessageNames.SendShare,
                                                 JSMessageNames.LogOutUser,
                                                 JSMessageNames.SetLaunchAtStartup,
                                                 JSMessageNames.ToggleNoiseCancellation,
                                                 JSMessageNames.ToggleMonoRecording,
                                                 JSMessageNames.ToggleGifOptimization,
                                                 JSMessageNames.TogglePreserveRecordingPosition,
                                                 JSMessageNames.ToggleHideFullScreenRecordingControls,
                                                 JSMessageNames.ToggleShowRecordingCountdown,
                                                 JSMessageNames.ToggleUseSystemAudio,
                                                 JSMessageNames.ToggleOpenBrowserAfterUpload,
                                                 JSMessageNames.UploadReadyAction,
                                                 JSMessageNames.UploadFailed,
                                                 JSMessageNames.SetItemLockState,
                                                 JSMessageNames.SetItemSelfDestruct,
                                                 JSMessageNames.PostLoginQueue,
                                                 JSMessageNames.UploadCancelled,
                                                 JSMessageNames.SendFeedback,
                                                 JSMessageNames.TogglePrintScreen,
                                                 JSMessageNames.PostConnectivityQueue,
                                                 JSMessageNames.AuthenticateUser,
                                                 JSMessageNames.SetUrlShortener,
                                                 JSMessageNames.FilesQueuedToUpload,
                                                 JSMessageNames.CancelUpload,
                                                 JSMessageNames.UpdateViewerTheme,
                                                 JSMessageNames.UpdateFreeActions,
                                                 JSMessageNames.RenameFileFolder,
                                                 JSMessageNames.GetContactsSuggestion,
                                                 JSMessageNames.FileIsBeingProcessed,
                                                 JSMessageNames.FileFinishedProcess,
                                                 JSMessageNames.CancelGifProcess,
                                                 JSMessageNames.ReplaceItem,
                                                 JSMessageNames.GoogleOAuthResponse,
                                                 JSMessageNames.OAuthResponse,
                                                 JSMessageNames.DownloadFile,
                                                 JSMessageNames.DownloadHLSFile,
                                                 JSMessageNames.DownloadTempCache,
                                                 JSMessageNames.DownloadTourCache,
                                                 JSMessageNames.DownloadBackgroundImagesCache,
                                                 JSMessageNames.DownloadCameraBackgroundImagesCache,
                                                 JSMessageNames.DownloadFFmpeg,
                                                 JSMessageNames.RemoveTempCache,
                                                 JSMessageNames.CleanTempCache,
                                                 JSMessageNames.DownloadAndAnnotateImage,
                                                 JSMessageNames.GetItemDetailsDownloadAndAnnotateImage,
                                                 JSMessageNames.CloseApp,
                                                 JSMessageNames.SetCustomUserData,
                                                 JSMessageNames.Refresh,
                                                 JSMessageNames.ClearLists,
                                                 JSMessageNames.LoadList,
                                                 JSMessageNames.SendInvite,
                                                 JSMessageNames.ResendVerificationEmail,
                                                 JSMessageNames.RefreshUserInformationAndResendVerificationEmail,
                                                 JSMessageNames.ChangeEmail,
                                                 JSMessageNames.RefreshUserInformation,
                                                 JSMessageNames.LoadMoreOnList,
                                                 JSMessageNames.Search,
                                                 JSMessageNames.UpdateApplicationState,
                                                 JSMessageNames.UpdateApplicationStates,
                                                 JSMessageNames.ReConnectRealTime,
                                                 JSMessageNames.StreamingUploadItemCreated,
                                                 JSMessageNames.StreamingUploadQueued,
                                                 JSMessageNames.StreamingUploadCompleted,
                                                 JSMessageNames.StreamingUploadProgress,
                                                 JSMessageNames.UploadProgress
                      };
                    msgManager.AddMessageListener(controller);
                    // The onboarding controller is created inline and no reference to it is kept,
                    // so the finally block does not dispose it.
                    msgManager.AddMessageListener(new JSOnBoardController { ListenTo = new string[] { JSMessageNames.GetCustomUserData, JSMessageNames.OnBoardFunction } });

                    // ApplicationState appears in this list and in the snapshot, UI, upload
                    // helper, shell and tray lists. CancelUpload and ReplaceItem also appear in
                    // the controller's list.
                    uploadManager.ListenTo = new string[] { JSMessageNames.FilesReadyToUpload,
                                                      JSMessageNames.CancelUpload,
                                                      JSMessageNames.ApplicationState,
                                                      JSMessageNames.UploadFileAndDelete,
                                                      JSMessageNames.CancelReplaceDuplicate,
                                                      JSMessageNames.ReplaceItem,
                                                      JSMessageNames.DuplicateItem
                      };
                    msgManager.AddMessageListener(uploadManager);

                    snapshotManager.ListenTo = new string[] { JSMessageNames.CaptureScreenshot,
                                                        JSMessageNames.AutonameScreenshot,
                                                        JSMessageNames.CaptureRectSnap,
                                                        JSMessageNames.CaptureAndAnnotateRectSnap,
                                                        JSMessageNames.CaptureAndCopyRectSnap,
                                                        JSMessageNames.ApplicationState,
                                                        JSMessageNames.CaptureActiveWindow
                      };
                    msgManager.AddMessageListener(snapshotManager);

                    // Handles clipboard uploads and clipboard annotation requests.
                    clipManager.ListenTo = new string[] { JSMessageNames.UploadFromClipboard,
                                                        JSMessageNames.AnnotateFromClipboard,
                    };

                    msgManager.AddMessageListener(clipManager);

                    // The UI manager handles window display, notifications, recording controls,
                    // preset dialogs, the Destroy entries and update windows. Most messages that
                    // show or close a window are in this list.
                    uiManager.ListenTo = new string[] { JSMessageNames.UIShowControl,
                                                  JSMessageNames.UISetWindowControl,
                                                  JSMessageNames.SetupListSource,
                                                  JSMessageNames.SetupWorkspaces,
                                                  JSMessageNames.LoginResult,
                                                  JSMessageNames.SignUpResult,
                                                  JSMessageNames.SendShare,
                                                  JSMessageNames.ShowNotification,
                                                  JSMessageNames.UIShowShareBox,
                                                  JSMessageNames.LoggedOut,
                                                  JSMessageNames.ApplicationState,
                                                  JSMessageNames.SetLaunchAtStartup,
                                                  JSMessageNames.ToggleNoiseCancellation,
                                                  JSMessageNames.ToggleMonoRecording,
                                                  JSMessageNames.ToggleGifOptimization,
                                                  JSMessageNames.TogglePreserveRecordingPosition,
                                                  JSMessageNames.ToggleHideFullScreenRecordingControls,
                                                  JSMessageNames.ToggleShowRecordingCountdown,
                                                  JSMessageNames.ToggleUseSystemAudio,
                                                  JSMessageNames.ToggleOpenBrowserAfterUpload,
                                                  JSMessageNames.ToggleWindowVisibility,
                                                  JSMessageNames.SetContactsSuggestion,
                                                  JSMessageNames.SetupNotifier,
                                                  JSMessageNames.QuitDalriria,
                                                  JSMessageNames.AnnotateImage,
                                                  JSMessageNames.AnnotateImageActions,
                                                  JSMessageNames.CopyImage,
                                                  JSMessageNames.UIUploadScreencastOrGif,
                                                  JSMessageNames.UIUploadText,
                                                  JSMessageNames.UIUploadScreencast,
                                                  JSMessageNames.UIUploadScreencastActions,
                                                  JSMessageNames.UIUploadGif,
                                                  JSMessageNames.UIUploadScreenshot,
                                                  JSMessageNames.UIUploadScrollingScreenshot,
                                                  JSMessageNames.UIUploadAudio,
                                                  JSMessageNames.UIUploadAudioNew,
                                                  JSMessageNames.UIShowStats,
                                                  JSMessageNames.UIShowUpdateWindow,
                                                  JSMessageNames.UIShowUpdateDownloadWindow,
                                                  JSMessageNames.AddPresetPopup,
                                                  JSMessageNames.DeletePresetConfirmation,
                                                  JSMessageNames.SaveNewPreset,
                                                  JSMessageNames.DeletePresetConfirmed,
                                                  JSMessageNames.SetListSelection,
                                                  JSMessageNames.DestroySnapper,
                                                  JSMessageNames.DestroyImageAnnotation,
                                                  JSMessageNames.DestroyScreencast,
                                                  JSMessageNames.DestroyAudioRecorder,
                                                  JSMessageNames.DestroyTextComposer,
                                                  JSMessageNames.DestroyBookmark,
                                                  JSMessageNames.RecordingStopped,
                                                  JSMessageNames.ToggleRecording,
                                                  JSMessageNames.StartRecording,
                                                  JSMessageNames.StopRecording,
                                                  JSMessageNames.DiscardRecording,
                                                  JSMessageNames.DiscardRecordingConfirmation,
                                                  JSMessageNames.ResumeRecording,
                                                  JSMessageNames.RestartRecording,
                                                  JSMessageNames.RestartRecordingConfirmation,
                                                  JSMessageNames.ToggleDrawMode,
                                                  JSMessageNames.ToggleBlurMode,
                                                  JSMessageNames.ShowConfetti,
                                                  JSMessageNames.ToggleSpeakerNotes,
                                                  JSMessageNames.PlayPauseSpeakerNotes,
                                                  JSMessageNames.CancelGifProcess,
                                                  JSMessageNames.ShowUpgradeTab,
                                                  JSMessageNames.TourFirstRun,
                                                  JSMessageNames.DownloadFile,
                                                  JSMessageNames.DownloadHLSFile,
                                                  JSMessageNames.UpdateDownloadStatus,
                                                  JSMessageNames.DownloadTempCache,
                                                  JSMessageNames.DownloadTourCache,
                                                  JSMessageNames.DownloadBackgroundImagesCache,
                                                  JSMessageNames.DownloadCameraBackgroundImagesCache,
                                                  JSMessageNames.DownloadFFmpeg,
                                                  JSMessageNames.RemoveTempCache,
                                                  JSMessageNames.CleanTempCache,
                                                  JSMessageNames.ShowTourAgain,
                                                  JSMessageNames.ShowScrollingScreenshotTour,
                                                  JSMessageNames.UIShowReplaceDuplicate,
                                                  JSMessageNames.UnlockWindow,
                                                  JSMessageNames.UIShowConfirmationWindow,
                                                  JSMessageNames.LockWindow,
                                                  JSMessageNames.LockWindowForTime,
                                                  JSMessageNames.PromptToDownloadFile,
                                                  JSMessageNames.DownloadFileToTempAndCopy,
                                                  JSMessageNames.ApplicationStarted,
                                                  JSMessageNames.ShowOnBoard,
                                                  JSMessageNames.ShowNoActivityBoard,
                                                  JSMessageNames.ShowScreenshotPopup,
                                                  JSMessageNames.LoadList,
                                                  JSMessageNames.SendInvite,
                                                  JSMessageNames.Notification,
                                                  JSMessageNames.OpenSavedPopup,
                                                  JSMessageNames.ChangeEmail,
                                                  JSMessageNames.ResendedVerificationEmail,
                                                  JSMessageNames.UserInformationRefreshed,
                                                  JSMessageNames.UserInformationNotRefreshed,
                                                  JSMessageNames.UpdateListSource,
                                                  JSMessageNames.CancelSearch,
                                                  JSMessageNames.PinMainWindow
                      };
                    msgManager.AddMessageListener(uiManager);

                    uploadHelper.ListenTo = new string[] { JSMessageNames.ApplicationState,
                                                      JSMessageNames.TryUploadFiles
                      };
                    msgManager.AddMessageListener(uploadHelper);

                    // These names let the updater be started, apply updates or launch an
                    // installer. The same updater instance is used by the session-ending handler.
                    updater.ListenTo = new string[] { JSMessageNames.StartUpdater,
                                                      JSMessageNames.ApplyUpdates,
                                                      JSMessageNames.LaunchInstaller
                      };
                    msgManager.AddMessageListener(updater);

                    // This receives FilesReceivedFromExtension, which Main sends below for file
                    // arguments passed at startup.
                    shellManager.ListenTo = new string[] { JSMessageNames.FilesReceivedFromExtension,
                                                      JSMessageNames.ApplicationState
                      };
                    msgManager.AddMessageListener(shellManager);

                    appSnapshotManager.ListenTo = new string[] { JSMessageNames.CaptureCurrentApp
                      };
                    msgManager.AddMessageListener(appSnapshotManager);

                    //Presentation Notify Icon
                    Thread notifyThread = new Thread(() =>
                    {
                        // The tray manager is created on its own thread, so it belongs to that
                        // thread's dispatcher rather than the WPF app's. Main's notifyManager
                        // variable is assigned from this thread and read by the finally block.
                        notifyManager = new NotifyManager();
                        notifyManager.ListenTo = new string[] { JSMessageNames.ApplicationState,
                                                           JSMessageNames.UploadComplete,
                                                           JSMessageNames.UploadProgress,
                                                           JSMessageNames.LoadList,
                                                           JSMessageNames.StreamingTrayProgress,
                                                           JSMessageNames.StreamingUploadCompleted
                      };
                        msgManager.AddMessageListener(notifyManager);

                        // Closing the tray shuts down this thread's dispatcher, which makes
                        // Dispatcher.Run return and lets the thread end.
                        notifyManager.closing += (sender, e) =>
                        {
                            notifyManager.Dispatcher.InvokeShutdown();
                        };
                        // Blocks this thread in its own message loop until InvokeShutdown is
                        // called on its dispatcher.
                        System.Windows.Threading.Dispatcher.Run();
                    });
                    // WPF objects need a single-threaded apartment, and this must be set before
                    // Start.
                    notifyThread.SetApartmentState(ApartmentState.STA);
                    notifyThread.Start();

                    //Boot
                    bool isMinimized = false;

                    // Only a first argument of "/minimized" (with surrounding spaces trimmed)
                    // triggers this. The flag is removed and the remaining arguments are kept as
                    // files. For example, ["/minimized", "C:\a.png"] becomes ["C:\a.png"] with
                    // isMinimized true.
                    if (args.Length > 0 && args[0].Trim() == "/minimized")
                    {
                        isMinimized = true;

                        List<string> filesArr = new List<string>();
                        foreach (string arg in args)
                        {
                            filesArr.Add(arg);
                        }

                        filesArr.RemoveAt(0);
                        args = filesArr.ToArray();
                    }

                    // Any remaining arguments are sent as received files before InitApplication is
                    // sent.
                    if (args.Length > 0)
                        msgManager.SendMessage(new JSMessage(JSMessageNames.FilesReceivedFromExtension, args));

                    // Tells the listeners to start up, passing whether the app should stay
                    // minimized.
                    msgManager.SendMessage(new JSMessage(JSMessageNames.InitApplication, isMinimized));
                    JSTourCache.InitiateSync();
                    // Blocks until the WPF application shuts down. Only then does control reach
                    // the finally block below.
                    wpfApp.Run();
                }
                finally
                {
                    // Only the process that owns the mutex releases it and disposes the managers.
                    // Five managers are disposed here; the others, the onboarding controller and
                    // the tray thread's dispatcher are not touched.
                    if (hasHandle)
                    {
                        // Released before the managers are disposed, so a new launch can become
                        // primary while this cleanup is still running.
                        mutex.ReleaseMutex();
                        hasHandle = false;

                        if (shortcutManager != null)
                            shortcutManager.Dispose();

                        if (uploadManager != null)
                            uploadManager.Dispose();

                        if (controller != null)
                            controller.Dispose();

                        if (uiManager != null)
                            uiManager.Dispose();

                        if (notifyManager != null)
                            notifyManager.Dispose();
                    }
                }
            }
        }

        static void ResetUserSettings()
        {
            // The selected workspace is cleared and the list selection is set back to "Personal"
            // on every primary launch, so no selection carries over between runs.
            UserSettings.Default.SelectedWorkspaceId = "";
            UserSettings.Default.SelectedWorkspaceURI = "";
            DalririaSettings.Default.GifQuality = 12;
            // The free video and free 4K video limits are five minutes, the free GIF limit is 15
            // seconds and the Plus GIF limit is one minute. These assignments replace any stored
            // values at each launch.
            DalririaSettings.Default.TimeLimitFreeVideo = new TimeSpan(0, 5, 0);
            DalririaSettings.Default.TimeLimitFreeVideo4K = new TimeSpan(0, 5, 0);
            DalririaSettings.Default.TimeLimitFreeGIF = new TimeSpan(0, 0, 15);
            DalririaSettings.Default.TimeLimitPlusGIF = new TimeSpan(0, 1, 0);
            UserSettings.Default.ListSelected = "Personal";
        }

        /// <summary>
        /// Registers the dalriria: link scheme under HKEY_CURRENT_USER, which a per-user process
        /// can write without elevation. Main calls it on every launch, so the command always points
        /// at the current executable.
        /// </summary>
        static void RegisterUriScheme()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\dalriria"))
            {
                string applicationLocation = typeof(Program).Assembly.Location;

                // The "URL:" description in the default value and the empty "URL Protocol" value
                // are what mark this key as a URL protocol handler for the Windows shell.
                key.SetValue("", "URL:Dalriria App");
                key.SetValue("URL Protocol", "");

                using (RegistryKey defaultIcon = key.CreateSubKey("DefaultIcon"))
                {
                    // The ",1" suffix selects icon index 1 inside the executable.
                    defaultIcon.SetValue("", applicationLocation + ",1");
                }

                using (RegistryKey commandKey = key.CreateSubKey(@"shell\open\command"))
                {
                    // The shell substitutes the clicked link for the quoted %1. That link becomes
                    // args[0] in Main, where it is routed to ProcessAnnotate or ProcessOAuth.
                    commandKey.SetValue("", "\"" + applicationLocation + "\" \"%1\"");
                }
            }
        }

        private static void Application_Exit(object sender, ExitEventArgs e)
        {

        }

        /// <summary>
        /// Called by a secondary launch. It turns the file arguments into one "[upload]" pipe
        /// message for the running instance.
        /// </summary>
        static void UploadFromCL(string[] args)
        {
            // Main has already set this to the executable's folder, so relative arguments are
            // rooted there.
            string curDir = Directory.GetCurrentDirectory();
            string[] filesArr = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                string fPath = args[i];

                //if path not rooted, combine it with the current directory
                if (!Path.IsPathRooted(fPath))
                {
                    // Joins the two with a plain backslash. For example, a.png becomes "<exe
                    // folder>\a.png".
                    fPath = curDir + "\\" + fPath;
                }

                filesArr[i] = fPath;
            }

            // Paths are joined with "::" after the "[upload]" tag. For example, C:\a.png and
            // C:\b.png are sent as "[upload]C:\a.png::C:\b.png". A path that itself contains "::"
            // would be split wrongly by the receiver.
            if (filesArr.Length > 0)
            {
                // Paths are joined with "::" after the "[upload]" tag. For example, C:\a.png and
                // C:\b.png are sent as "[upload]C:\a.png::C:\b.png". A path that itself contains
                // "::" would be split wrongly by the receiver.
                string files = String.Join("::", filesArr);
                JSPipeClient client = new JSPipeClient();
                // Sent to the named pipe "Dalriria.WindowsApp.Pipe" with 1000 as the last
                // argument. All four forwarding helpers use the same pipe name and value.
                client.Send("[upload]" + files, "Dalriria.WindowsApp.Pipe", 1000);
            }
        }

        /// <summary>
        /// Used when a second launch has no arguments. It sends only the bare "[wakeup]" tag.
        /// </summary>
        static void WakeUpFromCL()
        {
            JSPipeClient client = new JSPipeClient();
            client.Send("[wakeup]", "Dalriria.WindowsApp.Pipe", 1000);
        }

        /// <summary>
        /// Prefixes the token with "[oauth]::" so the receiver can tell it apart from upload and
        /// wakeup messages.
        /// </summary>
        static void OAuthFromCL(string token)
        {
            JSPipeClient client = new JSPipeClient();
            client.Send("[oauth]::" + token, "Dalriria.WindowsApp.Pipe", 1000);
        }

        /// <summary>
        /// The identifier from the annotate link follows the "[web-annotate]::" tag unchanged.
        /// </summary>
        static void AnnotateFromCL(string param)
        {
            JSPipeClient client = new JSPipeClient();
            client.Send("[web-annotate]::" + param, "Dalriria.WindowsApp.Pipe", 1000);
        }

        static string ProcessOAuth(string param)
        {
            int indexOfQS = param.IndexOf('?');
            if (indexOfQS >= 0)
            {
                // A link ending in "?" gives an empty query. That splits into one empty pair and
                // the method returns null.
                string qsString = indexOfQS < param.Length - 1
                    ? param.Substring(indexOfQS + 1)
                    : string.Empty;

                NameValueCollection qsDict = new NameValueCollection();
                string[] nameValuePairs = qsString.Split('&');

                foreach (string nameValuePair in nameValuePairs)
                {
                    // Pairs without "=" are skipped. Only the first "=" splits name from value, so
                    // "token=a=b" gives "a=b".
                    int indexOfEqualSign = nameValuePair.IndexOf("=");
                    if (indexOfEqualSign >= 0)
                    {
                        string name = nameValuePair.Substring(0, indexOfEqualSign);
                        // "token=" gives an empty string, which is not null, so Main would still
                        // forward an empty token.
                        string val = indexOfEqualSign < nameValuePair.Length - 1 ? nameValuePair.Substring(indexOfEqualSign + 1) : string.Empty;

                        // Repeated names accumulate. For "token=a&token=b", the indexer returns
                        // the comma-joined "a,b".
                        qsDict.Add(name, val);
                    }
                }

                if (qsDict.Count > 0 && qsDict["token"] != null)
                {
                    JSLog.Log("Token received", JSLog.LogType.Info, JSLog.LogLevel.Verbose);

                    return qsDict["token"];
                }
            }
            return null;
        }

        static string ProcessAnnotate(string param)
        {
            string protocolText = "dalriria://annotate/";
            int prefixIndex = param.IndexOf(protocolText);
            if (prefixIndex >= 0)
            {
                string guid = param.Substring(prefixIndex + protocolText.Length);
                JSLog.Log("Web Annotate: " + guid, JSLog.LogType.Info, JSLog.LogLevel.Verbose);
                return guid;
            }
            return null;
        }

        /// <summary>
        /// Stops the global mouse hook first, then logs the exception message and stack trace as a
        /// bug entry.
        /// </summary>
        private static void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MouseHook.Stop();
            JSLog.Log("Crash Log DU: " + e.Exception.StackTrace + " - " + e.Exception.Message, JSLog.LogType.Bug);
        }

        /// <summary>
        /// Reads one property from each settings class so that a configuration file that cannot be
        /// loaded fails here, before anything else uses it. If either read fails, the file is
        /// deleted and the app restarts.
        /// </summary>
        static void CheckAppSettings()
        {
            bool shouldSettingsReset = false;

            try
            {
                // The value itself is unused. Reading the property is only to make the settings
                // load from disk.
                var test = DalririaSettings.Default.UpdateSettings;
            }
            catch (Exception e)
            {
                if (e is ConfigurationErrorsException)
                {
                    // The file name comes from the inner exception, cast to
                    // ConfigurationErrorsException. Deleting that file lets the restarted process
                    // load default settings.
                    File.Delete(((ConfigurationErrorsException)e.InnerException).Filename);
                    shouldSettingsReset = true;
                }
            }

            try
            {
                // Checked separately from the application settings above, so both files can be
                // deleted in one pass before a single restart.
                var test = UserSettings.Default.Verified;
            }
            catch (Exception reset)
            {
                if (reset is ConfigurationErrorsException)
                {
                    File.Delete(((ConfigurationErrorsException)reset.InnerException).Filename);
                    shouldSettingsReset = true;
                }
            }

            if (shouldSettingsReset)
            {
                // Starts a new copy of the app, then kills this process so the code after it never
                // runs. The new copy competes for the mutex like any other launch.
                FormsApp.Restart();
                Process.GetCurrentProcess().Kill();
                return;
            }

            // When UpdateSettings is set, both the user and the application settings are restored
            // through UserData. The flag is then written back as false, so the restore happens
            // once.
            if (DalririaSettings.Default.UpdateSettings)
            {
                UserData.RestoreAllSettings(JSSettingsType.User);
                UserData.RestoreAllSettings(JSSettingsType.Application);
                bool firstRun = (bool)UserData.GetSettingsForKey("FirstRun");
                UserData.SetSettingsForKey("UpdateSettings", false);
            }
        }

        static void SetupShellExtension()
        {
            // Takes the declared default of UpdateShellExtension (not the stored value) as a
            // string and converts it to a boolean. Convert.ToBoolean returns false for a null
            // string.
            bool shellNShowIcon = Convert.ToBoolean(DalririaSettings.Default.Properties["UpdateShellExtension"].DefaultValue as string);
        }

        /// <summary>
        /// Does nothing when any process named "explorer" is running. Otherwise it starts
        /// explorer.exe from the Windows folder through the shell.
        /// </summary>
        public static void StartExplorer()
        {
            if (Process.GetProcessesByName("explorer").Length > 0)
                return;

            // Builds the path from the WINDIR environment variable, for example
            // "C:\Windows\explorer.exe".
            string explorerPath = string.Format("{0}\\{1}", Environment.GetEnvironmentVariable("WINDIR"), "explorer.exe");
            var startInfo = new ProcessStartInfo { FileName = explorerPath, UseShellExecute = true };
            var process = new Process { StartInfo = startInfo };
            process.Start();
        }

        /// <summary>
        /// Runs when the Windows session is logging off or shutting down. If an update is waiting
        /// for the next launch, it applies the update now instead.
        /// </summary>
        private static void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            if (DalririaSettings.Default.ApplyUpdateOnNextLaunch)
            {
                // The flag is cleared before the update runs, so the next launch does not try to
                // apply the same update again.
                UserData.SetSettingsForKey("ApplyUpdateOnNextLaunch", false);
                // This message box blocks until it is dismissed, and ApplyUpdates is called only
                // after that.
                MessageBox.Show("Please wait Dalriria update is in progress", "Dalriria Updater", MessageBoxButton.OK, MessageBoxImage.Information);
                // Uses the static updater that Main created. The false argument is passed through
                // to ApplyUpdates unchanged.
                updater.ApplyUpdates(false);
            }
        }
    }
}
