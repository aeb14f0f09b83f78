using Dalriria.Core.Helpers;
using Dalriria.Core.Helpers.ScreenCapture;
using Dalriria.Core.Lib.StreamingUpload;
using Dalriria.Core.Messenger;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dalriria.Core.Utils
{
    /// <summary>
    /// Runs the app's screen, GIF and audio recordings, one at a time. It starts the Recorder with
    /// the toolbox's choices, follows it in the app state (Recording, RecordingPaused), stops it at
    /// the plan's time limit, then makes the file (ffmpeg's parts trimmed and joined, a GIF
    /// converted) and hands it to the uploader. RecordingStopped is sent as soon as the recorder is
    /// told to stop; the work after it runs while isProcessing is true.
    /// </summary>
    public class ScreenCaptureController
    {
        /// <summary>
        /// ffmpeg needs a moment to open its devices. What it writes before this is cut off by
        /// VideoController.Trim (3.4 s, at the key frame FFmpegWriter forces at 3.5 s), so the
        /// recording counts as running only from here.
        /// </summary>
        private const int FFmpegWarmUpMilliseconds = 3500;

        /// <summary>
        /// No setting chooses the quality: 720p is what FFmpegWriter and RecordingOptions fall
        /// back to.
        /// </summary>
        private const string Quality = "720p";

        private const string RecorderRunningStatus = "RECORDER STATUS ::: Recording";

        public static ScreenCaptureController Instance { get; } = new ScreenCaptureController();

        private readonly object _lock = new object();
        private readonly ScreenCastTimer _timer;
        private readonly ManualResetEventSlim _recorderEnded = new ManualResetEventSlim(true);
        private Recorder _recorder;
        private IRecordingUploader _uploader;
        private CaptureControllerType _type = CaptureControllerType.VideoWithAudio;
        private bool _isNative;
        private bool _toUpload = true;
        private bool _paused;
        private bool _stopping;
        private bool _gifCancelled;
        private int _take;

        public ScreenCaptureController()
        {
            _timer = new ScreenCastTimer();
            _timer.OnTimerFinished += Timer_OnTimerFinished;
        }

        /// <summary>
        /// True from the stop of a recording until its file is handed to the uploader (or
        /// dropped).
        /// </summary>
        public bool isProcessing { get; private set; }

        /// <summary>
        /// False drops the recording when it stops: nothing is uploaded and its files are deleted.
        /// </summary>
        public void SetToUpload(bool toUpload)
        {
            _toUpload = toUpload;
        }

        public void AddTimerHandler(ScreenCastTimer.TimerTickedHandler handler)
        {
            _timer.OnTimerTicked += handler;
        }

        public void RemoveTimerHandler(ScreenCastTimer.TimerTickedHandler handler)
        {
            _timer.OnTimerTicked -= handler;
        }

        /// <summary>
        /// The time shown: before a recording the plan's limit for captureType (counting down) or
        /// zero (counting up), during it the timer's time.
        /// </summary>
        public TimeSpan GetTimeSpan(RecordingTypes captureType = RecordingTypes.Video)
        {
            lock (_lock)
            {
                if (_recorder == null)
                {
                    SetTimer(captureType == RecordingTypes.Gif ? CaptureControllerType.GIF : CaptureControllerType.VideoWithAudio);
                }
            }
            return _timer.GetTimeSpan();
        }

        /// <summary>
        /// Starts a recording of region (physical pixels: relative to the screen for the native
        /// recorder, desktop coordinates for ffmpeg). A selectedAudioSource of "none" records no
        /// microphone. Audio alone is always recorded by ffmpeg.
        /// </summary>
        public void Start(RecordingTypes captureType, Rectangle region, string screenName, string selectedAudioSource, bool recordSystemAudio,
            string stereoMixDeviceName, bool recordCursor, bool isNativeRecording)
        {
            // A restart follows right after the last take was stopped: its recorder ends first.
            _recorderEnded.Wait(TimeSpan.FromSeconds(10));
            lock (_lock)
            {
                if (_recorder != null)
                {
                    JSLog.Log("ScreenCaptureController > a recording is still running or finishing", JSLog.LogType.Recorder, JSLog.LogLevel.General);
                    return;
                }

                _type = captureType == RecordingTypes.Gif ? CaptureControllerType.GIF
                    : captureType == RecordingTypes.Audio ? CaptureControllerType.Audio
                    : selectedAudioSource == "none" ? CaptureControllerType.VideoWithoutAudio : CaptureControllerType.VideoWithAudio;
                _isNative = isNativeRecording && _type != CaptureControllerType.Audio;
                string outputName = NewOutputName(_type);
                _paused = false;
                _stopping = false;
                _gifCancelled = false;
                _take++;
                SetTimer(_type);
                JSLog.Log("ScreenCaptureController > start " + _type + (_isNative ? " (native) " : " (ffmpeg) ") + region + " " + outputName, JSLog.LogType.Recorder, JSLog.LogLevel.General);

                JSApplicationStateHelper.UpdateStateRecordingStarting(true);
                try
                {
                    _recorder = new Recorder(_type, region, selectedAudioSource, recordSystemAudio, recordCursor, stereoMixDeviceName, _timer.GetMaxSeconds(),
                        Quality, outputName, Recorder_OutputDataReceived, Recorder_Exited, _isNative, screenName);
                    _recorder.Start();
                    _recorderEnded.Reset();
                }
                catch (Exception e)
                {
                    JSLog.Log("ScreenCaptureController > the recorder did not start: " + e, JSLog.LogType.Exception, JSLog.LogLevel.Error);
                    _recorder = null;
                    JSApplicationStateHelper.UpdateStateRecordingStarting(false);
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.ScreenCastInitFailed, ToolTipIcon.Error)));
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.RecordingStopped));
                    return;
                }

                // A streamed recording (HLS segments in the folder named after the file) is
                // uploaded while it is made; any other goes up as one file when it is done.
                bool streaming = _recorder.IsChunkRecording;
                var uploader = _uploader = RecordingUploaderService.CreateUploader(streaming, streaming ? outputName : FinalFile(outputName, _type), _type);
                Task.Run(() =>
                {
                    (uploader as StreamingRecordingUploader)?.Prepare(false);
                    uploader.Start();
                });
                if (!_isNative)
                {
                    RunAfterWarmUp();
                }
            }
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (_recorder == null || _stopping || _paused)
                {
                    return;
                }
                _paused = true;
                _take++;
                _timer.Stop();
                _recorder.Pause();
                JSApplicationStateHelper.UpdateStateRecordingPaused(true);
            }
        }

        /// <summary>
        /// The native recorder reports when it records again; ffmpeg starts a new part, which
        /// counts once it has warmed up.
        /// </summary>
        public void Resume()
        {
            lock (_lock)
            {
                if (_recorder == null || _stopping || !_paused)
                {
                    return;
                }
                _paused = false;
                _take++;
                _recorder.Resume();
                if (!_isNative)
                {
                    RunAfterWarmUp();
                }
            }
        }

        /// <summary>
        /// Stops the recording; RecordingStopped goes out at once, the file is made and uploaded
        /// (or dropped, see SetToUpload) in the background. A recording stopped before it ran a
        /// second has nothing worth uploading and is dropped.
        /// </summary>
        public void Stop()
        {
            Recorder recorder;
            IRecordingUploader uploader;
            CaptureControllerType type;
            bool isNative;
            bool upload;
            lock (_lock)
            {
                if (_recorder == null || _stopping)
                {
                    return;
                }
                _stopping = true;
                recorder = _recorder;
                uploader = _uploader;
                type = _type;
                isNative = _isNative;
                _timer.Stop();
                upload = _toUpload && _timer.InTime();
                isProcessing = true;
                try
                {
                    recorder.Stop();
                }
                catch (Exception e)
                {
                    JSLog.Log("ScreenCaptureController > stop: " + e.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
                }
            }

            JSLog.Log("ScreenCaptureController > stopped, " + (upload ? "uploading " : "dropping ") + recorder.GetOutputName(), JSLog.LogType.Recorder, JSLog.LogLevel.General);
            JSApplicationStateHelper.UpdateStateRecording(false);
            JSApplicationStateHelper.UpdateStateRecordingPaused(false);
            JSApplicationStateHelper.UpdateStateRecordingStarting(false);
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.RecordingStopped));

            Task.Run(() => Finish(recorder, uploader, type, isNative, upload));
        }

        /// <summary>
        /// Ends the GIF conversion that is running; the GIF is not uploaded.
        /// </summary>
        public void StopGifProcessing()
        {
            _gifCancelled = true;
            try
            {
                GifController.Dispose();
            }
            catch (Exception e)
            {
                JSLog.Log("ScreenCaptureController > GIF conversion not stopped: " + e.Message, JSLog.LogType.Recorder, JSLog.LogLevel.General);
            }
        }

        /// <summary>
        /// Free plans count down from their limit, paid ones count up to theirs; GIFs have their
        /// own limits, audio shares the video ones.
        /// </summary>
        private void SetTimer(CaptureControllerType type)
        {
            string userType = UserSettings.Default.UserType;
            bool countUp = userType == "Plus" || userType == "Business" || userType == "Enterprise";
            string limitName = "TimeLimit" + (UserData.IsFreeUser() ? "Free" : "Plus") + (type == CaptureControllerType.GIF ? "GIF" : "Video");
            _timer.Set(countUp, (long)((TimeSpan)Settings.Default[limitName]).TotalSeconds);
        }

        private void Timer_OnTimerFinished(object sender, EventArgs e)
        {
            JSLog.Log("ScreenCaptureController > the plan's time limit is reached", JSLog.LogType.Recorder, JSLog.LogLevel.General);
            Stop();
        }

        private void RunAfterWarmUp()
        {
            int take = _take;
            Task.Delay(FFmpegWarmUpMilliseconds).ContinueWith(_ => RecorderRunning(take));
        }

        /// <summary>
        /// The recorder records: from here the timer runs and the app state says so.
        /// </summary>
        private void RecorderRunning(int take)
        {
            lock (_lock)
            {
                if (_recorder == null || _stopping || _paused || take != _take)
                {
                    return;
                }
                _timer.Start();
            }
            JSApplicationStateHelper.UpdateStateRecordingStarting(false);
            JSApplicationStateHelper.UpdateStateRecording(true);
            JSApplicationStateHelper.UpdateStateRecordingPaused(false);
        }

        private void Recorder_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                return;
            }
            JSLog.Log("Recorder : " + e.Data, JSLog.LogType.Recorder, JSLog.LogLevel.Debug);
            if (_isNative && e.Data == RecorderRunningStatus)
            {
                RecorderRunning(_take);
            }
        }

        /// <summary>
        /// ffmpeg ends at every pause; the native recorder only when told to stop, so its end
        /// before that is a failure: the recording stops and is dropped.
        /// </summary>
        private void Recorder_Exited(object sender, EventArgs e)
        {
            lock (_lock)
            {
                if (!_isNative || _stopping || _recorder == null)
                {
                    return;
                }
                _toUpload = false;
            }
            JSLog.Log("ScreenCaptureController > the recorder ended by itself", JSLog.LogType.Recorder, JSLog.LogLevel.Error);
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.RecordingStopped, ToolTipIcon.Error)));
            Stop();
        }

        /// <summary>
        /// Waits for the recorder to end, then makes the file and uploads it, or drops it.
        /// </summary>
        private void Finish(Recorder recorder, IRecordingUploader uploader, CaptureControllerType type, bool isNative, bool upload)
        {
            string outputName = recorder.GetOutputName();
            try
            {
                recorder.Dispose();
            }
            catch (Exception e)
            {
                JSLog.Log("ScreenCaptureController > recorder end: " + e.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
            }
            int parts = recorder.sequence;
            lock (_lock)
            {
                _recorder = null;
            }
            _recorderEnded.Set();

            if (!upload)
            {
                uploader.Stop(false);
                uploader.Dispose();
                DeleteRecording(outputName);
                Processed();
                return;
            }
            if (recorder.IsChunkRecording)
            {
                // The streaming uploader sends what is left and completes the item by itself.
                uploader.Stop(true);
                Processed();
                return;
            }

            string recorded = outputName + (type == CaptureControllerType.Audio ? ".m4a" : ".mp4");
            if (!(isNative && type == CaptureControllerType.GIF ? Directory.Exists(JSPaths.ConvertGifFolderName(recorded)) : File.Exists(recorded)))
            {
                Failed(uploader, "no recording was written: " + recorded);
                return;
            }

            Action<string> send = path => Upload(uploader, path);
            Action<string> made = type == CaptureControllerType.GIF ? path => ConvertGif(uploader, path, isNative, send) : send;
            if (isNative)
            {
                made(recorded);
            }
            else
            {
                TrimPart(recorded, outputName, 1, parts, () =>
                {
                    if (parts > 1)
                    {
                        VideoController.Join(recorded, parts, (s, e) =>
                        {
                            VideoController.RemoveParts(recorded, parts);
                            made(recorded);
                        });
                    }
                    else
                    {
                        made(recorded);
                    }
                });
            }
        }

        /// <summary>
        /// Cuts ffmpeg's warm-up off each part in turn ("name.mp4", "name-2.mp4", ...).
        /// </summary>
        private static void TrimPart(string recorded, string outputName, int part, int parts, Action done)
        {
            if (part > parts)
            {
                done();
                return;
            }
            string file = part == 1 ? recorded : outputName + "-" + part + Path.GetExtension(recorded);
            VideoController.Trim(file, (s, e) =>
            {
                VideoController.RenameTrimmedFile(file);
                TrimPart(recorded, outputName, part + 1, parts, done);
            });
        }

        /// <summary>
        /// Converts the recording (ffmpeg's MP4, or the native recorder's frames beside it) into
        /// the GIF "name.gif", then removes what it was made from.
        /// </summary>
        private void ConvertGif(IRecordingUploader uploader, string recorded, bool isNative, Action<string> upload)
        {
            string gif = recorded.Replace("mp4", "gif");
            GifController.Convert(recorded, isNative, (s, e) =>
            {
                if (_gifCancelled)
                {
                    JSLog.Log("ScreenCaptureController > GIF conversion cancelled", JSLog.LogType.Recorder, JSLog.LogLevel.General);
                    uploader.Dispose();
                    Processed();
                    return;
                }
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.FileFinishedProcess, gif));
                if (!File.Exists(gif))
                {
                    Failed(uploader, "the GIF was not made: " + gif);
                    return;
                }
                try
                {
                    if (isNative)
                    {
                        Directory.Delete(JSPaths.ConvertGifFolderName(recorded), true);
                    }
                    else
                    {
                        File.Delete(recorded);
                    }
                }
                catch (Exception ex)
                {
                    JSLog.Log("ScreenCaptureController > " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
                }
                upload(gif);
            });
        }

        private void Upload(IRecordingUploader uploader, string path)
        {
            JSLog.Log("ScreenCaptureController > upload " + path, JSLog.LogType.Recorder, JSLog.LogLevel.General);
            uploader.Stop(true, path);
            uploader.Dispose();
            Processed();
        }

        private void Failed(IRecordingUploader uploader, string reason)
        {
            JSLog.Log("ScreenCaptureController > " + reason, JSLog.LogType.Recorder, JSLog.LogLevel.Error);
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.RecordingStopped, ToolTipIcon.Error)));
            uploader.Dispose();
            Processed();
        }

        private void Processed()
        {
            isProcessing = false;
        }

        /// <summary>
        /// The file that is uploaded: "name.gif", "name.m4a" or "name.mp4".
        /// </summary>
        private static string FinalFile(string outputName, CaptureControllerType type)
        {
            return outputName + (type == CaptureControllerType.GIF ? ".gif" : type == CaptureControllerType.Audio ? ".m4a" : ".mp4");
        }

        /// <summary>
        /// A new recording's path without extension: in the recordings folder when recordings are
        /// kept, else in the temp folder, e.g. "Screen Recording 2024-05-01 at 10.15.30".
        /// </summary>
        private static string NewOutputName(CaptureControllerType type)
        {
            string folder = Settings.Default.SaveRecordings && Directory.Exists(Settings.Default.SaveRecordingsLoc)
                ? Settings.Default.SaveRecordingsLoc
                : JSPaths.GetTempFolder();
            string kind = type == CaptureControllerType.GIF ? "GIF Recording" : type == CaptureControllerType.Audio ? "Audio Recording" : "Screen Recording";
            return Path.Combine(folder, string.Format("{0} {1:yyyy-MM-dd} at {1:HH.mm.ss}", kind, DateTime.Now));
        }

        /// <summary>
        /// Deletes every file and folder the recording wrote (its parts, frames or segments).
        /// </summary>
        private static void DeleteRecording(string outputName)
        {
            try
            {
                string folder = Path.GetDirectoryName(outputName);
                string name = Path.GetFileName(outputName);
                foreach (string dir in Directory.GetDirectories(folder, name + "*"))
                {
                    Directory.Delete(dir, true);
                }
                foreach (string file in Directory.GetFiles(folder, name + "*"))
                {
                    File.Delete(file);
                }
            }
            catch (Exception e)
            {
                JSLog.Log("ScreenCaptureController > recording not deleted: " + e.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
            }
        }
    }
}
