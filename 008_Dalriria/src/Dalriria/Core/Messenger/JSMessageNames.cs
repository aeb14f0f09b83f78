/*
 * A table of message-name strings, one static read-only property per name, so code can refer to a
 * message by member instead of retyping its text. Nothing here sends, queues or routes a message;
 * the values matter only where other code compares them. Comparison with == or string.Equals is
 * ordinal and case-sensitive, so changing one returned literal changes which code matches it. Most
 * getters return their own property name, but a few return different text, as noted at those
 * members. Many names are prefixes, suffixes or near-copies of others, so any match must be on the
 * whole string.
 */
namespace Dalriria.Core.Messenger
{
    /// <summary>
    /// The class is not static but declares only static members, so an instance offers nothing;
    /// members are read through the type name.
    /// </summary>
    public class JSMessageNames
    {
        /// <summary>
        /// Each getter returns a string literal. Equal literals in one program share one instance,
        /// so repeated reads return the same reference and allocate nothing.
        /// </summary>
        public static string InitApplication
        {
            get { return "InitApplication"; }
        }

        public static string UIShowControl
        {
            get { return "UIShowControl"; }
        }

        public static string UISetWindowControl
        {
            get { return "UISetWindowControl"; }
        }

        public static string UIShowShareBox
        {
            get { return "UIShowShareBox"; }
        }

        public static string UIShowStats
        {
            get { return "UIShowStats"; }
        }

        public static string UIShowUpdateWindow
        {
            get { return "UIShowUpdateWindow"; }
        }

        public static string UIShowUpdateDownloadWindow
        {
            get { return "UIShowUpdateDownloadWindow"; }
        }

        /// <summary>
        /// Contains the full text of ConfirmationWindow, declared further down, so a substring test
        /// for that name would also accept this one.
        /// </summary>
        public static string UIShowConfirmationWindow
        {
            get { return "UIShowConfirmationWindow"; }
        }

        public static string UIShowReplaceDuplicate
        {
            get { return "UIShowReplaceDuplicate"; }
        }

        /// <summary>
        /// This name, FilesReceivedFromExtension and FilesReadyToUpload all start with "Files";
        /// only a whole-string comparison tells them apart.
        /// </summary>
        public static string FilesReceivedForUpload
        {
            get { return "FilesReceivedForUpload"; }
        }

        public static string FilesReceivedFromExtension
        {
            get { return "FilesReceivedFromExtension"; }
        }

        public static string FilesReadyToUpload
        {
            get { return "FilesReadyToUpload"; }
        }

        public static string UploadFileAndDelete
        {
            get { return "UploadFileAndDelete"; }
        }

        /// <summary>
        /// Ends with the text of UnregisterShortcut except for the case of the "r". It is also the
        /// ending of JSSynchronousMessageNames.CanRegisterShortcut, where only the "Can" start
        /// separates the two values.
        /// </summary>
        public static string RegisterShortcut
        {
            get { return "RegisterShortcut"; }
        }

        public static string UnregisterShortcut
        {
            get { return "UnregisterShortcut"; }
        }

        /// <summary>
        /// Both this and TogglePrintScreen contain "PrintScreen", and the literals are distinct.
        /// </summary>
        public static string PrintScreenShortcut
        {
            get { return "PrintScreenShortcut"; }
        }

        public static string TogglePrintScreen
        {
            get { return "TogglePrintScreen"; }
        }

        public static string AutonameScreenshot
        {
            get { return "AutonameScreenshot"; }
        }

        public static string ToggleOpenBrowserAfterUpload
        {
            get { return "ToggleOpenBrowserAfterUpload"; }
        }

        public static string CaptureScreenshot
        {
            get { return "CaptureScreenshot"; }
        }

        /// <summary>
        /// CaptureAndAnnotateRectSnap and CaptureAndCopyRectSnap, declared later, share this name's
        /// "Capture" start and "RectSnap" end but are separate values.
        /// </summary>
        public static string CaptureRectSnap
        {
            get { return "CaptureRectSnap"; }
        }

        public static string CaptureActiveWindow
        {
            get { return "CaptureActiveWindow"; }
        }

        /// <summary>
        /// Shares the "FromClipboard" ending with AnnotateFromClipboard; the two differ only in the
        /// first word.
        /// </summary>
        public static string UploadFromClipboard
        {
            get { return "UploadFromClipboard"; }
        }

