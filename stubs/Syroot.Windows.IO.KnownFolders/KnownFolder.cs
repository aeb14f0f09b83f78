// Stand-in for Syroot.Windows.IO.KnownFolders' KnownFolder: the path of a known folder, asked of the
// shell (SHGetKnownFolderPath) on Windows, the user's ~/Downloads elsewhere.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Syroot.Windows.IO
{
    public class KnownFolder
    {
        private static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        public KnownFolder(KnownFolderType type)
        {
        }

        /// <summary>
        /// The folder's path with its environment variables expanded.
        /// </summary>
        public string ExpandedPath
        {
            get
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    Guid id = Downloads;
                    if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out IntPtr path) == 0)
                    {
                        try
                        {
                            return Marshal.PtrToStringUni(path);
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(path);
                        }
                    }
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
    }
}
