/*
 * Supplies the title, text and dialog kind of every notice the app shows, as static properties
 * that callers read and then wrap in a JSMessage for MessageManager, as JSHelperFuncs does for its
 * upload and download checks. Every getter builds a new JSNotifyMessageItem, so no state is shared
 * between reads. No entry passes a size, so every item has Size Normal.
 */
using Dalriria.Core.Messenger;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// The notices the app shows, each a new item so a caller may change its text. Type names the
    /// dialog (DialogWindow: OK only; ConfirmationWindow: continue or cancel; none: upgrade).
    /// </summary>
    public static class JSNotifyMessageNames
    {
        /// <summary>
        /// One of three entries whose Type is a dialog name of its own (AddPresetPopup here;
        /// DeletePreset and Windows7PermissionDenied are the others) rather than DialogWindow or
        /// ConfirmationWindow.
        /// </summary>
        public static JSNotifyMessageItem AddPreset
        {
            get { return new JSNotifyMessageItem("New preset", "Name the preset that keeps the current background settings.", JSMessageNames.AddPresetPopup); }
        }

        public static JSNotifyMessageItem AlreadyLatestAppVersion
        {
            get { return new JSNotifyMessageItem("Dalriria is up to date", "You already have the latest version of Dalriria.", JSMessageNames.DialogWindow); }
        }

        /// <summary>
        /// Built with only a title and text, so the constructor's defaults leave Type null and Size
        /// Normal; most entries below take this form.
        /// </summary>
        public static JSNotifyMessageItem AudioTooShort
        {
            get { return new JSNotifyMessageItem("Recording too short", "The audio recording was too short to upload."); }
        }

        public static JSNotifyMessageItem CannotGenerateLink
        {
            get { return new JSNotifyMessageItem("Link not created", "The share link could not be created. Please try again."); }
        }

        /// <summary>
        /// DialogWindow makes this an OK-only notice, so the user cannot choose to continue the
        /// recording from it.
        /// </summary>
        public static JSNotifyMessageItem CaptureNotStartedMissingFFMpeg
        {
            get { return new JSNotifyMessageItem("Recording not started", "The recording could not start because the recording tools are still being downloaded. Please try again in a moment.", JSMessageNames.DialogWindow); }
        }

        public static JSNotifyMessageItem CopyLinkInvite
        {
            get { return new JSNotifyMessageItem("Invite link copied", "The invite link was copied to the clipboard."); }
        }

        public static JSNotifyMessageItem CopyThumb
        {
            get { return new JSNotifyMessageItem("Thumbnail copied", "The embed thumbnail was copied to the clipboard."); }
        }

        /// <summary>
        /// Uses DeletePresetConfirmation as its Type, so whatever handles that name decides how
        /// deletion is confirmed.
        /// </summary>
        public static JSNotifyMessageItem DeletePreset
        {
            get { return new JSNotifyMessageItem("Delete preset?", "The preset will be deleted. The images you made with it stay as they are.", JSMessageNames.DeletePresetConfirmation); }
        }

        /// <summary>
        /// DownloadFailed, DownloadComplete, DownloadStarting, UploadComplete and UploadFailed all
        /// carry the literal [FILENAME] token; shown without changes, the notice shows the token
        /// itself.
        /// </summary>
        public static JSNotifyMessageItem DownloadFailed
        {
            get { return new JSNotifyMessageItem("Download failed", "[FILENAME] could not be downloaded. Please try again."); }
        }

        /// <summary>
        /// To fill the token, change the returned copy, e.g. setting Message to
        /// Message.Replace("[FILENAME]", "Report.pdf") gives "Report.pdf was downloaded." and
        /// leaves later reads unchanged.
        /// </summary>
        public static JSNotifyMessageItem DownloadComplete
        {
            get { return new JSNotifyMessageItem("Download complete", "[FILENAME] was downloaded."); }
        }

        public static JSNotifyMessageItem DownloadStarting
        {
            get { return new JSNotifyMessageItem("Download started", "Downloading [FILENAME]..."); }
        }

        /// <summary>
        /// JSHelperFuncs.CheckDownloadAllowed sends this, wrapped in a UIShowConfirmationWindow
        /// message, when UserSettings.Default.DownloadAllowed is false; its DialogWindow type gives
        /// an OK-only notice.
        /// </summary>
        public static JSNotifyMessageItem DownloadNotAllowed
        {
            get { return new JSNotifyMessageItem("Downloads are off", "Downloading files is not allowed in this workspace.", JSMessageNames.DialogWindow); }
        }

        /// <summary>
        /// Sent by JSHelperFuncs.CheckUploadAllowed when UserSettings.Default.UploadAllowed is
        /// false; CheckUploadsAvailability runs that check first, so this notice takes precedence
        /// over UploadsLimitReached.
        /// </summary>
        public static JSNotifyMessageItem UploadNotAllowed
        {
            get { return new JSNotifyMessageItem("Uploads are off", "Uploading files is not allowed in this workspace.", JSMessageNames.DialogWindow); }
        }

        /// <summary>
        /// Sent by JSHelperFuncs.NotifyUploadsLimitReached when a free user has zero or fewer
        /// remaining upload slots; Type is null here, unlike the two DialogWindow notices above it.
        /// </summary>
        public static JSNotifyMessageItem UploadsLimitReached
        {
            get { return new JSNotifyMessageItem("Upload limit reached", "You have used all the uploads of your plan. Upgrade to upload more."); }
        }

        public static JSNotifyMessageItem EmbedCodeCopied
        {
            get { return new JSNotifyMessageItem("Embed code copied", "The embed code was copied to the clipboard."); }
        }

        /// <summary>
        /// The [INVALID_EMAIL] token stands where the rejected addresses go; as with [FILENAME], it
        /// appears literally unless the returned copy's Message is changed.
        /// </summary>
        public static JSNotifyMessageItem EmailInvalid
        {
            get { return new JSNotifyMessageItem("Invalid e-mail address", "These e-mail addresses are not valid: [INVALID_EMAIL]"); }
        }

        /// <summary>
        /// EmailRecipientsExceeded and EmailRecipientsExceededPlus share a title and differ only in
        /// text: the first offers an upgrade, the second asks for fewer addresses. Nothing in this
        /// class chooses between them.
        /// </summary>
        public static JSNotifyMessageItem EmailRecipientsExceeded
        {
            get { return new JSNotifyMessageItem("Too many recipients", "Your plan lets you share with fewer recipients at once. Upgrade to share with more."); }
        }

        public static JSNotifyMessageItem EmailRecipientsExceededPlus
        {
            get { return new JSNotifyMessageItem("Too many recipients", "You can share with fewer recipients at once. Please remove some addresses."); }
        }

        public static JSNotifyMessageItem FreeActionsUsedUp
        {
            get { return new JSNotifyMessageItem("No free uses left", "Your free uses of backgrounds are used up. Upgrade to use backgrounds on every image."); }
        }

        public static JSNotifyMessageItem FeedbackSent
        {
            get { return new JSNotifyMessageItem("Thank you", "Your feedback was sent."); }
        }

        public static JSNotifyMessageItem ImageCopiedSimple
        {
            get { return new JSNotifyMessageItem("Image copied", "The image was copied to the clipboard."); }
        }

        public static JSNotifyMessageItem InviteSent
        {
            get { return new JSNotifyMessageItem("Invites sent", "Your invites were sent."); }
        }

        public static JSNotifyMessageItem InvalidLink
        {
            get { return new JSNotifyMessageItem("Invalid link", "The link is not a valid web address."); }
        }

        public static JSNotifyMessageItem LinkCopied
        {
            get { return new JSNotifyMessageItem("Link copied", "The link was copied to the clipboard."); }
        }

        public static JSNotifyMessageItem MicNotResponding
        {
            get { return new JSNotifyMessageItem("Microphone not responding", "The microphone did not respond. Please check it and try again."); }
        }

        /// <summary>
        /// MuteAudioRecording and MuteRecording are the only ConfirmationWindow entries, so they
        /// are the only notices here that ask the user to continue or cancel.
        /// </summary>
        public static JSNotifyMessageItem MuteAudioRecording
        {
            get { return new JSNotifyMessageItem("Microphone is off", "The microphone is off, so the audio recording will be silent. Continue anyway?", JSMessageNames.ConfirmationWindow); }
        }

        public static JSNotifyMessageItem MuteRecording
        {
            get { return new JSNotifyMessageItem("Microphone is off", "The microphone is off, so the recording will have no voice. Continue anyway?", JSMessageNames.ConfirmationWindow); }
        }

        /// <summary>
        /// The six-character minimum appears only in this text; nothing in this class checks a
        /// password.
        /// </summary>
        public static JSNotifyMessageItem PasswordLengthShort
        {
            get { return new JSNotifyMessageItem("Password too short", "The password must be at least 6 characters long."); }
        }

        /// <summary>
        /// The message ends in "after " with a trailing space, so text appended to this copy reads
        /// on directly, e.g. adding "10:30" gives "Please pick a time after 10:30".
        /// </summary>
        public static JSNotifyMessageItem PastSchedule
        {
            get { return new JSNotifyMessageItem("Time has passed", "Please pick a time after "); }
        }

        public static JSNotifyMessageItem PlanUpgradeRequired
        {
            get { return new JSNotifyMessageItem("Upgrade needed", "This needs a paid plan. Upgrade your plan to use it."); }
        }

        public static JSNotifyMessageItem ProcessAudio
        {
            get { return new JSNotifyMessageItem("Processing audio", "Your audio recording is being processed and will upload soon."); }
        }

        public static JSNotifyMessageItem ProcessGIF
        {
            get { return new JSNotifyMessageItem("Processing GIF", "Your GIF is being created and will upload soon."); }
        }

        public static JSNotifyMessageItem ProcessVideo
        {
            get { return new JSNotifyMessageItem("Processing video", "Your video is being processed and will upload soon."); }
        }

        public static JSNotifyMessageItem RecordingStopped
        {
            get { return new JSNotifyMessageItem("Capture stopped", "The capture stopped because of an error."); }
        }

        /// <summary>
        /// Each read returns a new object and JSNotifyMessageItem does not override Equals, so two
        /// reads of RequestFailed compare unequal with == or Equals; compare Title or Message to
        /// recognise a notice.
        /// </summary>
        public static JSNotifyMessageItem RequestFailed
        {
            get { return new JSNotifyMessageItem("Something went wrong", "The request could not be completed. Please try again."); }
        }

        public static JSNotifyMessageItem ScreenCastInitFailed
        {
            get { return new JSNotifyMessageItem("Recording failed to start", "The screen recording could not be started."); }
        }

        public static JSNotifyMessageItem ScrollingCaptureLimitError
        {
            get { return new JSNotifyMessageItem("Capture limit reached", "The scrolling screenshot reached its maximum length."); }
        }

        public static JSNotifyMessageItem ServerUnreachable
        {
            get { return new JSNotifyMessageItem("Server unreachable", "Dalriria cannot reach its server. Please check your connection."); }
        }

        public static JSNotifyMessageItem ShareSent
        {
            get { return new JSNotifyMessageItem("Shared", "The share was sent."); }
        }

        /// <summary>
        /// ShareUploadingFile and ShareUploadingFolder differ only in the word file or folder, so a
        /// caller needs to pick between them by the item's kind.
        /// </summary>
        public static JSNotifyMessageItem ShareUploadingFile
        {
            get { return new JSNotifyMessageItem("Still uploading", "The file is still uploading. It can be shared once the upload is done."); }
        }

        public static JSNotifyMessageItem ShareUploadingFolder
        {
            get { return new JSNotifyMessageItem("Still uploading", "The folder is still uploading. It can be shared once the upload is done."); }
        }

        public static JSNotifyMessageItem UploadComplete
        {
            get { return new JSNotifyMessageItem("Upload complete", "[FILENAME] was uploaded."); }
        }

        public static JSNotifyMessageItem UploadFailed
        {
            get { return new JSNotifyMessageItem("Upload failed", "[FILENAME] could not be uploaded. A copy was kept in the failed uploads folder."); }
        }

        /// <summary>
        /// UnsupportedActionWhileRecording and UnsupportedActionWhileUploading use DialogWindow, so
        /// they only inform the user and offer no way to go on with the action.
        /// </summary>
        public static JSNotifyMessageItem UnsupportedActionWhileRecording
        {
            get { return new JSNotifyMessageItem("Recording in progress", "Please finish the recording before doing this.", JSMessageNames.DialogWindow); }
        }

        public static JSNotifyMessageItem UnsupportedActionWhileUploading
        {
            get { return new JSNotifyMessageItem("Upload in progress", "Please wait until the upload is done before doing this.", JSMessageNames.DialogWindow); }
        }

        /// <summary>
        /// The Unsupported entries from here down to UnsupportedWatermarkCustomization all leave
        /// Type null and their texts point to the paid plans, as do PlanUpgradeRequired and
        /// FreeActionsUsedUp.
        /// </summary>
        public static JSNotifyMessageItem UnsupportedAnalytics
        {
            get { return new JSNotifyMessageItem("Upgrade to see analytics", "Viewing statistics is part of the paid plans."); }
        }

        public static JSNotifyMessageItem UnsupportedBlurMode
        {
            get { return new JSNotifyMessageItem("Upgrade to blur", "Blurring parts of the screen while recording is part of the paid plans."); }
        }

        public static JSNotifyMessageItem UnsupportedClickTrackingColor
        {
            get { return new JSNotifyMessageItem("Upgrade for click colours", "Other click highlight colours are part of the paid plans."); }
        }

        public static JSNotifyMessageItem UnsupportedDrawMode
        {
            get { return new JSNotifyMessageItem("Upgrade to draw", "Drawing on the screen while recording is part of the paid plans."); }
        }

        public static JSNotifyMessageItem UnsupportedLock
        {
            get { return new JSNotifyMessageItem("Upgrade to lock", "Locking items with a password is part of the paid plans."); }
        }

        public static JSNotifyMessageItem UnsupportedRedactSensitiveInfo
        {
            get { return new JSNotifyMessageItem("Upgrade to redact", "Finding and hiding sensitive information is part of the paid plans."); }
        }

        public static JSNotifyMessageItem UnsupportedSelfDestruct
        {
            get { return new JSNotifyMessageItem("Upgrade for self-destruct", "Items that delete themselves are part of the paid plans."); }
        }

        public static JSNotifyMessageItem UnsupportedVersionHistory
        {
            get { return new JSNotifyMessageItem("Upgrade for version history", "Version history is part of the paid plans."); }
        }

        public static JSNotifyMessageItem UnsupportedWatermarkCustomization
        {
            get { return new JSNotifyMessageItem("Upgrade to change the watermark", "Changing or removing the watermark is part of the paid plans."); }
        }

        /// <summary>
        /// VideoGIFInProcess leaves Type null, unlike the DialogWindow notices for recording or
        /// uploading in progress above.
        /// </summary>
        public static JSNotifyMessageItem VideoGIFInProcess
        {
            get { return new JSNotifyMessageItem("Please wait", "A video or GIF is still being processed. Please wait until it is done."); }
        }

        /// <summary>
        /// The third entry with its own dialog name, Windows7PermissionDenied, which matches this
        /// property's name; its text asks the user to run the app as administrator.
        /// </summary>
        public static JSNotifyMessageItem Windows7PermissionDenied
        {
            get { return new JSNotifyMessageItem("Permission needed", "Dalriria needs permission to open a local sign-in page. Please run it as administrator and try again.", JSMessageNames.Windows7PermissionDenied); }
        }
    }
}