        public static string AnnotateFromClipboard
        {
            get { return "AnnotateFromClipboard"; }
        }

        /// <summary>
        /// SetupListSource, UpdateListSource and SetPersonalListSource all end in "ListSource", so
        /// a suffix test cannot separate them.
        /// </summary>
        public static string SetupListSource
        {
            get { return "SetupListSource"; }
        }

        public static string UpdateListSource
        {
            get { return "UpdateListSource"; }
        }

        public static string SetupWorkspaces
        {
            get { return "SetupWorkspaces"; }
        }

        public static string SetupNotifier
        {
            get { return "SetupNotifier"; }
        }

        public static string SetPersonalListSource
        {
            get { return "SetPersonalListSource"; }
        }

        /// <summary>
        /// CopyEmbedCode and CopyEmbedThumb share the "CopyEmbed" start, so prefix matching on that
        /// text would accept both.
        /// </summary>
        public static string CopyEmbedCode
        {
            get { return "CopyEmbedCode"; }
        }

        public static string CopyEmbedThumb
        {
            get { return "CopyEmbedThumb"; }
        }

        public static string CopyLink
        {
            get { return "CopyLink"; }
        }

        /// <summary>
        /// Starts with the full text of CopyImage, declared further down, so a StartsWith test for
        /// "CopyImage" would also accept this name.
        /// </summary>
        public static string CopyImageLink
        {
            get { return "CopyImageLink"; }
        }

        public static string CopyDirectLink
        {
            get { return "CopyDirectLink"; }
        }

        public static string ToggleFavoriteFile
        {
            get { return "ToggleFavoriteFile"; }
        }

        public static string SetListSelection
        {
            get { return "SetListSelection"; }
        }

        public static string ShareFile
        {
            get { return "ShareFile"; }
        }

        public static string DeleteFile
        {
            get { return "DeleteFile"; }
        }


        public static string CancelUpload
        {
            get { return "CancelUpload"; }
        }

        public static string SendShare
        {
            get { return "SendShare"; }
        }

        /// <summary>
        /// LoginUser and LoginResult share the "Login" start. LogOutUser and LoggedOut below use
        /// "LogOut" and "Logged" and do not start with "Login".
        /// </summary>
        public static string LoginUser
        {
            get { return "LoginUser"; }
        }

        /// <summary>
        /// This text is a prefix of each of the four names after it (SSO, Google, Microsoft,
        /// Apple), so a StartsWith test would accept all five.
        /// </summary>
        public static string SignUpUser
        {
            get { return "SignUpUser"; }
        }

        public static string SignUpUserSSO
        {
            get { return "SignUpUserSSO"; }
        }

        public static string SignUpUserGoogle
        {
            get { return "SignUpUserGoogle"; }
        }

        public static string SignUpUserMicrosoft
        {
            get { return "SignUpUserMicrosoft"; }
        }

        public static string SignUpUserApple
        {
            get { return "SignUpUserApple"; }
        }

        /// <summary>
        /// The text is "Signin" with a lowercase "i", and in the next name "Signup" with a
        /// lowercase "u", unlike the "SignUp" names above. A case-sensitive comparison needs that
        /// exact casing.
        /// </summary>
        public static string SigninUserByEmail
        {
            get { return "SigninUserByEmail"; }
        }

        public static string SignupUserByEmail
        {
            get { return "SignupUserByEmail"; }
        }

        public static string AuthenticateUser
        {
            get { return "AuthenticateUser"; }
        }

        public static string LoginResult
        {
            get { return "LoginResult"; }
        }

        /// <summary>
        /// Shares the "Result" ending with LoginResult; each literal equals its property name.
        /// </summary>
        public static string SignUpResult
        {
            get { return "SignUpResult"; }
        }

        public static string LogOutUser
        {
            get { return "LogOutUser"; }
        }

        public static string LoggedOut
        {
            get { return "LoggedOut"; }
        }

        /// <summary>
        /// Ends with the full text of Notification, declared later, so an EndsWith or Contains test
        /// for that name would also accept this one.
        /// </summary>
        public static string ShowNotification
        {
            get { return "ShowNotification"; }
        }

        public static string UploadReadyAction
        {
            get { return "UploadReadyAction"; }
        }

