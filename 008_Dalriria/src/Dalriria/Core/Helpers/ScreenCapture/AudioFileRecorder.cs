/*
 * Records microphone and/or system audio into a 48 kHz, 16-bit WAV file, then converts it to AAC
 * (.m4a) when stopped, or to MP3 if that fails. Capture callbacks push raw blocks into bounded
 * per-source buffers under _mixLock. A background thread paces reads of the mixed,
 * format-converted stream against a stopwatch and appends them to the WAV writer under _writerLock
 * while writing is enabled. The constructor starts capture and the pull thread at once,
 * BeginWriting discards stale audio and enables writing, and Pause and Resume toggle writing. Stop
 * joins the thread, releases devices, closes the WAV and encodes; later calls to Stop return
 * immediately.
 */
using NAudio.Lame;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    internal partial class AudioFileRecorder
    {
        private const int TargetSampleRate = 48000;
        /// <summary>
        /// One pull frame of 20 ms: at 48000 Hz stereo 16-bit that is 192000 bytes per second
        /// divided by 50, or 3840 bytes.
        /// </summary>
        private const int PullFrameMilliseconds = 20;

        private readonly string _wavPath;
        private readonly string _m4aPath;
        private readonly WaveFormat _targetFormat;

        private NAudio.CoreAudioApi.WasapiCapture _micCapture;
        private WaveFormat _micFormat;
        private WasapiLoopbackCapture _loopbackCapture;
        private BufferedWaveProvider _micBuffer;
        private BufferedWaveProvider _loopbackBuffer;
        private IWaveProvider _mixedPcm;
        private WaveFileWriter _writer;
        private Thread _pullThread;
        private NAudio.CoreAudioApi.MMDevice _micDevice;
        private NAudio.CoreAudioApi.MMDeviceEnumerator _deviceEnumerator;

        /// <summary>
        /// These flags are read by the pull thread and the capture callbacks, so they are volatile
        /// and need no lock.
        /// </summary>
        private volatile bool _running;
        private volatile bool _writing;
        private volatile int _micLevel;
        /// <summary>
        /// Makes Stop, and Dispose through it, run their work only once.
        /// </summary>
        private bool _stopped;
        /// <summary>
        /// Guards the capture buffers during writes, clears and mixer reads, because the mixer
        /// pulls from the same buffers that the capture threads fill.
        /// </summary>
        private readonly object _mixLock = new object();
        /// <summary>
        /// Keeps the pull thread from writing while Stop disposes the writer.
        /// </summary>
        private readonly object _writerLock = new object();

        /// <summary>
        /// A value from 0 to 100, updated per microphone block and held at 0 while not writing.
        /// </summary>
        public int MicLevel => _micLevel;
        /// <summary>
        /// Starts as the .m4a path; Encode changes it to the MP3 or WAV path depending on which
        /// step succeeds.
        /// </summary>
        public string OutputPath { get; private set; }

        public AudioFileRecorder(string outputBasePath, string micName, bool useMic, bool useSystemAudio, bool mono)
        {
            if (!useMic && !useSystemAudio)
                throw new InvalidOperationException("Audio recording needs a microphone or system audio.");

            _targetFormat = new WaveFormat(TargetSampleRate, 16, mono ? 1 : 2);
            _m4aPath = outputBasePath + ".m4a";
            _wavPath = outputBasePath + ".wav";
            OutputPath = _m4aPath;
            // Creates an empty .m4a at once. Encode deletes it before writing, and it stays the
            // reported output only if every encode fails and no WAV remains.
            using (File.Create(_m4aPath)) { }

            _writer = new WaveFileWriter(_wavPath, _targetFormat);
            if (useMic)
                TryStartMicrophone(micName);
            if (useSystemAudio)
                TryStartLoopback();

            // If neither source opened, releases everything and deletes both files before
            // throwing, so no half-built recorder is left behind.
            if (_micCapture == null && _loopbackCapture == null)
            {
                CleanupCapture();
                try { _writer?.Dispose(); } catch { }
                _writer = null;
                try { if (File.Exists(_wavPath)) File.Delete(_wavPath); } catch { }
                try { if (File.Exists(_m4aPath)) File.Delete(_m4aPath); } catch { }
                throw new InvalidOperationException("No audio capture device could be opened.");
            }

            // Built after capture has started, from whichever buffers exist. Audio that arrives
            // before BeginWriting is buffered and later discarded.
            _mixedPcm = BuildMixer();
            _running = true;
            // A background thread does not keep the process alive if Stop is never called.
            _pullThread = new Thread(PullLoop) { IsBackground = true, Name = "AudioFileRecorder" };
            _pullThread.Start();

            JSLog.Log("AudioFileRecorder started. Mic=" + (_micCapture != null) + " SystemAudio=" + (_loopbackCapture != null) + " " + _targetFormat, JSLog.LogType.Info, JSLog.LogLevel.Trace);
        }

        public void BeginWriting()
        {
            // The pull thread keeps draining the buffers even while not writing. Clearing them
            // under the lock still makes the take start with fresh audio rather than up to two
            // seconds of old audio.
            lock (_mixLock)
            {
                _micBuffer?.ClearBuffer();
                _loopbackBuffer?.ClearBuffer();
            }
            _writing = true;
        }

        /// <summary>
        /// The pull thread keeps draining the mixer and advancing its clock, so audio captured
        /// while paused is dropped, not delayed.
        /// </summary>
        public void Pause() => _writing = false;

        public void Resume() => _writing = true;

        public void Stop()
        {
            if (_stopped)
                return;

            // The flags are cleared before the join so that PullLoop sees _running false and
            // exits.
            _stopped = true;
            _writing = false;
            _running = false;

            try
            {
                // Waits at most two seconds. If the thread is still running, cleanup goes ahead,
                // and the null check on _writer keeps a late iteration from writing.
                if (_pullThread != null && _pullThread.IsAlive)
                    _pullThread.Join(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                JSLog.Log("AudioFileRecorder pull thread join failed: " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
            }

            CleanupCapture();
            // Disposing the WaveFileWriter finalizes the WAV header, which Encode needs before it
            // can read the file.
            lock (_writerLock)
            {
                try { _writer?.Dispose(); } catch { }
                _writer = null;
            }

            Encode();
        }

        private void TryStartMicrophone(string micName)
        {
            try
            {
                // Returns null when no device matches; the microphone is then skipped without an
                // error and the constructor decides whether any source remains.
                _micDevice = FindCaptureDevice(micName);
                if (_micDevice == null)
                    return;

                _micCapture = new NAudio.CoreAudioApi.WasapiCapture(_micDevice);
                _micFormat = _micCapture.WaveFormat;
                // With DiscardOnBufferOverflow off, AddSamples would throw when the buffer is
                // full, so WriteCapture removes the oldest bytes first to make room.
                _micBuffer = new BufferedWaveProvider(_micCapture.WaveFormat) { DiscardOnBufferOverflow = false, BufferDuration = TimeSpan.FromSeconds(2) };
                _micCapture.DataAvailable += OnMicrophoneData;
                _micCapture.StartRecording();
            }
            catch (Exception ex)
            {
                JSLog.Log("AudioFileRecorder microphone failed: " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
                // Resets every microphone field so that the constructor's check sees no
                // microphone.
                try { _micCapture?.Dispose(); } catch { }
                _micCapture = null;
                _micBuffer = null;
                try { _micDevice?.Dispose(); } catch { }
                _micDevice = null;
            }
        }

        private void OnMicrophoneData(object sender, WaveInEventArgs args)
        {
            // Every block is buffered whether or not writing is on, so the mixer never starves.
            WriteCapture(_micBuffer, args.Buffer, args.BytesRecorded);
            // Only meter while a take is recording.
            _micLevel = _writing ? MeasureLevel(args.Buffer, args.BytesRecorded, _micFormat) : 0;
        }

        /// <summary>
        /// RMS level of the captured block, mapped to 0-100 where an RMS of 0.1 reads as full.
        /// Float and 16-bit PCM are handled; other encodings return 0.
        /// </summary>
        private static int MeasureLevel(byte[] buffer, int bytesRecorded, WaveFormat format)
        {
            if (buffer == null || bytesRecorded <= 0 || format == null)
                return 0;

            double sum = 0d;
            int samples = 0;

            if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
            {
                // Steps one 32-bit float at a time; a trailing partial sample is ignored.
                for (int i = 0; i + 4 <= bytesRecorded; i += 4)
                {
                    float s = BitConverter.ToSingle(buffer, i);
                    sum += s * s;
                    samples++;
                }
            }
            else if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
            {
                for (int i = 0; i + 2 <= bytesRecorded; i += 2)
                {
                    // Dividing by 32768 maps a 16-bit sample into the range -1 to 1, the same
                    // scale as float samples.
                    float s = BitConverter.ToInt16(buffer, i) / 32768f;
                    sum += s * s;
                    samples++;
                }
            }
            else
            {
                return 0;
            }

            if (samples <= 0)
                return 0;

            float rms = (float)Math.Sqrt(sum / samples);
            // Example: an RMS of 0.05 gives 0.5 × 100 = 50, and an RMS of 0.2 is capped at 1,
            // giving 100.
            int level = (int)Math.Round(Math.Min(1f, rms / 0.1f) * 100); // rms 0.1 ~ -20dBFS reads as full
            if (level < 0)
                level = 0;
            if (level > 100)
                level = 100;
            return level;
        }

        private NAudio.CoreAudioApi.MMDevice FindCaptureDevice(string micName)
        {
            try
            {
                if (_deviceEnumerator == null)
                    _deviceEnumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();

                // An empty name or "none" selects the default capture device for the
                // Communications role.
                if (string.IsNullOrEmpty(micName) || micName == "none")
                    return _deviceEnumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications);

                foreach (NAudio.CoreAudioApi.MMDevice device in _deviceEnumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active))
                {
                    // Matching ignores case and accepts an exact name, a device name that begins
                    // with micName, or a micName that begins with the device name. For example,
                    // "Microphone" matches "Microphone (USB)". The first active device in
                    // enumeration order wins.
                    if (device.FriendlyName.Equals(micName, StringComparison.OrdinalIgnoreCase) || device.FriendlyName.StartsWith(micName, StringComparison.OrdinalIgnoreCase) || micName.StartsWith(device.FriendlyName, StringComparison.OrdinalIgnoreCase))
                        return device;
                    // Devices that do not match are disposed here; the returned device is kept in
                    // _micDevice and disposed in CleanupCapture.
                    device.Dispose();
                }

                JSLog.Log("AudioFileRecorder microphone was not found: " + micName, JSLog.LogType.Info, JSLog.LogLevel.General);
                return null;
            }
            catch (Exception ex)
            {
                JSLog.Log("AudioFileRecorder device lookup failed: " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
                return null;
            }
        }

        private IWaveProvider BuildMixer()
        {
            // Mixes in float at the target rate and channel count. With ReadFully set, reads
            // return the full requested count and pad with silence when the inputs run dry, so the
            // WAV stays in step with wall-clock time.
            var mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(_targetFormat.SampleRate, _targetFormat.Channels))
            {
                ReadFully = true
            };

            if (_micBuffer != null)
                mixer.AddMixerInput(ToTargetFormat(_micBuffer));
            if (_loopbackBuffer != null)
                mixer.AddMixerInput(ToTargetFormat(_loopbackBuffer));

            // Converts the float mix to 16-bit PCM, which matches _targetFormat and the WAV
            // writer.
            return new SampleToWaveProvider16(mixer);
        }

        private ISampleProvider ToTargetFormat(BufferedWaveProvider buffer)
        {
            ISampleProvider sample = buffer.ToSampleProvider();
            int sourceChannels = buffer.WaveFormat.Channels;

            // Mapping one input to two outputs keeps the first two channels, for example front
            // left and right of a 5.1 stream.
            if (sourceChannels > 2)
            {
                sample = new MultiplexingSampleProvider(new[] { sample }, 2);
                sourceChannels = 2;
            }

            // Channel counts are matched before resampling, so the resampler sees the final
            // channel layout.
            if (sourceChannels == 1 && _targetFormat.Channels == 2)
                sample = new MonoToStereoSampleProvider(sample);
            else if (sourceChannels == 2 && _targetFormat.Channels == 1)
                sample = new StereoToMonoSampleProvider(sample);

            // Resamples only when the rates differ, for example a 44.1 kHz device into the 48 kHz
            // target.
            if (sample.WaveFormat.SampleRate != _targetFormat.SampleRate)
                sample = new WdlResamplingSampleProvider(sample, _targetFormat.SampleRate);

            return sample;
        }

        private void WriteCapture(BufferedWaveProvider buffer, byte[] data, int count)
        {
            if (buffer == null || count <= 0)
                return;

            lock (_mixLock)
            {
                // The number of bytes by which this block would overrun the two-second buffer.
                int overflow = buffer.BufferedBytes + count - buffer.BufferLength;
                if (overflow > 0)
                {
                    int blockAlign = Math.Max(1, buffer.WaveFormat.BlockAlign);
                    // Rounds up to whole frames so that reads stay sample-aligned: with a block
                    // align of 8, an overflow of 2843 becomes 2848.
                    overflow = ((overflow + blockAlign - 1) / blockAlign) * blockAlign;
                    // Never discards more than is buffered, rounded down to whole frames.
                    if (overflow > buffer.BufferedBytes)
                        overflow = buffer.BufferedBytes - (buffer.BufferedBytes % blockAlign);
                    if (overflow > 0)
                    {
                        byte[] discard = new byte[overflow];
                        // Reading and throwing away the oldest bytes keeps the newest audio and
                        // makes room for AddSamples.
                        buffer.Read(discard, 0, overflow);
                    }
                }

                // Drops a trailing partial frame: a count of 3843 with a block align of 8 adds
                // 3840 bytes.
                int safeCount = count - (count % Math.Max(1, buffer.WaveFormat.BlockAlign));
                if (safeCount > 0)
                    buffer.AddSamples(data, 0, safeCount);
            }
        }

        private void PullLoop()
        {
            // Stereo: 48000 × 2 × 2 = 192000 bytes per second, so frameBytes is 3840. Mono halves
            // both values.
            int bytesPerSecond = _targetFormat.SampleRate * _targetFormat.Channels * 16 / 8;
            int frameBytes = bytesPerSecond / (1000 / PullFrameMilliseconds);
            byte[] read = new byte[frameBytes];
            Stopwatch clock = Stopwatch.StartNew();
            long sampleFrames = 0;

            while (_running)
            {
                // Sample frames due by wall-clock time minus those already read. At 1000 ms, 48000
                // are due; if 47040 have been read, 960 are wanted, which is exactly one 20 ms
                // frame.
                long wantedFrames = clock.ElapsedMilliseconds * TargetSampleRate / 1000 - sampleFrames;
                int frameSamples = frameBytes / (_targetFormat.Channels * 2);
                // Waits until at least one full 20 ms frame (960 sample frames) is due, so reads
                // happen in frame-sized steps.
                if (wantedFrames < frameSamples)
                {
                    Thread.Sleep(5);
                    continue;
                }

                // Catch up in small bounded chunks if the pull thread fell behind.
                int max = (int)Math.Min(wantedFrames, frameSamples * 5) * _targetFormat.Channels * 2;
                // The buffer grows to the largest catch-up size, up to five frames: 4800 sample
                // frames, or 19200 bytes in stereo.
                if (read.Length < max)
                    read = new byte[max];
                int readCount;
                lock (_mixLock)
                {
                    // Reading under _mixLock keeps capture callbacks from changing the buffers in
                    // the middle of a mix.
                    readCount = _mixedPcm.Read(read, 0, max);
                }
                if (readCount <= 0)
                {
                    Thread.Sleep(5);
                    continue;
                }

                // The count advances even while not writing, so paused time is not later replayed
                // as a burst.
                sampleFrames += readCount / (_targetFormat.Channels * 2);
                if (_writing)
                {
                    lock (_writerLock)
                    {
                        // The writer is null once Stop has disposed it; the read data is then
                        // dropped.
                        if (_writer == null)
                            continue;
                        _writer.Write(read, 0, readCount);
                    }
                }
            }
        }

        private void Encode()
        {
            if (!File.Exists(_wavPath))
                return;

            try
            {
                // Removes the empty placeholder, or an earlier output, before encoding.
                if (File.Exists(_m4aPath))
                    File.Delete(_m4aPath);

                // Media Foundation must be started before MediaFoundationEncoder can encode AAC at
                // 192 kbps.
                MediaFoundationApi.Startup();
                using (var reader = new WaveFileReader(_wavPath))
                {
                    MediaFoundationEncoder.EncodeToAac(reader, _m4aPath, 192000);
                }
                // The WAV is deleted only after a successful encode, so a failure still leaves the
                // source for the MP3 path.
                File.Delete(_wavPath);
                OutputPath = _m4aPath;
                JSLog.Log("AudioFileRecorder encoded AAC " + _m4aPath, JSLog.LogType.Info, JSLog.LogLevel.Trace);
                return;
            }
            catch (Exception ex)
            {
                JSLog.Log("AudioFileRecorder AAC encode failed, using MP3: " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
            }

            string mp3Path = Path.ChangeExtension(_m4aPath, ".mp3");
            try
            {
                // Removes any partial .m4a left behind by the failed AAC attempt.
                try { if (File.Exists(_m4aPath)) File.Delete(_m4aPath); } catch { }
                using (var reader = new WaveFileReader(_wavPath))
                using (var writer = new LameMP3FileWriter(mp3Path, reader.WaveFormat, 128))
                {
                    // Reads about one second per pass (192000 bytes in stereo), and at least 4096
                    // bytes.
                    byte[] buffer = new byte[Math.Max(reader.WaveFormat.AverageBytesPerSecond, 4096)];
                    int read;
                    while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                        writer.Write(buffer, 0, read);
                }
                File.Delete(_wavPath);
                OutputPath = mp3Path;
                JSLog.Log("AudioFileRecorder encoded MP3 " + mp3Path, JSLog.LogType.Info, JSLog.LogLevel.Trace);
            }
            catch (Exception ex)
            {
                JSLog.Log("AudioFileRecorder MP3 encode failed: " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
                // Reports the WAV if it survived; otherwise it falls back to the .m4a path.
                OutputPath = File.Exists(_wavPath) ? _wavPath : _m4aPath;
            }
        }

        private void CleanupCapture()
        {
            // Each device is stopped before any is disposed, and every call has its own try, so
            // one failure does not skip the rest.
            try { _micCapture?.StopRecording(); } catch { }
            try { _loopbackCapture?.StopRecording(); } catch { }
            try { _micCapture?.Dispose(); } catch { }
            try { _loopbackCapture?.Dispose(); } catch { }
            try { _micDevice?.Dispose(); } catch { }
            try { _deviceEnumerator?.Dispose(); } catch { }
            _micCapture = null;
            _loopbackCapture = null;
            _micDevice = null;
            _deviceEnumerator = null;
        }

        /// <summary>
        /// Delegates to Stop, whose _stopped check makes repeat calls return early.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        private void OnLoopbackData(object sender, WaveInEventArgs args)
        {
            // Loopback blocks take the same buffered path as the microphone but are not
            // level-metered.
            WriteCapture(_loopbackBuffer, args.Buffer, args.BytesRecorded);
        }
    }
}
