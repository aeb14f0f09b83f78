using System;
using System.IO;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// URL-keyed cache for the user's avatar image, kept in two tiers
    /// (regular and full size).
    /// </summary>
    public static class JSAvatarCache
    {
        /// <summary>
        /// If the avatar URL has changed, or the cached file is
        /// missing, download the new image and remember the URL. Blocking — call
        /// off the UI thread. Safe to call repeatedly; no-op when up to date.
        /// </summary>
        public static void Sync(string avatarUrl)
        {
            // Null or empty URLs leave both the cached file and the stored URL untouched.
            if (string.IsNullOrEmpty(avatarUrl)) return;

            string path = JSPaths.GetAvatarCachedPath();
            string cachedUrl = UserSettings.Default.AvatarCachedUrl;

            // Ordinal comparison: a URL differing only in case or query string counts as changed
            // and triggers a download.
            bool urlChanged = !string.Equals(avatarUrl, cachedUrl, StringComparison.Ordinal);
            // A zero-length file counts as missing, so an interrupted earlier write is retried
            // even when the URL is unchanged.
            bool fileMissing = !File.Exists(path) || new FileInfo(path).Length == 0;

            if (!urlChanged && !fileMissing)
                return;

            JSLog.Log("JSAvatarCache > Syncing avatar from " + avatarUrl, JSLog.LogType.Info, JSLog.LogLevel.Trace);

            // The URL is stored only after a successful download, so a failed download is retried
            // on the next call.
            if (WebAPI.DownloadFile(avatarUrl, path))
            {
                UserSettings.Default.AvatarCachedUrl = avatarUrl;
                // Settings are saved at once so the stored URL survives a restart and the image is
                // not fetched again.
                UserData.SaveSettings(JSSettingsType.User);
                JSLog.Log("JSAvatarCache > Avatar cached successfully", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }
            else
            {
                JSLog.Log("JSAvatarCache > Avatar download failed", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }
        }

        /// <summary>Returns the cached avatar path if it exists, else null.</summary>
        public static string GetCachedPathOrNull()
        {
            return ExistingFileOrNull(JSPaths.GetAvatarCachedPath());
        }

        /// <summary>Same as <see cref="Sync"/> but for the full-size avatar.</summary>
        public static void SyncFull(string avatarUrl)
        {
            // Same rules as Sync, applied to the full-size path and its own stored URL; the two
            // tiers never share state.
            if (string.IsNullOrEmpty(avatarUrl)) return;

            string path = JSPaths.GetAvatarFullCachedPath();
            string cachedUrl = UserSettings.Default.AvatarFullCachedUrl;

            bool urlChanged = !string.Equals(avatarUrl, cachedUrl, StringComparison.Ordinal);
            bool fileMissing = !File.Exists(path) || new FileInfo(path).Length == 0;

            if (!urlChanged && !fileMissing)
                return;

            JSLog.Log("JSAvatarCache > Syncing full avatar from " + avatarUrl, JSLog.LogType.Info, JSLog.LogLevel.Trace);

            if (WebAPI.DownloadFile(avatarUrl, path))
            {
                UserSettings.Default.AvatarFullCachedUrl = avatarUrl;
                UserData.SaveSettings(JSSettingsType.User);
                JSLog.Log("JSAvatarCache > Full avatar cached successfully", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }
            else
            {
                JSLog.Log("JSAvatarCache > Full avatar download failed", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }
        }

        /// <summary>Returns the cached full avatar path if it exists, else null.</summary>
        public static string GetFullCachedPathOrNull()
        {
            return ExistingFileOrNull(JSPaths.GetAvatarFullCachedPath());
        }

        /// <summary>Wipes both cached avatar tiers and forgets the cached URLs so the next login re-fetches.</summary>
        public static void Clear()
        {
            DeleteIfExists(JSPaths.GetAvatarCachedPath());
            DeleteIfExists(JSPaths.GetAvatarFullCachedPath());
            // Blank stored URLs differ from any real avatar URL, so the next Sync and SyncFull
            // always download again.
            UserSettings.Default.AvatarCachedUrl = "";
            UserSettings.Default.AvatarFullCachedUrl = "";
            UserData.SaveSettings(JSSettingsType.User);
        }

        private static string ExistingFileOrNull(string path)
        {
            // An empty file is reported as absent, matching the missing-file rule in Sync.
            return (File.Exists(path) && new FileInfo(path).Length > 0) ? path : null;
        }

        private static void DeleteIfExists(string path)
        {
            // Failures are logged rather than thrown so Clear still resets the stored URLs when a
            // file is locked.
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e)
            {
                JSLog.Log("JSAvatarCache > Clear failed: " + e.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
            }
        }
    }
}
