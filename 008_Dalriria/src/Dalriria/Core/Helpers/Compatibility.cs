using System;
using Microsoft.Win32;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// What the running Windows offers. The build number is read from the registry, because
    /// Environment.OSVersion reports Windows 8 to programs without a manifest.
    /// </summary>
    public static class Compatibility
    {
        /// <summary>
        /// The Windows build number (19041 is Windows 10 2004); 0 when not on Windows.
        /// </summary>
        public static int WindowsBuild
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return 0;
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        return int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out int build) ? build : 0;
                    }
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// False only on a Windows older than 10 (Windows 10 starts at build 10240); the runtime on
        /// another system (Mono) has no older Windows to leave out.
        /// </summary>
        public static bool IsWindows10Plus
        {
            get { return Environment.OSVersion.Platform != PlatformID.Win32NT || WindowsBuild >= 10240; }
        }
    }
}
