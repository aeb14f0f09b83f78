using Dalriria.Core.Messenger;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Keeps local copies of the newest files of the personal list, so copying or dragging one
    /// needs no download. InitiateSync fills Content; DoSync then downloads each entry into the temp
    /// cache folder under the name the list shows ("name.ext").
    /// </summary>
    public class JSTempCache
    {
        /// <summary>
        /// How many of the newest personal files are kept.
        /// </summary>
        private const int MaxFiles = 10;

        /// <summary>
        /// Initiate the sync. Reads the newest files of the personal list and asks the tray to
        /// download them.
        /// </summary>
        public static void InitiateSync()
        {
            JSWebApiResponse response = WebAPI.GetItemList("personal", 0, MaxFiles);
            if (response.HttpStatusCode != HttpStatusCode.OK)
            {
                JSLog.Log("JS Temp Cache > List not read: " + response.HttpStatusCode, JSLog.LogType.Info, JSLog.LogLevel.Trace);
                return;
            }

            // Prepare the content: files only, and no streamed recordings (their download is a
            // playlist, not the file).
            var content = new List<TempFile>();
            foreach (JObject json in (JArray)JObject.Parse(response.Json)["data"])
            {
                var item = new JSItem().ParseItemInfo(json);
                if (item.Type == JSListItemType.File && !item.IsStreamingManifest && item.DownloadURL != "" && !item.State.HasFlag(JSItemState.Uploading))
                {
                    content.Add(new TempFile() { url = item.DownloadURL, name = JSPaths.ValidateFileName(item.Name + "." + item.FileExt) });
                }
            }
            Content = content;

            // Ask the tray to download the files
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DownloadTempCache));
        }

        /// <summary>
        /// Call this function to actually do our sync loop.
        /// </summary>
        public static void DoSync()
        {
            if (IsSynching) return;

            JSLog.Log("JS Temp Cache > Sync started", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            try
            {
                IsSynching = true;
                foreach (TempFile entry in Content)
                {
                    string localPath = JSPaths.GetTempCacheFilePath(entry.name);

                    // A zero-length file counts as missing, so an interrupted download is retried.
                    if (!File.Exists(localPath) || new FileInfo(localPath).Length == 0)
                    {
                        if (!WebAPI.DownloadFile(entry.url, localPath))
                        {
                            JSLog.Log("JS Temp Cache > Downloading failed: " + entry.name, JSLog.LogType.Info, JSLog.LogLevel.Trace);
                        }
                    }
                }
                JSLog.Log("JS Temp Cache > DoSync finished with " + Content.Count + " files.", JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }
            catch (Exception err)
            {
                JSLog.Log("JS Temp Cache > DoSync Exception > " + err.Message, JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }

            IsSynching = false;
        }

        /// <summary>
        /// The argument is a negative day offset: -2 deletes cached files written more than two days
        /// ago, 0 deletes them all. The annotation presets kept in the same folder stay.
        /// </summary>
        public static void RemoveTempFiles(int daysOld)
        {
            try
            {
                foreach (var file in new DirectoryInfo(JSPaths.GetTempCacheFolder()).GetFiles("*"))
                {
                    try
                    {
                        if (file.Name != AnnotationPresets.Filename && file.LastWriteTime <= DateTime.Now.AddDays(daysOld))
                        {
                            file.Delete();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the cached copy of one file ("name.ext"), if there is one.
        /// </summary>
        public static void RemoveTempFile(string fileName)
        {
            try
            {
                File.Delete(JSPaths.GetTempCacheFilePath(JSPaths.ValidateFileName(fileName)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A class to hold the entries in the content
        /// </summary>
        public class TempFile
        {
            public string url;
            public string name;
        }

        /// <summary>
        /// We want our sync method to run only once at a time.
        /// </summary>
        private static bool IsSynching { get; set; } = false;

        /// <summary>
        /// The files to be synched
        /// </summary>
        public static List<TempFile> Content { get; set; } = new List<TempFile>();
    }
}
