/*
 * Finds helper executables and runs callbacks once a file is ready. GetFullPath searches the
 * current directory, then the running assembly's directory, then each PATH entry. The wait helpers
 * each start a background task that polls the file system until a file can be opened exclusively
 * or a file or folder appears. They then invoke the success action, or the timeout action if the
 * limit passes first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace Dalriria.Core.Helpers {
    public class FilesHelper {
        public static string ffmpegFilename { get; } = "ffmpeg.exe";

        public static string recorderFilename { get; } = "Dalriria.Recorder.exe";

        public static string GetFFMPEGFileName() {
            return ffmpegFilename;
        }

        public static string GetRecorderFileName() {
            return recorderFilename;
        }

        /// <summary>
        /// True when the file is found in any of the three places GetFullPath checks, not only on
        /// PATH.
        /// </summary>
        public static bool ExistsOnPath(string fileName) {
            if (GetFullPath(fileName) != null) {
                return true;
            }

            return false;
        }

        public static bool IfFFmpegExists() {
            return ExistsOnPath(GetFFMPEGFileName());
        }

        public static string GetFullPath(string fileName) {
            //get file path from run directory
            if (File.Exists(fileName)) {
                // File.Exists resolves a relative name against the current working directory, so a
                // match there wins and is returned as an absolute path.
                return Path.GetFullPath(fileName);
            }

            // CodeBase is a file URI, so LocalPath gives the disk folder of the running assembly,
            // which may differ from the working directory.
            var local_exe = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), fileName);
            if (File.Exists(local_exe)) {
                return local_exe;
            }

            var values = Environment.GetEnvironmentVariable("PATH");
            // Entries are tried in order, so the first PATH directory holding the name wins; null
            // means no match anywhere.
            foreach (var path in values.Split(';')) {
                var fullPath = Path.Combine(path, fileName);
                if (File.Exists(fullPath)) {
                    return fullPath;
                }
            }

            return null;
        }
        public static void WaitForFileThenDo(string fullPath, Action action, Action action_on_timeout = null, int timeout_in_seconds = 60) {

            // The task runs on the default scheduler and is not returned, so the actions run on a
            // pool thread and the caller can neither await them nor observe their exceptions.
            Task.Factory.StartNew(() => {
                if (WaitForFileExclusiveAccess(fullPath, timeout_in_seconds)) {
                    action.Invoke();
                } else {
                    if (action_on_timeout != null) {
                        action_on_timeout.Invoke();
                    }
                }
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        /// <summary>
        /// Polls every 500 ms until the file can be opened read-write with no sharing, meaning no
        /// other handle holds it. A missing file and a sharing failure both just count as a failed
        /// try.
        /// </summary>
        private static bool WaitForFileExclusiveAccess(string fullPath, int timeout_in_seconds = 60) {
            int tries = 0;
            var file_name = Path.GetFileName(fullPath);
            while (true) {
                tries++;
                try {
                    if (File.Exists(fullPath)) {

                        //More accurate way to testing for exclusive access
                        using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 100)) {
                            // have access to file
                            // We already know that the file exists at this point, since File.Exists returned true, so we can ignore: 
                            // System.IO.FileNotFoundException: Could not find file
                            stream.ReadByte();
                            // Breaking inside the using block disposes the stream first, so the
                            // file is released before the caller's action opens it.
                            break;
                        }
                    }
                } catch(Exception) {
                }
                  
                // if we exceed try count for like timeout_in_seconds, return false
                if (tries > timeout_in_seconds * 2) {
                    // With the default 60 seconds the limit is 120, so try 121 gives up after 120
                    // sleeps of 500 ms, about 60 s. A timeout of 0 gives up after a single
                    // attempt.
                    JSLog.Log(String.Format("Waiting For File Exclusive Access {0} - Giving up after {1} tries", file_name, tries), JSLog.LogType.Info, JSLog.LogLevel.Trace);
                    return false;
                }
                Thread.Sleep(500);
                
            }
            JSLog.Log(String.Format("Waiting For File Exclusive Access {0} - Returning true after {1} tries", file_name, tries), JSLog.LogType.Info, JSLog.LogLevel.Trace);
            return true;
        }

        public static void WaitForFileCreationThenDo(string fullPath, string type, Action action, Action action_on_timeout, int timeout_in_seconds = 10){

            Task.Factory.StartNew(() => {
                // Only the exact lowercase string "folder" selects the directory wait; any other
                // value is treated as a file.
                if (type == "folder") {
                    if (WaitForFolderCreation(fullPath, timeout_in_seconds)) {
                        action.Invoke();
                    } else {
                        if (action_on_timeout != null) {
                            action_on_timeout.Invoke();
                        }
                    }
                } else {
                    if (WaitForFileCreation(fullPath, timeout_in_seconds)) {
                        action.Invoke();
                    } else {
                        if (action_on_timeout != null) {
                            action_on_timeout.Invoke();
                        }
                    }
                }              
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        /// <summary>
        /// Polls every 50 ms; with 10 seconds the limit is 200, so try 201 gives up after about 10
        /// s. It returns as soon as the path exists, which does not mean the writer has finished
        /// with it.
        /// </summary>
        private static bool WaitForFileCreation(string fullPath, int timeout_in_seconds = 10) {
            int tries = 0;

            while (true) {
                tries++;
                try {
                    if (File.Exists(fullPath)) {
                        break;
                    }
                } catch {
                }

                // if we exceed try count for like timeout_in_seconds, return false
                if (tries > timeout_in_seconds * 20) {
                    JSLog.Log(String.Format("WaitForFileCreation {0} giving up after {1} tries", fullPath, timeout_in_seconds * 10), JSLog.LogType.Info, JSLog.LogLevel.Trace);
                    return false;
                }
                Thread.Sleep(50); // wait for 50ms for next attempt
            }
            return true;
        }

        /// <summary>
        /// Kept apart from the file wait because File.Exists returns false for a directory; the 50
        /// ms timing is the same.
        /// </summary>
        private static bool WaitForFolderCreation(string fullPath, int timeout_in_seconds = 10) {
            int tries = 0;

            while (true) {
                tries++;
                try {
                    if (Directory.Exists(fullPath)) {
                        break;
                    }
                } catch {
                }

                // if we exceed try count for like timeout_in_seconds, return false
                if (tries > timeout_in_seconds * 20) {
                    JSLog.Log(String.Format("WaitForFolderCreation {0} giving up after {1} tries", fullPath, timeout_in_seconds*10), JSLog.LogType.Info, JSLog.LogLevel.Trace);
                    return false;
                }
                Thread.Sleep(50); // wait for 50ms for next attempt
            }
            return true;
        }
    }
}
