using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Helpers shared by the app's parts: file names for new captures, the plan's upload and
    /// download limits, the proxy, the app and Windows versions.
    /// </summary>
    public static class JSHelperFuncs
    {
        /// <summary>
        /// Set when the app was started in developer mode.
        /// </summary>
        public static bool DEV_MODE = false;

        public static string GetAppVersion()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return assembly.GetName().Version.ToString();
        }

        public static string GetWindowsVersion()
        {
            int build = Compatibility.WindowsBuild;
            return build > 0 ? "Windows build " + build : Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// The system proxy (as set in Windows), for the app's web requests.
        /// </summary>
        public static IWebProxy GetProxySettings()
        {
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            return proxy;
        }

        /// <summary>
        /// True for an absolute http or https address.
        /// </summary>
        public static bool ValidateUrl(string text)
        {
            return !string.IsNullOrWhiteSpace(text)
                && Uri.TryCreate(text.Trim(), UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static string GetValidName(string name)
        {
            return JSPaths.ValidateFileName(name);
        }

        public static string GetScreenshotName()
        {
            return NewTempFileName("Screenshot", ".png");
        }

        public static string GetNoteFileName()
        {
            return NewTempFileName("Note", ".txt");
        }

        public static string GetCodeFileName()
        {
            return NewTempFileName("Code", ".txt");
        }

        public static string GetMarkdownFileName()
        {
            return NewTempFileName("Markdown", ".md");
        }

        public static string GetAudioFileName()
        {
            return NewTempFileName("Audio", ".mp3");
        }

        /// <summary>
        /// A path in the temp folder named after the kind and the time, e.g.
        /// "Screenshot 2024-05-01 at 10.15.30.png".
        /// </summary>
        private static string NewTempFileName(string kind, string extension)
        {
            return Path.Combine(JSPaths.GetTempFolder(), string.Format("{0} {1:yyyy-MM-dd} at {1:HH.mm.ss}{2}", kind, DateTime.Now, extension));
        }

        /// <summary>
        /// Puts the file on the clipboard as a file drop, as Explorer's Copy does.
        /// </summary>
        public static void CopyFileToClipboard(string path)
        {
            var files = new StringCollection { path };
            System.Windows.Forms.Clipboard.SetFileDropList(files);
        }

        /// <summary>
        /// Copies every public property that can be read and written from source to destination.
        /// A property whose copy fails keeps its value.
        /// </summary>
        public static void CopyPropertiesTo<T>(T source, T destination)
        {
            foreach (PropertyInfo property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0)
                    continue;
                try
                {
                    property.SetValue(destination, property.GetValue(source));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The free plan has a limited number of uploads.
        /// </summary>
        public static bool ShouldEnforceUploadsLimit()
        {
            return UserData.IsFreeUser();
        }

        public static int GetRemainingUploadSlots()
        {
            return UserSettings.Default.UploadsAvailable;
        }

        /// <summary>
        /// Shows the upgrade prompt for a plan with no uploads left.
        /// </summary>
        public static void NotifyUploadsLimitReached()
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.UploadsLimitReached));
        }

        /// <summary>
        /// False, with a notice, when the selected workspace does not allow uploads.
        /// </summary>
        public static bool CheckUploadAllowed()
        {
            if (UserSettings.Default.UploadAllowed)
                return true;
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.UploadNotAllowed));
            return false;
        }

        /// <summary>
        /// False, with a notice, when the workspace does not allow uploads or the plan has none
        /// left.
        /// </summary>
        public static bool CheckUploadsAvailability()
        {
            if (!CheckUploadAllowed())
                return false;
            if (ShouldEnforceUploadsLimit() && GetRemainingUploadSlots() <= 0)
            {
                NotifyUploadsLimitReached();
                return false;
            }
            return true;
        }

        /// <summary>
        /// False, with a notice, when the selected workspace does not allow downloads.
        /// </summary>
        public static bool CheckDownloadAllowed()
        {
            if (UserSettings.Default.DownloadAllowed)
                return true;
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.DownloadNotAllowed));
            return false;
        }

        /// <summary>
        /// The recording controls' hotkeys with their settings, registered while a recording or
        /// scrolling capture (or the preferences) is open.
        /// </summary>
        private static readonly Dictionary<ShortcutType, string> RecordingShortcuts = new Dictionary<ShortcutType, string>
        {
            { ShortcutType.RecordingStartStop, "RecordingStartStop" },
            { ShortcutType.RecordingPauseResume, "RecordingPauseResume" },
            { ShortcutType.RecordingRestart, "RecordingRestart" },
            { ShortcutType.RecordingCancel, "RecordingCancel" },
            { ShortcutType.RecordingDraw, "RecordingDraw" },
            { ShortcutType.RecordingBlurMode, "RecordingBlurMode" },
            { ShortcutType.RecordingConfetti, "RecordingConfetti" },
            { ShortcutType.RecordingPlayPauseSpeakerNotes, "RecordingPlayPauseSpeakerNotes" },
            { ShortcutType.RecordingToggleSpeakerNotes, "RecordingToggleSpeakerNotes" }
        };

        /// <summary>
        /// The annotation editor's save, copy and upload hotkeys, registered while it is active.
        /// </summary>
        private static readonly Dictionary<ShortcutType, string> AnnotationShortcuts = new Dictionary<ShortcutType, string>
        {
            { ShortcutType.SaveScreenshotShortcut, "SaveScreenshotShortcut" },
            { ShortcutType.CopyScreenshotShortcut, "CopyScreenshotShortcut" },
            { ShortcutType.UploadScreenshotShortcut, "UploadScreenshotShortcut" }
        };

        /// <summary>
        /// The app's global hotkeys with their settings, registered after sign-in.
        /// </summary>
        private static readonly Dictionary<ShortcutType, string> AppShortcuts = new Dictionary<ShortcutType, string>
        {
            { ShortcutType.CaptureArea, "CaptureArea" },
            { ShortcutType.CaptureAreaAndUpload, "CaptureAreaAndUpload" },
            { ShortcutType.CaptureScrollingArea, "CaptureScrollingArea" },
            { ShortcutType.RecordScreen, "RecordScreen" },
            { ShortcutType.RecordGifScreen, "RecordGifScreen" },
            { ShortcutType.RecordVoice, "RecordVoice" },
            { ShortcutType.ComposeNote, "ComposeNote" },
            { ShortcutType.UploadClipboard, "UploadClipboard" },
            { ShortcutType.DalririaHotkey, "DalririaHotkey" }
        };

        public static void RegisterAppShortcuts()
        {
            RegisterSavedShortcuts(AppShortcuts);
        }

        public static void RegisterRecordingScreenShortcuts()
        {
            RegisterSavedShortcuts(RecordingShortcuts);
        }

        public static void UnRegisterRecordingScreenShortcuts()
        {
            UnregisterShortcuts(RecordingShortcuts);
        }

        public static void RegisterAnnotaionShortcuts()
        {
            RegisterSavedShortcuts(AnnotationShortcuts);
        }

        public static void UnRegisterAnnotationShortcuts()
        {
            UnregisterShortcuts(AnnotationShortcuts);
        }

        /// <summary>
        /// Sends RegisterShortcut for each saved, non-empty combination ("Alt + Shift + S").
        /// </summary>
        private static void RegisterSavedShortcuts(Dictionary<ShortcutType, string> shortcuts)
        {
            foreach (var shortcut in shortcuts)
            {
                var keys = (string)Settings.Default[shortcut.Value];
                if (!string.IsNullOrEmpty(keys))
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.RegisterShortcut,
                        new object[] { shortcut.Key, keys.Split(new[] { " + " }, StringSplitOptions.RemoveEmptyEntries) }));
            }
        }

        private static void UnregisterShortcuts(Dictionary<ShortcutType, string> shortcuts)
        {
            foreach (var type in shortcuts.Keys)
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UnregisterShortcut, type));
        }

        /// <summary>
        /// True when the key names ("Ctrl", "Shift", "5") make one hotkey: modifiers and exactly
        /// one key Windows knows, with at least one modifier unless the key is PrintScreen.
        /// </summary>
        public static bool ValidateKeys(string[] keys)
        {
            var modifiers = new[] { "Ctrl", "Alt", "Shift", "Win" };
            if (keys.Count(key => !modifiers.Contains(key)) != 1)
                return false;
            var combination = new KeysCombination(keys);
            return combination.Key != System.Windows.Forms.Keys.None
                && (combination.Modifier != ModKeys.None || combination.Key == System.Windows.Forms.Keys.PrintScreen);
        }
    }
}