        /// <summary>
        /// StreamingUploadCompleted, declared later, contains this text followed by a "d", so a
        /// Contains test for "UploadComplete" also accepts it.
        /// </summary>
        public static string UploadComplete
        {
            get { return "UploadComplete"; }
        }

        public static string UploadFailed
        {
            get { return "UploadFailed"; }
        }

        public static string UploadCancelled
        {
            get { return "UploadCancelled"; }
        }

        public static string RelaunchDalririaAsAdmin
        {
            get { return "RelaunchDalririaAsAdmin"; }
        }

        public static string Windows7PermissionDenied
        {
            get { return "Windows7PermissionDenied"; }
        }

        public static string DialogWindow
        {
            get { return "DialogWindow"; }
        }

        /// <summary>
        /// This text appears inside UIShowConfirmationWindow above, so a match must compare the
        /// whole string.
        /// </summary>
        public static string ConfirmationWindow
        {
            get { return "ConfirmationWindow"; }
        }

        public static string QuitDalriria
        {
            get { return "QuitDalriria"; }
        }

        /// <summary>
        /// Contained in UpdateApplicationState and UpdateApplicationStates, which in turn differ
        /// from each other only by a trailing "s".
        /// </summary>
        public static string ApplicationState
        {
            get { return "ApplicationState"; }
        }

        public static string UpdateApplicationState
        {
            get { return "UpdateApplicationState"; }
        }

        /// <summary>
        /// Starts with the whole of UpdateApplicationState, so a StartsWith test for the singular
        /// name would accept this plural one too.
        /// </summary>
        public static string UpdateApplicationStates
        {
            get { return "UpdateApplicationStates"; }
        }

        public static string PinMainWindow
        {
            get { return "PinMainWindow"; }
        }

        /// <summary>
        /// The Toggle names from here to ToggleUseSystemAudio each return exactly their own
        /// property name.
        /// </summary>
        public static string ToggleNoiseCancellation
        {
            get { return "ToggleNoiseCancellation"; }
        }

        public static string ToggleMonoRecording
        {
            get { return "ToggleMonoRecording"; }
        }

        public static string ToggleGifOptimization
        {
            get { return "ToggleGifOptimization"; }
        }

        public static string TogglePreserveRecordingPosition
        {
            get { return "TogglePreserveRecordingPosition"; }
        }

        public static string ToggleHideFullScreenRecordingControls
        {
            get { return "ToggleHideFullScreenRecordingControls"; }
        }

        public static string ToggleShowRecordingCountdown
        {
            get { return "ToggleShowRecordingCountdown"; }
        }

        public static string ToggleShowControlsOnRightSide
        {
            get { return "ToggleShowControlsOnRightSide"; }
        }

        public static string ToggleUseSystemAudio
        {
            get { return "ToggleUseSystemAudio"; }
        }

        public static string SetLaunchAtStartup
        {
            get { return "SetLaunchAtStartup"; }
        }
        public static string StartUpdater
        {
            get { return "StartUpdater"; }
        }

        public static string ApplyUpdates
        {
            get { return "ApplyUpdates"; }
        }

        public static string LaunchInstaller
        {
            get { return "LaunchInstaller"; }
        }

        /// <summary>
        /// Returns "SetBucketLockState", not the property name. Code that logs or matches the
        /// literal sees that text, and a change to either the property or the literal must keep
        /// every sender and handler of the literal in step.
        /// </summary>
        public static string SetItemLockState
        {
            get { return "SetBucketLockState"; }
        }

        /// <summary>
        /// Returns "SetBucketSelfDestruct", not the property name, in the same way as
        /// SetItemLockState above.
        /// </summary>
        public static string SetItemSelfDestruct
        {
            get { return "SetBucketSelfDestruct"; }
        }

        public static string RenameFileFolder
        {
            get { return "RenameFileFolder"; }
        }

        /// <summary>
        /// Differs from SetContactsSuggestion only in its first letter; exact comparison is needed
        /// to keep the two apart.
        /// </summary>
        public static string GetContactsSuggestion
        {
            get { return "GetContactsSuggestion"; }
        }

        public static string SetContactsSuggestion
        {
            get { return "SetContactsSuggestion"; }
        }

        public static string ShowSchedule
        {
            get { return "ShowSchedule"; }
        }

        public static string SendFeedback
        {
            get { return "SendFeedback"; }
        }

