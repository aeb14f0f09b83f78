/*
 * Post-processes recordings by running ffmpeg through cmd.exe. Trim copies the input minus its
 * first 3.4 seconds to a -trimmed file. Join concatenates numbered part files, listed in a text
 * file, into a -join file. Each method starts its process inside FilesHelper.WaitForFileThenDo on
 * the input, logs ffmpeg output, and calls onFinish when the process exits. RenameTrimmedFile and
 * RemoveParts then give the result the original name and delete the inputs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Dalriria.Core.Helpers.ScreenCapture.Frames;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    class VideoController
    {
        /// <summary>
        /// Each Trim or Join call overwrites its field, so these hold only the latest process of
        /// each kind.
        /// </summary>
        private static Process joinVideoProcess = null;
        private static Process trimVideoProcess = null;

        /// <summary>
        /// Blocks the calling thread for one second first; for "rec.mp4" the output is
        /// "rec-trimmed.mp4".
        /// </summary>
        internal static void Trim(string filename, EventHandler onFinish)
        {
            Thread.Sleep(1000);

            // Assumes a four-character extension that includes the dot, e.g. ".mp4".
            string ext = filename.Substring(filename.Length - 4);

            trimVideoProcess = GetTrimVideoProcess(filename, filename.Replace(ext, "-trimmed" + ext), ProcessOutputHandler, onFinish);

            JSLog.Log($"Going for WaitForFileThenDo in Trim function for {filename}", JSLog.LogType.Info, JSLog.LogLevel.Trace);

            FilesHelper.WaitForFileThenDo(filename, () =>
            {
                // Reading output can begin only after Start, because the redirected streams exist
                // only then.
                trimVideoProcess.Start();
                trimVideoProcess.BeginOutputReadLine();
                trimVideoProcess.BeginErrorReadLine();
            });
        }

        /// <summary>
        /// parts counts the files: part 1 is the file itself and part i inserts -i before the
        /// extension. For parts 3 the inputs are rec.mp4, rec-2.mp4 and rec-3.mp4, and the output
        /// is rec-join.mp4.
        /// </summary>
        internal static void Join(string filename, int? parts, EventHandler onFinish, bool showNotification = true)
        {
            Thread.Sleep(1000);

            string ext = filename.Substring(filename.Length - 4);

            joinVideoProcess = GetJoinVideoProcess(filename, parts, filename.Replace(ext, "-join" + ext), ProcessOutputHandler, onFinish);

            JSLog.Log($"Going for WaitForFileThenDo in Join function for {filename}", JSLog.LogType.Info, JSLog.LogLevel.Trace);

            FilesHelper.WaitForFileThenDo(filename, () =>
            {
                joinVideoProcess.Start();
                joinVideoProcess.BeginOutputReadLine();
                joinVideoProcess.BeginErrorReadLine();
                if (showNotification)
                {
                    // An .m4a input selects the audio notification; any other extension selects
                    // the video one.
                    Dalriria.Core.Messenger.MessageManager.Shared.SendMessage(new Messenger.JSMessage(Messenger.JSMessageNames.ShowNotification, new JSNotifyMessage(ext.Equals(".m4a") ? JSNotifyMessageNames.ProcessAudio : JSNotifyMessageNames.ProcessVideo, ToolTipIcon.Info)));
                    Dalriria.Core.Messenger.MessageManager.Shared.SendMessage(new Messenger.JSMessage(Messenger.JSMessageNames.VideoIsBeingProcessed, filename));
                }
            });
        }

        /// <summary>
        /// -ss 00:00:03.400 after -i with -c copy drops the first 3.4 seconds without re-encoding,
        /// and -y overwrites an existing output.
        /// </summary>
        private static Process GetTrimVideoProcess(string inputName, string outputName, Action<object, DataReceivedEventArgs> processOutputHandler, EventHandler onFinish)
        {
            Process proc = new Process();

            proc.StartInfo.FileName = "cmd.exe";
            proc.StartInfo.Arguments = " /c " + FilesHelper.GetFFMPEGFileName() + " -i \"" + inputName + "\" -ss 00:00:03.400 -c copy -y \"" + outputName + "\" ";
            JSLog.Log("Video Trim arguments : " + Environment.NewLine + proc.StartInfo.Arguments + Environment.NewLine, JSLog.LogType.Recorder, JSLog.LogLevel.General);
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;

            // Both streams go to one logger; ffmpeg writes its progress to stderr, so most lines
            // arrive through ErrorDataReceived.
            proc.OutputDataReceived += new DataReceivedEventHandler(processOutputHandler);
            proc.ErrorDataReceived += new DataReceivedEventHandler(processOutputHandler);
            // Without EnableRaisingEvents, Exited never fires, so onFinish would not run; it runs
            // on a thread-pool thread.
            proc.EnableRaisingEvents = true;
            proc.Exited += onFinish;
            return proc;
        }

        /// <summary>
        /// Writes the concat list next to the input, e.g. rec.txt with lines file 'rec.mp4' and
        /// file 'rec-2.mp4'. An existing rec.txt is appended to, not replaced.
        /// </summary>
        private static Process GetJoinVideoProcess(string inputName, int? parts, string outputName, Action<object, DataReceivedEventArgs> processOutputHandler, EventHandler onFinish)
        {
            string ext = inputName.Substring(inputName.Length - 4);
            string filename = inputName.Replace(ext, ".txt");
            string currentVideo = inputName;
            // A null parts compares false here, so no list lines are written.
            for (int i = 1; i <= parts; i++)
            {
                currentVideo = i == 1 ? inputName : inputName.Replace(ext, "-" + i + ext);
                // Doubled forward slashes become a single backslash in each listed path.
                currentVideo = currentVideo.Replace("//", "\\");
                File.AppendAllText(filename, "file '" + currentVideo + "'" + Environment.NewLine);
            }

            Process proc = new Process();
            proc.StartInfo.FileName = "cmd.exe";
            filename = filename.Replace("//", "\\");
            // -f concat reads the list, -safe 0 allows absolute paths in it, and -c copy joins
            // streams without re-encoding, so the parts must share codec settings.
            proc.StartInfo.Arguments = " /c " + FilesHelper.GetFFMPEGFileName() + " -safe 0 -f concat -i \"" + filename + "\" -y -c copy \"" + outputName + "\" ";
            JSLog.Log("Video Join arguments : " + Environment.NewLine + proc.StartInfo.Arguments + Environment.NewLine, JSLog.LogType.Recorder, JSLog.LogLevel.General);
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;

            proc.OutputDataReceived += new DataReceivedEventHandler(processOutputHandler);
            proc.ErrorDataReceived += new DataReceivedEventHandler(processOutputHandler);
            proc.EnableRaisingEvents = true;
            proc.Exited += onFinish;
            return proc;
        }

        /// <summary>
        /// Null Data marks the end of a stream and is skipped; every other line, including empty
        /// ones, is logged.
        /// </summary>
        private static void ProcessOutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (outLine.Data == null)
                return;
            JSLog.Log("ProcessOutputHandler : " + Environment.NewLine + outLine.Data, JSLog.LogType.Recorder, JSLog.LogLevel.Debug);
        }

        /// <summary>
        /// Acts only when the -trimmed file exists: the input is deleted and the trimmed file takes
        /// its name.
        /// </summary>
        internal static void RenameTrimmedFile(string inputName)
        {
            string ext = inputName.Substring(inputName.Length - 4);
            string outputfilename = inputName.Replace(ext, "-trimmed" + ext);
            if (File.Exists(outputfilename))
            {
                File.Delete(inputName);
                File.Move(outputfilename, inputName);
            }
        }

        internal static void RemoveParts(string inputName, int? parts)
        {
            // Returns for 0 or 1. A null parts compares false here, so execution goes on: the loop
            // runs zero times, but when the join output exists the list file is still deleted and
            // the join output is still moved.
            if (parts <= 1)
            {
                return;
            }

            string ext = inputName.Substring(inputName.Length - 4);
            string filename = inputName.Replace(ext, ".txt");
            // Without the join output nothing is deleted, so the parts survive a join that
            // produced no file.
            if (!File.Exists(inputName.Replace(ext, "-join" + ext)))
            {
                return;
            }
            string currentVideo = inputName;
            for (int i = 1; i <= parts; i++)
            {
                // Part paths follow the same naming as GetJoinVideoProcess, so the same files are
                // deleted that were listed.
                currentVideo = i == 1 ? inputName : inputName.Replace(ext, "-" + i + ext);
                currentVideo = currentVideo.Replace("//", "\\");
                File.Delete(currentVideo);
            }
            File.Delete(filename);

            if (File.Exists(inputName.Replace(ext, "-join" + ext)))
            {
                // The join output takes the original name, e.g. rec-join.mp4 becomes rec.mp4; part
                // 1 was rec.mp4 and was deleted above.
                File.Move(inputName.Replace(ext, "-join" + ext), inputName);
            }
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Kills the latest join process, if any; trim processes are left alone. Kill throws
        /// InvalidOperationException on an exited or unstarted process, and that exception is
        /// ignored.
        /// </summary>
        internal static void Dispose()
        {
            try
            {
                joinVideoProcess?.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
