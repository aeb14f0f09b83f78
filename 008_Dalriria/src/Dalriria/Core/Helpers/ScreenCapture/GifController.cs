/*
 * Turns a finished recording into a GIF by running ffmpeg through cmd.exe, with gifsicle run
 * afterwards when optimization is on. Convert builds the process in the static gifProcess field
 * and starts it through StartGifProcess. Native recordings start at once; other recordings start
 * once FilesHelper reports the input file ready. The caller's onFinish runs on the process's
 * Exited event. Since the field is shared, a second Convert replaces the process that Dispose
 * would kill.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Dalriria.Core.Messenger;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    class GifController
    {
        private static Process gifProcess;
       

        /// <summary>
        /// The GIF path is the input path with every "mp4" replaced by "gif". For native
        /// recordings, the input path is passed to JSPaths to find the frames folder.
        /// </summary>
        internal static void Convert(string filename, bool isNativeRecording, EventHandler onFinish)
        {
            gifProcess = GetGIFProcess(isNativeRecording, Settings.Default.GifQuality, filename, filename.Replace("mp4", "gif"), ProcessOutputHandler, onFinish);
            if (isNativeRecording)
            {
                StartGifProcess(filename);
            }
            else
            {
                FilesHelper.WaitForFileThenDo(filename, delegate
                {
                    StartGifProcess(filename);
                }, null, 60);
            }
        }

        /// <summary>
        /// Waits one second, starts the process, and then begins reading both output streams; that
        /// reading must come after Start. It then sends a notification and the GIF path as the file
        /// being processed. The sleep blocks whichever thread calls this.
        /// </summary>
        internal static void StartGifProcess(string filename)
        {
            Thread.Sleep(1000);
            gifProcess.Start();
            gifProcess.BeginOutputReadLine();
            gifProcess.BeginErrorReadLine();
            MessageManager.Shared.SendMessage(new Messenger.JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.ProcessGIF, ToolTipIcon.Info)));
            MessageManager.Shared.SendMessage(new Messenger.JSMessage(JSMessageNames.FileIsBeingProcessed, filename.Replace("mp4", "gif")));
        }

        /// <summary>
        /// GifQuality is used as ffmpeg's fps value. In every branch, palettegen builds a palette
        /// from the clip's own colours and paletteuse applies it, while scale=0:-1 keeps the frame
        /// size. The video-input branches also apply setpts=0.8*PTS, so a 10 s recording plays back
        /// in 8 s.
        /// </summary>
        private static Process GetGIFProcess(bool isNativeRecording, int gifQuality, string inputName, string outputName, Action<object, DataReceivedEventArgs> processOutputHandler, EventHandler onFinish)
        {
            Process process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            if (isNativeRecording)
            {
                // Native recordings leave the recorder's JPEG frames (one each 100 ms) in a folder;
                // ffmpeg reads them from a list in the order they were taken, sets 10 frames a
                // second and makes the GIF with the palette the ffmpeg branches use.
                string framesList = WriteFramesList(JSPaths.ConvertGifFolderName(inputName));
                process.StartInfo.Arguments = string.Format(" /c {3} -safe 0 -f concat -i \"{0}\" -vf \"setpts=N/10/TB,fps={1},scale=0:-1:flags=lanczos,split[s0][s1];[s0]palettegen[p];[s1][p]paletteuse\" \"{2}\" -y ", framesList, gifQuality, outputName, FilesHelper.GetFFMPEGFileName());
            }
            else if ((bool)UserData.GetSettingsForKey("GifOptimization"))
            {
                // The && runs gifsicle only if ffmpeg succeeds, and gifsicle rewrites the same GIF
                // in place with lossy optimization.
                process.StartInfo.Arguments = string.Format(" /c {4} -i \"{0}\" -vf \"setpts=0.8*PTS,fps={1},scale=0:-1:flags=lanczos,split[s0][s1];[s0]palettegen[p];[s1][p]paletteuse\" \"{2}\" -y && ", inputName, gifQuality, outputName, outputName, FilesHelper.GetFFMPEGFileName()) + "gifsicle.exe -O3 --lossy=30 -i -o \"" + outputName + "\" \"" + outputName + "\" ";
            }
            else
            {
                process.StartInfo.Arguments = string.Format(" /c {4} -i \"{0}\" -vf \"setpts=0.8*PTS,fps={1},scale=0:-1:flags=lanczos,split[s0][s1];[s0]palettegen[p];[s1][p]paletteuse\" \"{2}\" -y ", inputName, gifQuality, outputName, outputName, FilesHelper.GetFFMPEGFileName());
            }
            JSLog.Log("Starting GIF Conversion with arguments : " + Environment.NewLine + process.StartInfo.Arguments + Environment.NewLine, JSLog.LogType.Recorder);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            // Output lines only go to the log. EnableRaisingEvents is what lets Exited, and so
            // onFinish, fire.
            process.OutputDataReceived += processOutputHandler.Invoke;
            process.ErrorDataReceived += processOutputHandler.Invoke;
            process.EnableRaisingEvents = true;
            process.Exited += onFinish;
            return process;
        }

        /// <summary>
        /// Writes "frames.txt" (ffmpeg's concat list) into the frames folder. Frames are named by
        /// their number, padded or not: shorter names first, so "9.jpg" comes before "10.jpg".
        /// </summary>
        private static string WriteFramesList(string folder)
        {
            var frames = Directory.GetFiles(folder, "*.jp*g").Select(Path.GetFileName).OrderBy(n => n.Length).ThenBy(n => n, StringComparer.Ordinal);
            string list = Path.Combine(folder, "frames.txt");
            File.WriteAllLines(list, frames.Select(n => "file '" + n + "'"));
            return list;
        }

        private static void ProcessOutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (outLine.Data == null) return;
            JSLog.Log("ProcessOutputHandler : " + Environment.NewLine + outLine.Data, JSLog.LogType.Recorder, JSLog.LogLevel.Debug);
        }

        /// <summary>
        /// Only the process from the most recent Convert can be killed here.
        /// </summary>
        internal static void Dispose()
        {
            try
            {
                gifProcess?.Kill();
            }
            catch (InvalidOperationException)
            {
                // The process has already exited or was never started.
            }
        }

    }
}
