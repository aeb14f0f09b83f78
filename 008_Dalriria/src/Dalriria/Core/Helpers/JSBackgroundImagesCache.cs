using Dalriria.Core.Messenger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// The annotation editor's background images. InitiateSync fills Content; DoSync then
    /// downloads each entry into a numbered local file, with a thumbnail beside it.
    /// </summary>
    public class JSBackgroundImagesCache
    {
        /// <summary>
        /// Initiate the sync. This updates the local cache if necessary and makes it ready to be sent to the tray
        /// </summary>
        public static void InitiateSync()
        {
            // The list holds 10 images, named 01.png to 10.png under the base URL.
            string path = WebUrls.URL_BACKGROUND_IMAGES;
            var content = new List<BackgroundImage>();
            for (int num = 1; num <= 10; num++)
            {
                content.Add(new BackgroundImage() { url = path + num.ToString("00") + ".png" });
            }
            Content = content;

            // Ask the tray to download the background images, now that the list is there
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DownloadBackgroundImagesCache));
        }

        /// <summary>
        /// Call this function to actually do our sync loop.
        /// </summary>
        public static void DoSync()
        {
            if (IsSynching) return;

            JSLog.Log("JS Background Images Cache > Sync started", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            try
            {
                IsSynching = true;
                // Local files are numbered from 1 in Content order, so entry 01.png is stored as
                // file "1".
                int index = 1;
                foreach (BackgroundImage entry in Content)
                {
                    string localPath = GetBackgroundImagesLocalPath(index);

                    if (!File.Exists(localPath) || new FileInfo(localPath).Length == 0)
                    {
                        if (!WebAPI.DownloadFile(entry.url, localPath))
                        {
                            JSLog.Log("JS Background Images Cache > Downloading failed step " + index, JSLog.LogType.Info, JSLog.LogLevel.Trace);
                            Thread.Sleep(2000);
                        }
                        else
                        {
                            try
                            {
                                JSBitmapHelper.CreateThumbnail(localPath, localPath + "_thumb", 40, 40);
                            }
                            catch (Exception) {}
                        }
                    }

                    index++;
                }

                JSLog.Log("JS Background Images Cache > DoSync finished with " + (index - 1) + " files.", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }
            catch (Exception err)
            {
                JSLog.Log("JS Background Images Cache > DoSync Exception > " + err.Message, JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }

            IsSynching = false;
        }

        /// <summary>
        /// A class to hold the entries in the content
        /// </summary>
        public class BackgroundImage
        {
            public string url;
        }

        /// <summary>
        /// Get the local path for a background image.
        /// </summary>
        /// <param name="num">Number of the background image</param>
        /// <returns>Local path of the synched image</returns>
        public static string GetBackgroundImagesLocalPath(int num)
        {
            return Path.Combine(JSPaths.GetBackgroundImagesCacheFolder(), num.ToString());
        }

        /// <summary>
        /// We want our sync method to run only once at a time.
        /// </summary>
        private static bool IsSynching { get; set; } = false;

        /// <summary>
        /// This is a list that holds all background images to be synched
        /// </summary>
        public static List<BackgroundImage> Content { get; set; } = new List<BackgroundImage>();
    }
}