        /// <summary>
        /// Shares the "Post" start and "Queue" end with PostConnectivityQueue; only the middle word
        /// differs.
        /// </summary>
        public static string PostLoginQueue
        {
            get { return "PostLoginQueue"; }
        }

        public static string PostConnectivityQueue
        {
            get { return "PostConnectivityQueue"; }
        }

        public static string ToggleWindowVisibility
        {
            get { return "ToggleWindowVisibility"; }
        }

        public static string SetUrlShortener
        {
            get { return "SetUrlShortener"; }
        }

        public static string UpdateViewerTheme
        {
            get { return "UpdateViewerTheme"; }
        }

        public static string UpdateFreeActions
        {
            get { return "UpdateFreeActions"; }
        }

        /// <summary>
        /// A prefix of SetNotificationSoundChecked, so a StartsWith test would accept both names.
        /// </summary>
        public static string SetNotificationSound
        {
            get { return "SetNotificationSound"; }
        }

        public static string SetNotificationSoundChecked
        {
            get { return "SetNotificationSoundChecked"; }
        }

        public static string UIUploadFile
        {
            get { return "UIUploadFile"; }
        }

        public static string UIUploadFolder
        {
            get { return "UIUploadFolder"; }
        }

        public static string UIUploadLink
        {
            get { return "UIUploadLink"; }
        }

        public static string UIUploadText
        {
            get { return "UIUploadText"; }
        }

        /// <summary>
        /// UIUploadScreenshot and UIUploadScrollingScreenshot share the "UIUpload" start and the
        /// "Screenshot" end.
        /// </summary>
        public static string UIUploadScreenshot
        {
            get { return "UIUploadScreenshot"; }
        }

        public static string UIUploadScrollingScreenshot
        {
            get { return "UIUploadScrollingScreenshot"; }
        }

        /// <summary>
        /// A prefix of both UIUploadScreencastActions and UIUploadScreencastOrGif, so a StartsWith
        /// test on this name would accept all three.
        /// </summary>
        public static string UIUploadScreencast
        {
            get { return "UIUploadScreencast"; }
        }

        public static string UIUploadScreencastActions
        {
            get { return "UIUploadScreencastActions"; }
        }

        public static string UIUploadScreencastOrGif
        {
            get { return "UIUploadScreencastOrGif"; }
        }

        public static string UIUploadGif
        {
            get { return "UIUploadGif"; }
        }

        /// <summary>
        /// A prefix of UIUploadAudioNew, so matching must be on the whole string.
        /// </summary>
        public static string UIUploadAudio
        {
            get { return "UIUploadAudio"; }
        }

        public static string UIUploadAudioNew
        {
            get { return "UIUploadAudioNew"; }
        }

        public static string TryUploadFiles
        {
            get { return "TryUploadFiles"; }
        }

        /// <summary>
        /// Returns "FileQueuedToUpload", with a singular "File", rather than the plural property
        /// name; code that uses the literal directly must spell it that way.
        /// </summary>
        public static string FilesQueuedToUpload
        {
            get { return "FileQueuedToUpload"; }
        }

        public static string StreamingUploadQueued
        {
            get { return "StreamingUploadQueued"; }
        }

        public static string StreamingUploadItemCreated
        {
            get { return "StreamingUploadItemCreated"; }
        }

        public static string StreamingUploadCompleted
        {
            get { return "StreamingUploadCompleted"; }
        }

        /// <summary>
        /// Ends with the full text of UploadProgress, declared later, so an EndsWith or Contains
        /// test for that name would also accept this one.
        /// </summary>
        public static string StreamingUploadProgress
        {
            get { return "StreamingUploadProgress"; }
        }

        public static string StreamingTrayProgress
        {
            get { return "StreamingTrayProgress"; }
        }

        public static string CaptureAndAnnotateRectSnap
        {
            get { return "CaptureAndAnnotateRectSnap"; }
        }

        public static string CaptureAndCopyRectSnap
        {
            get { return "CaptureAndCopyRectSnap"; }
        }

        /// <summary>
        /// Returns "AnnotateFileActions", not the property name. Its text begins with the literal
        /// of AnnotateImage, the next member.
        /// </summary>
        public static string AnnotateImageActions
        {
            get { return "AnnotateFileActions"; }
        }

