/*
 * Starts an ffmpeg process that records a screen region, with or without audio, or records audio
 * alone, and stops it later. The constructor picks the microphone and stereo-mix inputs, builds
 * audio filters from user settings, assembles one command line and starts the process, keeping its
 * standard input. StopRecording asks ffmpeg to quit by writing to that input. Dispose then ends
 * the output reads and waits for the process, so it should come after StopRecording.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    public class FFmpegWriter
    {
        private readonly Process _ffmpegProcess;
        /// <summary>
        /// Standard input of the ffmpeg process; StopRecording writes quit keys to it and then
        /// closes it.
        /// </summary>
        private StreamWriter inputWriter;
        private string _outputArg = "";

        public FFmpegWriter(
            Rectangle region,
            CaptureControllerType type,
            string selectedAudioSource,
            bool useSystemAudio,
            bool recordCursor,
            string _stereoMixDeviceName,
            int FPS,
            string quality,
            string outputName,
            Action<object, DataReceivedEventArgs> videoOutputHandler,
            Action<object, EventArgs> videoExitHandler
        )
        {
            bool stereoMixUsed = false;
            // _outputArg keeps the quoted output path with its leading space, so it can be appended
            // to the arguments and also named in stop logs. Audio-only captures get .m4a and every
            // other type gets .mp4.
            _outputArg = type == CaptureControllerType.Audio ? " \"" + outputName + ".m4a\"" : " \"" + outputName + ".mp4\"";
            string audioDeviceName = "";
            if (type == CaptureControllerType.Video || type == CaptureControllerType.Audio)
            {
                // A microphone is used only when at least one is present and the selection is
                // neither empty nor "none".
                if (AudioController.Instance.Mics.Count > 0) {
                    if (selectedAudioSource != "" && selectedAudioSource != "none")
                    {
                        audioDeviceName = selectedAudioSource;
                    }
                }
                // With no microphone present or selected, Video becomes VideoWithoutAudio,
                // so no microphone dshow input is added.
                if (type == CaptureControllerType.Video && audioDeviceName == "")
                {
                    type = CaptureControllerType.VideoWithoutAudio;
                }
            }
            string filterComplexStr = "";
            string systemAudioFilterComplex = "";
            if (type == CaptureControllerType.Video || type == CaptureControllerType.Audio)
            {
                // Both settings on: raise volume by 1.3, denoise with arnndn using the model file
                // filter.rnnn, and average the two channels into mono. Noise cancellation alone
                // keeps stereo, and mono alone only downmixes. Both off leave no -af chain.
                if ((bool)UserData.GetSettingsForKey("NoiseCancellation") && (bool)UserData.GetSettingsForKey("MonoRecording"))
                {
                    filterComplexStr = "-af \"volume=1.3, arnndn=m=filter.rnnn, pan=mono|c0=0.5*c0+0.5*c1\" ";
                }
                else if ((bool)UserData.GetSettingsForKey("NoiseCancellation") && !(bool)UserData.GetSettingsForKey("MonoRecording"))
                {
                    filterComplexStr = "-af \"volume=1.3, arnndn=m=filter.rnnn\" ";
                }
                else if (!(bool)UserData.GetSettingsForKey("NoiseCancellation") && (bool)UserData.GetSettingsForKey("MonoRecording"))
                {
                    filterComplexStr = "-af \"pan=mono|c0=0.5*c0+0.5*c1\" ";
                }
            }

            // Stereo mix is added only for types that can carry audio and only with a device name;
            // it clears the -af chain, so the denoise and mono settings no longer apply.
            if ((type == CaptureControllerType.Video || type == CaptureControllerType.VideoWithoutAudio || type == CaptureControllerType.Audio) && useSystemAudio && _stereoMixDeviceName != "" && _stereoMixDeviceName != "none")
            {
                Console.WriteLine("Stereo Mix Device Name: " + _stereoMixDeviceName);
                if (type == CaptureControllerType.Video)
                {
                    // In Video the inputs are ordered microphone 0, stereo mix 1, screen 2. amerge
                    // joins the two audio streams into [a], and -map 2 takes the screen video.
                    systemAudioFilterComplex = "-filter_complex \"[0:a][1:a]amerge=inputs=2[a]\" -map 2 -map \"[a]\" ";
                }
                else if (type == CaptureControllerType.Audio && audioDeviceName != "")
                {
                    // Audio with a microphone mixes both inputs and stops at the shorter one; with
                    // stereo mix alone there is a single input and no filter.
                    systemAudioFilterComplex = "-filter_complex \"[0:0][1:0]amix=inputs=2:duration=shortest\" ";
                }
                stereoMixUsed = true;
                filterComplexStr = "";
            }

            // Used as -itsoffset on each dshow audio input, which shifts its timestamps by 0.5
            // seconds, and as -ss on the output.
            string audioChunkOffset = "0.5";
            string rtBufferSize = "256M";

            string args;
            if (type == CaptureControllerType.Audio)
            {
                args = string.Format(
                    "-threads 4 -rtbufsize "+ rtBufferSize + " " +
                    (audioDeviceName != "" ? "-f dshow -i audio=\"{0}\"  " : "") +
                    (stereoMixUsed ? "-f dshow -i audio=\"{1}\" " : "") +
                    "-preset ultrafast -tune zerolatency " +
                    systemAudioFilterComplex +
                    filterComplexStr +
                    "-movflags +faststart -force_key_frames 00:00:03.500 ",
                    audioDeviceName,
                    _stereoMixDeviceName);
            }
            else
            {
                // Placeholders: {0} microphone, {1} to {4} region left, top, width and height, {5}
                // frame rate, {7} the offset, {8} stereo mix. A region at 100,50 of 1280 by 720
                // gives -offset_x 100 -offset_y 50 -video_size 1280x720. Audio inputs come before
                // gdigrab so the stream indexes used in the filters above hold.
                args = string.Format(
                    "-threads 4 -rtbufsize "+ rtBufferSize + " " +
                    (type == CaptureControllerType.Video
                        ? "-f dshow -i audio=\"{0}\" -thread_queue_size 512 "
                        : "") +
                    (type == CaptureControllerType.Video
                        ? "-itsoffset \"{7}\" "
                        : "") +
                    (stereoMixUsed
                        ? "-f dshow -i audio=\"{8}\" -thread_queue_size 512 "
                        : "") +
                    (stereoMixUsed
                        ? "-itsoffset \"{7}\" "
                        : "") +
                    "-f gdigrab -thread_queue_size 512" +
                    " -offset_x {1} -offset_y {2}" +
                    " -video_size {3}x{4}" +
                    " -framerate {5}" +
                    " -probesize 2048M" +
                    " -i desktop" +
                    " -pix_fmt yuv420p" +
                    " -vcodec libx264 -crf 28 " +
                    (ScaleFilter(quality)) +
                    "-preset ultrafast -tune zerolatency " +
                    systemAudioFilterComplex +
                    filterComplexStr +
                    "-movflags +faststart" +
                    " -ss {7} -force_key_frames 00:00:03.500 ",
                    audioDeviceName,
                    region.Left,
                    region.Top,
                    region.Width,
                    region.Height,
                    FPS,
                    1,
                    audioChunkOffset,
                    _stereoMixDeviceName);
            }
            _ffmpegProcess = ScreenCaptureHelper.GetCaptureProcess(args + " " + _outputArg, videoOutputHandler, videoExitHandler);
            _ffmpegProcess.Start();
            // Output and error lines are read asynchronously into the given handler; ffmpeg writes
            // its progress to the error stream.
            _ffmpegProcess.BeginOutputReadLine();
            _ffmpegProcess.BeginErrorReadLine();
            inputWriter = _ffmpegProcess.StandardInput;
            inputWriter.AutoFlush = true;
        }

        /// <summary>
        /// Caps the output height at the chosen line count and never upscales, since min keeps a
        /// smaller source height. -2 keeps the aspect ratio with an even width. A 2560x1440 region
        /// at "1080p" becomes 1920x1080, and 1280x720 at "4k" stays 1280x720. Unknown strings fall
        /// back to 720.
        /// </summary>
        private string ScaleFilter(string quality)
        {
            switch (quality)
            {
                case "720p":
                    return "-vf scale=-2:min'(720,ih)' ";
                case "1080p":
                    return "-vf scale=-2:min'(1080,ih)' ";
                case "1440p":
                    return "-vf scale=-2:min'(1440,ih)' ";
                case "4k":
                    return "-vf scale=-2:min'(2160,ih)' ";
                default:
                    return "-vf scale=-2:min'(720,ih)' ";
            }
        }

        private void ffmpegProcess_Exited(object sender, EventArgs e)
        {
            Console.WriteLine($"Exit time    : {_ffmpegProcess.ExitTime}\n" +
              $"Exit code    : {_ffmpegProcess.ExitCode}\n" +
              $"Elapsed time : {Math.Round((_ffmpegProcess.ExitTime - _ffmpegProcess.StartTime).TotalMilliseconds)}");
        }

        public void StopRecording()
        {
            if (inputWriter != null)
            {
                bool failed = false;
                try
                {
                    // ffmpeg reads q on its standard input as the command to quit and finish the
                    // file; the loop sends it 1000 times.
                    for (int i = 0; i < 1000; i++)
                    {
                        inputWriter.Write('q');
                    }
                }
                catch (Exception e)
                {
                    // Any write error, such as the process having already closed its input, is
                    // logged at debug level and suppresses the success log.
                    failed = true;
                    JSLog.Log("Stop Failed: " + _outputArg + " - " + e.ToString(), JSLog.LogType.Exception, JSLog.LogLevel.Debug);
                }
                finally
                {
                    // Runs whether or not the writes succeed.
                    inputWriter.Close();
                }
                if (!failed)
                {
                    JSLog.Log("Stop Successfull: " + _outputArg, JSLog.LogType.Info, JSLog.LogLevel.Debug);
                }
            }
            else {
                JSLog.Log("No attempt to stop: " + _outputArg, JSLog.LogType.Info, JSLog.LogLevel.General);
            }
        }

        public void Dispose()
        {
            // Cancel read of standard output 
            _ffmpegProcess?.CancelErrorRead();
            _ffmpegProcess?.CancelOutputRead();
            // Blocks until ffmpeg exits, with no timeout.
            _ffmpegProcess?.WaitForExit();
        }
    }
}
