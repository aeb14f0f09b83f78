using Dalriria.Core.Messenger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// The steps of the welcome tour. InitiateSync fills Content; DoSync then downloads each step's
    /// video into a numbered local file that the tour window plays.
    /// </summary>
    public class JSTourCache
    {
        /// <summary>
        /// Initiate the sync. This updates the local cache if necessary and makes it ready to be sent to the tray
        /// </summary>
        public static void InitiateSync()
        {
            // The steps name the user's own shortcuts, so they are built anew on every sync.
            string path = WebUrls.URL_TOUR;
            var content = new List<TourStep>
            {
                new TourStep() { url = path + "1.mp4", title = "Capture your screen",
                    message = "Select an area to capture" + Shortcut(Settings.Default.CaptureArea) + ", then annotate, copy or upload it." },
                new TourStep() { url = path + "2.mp4", title = "Record your screen",
                    message = "Record a video of your screen" + Shortcut(Settings.Default.RecordScreen) + " with your voice and your camera." },
                new TourStep() { url = path + "3.mp4", title = "Share in a click",
                    message = "Drop files on the tray icon to upload them. The link is copied to your clipboard." },
                new TourStep() { url = path + "4.mp4", title = "Find your files",
                    message = "Click the tray icon to see your uploads, your team's files and your favorites." }
            };
            Content = content;

            // Ask the tray to download the tour videos, now that the list is there
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DownloadTourCache));
        }

        private static string Shortcut(string keys)
        {
            return string.IsNullOrEmpty(keys) ? "" : " (" + keys.Replace(" ", "") + ")";
        }

        /// <summary>
        /// Call this function to actually do our sync loop.
        /// </summary>
        public static void DoSync()
        {
            if (IsSynching) return;

            JSLog.Log("JS Tour Cache > Sync started", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            try
            {
                IsSynching = true;
                // Local files are numbered from 1 in Content order, as the tour window counts its
                // steps.
                int index = 1;
                foreach (TourStep entry in Content)
                {
                    string localPath = GetTourLocalPath(index);

                    if (!File.Exists(localPath) || new FileInfo(localPath).Length == 0)
                    {
                        if (!WebAPI.DownloadFile(entry.url, localPath))
                        {
                            JSLog.Log("JS Tour Cache > Downloading failed step " + index, JSLog.LogType.Info, JSLog.LogLevel.Trace);
                            Thread.Sleep(2000);
                        }
                    }

                    index++;
                }

                JSLog.Log("JS Tour Cache > DoSync finished with " + (index - 1) + " files.", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }
            catch (Exception err)
            {
                JSLog.Log("JS Tour Cache > DoSync Exception > " + err.Message, JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }

            IsSynching = false;
        }

        /// <summary>
        /// A class to hold the entries in the content
        /// </summary>
        public class TourStep
        {
            public string url;
            public string title;
            public string message;
        }

        /// <summary>
        /// Get the local path for a tour step's video.
        /// </summary>
        /// <param name="num">Number of the step, from 1</param>
        /// <returns>Local path of the synched video</returns>
        public static string GetTourLocalPath(int num)
        {
            return Path.Combine(JSPaths.GetTourCacheFolder(), num + ".mp4");
        }

        /// <summary>
        /// We want our sync method to run only once at a time.
        /// </summary>
        private static bool IsSynching { get; set; } = false;

        /// <summary>
        /// This is a list that holds all tour steps to be synched
        /// </summary>
        public static List<TourStep> Content { get; set; } = new List<TourStep>();
    }
}