        /// <summary>
        /// Returns "AnnotateFile", not the property name. That text is a prefix of
        /// AnnotateImageActions' literal, so a StartsWith test would accept both.
        /// </summary>
        public static string AnnotateImage
        {
            get { return "AnnotateFile"; }
        }

        /// <summary>
        /// A prefix of CopyImageLink above, so a StartsWith or Contains test for "CopyImage" would
        /// accept that name as well.
        /// </summary>
        public static string CopyImage
        {
            get { return "CopyImage"; }
        }

        /// <summary>
        /// The six Destroy names from here through DestroyBookmark share the "Destroy" start and
        /// return their own property names.
        /// </summary>
        public static string DestroySnapper
        {
            get { return "DestroySnapper"; }
        }

        public static string DestroyImageAnnotation
        {
            get { return "DestroyImageAnnotation"; }
        }


        public static string DestroyScreencast
        {
            get { return "DestroyScreencast"; }
        }

        public static string DestroyAudioRecorder
        {
            get { return "DestroyAudioRecorder"; }
        }

        public static string DestroyTextComposer
        {
            get { return "DestroyTextComposer"; }
        }

        public static string DestroyBookmark
        {
            get { return "DestroyBookmark"; }
        }

        public static string RecordingStarted
        {
            get { return "RecordingStarted"; }
        }

        public static string RecordingStopped
        {
            get { return "RecordingStopped"; }
        }

        public static string RecordingInterrupted
        {
            get { return "RecordingInterrupted"; }
        }

        public static string RecordingPaused
        {
            get { return "RecordingPaused"; }
        }

        public static string RecordAudio
        {
            get { return "RecordAudio"; }
        }

        /// <summary>
        /// Spelled "ScreenCast" with a capital C, unlike "Screencast" in UIUploadScreencast and
        /// DestroyScreencast; a case-sensitive comparison treats these as different text.
        /// </summary>
        public static string RecordScreenCast
        {
            get { return "RecordScreenCast"; }
        }

        public static string ToggleRecording
        {
            get { return "ToggleRecording"; }
        }

        public static string StartRecording
        {
            get { return "StartRecording"; }
        }

        public static string StopRecording
        {
            get { return "StopRecording"; }
        }

        /// <summary>
        /// A prefix of DiscardRecordingConfirmation, so a StartsWith test for this name would also
        /// accept the confirmation name.
        /// </summary>
        public static string DiscardRecording
        {
            get { return "DiscardRecording"; }
        }

        public static string DiscardRecordingConfirmation
        {
            get { return "DiscardRecordingConfirmation"; }
        }

        /// <summary>
        /// A prefix of RestartRecordingConfirmation, with the same StartsWith overlap as the
        /// Discard pair above.
        /// </summary>
        public static string RestartRecording
        {
            get { return "RestartRecording"; }
        }

        public static string RestartRecordingConfirmation
        {
            get { return "RestartRecordingConfirmation"; }
        }

        public static string ResumeRecording
        {
            get { return "ResumeRecording"; }
        }

        public static string ToggleDrawMode
        {
            get { return "ToggleDrawMode"; }
        }

        public static string ToggleBlurMode
        {
            get { return "ToggleBlurMode"; }
        }

        public static string ShowConfetti
        {
            get { return "ShowConfetti"; }
        }

        public static string ToggleSpeakerNotes
        {
            get { return "ToggleSpeakerNotes"; }
        }

        public static string PlayPauseSpeakerNotes
        {
            get { return "PlayPauseSpeakerNotes"; }
        }

        public static string AddPresetPopup
        {
            get { return "AddPresetPopup"; }
        }

        /// <summary>
        /// Shares the "DeletePresetConfirm" start with DeletePresetConfirmed, and the two literals
        /// differ only after that.
        /// </summary>
        public static string DeletePresetConfirmation
        {
            get { return "DeletePresetConfirmation"; }
        }

        public static string PresetSaveError
        {
            get { return "PresetSaveError"; }
        }

        public static string SaveNewPreset
        {
            get { return "SaveNewPreset"; }
        }

        public static string DeletePresetConfirmed
        {
            get { return "DeletePresetConfirmed"; }
        }

        public static string CaptureCurrentApp
        {
            get { return "CaptureCurrentApp"; }
        }

        public static string FileIsBeingProcessed
        {
            get { return "FileIsBeingProcessed"; }
        }

