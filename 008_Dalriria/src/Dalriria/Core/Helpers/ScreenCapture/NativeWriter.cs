/*
 * Starts a separate native recorder process for a screen region as video, GIF or audio, passing
 * each choice as a key=value argument, and controls it afterwards through a named pipe. Pause,
 * resume and stop each open a new pipe client and send one bracketed command. Stop then also
 * closes the process's standard input. Dispose ends the output reads and waits for the process to
 * exit.
 */
using System;
using System.Diagnostics;

using System.Drawing;
using System.IO;
using System.Windows.Forms;
using JSPipeClientRecorder = Dalriria.ShellExtension.Helpers.JSPipeClient;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    public class NativeWriter
    {
        private readonly Process _recorderProcess;
        private StreamWriter inputWriter;
        private string _outputFile = "";

        public NativeWriter(
            Rectangle region,
            string ScreenName,
            CaptureControllerType type,
            bool IsChunkRecording,
            string SelectedAudioSource,
            bool UseSystemAudio,
            bool RecordCursor,
            int FPS,
            string quality,
            string outputName,
            Action<object, DataReceivedEventArgs> videoOutputHandler,
            Action<object, EventArgs> videoExitHandler
        )
        {
            // _outputFile always keeps the .mp4 path for logging, even when a GIF path replaces
            // outputPath below.
            string outputPath = _outputFile = outputName + ".mp4";
            string audioDeviceName = "";
            if (type == CaptureControllerType.Video || type == CaptureControllerType.Audio)
            {
                // A microphone name is passed only for Video and Audio, when at least one
                // microphone exists and the selection is neither empty nor "none"; otherwise a=""
                // is sent.
                if (AudioController.Instance.Mics.Count > 0 && SelectedAudioSource != "" && SelectedAudioSource != "none")
                {
                    audioDeviceName = SelectedAudioSource;
                }
            }
            bool useSystemAudio = false;
            // The recorder gets only an on/off flag for system audio, not a device name, and a GIF
            // never gets it.
            if ((type == CaptureControllerType.Video || type == CaptureControllerType.VideoWithoutAudio || type == CaptureControllerType.Audio) && UseSystemAudio)
            {
                useSystemAudio = true;
            }
            string recordingType = type == CaptureControllerType.GIF ? "gif" : "video";
            if (recordingType == "gif") {
                outputPath = JSPaths.ConvertGifFolderName(_outputFile);
            }
            string bounds = string.Format("{0},{1},{2},{3}",
                region.Left,
                region.Top,
                region.Width,
                region.Height);
            // For screen "S", region 100,50,1280,720, 30 fps and "1080p" this gives screen=S
            // area=100,50,1280,720 fps=30 q=1080p type=video cr=0, then a, sa, rc, dhe and path.
            // dhe is the inverse of HardwareEncoding: enabled gives dhe=0.
            string args = string.Format(
                "screen={0} area={1} fps={2} q={3} type={4} cr=",
                ScreenName,
                bounds,
                FPS,
                quality,
                recordingType
                ) +
                (IsChunkRecording != false ? 1 : 0) + " a=\"" + audioDeviceName + "\" sa=" + (useSystemAudio != false ? 1 : 0) +
                (RecordCursor ? " rc=1" : " rc=0") +
                (Settings.Default.HardwareEncoding ? " dhe=0" : " dhe=1") +
                " path=\"" + outputPath + "\"";
            _recorderProcess = ScreenCaptureHelper.GetNativeCaptureProcess(args, videoOutputHandler, videoExitHandler);
            _recorderProcess.Start();
            _recorderProcess.BeginOutputReadLine();
            _recorderProcess.BeginErrorReadLine();
            inputWriter = _recorderProcess.StandardInput;
            inputWriter.AutoFlush = true;
        }

        private static string RecorderPipeName()
        {
            return "Dalriria.Recorder.Pipe";
        }

        public void PauseRecording()
        {
            JSPipeClientRecorder pipeClient = new JSPipeClientRecorder();
            // Sends one command with 1000 as the client's timeout argument; no reply is read here.
            pipeClient.Send("[pause]", RecorderPipeName(), 1000);
        }

        public void ResumeRecording()
        {
            JSPipeClientRecorder pipeClient = new JSPipeClientRecorder();
            pipeClient.Send("[resume]", RecorderPipeName(), 1000);
        }

        public void StopRecording()
        {
            JSPipeClientRecorder pipeClient = new JSPipeClientRecorder();
            // The end command is sent before standard input is closed.
            pipeClient.Send("[end]", RecorderPipeName(), 1000);
            JSLog.Log("Stop signal sent.", JSLog.LogType.Info, JSLog.LogLevel.General);
            if (inputWriter != null)
            {
                inputWriter.Close();
            }
            else {
                JSLog.Log("No attempt to stop: " + _outputFile, JSLog.LogType.Info, JSLog.LogLevel.General);
            }
        }

        public void Dispose()
        {
            // Cancel read of standard output 
            _recorderProcess?.CancelErrorRead();
            _recorderProcess?.CancelOutputRead();
            // Blocks until the recorder exits, with no timeout.
            _recorderProcess?.WaitForExit();
        }
    }
}
