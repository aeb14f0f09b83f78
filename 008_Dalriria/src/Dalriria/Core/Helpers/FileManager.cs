using System.Security.Cryptography;
using System.Text;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// File name helpers.
    /// </summary>
    public static class FileManager
    {
        /// <summary>
        /// The MD5 of the text's UTF-8 bytes as 32 lower-case hex digits.
        /// </summary>
        public static string GetMD5HashFromString(string text)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// The last part of a file or folder path, with either kind of separator
        /// (C:\a\b.png gives b.png).
        /// </summary>
        public static string getFileFolderName(string path)
        {
            string trimmed = path.TrimEnd('\\', '/');
            int separator = System.Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
            return trimmed.Substring(separator + 1);
        }

        /// <summary>
        /// The placeholder thumbnail of a file type (image, video, audio, ...), beside the folder
        /// thumbnail in Dalriria.UI's resources; "file" when the type is unknown.
        /// </summary>
        public static string DefaultImagename(string fileExt, string fileType)
        {
            string name = string.IsNullOrEmpty(fileType) ? "file" : fileType.ToLowerInvariant();
            return "pack://application:,,,/Dalriria.UI;component/Resources/Icons/Light/thumbs/" + name + "@2x.png";
        }
    }
}