        public static string FileFinishedProcess
        {
            get { return "FileFinishedProcess"; }
        }

        /// <summary>
        /// CancelGifProcess and CancelVideoProcess share the "Cancel" start and "Process" end, so
        /// only the middle word separates them.
        /// </summary>
        public static string CancelGifProcess
        {
            get { return "CancelGifProcess"; }
        }

        public static string VideoIsBeingProcessed
        {
            get { return "VideoIsBeingProcessed"; }
        }

        public static string VideoFinishedProcess
        {
            get { return "VideoFinishedProcess"; }
        }

        public static string CancelVideoProcess
        {
            get { return "CancelVideoProcess"; }
        }

        public static string ShowUpgradeTab
        {
            get { return "ShowUpgradeTab"; }
        }

        /// <summary>
        /// The ending of StreamingUploadProgress above, so this name must be matched on the whole
        /// string.
        /// </summary>
        public static string UploadProgress
        {
            get { return "UploadProgress"; }
        }

        public static string TourFirstRun
        {
            get { return "TourFirstRun"; }
        }

        public static string ShowTourAgain
        {
            get { return "ShowTourAgain"; }
        }

        public static string ShowScrollingScreenshotTour
        {
            get { return "ShowScrollingScreenshotTour"; }
        }

        /// <summary>
        /// Contains "ReplaceDuplicate", as UIShowReplaceDuplicate does; the two literals differ
        /// only in their starts.
        /// </summary>
        public static string CancelReplaceDuplicate
        {
            get { return "CancelReplaceDuplicate"; }
        }

        public static string DuplicateItem
        {
            get { return "DuplicateItem"; }
        }

        public static string ReplaceItem
        {
            get { return "ReplaceItem"; }
        }

        /// <summary>
        /// A prefix of LockWindowForTime. UnlockWindow contains "lockWindow" with a lowercase "l",
        /// which a case-insensitive Contains test would match.
        /// </summary>
        public static string LockWindow
        {
            get { return "LockWindow"; }
        }

        public static string LockWindowForTime
        {
            get { return "LockWindowForTime"; }
        }

        public static string UnlockWindow
        {
            get { return "UnlockWindow"; }
        }

        public static string GoogleOAuthResponse
        {
            get { return "GoogleOAuthResponse"; }
        }

        /// <summary>
        /// The ending of GoogleOAuthResponse above, so an EndsWith or Contains test for this name
        /// would also accept that one.
        /// </summary>
        public static string OAuthResponse
        {
            get { return "OAuthResponse"; }
        }

        /// <summary>
        /// Ends with the full text of DownloadFile, declared next.
        /// </summary>
        public static string PromptToDownloadFile
        {
            get { return "PromptToDownloadFile"; }
        }

        public static string DownloadFileToTempAndCopy
        {
            get { return "DownloadFileToTempAndCopy"; }
        }

        /// <summary>
        /// A prefix of DownloadFileToTempAndCopy and the ending of PromptToDownloadFile, so a
        /// substring test for this name would accept all three.
        /// </summary>
        public static string DownloadFile
        {
            get { return "DownloadFile"; }
        }

        public static string DownloadHLSFile
        {
            get { return "DownloadHLSFile"; }
        }

        public static string UpdateDownloadStatus
        {
            get { return "UpdateDownloadStatus"; }
        }

        public static string DownloadTourCache
        {
            get { return "DownloadTourCache"; }
        }

        /// <summary>
        /// DownloadCameraBackgroundImagesCache, next, shares this name's "BackgroundImagesCache"
        /// ending.
        /// </summary>
        public static string DownloadBackgroundImagesCache
        {
            get { return "DownloadBackgroundImagesCache"; }
        }

        public static string DownloadCameraBackgroundImagesCache
        {
            get { return "DownloadCameraBackgroundImagesCache"; }
        }

        public static string DownloadFFmpeg
        {
            get { return "DownloadFFmpeg"; }
        }

        /// <summary>
        /// DownloadTempCache, RemoveTempCache and CleanTempCache share the "TempCache" ending and
        /// differ only in the first word.
        /// </summary>
        public static string DownloadTempCache
        {
            get { return "DownloadTempCache"; }
        }

        public static string RemoveTempCache
        {
            get { return "RemoveTempCache"; }
        }

