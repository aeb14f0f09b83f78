/*
 * Starts capturing what the default output device plays into a two-second buffer that
 * OnLoopbackData fills; on failure both fields are cleared, so the recorder goes on without system
 * audio.
 */
using NAudio.Wave;
using System;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    internal partial class AudioFileRecorder
    {
        /// <summary>
        /// Captures what the default output device plays. A failure is logged and leaves the
        /// recorder without system audio.
        /// </summary>
        private void TryStartLoopback()
        {
            try
            {
                _loopbackCapture = new WasapiLoopbackCapture();
                _loopbackBuffer = new BufferedWaveProvider(_loopbackCapture.WaveFormat) { DiscardOnBufferOverflow = false, BufferDuration = TimeSpan.FromSeconds(2) };
                // Subscribed before StartRecording so no early data is missed.
                _loopbackCapture.DataAvailable += OnLoopbackData;
                _loopbackCapture.StartRecording();
            }
            catch (Exception ex)
            {
                JSLog.Log("AudioFileRecorder system audio failed: " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
                // Disposing a half-started capture can throw too; that error is ignored.
                try { _loopbackCapture?.Dispose(); } catch { }
                _loopbackCapture = null;
                _loopbackBuffer = null;
            }
        }
    }
}
