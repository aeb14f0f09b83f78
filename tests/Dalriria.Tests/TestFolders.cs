using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Dalriria.Tests
{
    /// <summary>Temporary folders and started programs for the tests.</summary>
    internal static class TestFolders
    {
        public static string Make()
        {
            var dir = Path.Combine(Path.GetTempPath(), "dalriria-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Built(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        public static void MakeExecutable(string path)
        {
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        }

        /// <summary>Starts a program (a managed .exe runs under Mono here) and waits for it to end.</summary>
        public static int Run(string exe, string arguments, string workingDirectory, int timeoutMs = 60000)
        {
            var info = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
            };
            using (var process = Process.Start(info))
            {
                Assert(process.WaitForExit(timeoutMs), exe + " did not end");
                return process.ExitCode;
            }
        }

        public static void WaitFor(Func<bool> condition, int timeoutMs = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(50);
            }
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new TimeoutException(message);
            }
        }
    }
}
