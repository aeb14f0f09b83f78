using System;
using System.IO;
using System.Linq;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Folders and files of the app's data folder (Dalriria under the user's application data).
    /// Every folder is created when it is asked for.
    /// </summary>
    public static class JSPaths
    {
        private static readonly char[] _invalidFileNameChars = "\\/:*?\"<>|".ToCharArray();

        /// <summary>
        /// The named folder inside the app's data folder, created on demand.
        /// </summary>
        public static string GetFolder(string name)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dalriria", name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string GetTempFolder()
        {
            return GetFolder("Temp");
        }

        public static string GetTempCacheFolder()
        {
            return GetFolder("TempCache");
        }

        public static string GetTempCacheFilePath(string fileName)
        {
            return Path.Combine(GetTempCacheFolder(), fileName);
        }

        public static string GetThumbFolder()
        {
            return GetFolder("Thumbs");
        }

        public static string GetFailedUploadsFolder()
        {
            return GetFolder("FailedUploads");
        }

        public static string GetAvatarCachedPath()
        {
            return Path.Combine(GetFolder("Avatar"), "avatar.png");
        }

        public static string GetAvatarFullCachedPath()
        {
            return Path.Combine(GetFolder("Avatar"), "avatar_full.png");
        }

        public static string GetCameraBackgroundImagesCacheFolder()
        {
            return GetFolder("CameraBackgrounds");
        }

        public static string GetBackgroundImagesCacheFolder()
        {
            return GetFolder("Backgrounds");
        }

        public static string GetTourCacheFolder()
        {
            return GetFolder("Tour");
        }

        public static string GetCustomCameraBackgroundImagesFolder()
        {
            return GetFolder("CustomCameraBackgrounds");
        }

        /// <summary>
        /// The background images the user added to the annotation editor.
        /// </summary>
        public static string GetCustomBackgroundImagesFolder()
        {
            return GetFolder("CustomBackgrounds");
        }

        /// <summary>
        /// The custom logo of the user's plan, downloaded from the server.
        /// </summary>
        public static string GetWatermarkCustomPath()
        {
            return Path.Combine(GetFolder("Watermark"), "watermark_custom.png");
        }

        /// <summary>
        /// The logo the user picked in the editor, copied here.
        /// </summary>
        public static string GetWatermarkLocalPath()
        {
            return Path.Combine(GetFolder("Watermark"), "watermark_local.png");
        }

        /// <summary>
        /// Replaces the characters Windows does not allow in a file name with '_'.
        /// </summary>
        public static string ValidateFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return fileName;

            char[] chars = fileName.Select(c => c < 32 || _invalidFileNameChars.Contains(c) ? '_' : c).ToArray();
            return new string(chars).Trim();
        }

        /// <summary>
        /// The folder a GIF recording writes its frames to: the recording's path without its
        /// extension, followed by "_gif" (C:\rec\a.mp4 gives C:\rec\a_gif).
        /// </summary>
        public static string ConvertGifFolderName(string fileName)
        {
            int separator = Math.Max(fileName.LastIndexOf('\\'), fileName.LastIndexOf('/'));
            int dot = fileName.LastIndexOf('.');
            if (dot > separator)
                fileName = fileName.Substring(0, dot);
            return fileName + "_gif";
        }
    }
}
