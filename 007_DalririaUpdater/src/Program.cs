/*
 * Runs as a separate process that moves files from the update subfolder of the working directory
 * into the working directory, then can relaunch the application. The main executable is moved
 * before the rest. Each file is copied to a temporary ".new" name first, so the destination is
 * deleted only once a full copy exists. A failed file sets exit code 1 but does not stop the other
 * files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Dalriria.Updater
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Pauses two seconds before touching any file.
            Thread.Sleep(2000);
            try
            {
                var updateDir = Directory.GetCurrentDirectory() + @"\update\";
                var targetDir = Directory.GetCurrentDirectory();

                var appExe = Directory.GetFiles(updateDir, "Dalriria.exe");
                if (appExe.Length > 0)
                {
                    copyFile(targetDir, appExe[0]);
                }

                // This listing is taken after the main executable was moved, and copyFile deletes
                // each source, so that executable is not copied twice.
                var files = Directory.GetFiles(updateDir);

                foreach (var file in files)
                {
                    // The updater's own executable is left in the update folder rather than
                    // overwritten.
                    if (!Path.GetFileName(file).Equals("Dalriria.Updater.exe"))
                        copyFile(targetDir, file);
                }

                // ApplyUpdates passes bool.ToString(), which gives "True" or "False", so only a
                // true flag relaunches.
                if (args.Length != 0 && args[0] == "True")
                    restartApp();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Update failed: " + e.Message);
                Environment.ExitCode = 1;
            }
        }

        private static void copyFile(string targetDir, string file)
        {
            try
            {
                var destFile = Path.Combine(targetDir, Path.GetFileName(file));
                var tempFile = destFile + ".new";

                File.Copy(file, tempFile, true);
                File.Delete(destFile);
                File.Move(tempFile, destFile);
                // The source is removed only after the move succeeds, so a failed file stays in
                // the update folder.
                File.Delete(file);
            }
            catch (Exception e)
            {
                // The other files are still copied and the app restarted.
                Console.Error.WriteLine("Update of " + Path.GetFileName(file) + " failed: " + e.Message);
                Environment.ExitCode = 1;
            }
        }

        private static void restartApp()
        {
            try
            {
                // Starts the main executable with the "/minimized" argument; a failure to start is
                // silently ignored.
                new Process
                {
                    StartInfo =
                    {
                        FileName = "Dalriria.exe",
                        Arguments = "/minimized"
                    }
                }.Start();
            }
            catch
            {
                // ignored
            }
        }
    }
}