        public static string CleanTempCache
        {
            get { return "CleanTempCache"; }
        }

        /// <summary>
        /// The ending of GetItemDetailsDownloadAndAnnotateImage, declared next, so an EndsWith test
        /// for this name would accept both.
        /// </summary>
        public static string DownloadAndAnnotateImage
        {
            get { return "DownloadAndAnnotateImage"; }
        }

        public static string GetItemDetailsDownloadAndAnnotateImage
        {
            get { return "GetItemDetailsDownloadAndAnnotateImage"; }
        }

        public static string ApplicationStarted
        {
            get { return "ApplicationStarted"; }
        }

        public static string CloseApp
        {
            get { return "CloseApp"; }
        }

        /// <summary>
        /// Differs from SetCustomUserData only in its first letter.
        /// </summary>
        public static string GetCustomUserData
        {
            get { return "GetCustomUserData"; }
        }

        public static string SetCustomUserData
        {
            get { return "SetCustomUserData"; }
        }

        public static string ShowOnBoard
        {
            get { return "ShowOnBoard"; }
        }

        /// <summary>
        /// OnBoardUpdate and OnBoardFunction share the "OnBoard" start, which also appears inside
        /// ShowOnBoard.
        /// </summary>
        public static string OnBoardUpdate
        {
            get { return "OnBoardUpdate"; }
        }

        public static string OnBoardFunction
        {
            get { return "OnBoardFunction"; }
        }

        public static string ShowNoActivityBoard
        {
            get { return "ShowNoActivityBoard"; }
        }
        
        /// <summary>
        /// A prefix of RefreshUserInformation and of
        /// RefreshUserInformationAndResendVerificationEmail, so a StartsWith test for this name
        /// would accept all three.
        /// </summary>
        public static string Refresh
        {
            get { return "Refresh"; }
        }

        public static string ShowScreenshotPopup
        {
            get { return "ShowScreenshotPopup"; }
        }

        public static string ClearLists
        {
            get { return "ClearLists"; }
        }

        public static string ReConnectRealTime
        {
            get { return "ReConnectRealTime"; }
        }

        public static string LoadList
        {
            get { return "LoadList"; }
        }

        /// <summary>
        /// LoadList and LoadMoreOnList share the "Load" start and the "List" end.
        /// </summary>
        public static string LoadMoreOnList
        {
            get { return "LoadMoreOnList"; }
        }

        public static string SendInvite
        {
            get { return "SendInvite"; }
        }

        /// <summary>
        /// The ending of ShowNotification above, and also contained in the SetNotificationSound
        /// names; match on the whole string.
        /// </summary>
        public static string Notification
        {
            get { return "Notification"; }
        }

        public static string OpenSavedPopup
        {
            get { return "OpenSavedPopup"; }
        }

        /// <summary>
        /// The ending of RefreshUserInformationAndResendVerificationEmail, and it differs from
        /// ResendedVerificationEmail only by "ed" after "Resend".
        /// </summary>
        public static string ResendVerificationEmail
        {
            get { return "ResendVerificationEmail"; }
        }

        public static string RefreshUserInformationAndResendVerificationEmail
        {
            get { return "RefreshUserInformationAndResendVerificationEmail"; }
        }

        public static string ResendedVerificationEmail
        {
            get { return "ResendedVerificationEmail"; }
        }

        public static string ChangeEmail
        {
            get { return "ChangeEmail"; }
        }

        /// <summary>
        /// A prefix of RefreshUserInformationAndResendVerificationEmail, so a StartsWith test for
        /// this name would also accept that one.
        /// </summary>
        public static string RefreshUserInformation
        {
            get { return "RefreshUserInformation"; }
        }

        public static string UserInformationRefreshed
        {
            get { return "UserInformationRefreshed"; }
        }

        /// <summary>
        /// Differs from UserInformationRefreshed only by the "Not" before "Refreshed".
        /// </summary>
        public static string UserInformationNotRefreshed
        {
            get { return "UserInformationNotRefreshed"; }
        }

        public static string Search
        {
            get { return "Search"; }
        }

        /// <summary>
        /// Ends with the full text of Search, so an EndsWith or Contains test for "Search" would
        /// also accept this name.
        /// </summary>
        public static string CancelSearch
        {
            get { return "CancelSearch"; }
        }
    }
}
