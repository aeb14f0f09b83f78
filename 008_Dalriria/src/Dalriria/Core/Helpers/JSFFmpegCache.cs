using Dalriria.Core.Messenger;
using System;
using System.IO;
using System.Reflection;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Fetches the ffmpeg program the recorder needs when it is found nowhere. InitiateSync asks the
    /// tray to download it; DoSync puts it beside the app, where FilesHelper looks first.
    /// </summary>
    public class JSFFmpegCache
    {
        /// <summary>
        /// Initiate the sync, when ffmpeg is missing.
        /// </summary>
        public static void InitiateSync()
        {
            if (!FilesHelper.IfFFmpegExists())
            {
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DownloadFFmpeg));
            }
        }

        /// <summary>
        /// Call this function to actually download ffmpeg.
        /// </summary>
        public static void DoSync()
        {
            if (_isSynching || FilesHelper.IfFFmpegExists()) return;

            JSLog.Log("JS FFmpeg Cache > Sync started", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            _isSynching = true;
            try
            {
                bool downloaded = WebAPI.DownloadFile(WebUrls.URL_FFMPEG, GetFFmpegLocalPath());
                JSLog.Log("JS FFmpeg Cache > DoSync finished: " + (downloaded ? "downloaded" : "failed"), JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }
            catch (Exception err)
            {
                JSLog.Log("JS FFmpeg Cache > DoSync Exception > " + err.Message, JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }

            _isSynching = false;
        }

        /// <summary>
        /// True while ffmpeg is being downloaded, so a recording does not start without it.
        /// </summary>
        public static bool IsSynching()
        {
            return _isSynching;
        }

        /// <summary>
        /// ffmpeg's place beside the app.
        /// </summary>
        public static string GetFFmpegLocalPath()
        {
            return Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), FilesHelper.GetFFMPEGFileName());
        }

        private static bool _isSynching = false;
    }
}
