/*
 * Runs one screen recording session and forwards its controls to a writer chosen at construction:
 * NativeWriter when isNativeRecording is set, otherwise FFmpegWriter. Every constructor argument
 * is kept because on the FFmpeg path Pause stops the running writer, and Resume then builds a
 * fresh one for the next segment. A lock and the _disposed flag make Dispose do its work once.
 * Start does nothing but check that flag.
 */
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.Drawing;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    internal class Recorder
    {
        private readonly object _syncLock = new object();
        /// <summary>
        /// Segment counter for FFmpeg pause and resume. The first segment uses outputName, and each
        /// Resume adds one, so later segments go to outputName-2, outputName-3 and so on.
        /// </summary>
        public int sequence { get; set; } = 1;
        private bool _recordCursor { get; set; } = true;
        public event Action<Exception> ErrorOccurred;
        private readonly EventHandler<WaveInEventArgs> dataAvailable;
        private FFmpegWriter _ffmpegWriter { get; set; }
        private NativeWriter _nativeWriter { get; set; }
        private CaptureControllerType _last_type { get; set; }
        private Rectangle _last_region { get; set; }
        private int FPS { get; set; }
        private string Quality { get; set; }
        private int _last_secondsLimit { get; set; }
        private string _last_outputName { get; set; }
        private string _selectedAudioSource { get; set; }
        private string _stereoMixDeviceName { get; set; }
        private bool _isNativeRecording { get; set; }
        private bool _useSystemAudio { get; set; }
        private Action<object, DataReceivedEventArgs> _last_videoOutputHandler;
        private Action<object, EventArgs> _last_videoExitHandler;
        private bool _disposed = false;
        /// <summary>
        /// True only for the "native-chunks" recorder setting with a video type. Only NativeWriter
        /// receives it.
        /// </summary>
        private bool _isChunkRecording = false;
        public bool IsChunkRecording => _isChunkRecording;

        public Recorder(
            CaptureControllerType type,
            Rectangle region,
            string selectedAudioSource,
            bool useSystemAudio,
            bool recordCursor,
            string stereoMixDeviceName,
            int secondsLimit,
            string quality,
            string outputName,
            Action<object, DataReceivedEventArgs> videoOutputHandler,
            Action<object, EventArgs> videoExitHandler,
            bool isNativeRecording,
            string ScreenName)
        {
            _selectedAudioSource = selectedAudioSource;
            _stereoMixDeviceName = stereoMixDeviceName;
            _last_type = type;
            _last_region = region;
            _last_secondsLimit = secondsLimit;
            _last_outputName = outputName;
            _last_videoOutputHandler = videoOutputHandler;
            _last_videoExitHandler = videoExitHandler;
            _isNativeRecording = isNativeRecording;
            _useSystemAudio = useSystemAudio;
            _recordCursor = recordCursor;

            // GIF recordings take their frame rate from GifQuality, the same setting GifController
            // uses as the GIF's fps. Other types use RecordingFPS.
            if (type == CaptureControllerType.GIF)
            {
                FPS = Settings.Default.GifQuality;
            }
            else
            {
                FPS = Settings.Default.RecordingFPS;
            }

            Quality = quality;
            _isChunkRecording = Settings.Default.RecorderChoice.Equals("native-chunks") && (type == CaptureControllerType.VideoWithoutAudio || type == CaptureControllerType.VideoWithAudio);

            JSLog.Log($"Recorder Type :: {(_isNativeRecording ? (_isChunkRecording ? "Native Streaming" : "Native") : "FFmpeg")}", JSLog.LogType.Info);

            
            if (_isNativeRecording)
            {
                _nativeWriter = new NativeWriter(region, ScreenName, type, _isChunkRecording, _selectedAudioSource, useSystemAudio,
                   recordCursor, FPS, Quality, outputName, videoOutputHandler, videoExitHandler);
            }
            else
            {

                _ffmpegWriter = new FFmpegWriter(region, type, _selectedAudioSource, useSystemAudio,
                    recordCursor, _stereoMixDeviceName, FPS, Quality, outputName, videoOutputHandler, videoExitHandler);
            }
        }

        public string GetOutputName() => _last_outputName;

        /// <summary>
        /// A second call returns at the flag. Only the writer matching _isNativeRecording is
        /// disposed, and on the FFmpeg path that is the writer of the latest segment.
        /// </summary>
        private void Dispose(bool TerminateRecord, bool TerminateWrite)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (_isNativeRecording)
            {
                _nativeWriter.Dispose();
                return;
            }
            _ffmpegWriter?.Dispose();
        }

        public void Dispose()
        {
            lock (_syncLock)
            {
                Dispose(TerminateRecord: true, TerminateWrite: true);
            }
        }

        public bool Disposed() => _disposed;

        /// <summary>
        /// Reading the flag under the same lock as Dispose means a concurrent Dispose has either
        /// finished setting it or not yet started.
        /// </summary>
        private void ThrowIfDisposed()
        {
            lock (_syncLock)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("this");
                }
            }
        }

        public void Start()
        {
            ThrowIfDisposed();
        }

		/// <summary>
		/// On the FFmpeg path, pausing is a full Stop: the segment is closed, and Resume opens a
		/// new one.
		/// </summary>
		public void Pause()
		{
            if (_isNativeRecording)
            {
                _nativeWriter.PauseRecording();
            }
            else
            {
                Stop();
            }
            
		}

		/// <summary>
		/// Ends with Start, which throws ObjectDisposedException if the recorder was disposed. On
		/// the FFmpeg path, that happens only after the new writer has been built.
		/// </summary>
		public void Resume()
		{
            if (_isNativeRecording)
            {
                _nativeWriter.ResumeRecording();
            }
            else
            {
                ++sequence;
                _ffmpegWriter = new FFmpegWriter(_last_region, _last_type, _selectedAudioSource, _useSystemAudio, _recordCursor, _stereoMixDeviceName, FPS, Quality, _last_outputName + "-" + sequence, _last_videoOutputHandler, _last_videoExitHandler);
            }
            Start();
		}

		/// <summary>
		/// The writer is stopped before the disposal check, so on a disposed recorder it is still
		/// told to stop before ObjectDisposedException is thrown.
		/// </summary>
		public void Stop()
        {
            if (_isNativeRecording)
            {
                _nativeWriter.StopRecording();
            }
            else
            {
                _ffmpegWriter.StopRecording();
            }
            ThrowIfDisposed();
        }
    }
}
