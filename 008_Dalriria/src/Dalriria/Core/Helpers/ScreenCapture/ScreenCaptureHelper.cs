using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    /// <summary>
    /// The recording processes: ffmpeg for FFmpegWriter, Dalriria.Recorder.exe for NativeWriter.
    /// Each runs hidden in the app's folder (where ffmpeg's noise filter and the recorder's
    /// ffmpeg lie) with its streams redirected: the writer talks to it on standard input, its
    /// output lines go to outputHandler and its end to exitHandler. The caller starts it.
    /// </summary>
    public static class ScreenCaptureHelper
    {
        public static Process GetCaptureProcess(string args, Action<object, DataReceivedEventArgs> outputHandler, Action<object, EventArgs> exitHandler)
        {
            return GetProcess(FilesHelper.GetFFMPEGFileName(), args, outputHandler, exitHandler);
        }

        public static Process GetNativeCaptureProcess(string args, Action<object, DataReceivedEventArgs> outputHandler, Action<object, EventArgs> exitHandler)
        {
            return GetProcess(FilesHelper.GetRecorderFileName(), args, outputHandler, exitHandler);
        }

        private static Process GetProcess(string fileName, string args, Action<object, DataReceivedEventArgs> outputHandler, Action<object, EventArgs> exitHandler)
        {
            var process = new Process();
            process.StartInfo.FileName = FilesHelper.GetFullPath(fileName) ?? fileName;
            process.StartInfo.Arguments = args;
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
            process.StartInfo.StandardErrorEncoding = Encoding.UTF8;
            process.OutputDataReceived += outputHandler.Invoke;
            process.ErrorDataReceived += outputHandler.Invoke;
            process.EnableRaisingEvents = true;
            process.Exited += exitHandler.Invoke;
            JSLog.Log("Starting " + process.StartInfo.FileName + " " + args, JSLog.LogType.Recorder, JSLog.LogLevel.General);
            return process;
        }
    }
}
