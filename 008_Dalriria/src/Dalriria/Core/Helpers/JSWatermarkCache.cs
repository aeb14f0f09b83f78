/*
 * Downloads a custom watermark logo to a fixed local path and remembers its URL in user settings,
 * so later calls with the same URL can skip the download.
 */
using System.IO;

namespace Dalriria.Core.Helpers
{
    public static class JSWatermarkCache
    {
        /// <summary>
        /// Syncs the custom logo if its URL changed or the local copy is missing or empty.
        /// </summary>
        /// <param name="logoUrl"></param>
        public static void SyncCustomLogo(string logoUrl)
        {
            // Only sync if we need that
            string localPath = JSPaths.GetWatermarkCustomPath();
            // Because || short-circuits, FileInfo is built only when the file exists.
            if (logoUrl != UserSettings.Default.WatermarkLogoUrl ||
                !System.IO.File.Exists(localPath) ||
                (new System.IO.FileInfo(localPath).Length == 0))
            {
                JSLog.Log("JS Watermark Cache > Syncing custom logo: " + logoUrl, JSLog.LogType.Info, JSLog.LogLevel.Trace);

                bool downloaded = WebAPI.DownloadFile(logoUrl, localPath);
                if (downloaded)
                {
                    // The URL is stored only after a success, so after a failed download the saved
                    // URL still differs and the next call tries again.
                    UserSettings.Default.WatermarkLogoUrl = logoUrl;
                    UserData.SaveSettings(JSSettingsType.User, false);
                    JSLog.Log("JS Watermark Cache > Custom logo synced successfully", JSLog.LogType.Info, JSLog.LogLevel.Trace);
                }
                else
                {
                    JSLog.Log("JS Watermark Cache > Custom logo sync failed", JSLog.LogType.Info, JSLog.LogLevel.Trace);
                }
            }
        }

        public static void SyncDefaultLogo()
        {
        }
    }
}
