using Dalriria.Core.Messenger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// InitiateSync fills Content; DoSync then downloads each entry into a numbered local file.
    /// </summary>
    public class JSCameraBackgroundImagesCache
    {
        /// <summary>
        /// Initiate the sync. This updates the local cache if necessary and makes it ready to be sent to the tray
        /// </summary>
        public static void InitiateSync()
        {
            // Prepare the available image URLs
            string path = WebUrls.URL_CAMERA_BACKGROUND_IMAGES;
            // The list holds exactly 14 images, named 01.png to 14.png under the base URL.
            string[] availableChoicesURLS = {
                path + "01.png",
                path + "02.png",
                path + "03.png",
                path + "04.png",
                path + "05.png",
                path + "06.png",
                path + "07.png",
                path + "08.png",
                path + "09.png",
                path + "10.png",
                path + "11.png",
                path + "12.png",
                path + "13.png",
                path + "14.png"
            };

            // Prepare the content
            Content.Clear();
            foreach (string url in availableChoicesURLS)
            {
                // Content is replaced, not merged, so calling InitiateSync twice leaves 14
                // entries, not 28.
                Content.Add(new BackgroundImage() { url = url });
            }

            // Ask the tray to download the camera background images, now that the list is there
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DownloadCameraBackgroundImagesCache));
        }

        /// <summary>
        /// Call this function to actually do our sync loop.
        /// </summary>
        public static void DoSync()
        {
            // A plain flag, not a lock, so two threads entering at the same moment can both start
            // a sync.
            if (IsSynching) return;

            JSLog.Log("JS Camera Background Images Cache > Sync started", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            try
            {
                IsSynching = true;
                // Local files are numbered from 1 in Content order, so entry 01.png is stored as
                // file "1".
                int index = 1;
                foreach (BackgroundImage entry in Content)
                {
                    string localPath = GetCameraBackgroundImagesLocalPath(index);
                    Console.WriteLine("JS Background Images Cache > Downloading step " + index);

                    // A zero-length file counts as missing, so an earlier interrupted download is
                    // retried.
                    if (!File.Exists(localPath) || new FileInfo(localPath).Length == 0)
                    {
                        bool downloaded = WebAPI.DownloadFile(entry.url, localPath);

                        if (!downloaded)
                        {
                            try
                            {
                                // Removes any partial file so the next sync does not treat it as
                                // present; a failed delete is ignored.
                                File.Delete(localPath);
                            }
                            catch { }

                            Console.WriteLine("JS Camera Background Images Cache > Downloading failed step " + index);
                            // Pauses 2 seconds after each failure before moving to the next image;
                            // with all 14 failing the loop takes at least 28 seconds.
                            Thread.Sleep(2000);
                        }
                        else
                        {
                            Console.WriteLine("JS Camera Background Images Cache > Downloading successful step " + index);

                            // Make thumbnails
                            try
                            {
                                // The thumbnail is 40 by 40 and sits next to the image with a
                                // "_thumb" suffix; a failure here leaves the full image in place.
                                JSBitmapHelper.CreateThumbnail(localPath, localPath + "_thumb", 40, 40);
                            }
                            catch (Exception) {}
                        }
                    }
                    else
                    {
                        Console.WriteLine("JS Camera Background Images Cache > Downloading skipped step " + index);
                    }

                    index++;
                }

                // index starts at 1 and is incremented once per entry, so index - 1 is the number
                // of entries walked.
                JSLog.Log("JS Camera Background Images Cache > DoSync finished with " + (index - 1) + " files.", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }
            catch (Exception err)
            {
                JSLog.Log("JS Camera Background Images Cache > DoSync Exception > " + err.Message, JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }

            // Outside the try so the flag is cleared even after an exception.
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
        public static string GetCameraBackgroundImagesLocalPath(int num)
        {
            return JSPaths.GetCameraBackgroundImagesCacheFolder() + @"\" + num;
        }

        /// <summary>
        /// We want our sync method to run only once at a time.
        /// Wrapping it here with a simple boolean variable should do the trick.
        /// </summary>
        private static bool IsSynching { get; set; } = false;

        /// <summary>
        /// This is a list that holds all background images to be synched
        /// </summary>
        public static List<BackgroundImage> Content { get; set; } = new List<BackgroundImage>();
    }
}
