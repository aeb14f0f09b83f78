/*
 * Configures and runs a screen capture through ScreenRecorderLib, producing an MP4 file, an HLS
 * chunk stream or a JPEG snapshot sequence for GIFs. The constructor does all the work. It fills
 * one RecorderOptions object from the caller's settings, creates the library recorder from it,
 * hooks its events and starts recording at once. It pauses straight away unless the recording is
 * standalone. The failure handler reads the error text to decide whether to retry with the other
 * capture API or with hardware encoding off, and reports this on standard output. Completion,
 * failure and Dispose all end in CleanupResources, which disposes the recorder and clears
 * IsRecording.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using ScreenRecorderLib;

namespace Dalriria.Recorder {
    public delegate void RecorderDelegateMessage(string Reply);

    public class JSRecorder {
        /// <summary>
        /// Set only by the chunk-recording path. When it is non-null, the constructor records into
        /// this stream instead of to the output path.
        /// </summary>
        private Stream _stream;
        private ScreenRecorderLib.Recorder ScreenRecorder { get; set; }
        public bool IsRecording { get; set; }
        public string PreferredAPI { get; set; } = "";
        /// <summary>
        /// Together with PreferredAPI, holds the setting the failure handler chose for a retry. The
        /// constructor takes its settings from its parameters, so these only take effect when
        /// passed back in as PrefApi and disableHE.
        /// </summary>
        public bool? DisableHE { get; set; }

        private List<RecordableDisplay> Displays { get; set; }
        private List<AudioDevice> AudioInputList { get; set; }
        private List<AudioDevice> AudioOutputList { get; set; }
        /// <summary>
        /// A single options object that every setup step changes in place and that CreateRecorder
        /// then receives.
        /// </summary>
        private RecorderOptions RecorderOptions { get; } = RecorderOptions.Default;

        /// <summary>
        /// Recording starts during construction, and Record is called nowhere else, so each attempt
        /// needs a new instance. Only whether RetryCount is zero matters, and isChunkRecording only
        /// takes effect in video mode.
        /// </summary>
        public JSRecorder(
            string type,
            bool isChunkRecording,
            Rectangle RecordingArea,
            string ScreenName,
            string SelectedAudioSource,
            bool SystemAudio,
            bool RecordCursor,
            int FPS,
            string quality,
            string outputName,
            bool IsStandaloneRecording,
            string PrefApi,
            bool disableHE,
            int RetryCount,
            Action<object, DataReceivedEventArgs> videoOutputHandler, Action<object, EventArgs> videoExitHandler) {
            JSLog.Log($"Starting Native Recorder", JSLog.LogType.Recorder);
            RecorderOptions.LogOptions.LogFilePath = JSLog.GetLogFilePath();
            RecorderOptions.LogOptions.LogSeverityLevel = LogLevel.Debug;

            // destroy existing file if its still there, for retries
            if (RetryCount != 0) {
                try {
                    if (File.Exists(outputName)) {
                        // The half-second pause comes before the delete. If deleting still throws,
                        // the error is logged as Critical and construction goes on to record
                        // anyway.
                        System.Threading.Thread.Sleep(500);
                        File.Delete(outputName);
                    }
                } catch (Exception e) {
                    JSLog.Log($"The file exists and unable to delete right now. {e.Message}", JSLog.LogType.Recorder, JSLog.LogLevel.Critical);
                }
            }
            
            // Initialize RecorderOptions
            if (!InitializeRecorderOptions(outputName, type, isChunkRecording, RecordingArea, ScreenName, quality, SelectedAudioSource, SystemAudio, RecordCursor, FPS, IsStandaloneRecording, PrefApi, disableHE)) return;
            
            JSLog.Log($"Recorder Initialized", JSLog.LogType.Recorder);
            
            // Make new recorder object
            if (ScreenRecorder == null) {
                ScreenRecorder = ScreenRecorderLib.Recorder.CreateRecorder(RecorderOptions);
                ScreenRecorder.OnRecordingComplete += Rec_OnRecordingComplete;
                ScreenRecorder.OnRecordingFailed += Rec_OnRecordingFailed;
                ScreenRecorder.OnStatusChanged += Rec_OnStatusChanged;
            }

            // Start recording
            JSLog.Log($"Starting Native Recorder:: {outputName}", JSLog.LogType.Recorder, JSLog.LogLevel.Critical);

            // Chunk recording has left an HLSStreamFFMPEG in _stream, so it uses the stream
            // overload; every other mode writes directly to outputName.
            if (_stream != null) 
                ScreenRecorder.Record(_stream);
            else
                ScreenRecorder.Record(outputName);

            if (!IsStandaloneRecording && ScreenRecorder is not null) {
                // A non-standalone recording is started and immediately paused, so nothing is
                // captured until ResumeRecording is called.
                ScreenRecorder.Pause();
            }

            // Flip recording on if still recording
            IsRecording = ScreenRecorder is not null;
        }

        /// <summary>
        /// Fills RecorderOptions in this order: encoder defaults, then frame rate and bitrate from
        /// the area size, then mode-specific audio, chunking or snapshot settings, and finally the
        /// display source. Later steps overwrite earlier ones, so the chunk and GIF branches win
        /// over the defaults set at the top. Every path shown ends by returning true, except that
        /// an empty display list throws at Displays[0].
        /// </summary>
        private bool InitializeRecorderOptions(string outputFile, string type, bool isChunkRecording, Rectangle RecordingArea, string ScreenName, string OutputSize, string SelectedAudioSource, bool SystemAudio, bool RecordCursor, int FPS, bool IsStandaloneRecording = false, string PrefApi = "", bool disableHE = false) {
            // General
            RecorderOptions.OutputOptions.RecorderMode = type == "gif" ? RecorderMode.Slideshow : RecorderMode.Video;
            // Zero here means no segmenting; only the chunk branch below sets 4-second segments.
            RecorderOptions.VideoEncoderOptions.HlsTargetSegmentSeconds = 0;
            RecorderOptions.VideoEncoderOptions.IsHardwareEncodingEnabled = !disableHE;

            // FPS scaling for high-resolution recordings to manage encoding timing
            int totalPixels = RecordingArea.Width * RecordingArea.Height;
            int adjustedFPS = FPS;
            
            // The cap uses the requested area, not the output size. 2560x1440 is 3,686,400 pixels,
            // so a 30 fps request becomes 24, while 1920x1080 at 2,073,600 pixels keeps its rate.
            // An empty RecordingArea counts as zero pixels and is never capped.
            if (totalPixels > 3000000) { // Over 3 megapixels
                adjustedFPS = Math.Min(FPS, 24); // Cap at 24fps for high-resolution
                JSLog.Log($"High-resolution recording ({RecordingArea.Width}x{RecordingArea.Height} = {totalPixels/1000000.0:F1}MP). Capping FPS to {adjustedFPS}", JSLog.LogType.Recorder);
            }
            
            // A tenth of the pixels per second: 24 fps at 1920x1080 gives 4,976,640.
            RecorderOptions.VideoEncoderOptions.Bitrate = adjustedFPS * RecordingArea.Width * RecordingArea.Height / 10;
            RecorderOptions.VideoEncoderOptions.Framerate = adjustedFPS;
            RecorderOptions.VideoEncoderOptions.IsFixedFramerate = false;
            RecorderOptions.VideoEncoderOptions.Quality = 90;

            RecorderOptions.VideoEncoderOptions.IsLowLatencyEnabled = true;
            // Standalone recordings get fragmented MP4; the chunk branch below also forces it on
            // and turns fast start off.
            RecorderOptions.VideoEncoderOptions.IsFragmentedMp4Enabled = IsStandaloneRecording;
            RecorderOptions.VideoEncoderOptions.IsMp4FastStartEnabled = true;
            RecorderOptions.VideoEncoderOptions.Encoder = new H264VideoEncoder() {
                BitrateMode = H264BitrateControlMode.UnconstrainedVBR,
                EncoderProfile = H264Profile.High
            };
           
            // Setup mouse Options
            RecorderOptions.MouseOptions.IsMousePointerEnabled = RecordCursor;

            // For Video Only
            if (RecorderOptions.OutputOptions.RecorderMode == RecorderMode.Video) {
                
                // Initialize recordable audio inputs
                AudioInputList = ScreenRecorderLib.Recorder.GetSystemAudioDevices(AudioDeviceSource.InputDevices);
                // The selected microphone is matched by friendly name; no match leaves the input
                // device off.
                AudioDevice deviceCaptured = AudioInputList.FirstOrDefault(d => d.FriendlyName.Equals(SelectedAudioSource));
                bool AudioInputFound = deviceCaptured != null;

                // Audio stays on if either the matched microphone or system audio is wanted; with
                // neither, all audio capture is off.
                RecorderOptions.AudioOptions.IsAudioEnabled = AudioInputFound || SystemAudio;
                RecorderOptions.AudioOptions.IsInputDeviceEnabled = deviceCaptured != null;
                RecorderOptions.AudioOptions.Channels = Settings.Default.MonoRecording ? AudioChannels.Mono : AudioChannels.Stereo;

                // The cast cannot fail because IsInputDeviceEnabled was just assigned a plain
                // bool, and deviceCaptured is non-null whenever this branch runs.
                if ((bool)RecorderOptions.AudioOptions.IsInputDeviceEnabled) RecorderOptions.AudioOptions.AudioInputDevice = deviceCaptured.DeviceName;
                RecorderOptions.AudioOptions.IsOutputDeviceEnabled = SystemAudio;
                
                if (isChunkRecording) {
                    RecorderOptions.VideoEncoderOptions.IsFragmentedMp4Enabled = true;
                    RecorderOptions.VideoEncoderOptions.IsMp4FastStartEnabled = false;
                    RecorderOptions.VideoEncoderOptions.HlsTargetSegmentSeconds = 4;
                    RecorderOptions.VideoEncoderOptions.Encoder = new H264VideoEncoder() {
                        BitrateMode = H264BitrateControlMode.UnconstrainedVBR,
                        EncoderProfile = H264Profile.High
                    };

                    // An existing HLSStreamFFMPEG is kept as it is, so only the first chunked
                    // initialization on this instance creates the stream from outputFile and its
                    // file name.
                    if (_stream == null || !(_stream is HLSStreamFFMPEG))
                        _stream = new HLSStreamFFMPEG(outputFile, Path.GetFileName(outputFile));
                }
            }
            // snapshot options for GIF
            else {
                RecorderOptions.AudioOptions.IsAudioEnabled = false;
                // In slideshow mode the frame rate computed above is replaced by 8. outputFile is
                // used as the directory for JPEG snapshots taken every 100 ms.
                RecorderOptions.VideoEncoderOptions.Framerate = 8;
                RecorderOptions.SnapshotOptions.SnapshotsWithVideo = true;
                RecorderOptions.SnapshotOptions.SnapshotsDirectory = outputFile;
                RecorderOptions.SnapshotOptions.SnapshotFormat = ImageFormat.JPEG;
                RecorderOptions.SnapshotOptions.SnapshotsIntervalMillis = 100;
            }
            // Source Options
            
            Displays = ScreenRecorderLib.Recorder.GetDisplays();
            //Create the selected recording source DisplayRecordingSource object.
            var recordableDisplay = Displays.FirstOrDefault(d => d.DeviceName.Equals(ScreenName));
            // A ScreenName with no matching DeviceName falls back to the first display the library
            // lists.
            if(recordableDisplay == null) recordableDisplay = Displays[0];

            DisplayRecordingSource recordingSource = recordableDisplay;
            var sourceSize = recordingSource.SourceRect;
            // Rectangle.Empty means the whole display; otherwise the area's position and size
            // replace the display's own rectangle.
            if (RecordingArea != Rectangle.Empty) {
                sourceSize = new ScreenRect(RecordingArea.Left, RecordingArea.Top, RecordingArea.Width, RecordingArea.Height);
            }
            
            // An empty PrefApi defers to the OS-version check in GetRecorderAPI, "wgc" selects
            // Windows Graphics Capture, and any other value selects Desktop Duplication.
            var DisplayRecording = new DisplayRecordingSource(recordingSource) {
                Position = recordingSource.Position,
                RecorderApi = PrefApi.Equals("") ? GetRecorderAPI() : PrefApi.Equals("wgc") ? RecorderApi.WindowsGraphicsCapture : RecorderApi.DesktopDuplication,
                IsBorderRequired = false,
                IsCursorCaptureEnabled = RecordCursor
            };
            JSLog.Log("Recording API: " + DisplayRecording.RecorderApi + " with Hardware encoding " + (RecorderOptions.VideoEncoderOptions.IsHardwareEncodingEnabled ? "enabled." : "disabled."), JSLog.LogType.Recorder);
            // Set the resolution if a quality is given; the source area is set either way
            if (sourceSize != null && !OutputSize.Equals("")) {
                DisplayRecording.OutputSize = OutputScale(OutputSize, sourceSize);
            }
            DisplayRecording.SourceRect = sourceSize;
            RecorderOptions.SourceOptions.RecordingSources = new List<RecordingSourceBase> { DisplayRecording };
            return true;
        }

        private RecorderApi GetRecorderAPI() {
            // Windows Graphics Capture is the default only where IsBorderRequiredSupported holds;
            // elsewhere the default is Desktop Duplication.
            if (!IsBorderRequiredSupported()) return RecorderApi.DesktopDuplication;
            else return RecorderApi.WindowsGraphicsCapture;
        }

        private bool IsBorderRequiredSupported() {
            var windowsVersion = Environment.OSVersion.Version;
            // && binds tighter than ||, so this reads as (Major >= 10 and Build >= 22000) or
            // (Major == 10 and Build >= 19045). Version 10.0.19045 passes the second test,
            // 10.0.22000 passes the first, and 10.0.19044 fails both.
            if (windowsVersion.Major >= 10 && windowsVersion.Build >= 22000 || windowsVersion.Major == 10 && windowsVersion.Build >= 19045) return true;
            else return false;
        }

        /// <summary>
        /// Scales the source down to a named height while keeping its aspect ratio, and never
        /// scales up. A source at or below the target height returns the source size unchanged. So
        /// does any label other than the four exact, case-sensitive strings.
        /// </summary>
        private ScreenSize OutputScale(string OutputSize, ScreenRect SourceRect) {
            double outputScale = 1;
            ScreenSize newOutputSize = new ScreenSize(SourceRect.Width, SourceRect.Height);
            switch (OutputSize) {
                case "720p" :
                    if (SourceRect.Height <= 720) return newOutputSize;
                    else {
                        // The width shrinks by the same factor as the height: 1920x1080 gives
                        // 1280x720.
                        outputScale = (double)SourceRect.Height / 720;
                        return new ScreenSize(SourceRect.Width / outputScale, 720); 
                    }
                case "1080p": 
                    if (SourceRect.Height <= 1080) return newOutputSize;
                    else {
                        outputScale = (double)SourceRect.Height / 1080;
                        // Same rule with a 1080 target: a 2560x1440 source gives a factor of about
                        // 1.333 and a 1920x1080 output.
                        return new ScreenSize(SourceRect.Width / outputScale, 1080); 
                    }
                case "1440p":
                    if (SourceRect.Height <= 1440) return newOutputSize;
                    else {
                        outputScale = (double)SourceRect.Height / 1440;
                        return new ScreenSize(SourceRect.Width / outputScale, 1440); 
                    }
                case "4k":
                    if (SourceRect.Height <= 2160) return newOutputSize;
                    else {
                        outputScale = (double)SourceRect.Height / 2160;
                        // For "4k" the target height is 2160, so a 5120x2880 source gives a factor
                        // of about 1.333 and a 3840x2160 output.
                        return new ScreenSize(SourceRect.Width / outputScale, 2160); 
                    }
                default : return newOutputSize;
            }
        }

        #region Event Handelers

        private void Rec_OnFrameRecorded(object sender, FrameRecordedEventArgs e) {
        }

        /// <summary>
        /// Runs when the library reports the recording complete. The recorder is disposed here, so
        /// later Pause, Resume or Stop calls do nothing.
        /// </summary>
        private void Rec_OnRecordingComplete(object sender, RecordingCompleteEventArgs e) {
            var path = e.FilePath;
            JSLog.Log("Recording finished", JSLog.LogType.Recorder);
            CleanupResources();
        }

        /// <summary>
        /// The error text decides whether a retry is worthwhile, and both checks can match in one
        /// failure. If neither matches, standard output gets "MSG::RecordingFailed". The recorder
        /// is disposed in every case, so a retry needs a new instance.
        /// </summary>
        private void Rec_OnRecordingFailed(object sender, RecordingFailedEventArgs e) {
            Console.WriteLine("Recorder Failed - " +e.Error);
            JSLog.Log("Recorder Failed - " + e.Error, JSLog.LogType.Recorder);

            bool Retry = false;

            // This condition looks at the OS-derived default from GetRecorderAPI. When that
            // default is Desktop Duplication and the error says the feature level is unsupported,
            // "wgc" is stored in PreferredAPI for the next attempt.
            if (GetRecorderAPI() == RecorderApi.DesktopDuplication && e.Error.ToString().Contains("The specified device interface or feature level is not supported on this system")) {
                Retry = true;
                PreferredAPI = "wgc";
                JSLog.Log("Retrying using WGC", JSLog.LogType.Recorder);
            }

            if (e.Error.ToString().Contains("If the problem persists, disabling hardware encoding may improve stability")) {
                Retry = true;
                DisableHE = true;
                // This marker line on standard output reports the encoding change, alongside
                // setting DisableHE.
                Console.WriteLine("MSG::HardwareEncoding=false");
                JSLog.Log("Retrying using HardwareEncoding Disabled", JSLog.LogType.Recorder);
            }

            // A retryable failure prints no failure marker, so output readers can tell the two
            // cases apart.
            if (!Retry) Console.WriteLine("MSG::RecordingFailed");

            CleanupResources();
        }

        private void Rec_OnStatusChanged(object sender, RecordingStatusEventArgs e) {
            // Each of the four listed statuses is echoed to standard output and to the log; any
            // other status is ignored.
            switch (e.Status) {
                case RecorderStatus.Idle:
                    Console.WriteLine("RECORDER STATUS ::: Idle");
                    JSLog.Log("Recorder Status - Idle", JSLog.LogType.Recorder);
                    break;
                case RecorderStatus.Recording:
                    Console.WriteLine("RECORDER STATUS ::: Recording");
                    JSLog.Log("Recorder Status - Recording", JSLog.LogType.Recorder);
                    break;
                case RecorderStatus.Paused:
                    Console.WriteLine("RECORDER STATUS ::: Paused");
                    JSLog.Log("Recorder Status - Paused", JSLog.LogType.Recorder);
                    break;
                case RecorderStatus.Finishing:
                    Console.WriteLine("RECORDER STATUS ::: Finishing");
                    JSLog.Log("Recorder Status - Finishing", JSLog.LogType.Recorder);
                    break;
                default: break;
            }
        }

        private void Rec_OnSnapshotSaved(object sender, SnapshotSavedEventArgs e) { }
        #endregion

        #region Control Recording

        public void PauseRecording() {
            // The null-conditional calls make these methods no-ops once CleanupResources has
            // cleared the recorder.
            ScreenRecorder?.Pause();
        }

        public void ResumeRecording() {
            ScreenRecorder?.Resume();
        }

        public void StopRecording() {
            JSLog.Log("StopRecording initiated", JSLog.LogType.Recorder);
            // Stop only asks the library to finish. IsRecording stays true until the completion or
            // failure handler runs CleanupResources.
            ScreenRecorder?.Stop();
        }

        #endregion

        public void Dispose() {
            CleanupResources();
        }

        /// <summary>
        /// This can run more than once, from Dispose and from either handler. After the first call
        /// ScreenRecorder is null, so the dispose is skipped.
        /// </summary>
        private void CleanupResources() {
            IsRecording = false;
            ScreenRecorder?.Dispose();
            ScreenRecorder = null;
        }
    }
}
