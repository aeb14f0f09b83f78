using System;
using System.IO;
using System.Threading;
using Dalriria.Core.Helpers;

namespace Dalriria.Recorder
{
    /// <summary>
    /// Dalriria.Recorder.exe: records the screen with JSRecorder as NativeWriter asks, obeys [pause], [resume] and
    /// [end] on the pipe Dalriria.Recorder.Pipe, retries as the recorder asks (other capture API, no hardware
    /// encoding) and exits with 0 once a recording ended by [end] is written, 1 otherwise.
    /// </summary>
    public class Program
    {
        public const string PipeName = "Dalriria.Recorder.Pipe";
        private static readonly object _lock = new object();
        private static JSRecorder _recorder;
        private static bool _ended;

        public static int Main(string[] args)
        {
            RecorderArguments arguments;
            try
            {
                arguments = RecorderArguments.Parse(args);
            }
            catch (ArgumentException e)
            {
                JSLog.Log("Recorder arguments: " + e.Message, JSLog.LogType.Recorder, JSLog.LogLevel.Critical);
                Console.WriteLine("MSG::RecordingFailed");
                return 1;
            }

            var server = new JSPipeServer();
            server.PipeMessage += OnPipeMessage;
            server.Listen(PipeName);
            try
            {
                return Record(arguments) ? 0 : 1;
            }
            catch (Exception e)
            {
                JSLog.Log("Recorder Failed - " + e, JSLog.LogType.Recorder, JSLog.LogLevel.Critical);
                Console.WriteLine("MSG::RecordingFailed");
                return 1;
            }
        }

        /// <summary>Records until the recording stops, starting a new recorder while the last one asked for a retry.</summary>
        private static bool Record(RecorderArguments a)
        {
            string preferredApi = "";
            bool disableHE = a.DisableHE;
            for (int retryCount = 0; ; retryCount++)
            {
                JSRecorder recorder;
                lock (_lock)
                {
                    recorder = _recorder = new JSRecorder(a.Type, a.IsChunkRecording, a.Area, a.ScreenName, a.AudioSource, a.SystemAudio,
                        a.RecordCursor, a.FPS, a.Quality, a.Path, true, preferredApi, disableHE, retryCount, null, null);
                    if (_ended)
                    {
                        recorder.StopRecording();
                    }
                }
                while (recorder.IsRecording)
                {
                    Thread.Sleep(100);
                }

                bool retry = recorder.PreferredAPI != preferredApi || (recorder.DisableHE == true && !disableHE);
                if (!retry)
                {
                    break;
                }
                if (_ended)
                {
                    Console.WriteLine("MSG::RecordingFailed");
                    return false;
                }
                preferredApi = recorder.PreferredAPI;
                disableHE = disableHE || recorder.DisableHE == true;
            }

            // Chunk video recordings are written as HLS segments into a folder named after the file: written once its
            // playlist (the file's name with .m3u8) is there.
            string output = a.IsChunkRecording && a.Type == "video"
                ? Path.Combine(Path.ChangeExtension(a.Path, null), Path.ChangeExtension(Path.GetFileName(a.Path), ".m3u8")) : a.Path;
            return _ended && (File.Exists(output) || Directory.Exists(output));
        }

        private static void OnPipeMessage(string message)
        {
            JSLog.Log("Recorder pipe message: " + message, JSLog.LogType.Recorder);
            lock (_lock)
            {
                if (message == "[pause]")
                {
                    _recorder?.PauseRecording();
                }
                else if (message == "[resume]")
                {
                    _recorder?.ResumeRecording();
                }
                else if (message == "[end]")
                {
                    _ended = true;
                    _recorder?.StopRecording();
                }
            }
        }
    }
}
