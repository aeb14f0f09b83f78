/*
 * Lists capture devices, shows a microphone's input level, and records audio from one NAudio input
 * into a WAV file that it can then turn into an MP3. The constructor runs once for the static
 * Instance and fills Mics, using either NAudio or a parsed ffmpeg device listing. Recording runs
 * in this order: InitSourceStream, then StartRecording. FileWriterWrite appends buffers to the WAV
 * opened by InitFileWriter, which needs sourceStream to be set first. Compress then turns that WAV
 * into the MP3 path. The level meter is separate: StartWatchingMic opens its own WaveInEvent and
 * reports a percentage until StopWatchingMic.
 */
using NAudio.CoreAudioApi;
using NAudio.Lame;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    public class AudioController
    {
        /// <summary>
        /// The static constructor creates this shared instance. Building it runs LoadMics, which
        /// may start an ffmpeg process.
        /// </summary>
        public static AudioController Instance { get; }

        static AudioController()
        {
            Instance = new AudioController();
        }

        /// <summary>
        /// LoadMics fills this list. On the NAudio path, the position of each entry is its WaveIn
        /// device number, and GetMicIndex returns that position.
        /// </summary>
        public Collection<Mic> Mics { get; set; } = new Collection<Mic>();
        /// <summary>
        /// Set by InitSourceStream and cleared by Dispose. Most methods accept null, but
        /// GetAudioBufferSize and GetFFMPEGAudioInParams read its format directly and need it to be
        /// set.
        /// </summary>
        public IWaveIn sourceStream;
        public WaveFileWriter waveWriter;
        private WaveOutEvent wo;
        private readonly bool defaultInAsWasapi = false;
        private WaveInEvent waveIn;
        /// <summary>
        /// Stored by StartWatchingMic and called from GetPeakAudioMono with a level from 0 to 100.
        /// Its return value is ignored.
        /// </summary>
        private Func<int, int> _callBack;
        /// <summary>
        /// Parser state for AudioOutputHandler. It is true while lines belong to an audio device
        /// entry, and it is reset before each ffmpeg listing.
        /// </summary>
        private bool inAudioSection;

        public AudioController()
        {
            LoadMics();
        }

        /// <summary>
        /// Opens the named microphone at 44.1 kHz, 16-bit mono, with 50 ms buffers, so
        /// GetPeakAudioMono runs about 20 times a second. An unknown name opens device 0. Any
        /// failure is swallowed, and then no callback follows.
        /// </summary>
        public void StartWatchingMic(string MicName, Func<int, int> callBack)
        {
            _callBack = callBack;

            try
            {
                int deviceNumber = GetMicIndex(MicName);
                waveIn = new WaveInEvent
                {
                    DeviceNumber = deviceNumber,
                    WaveFormat = new NAudio.Wave.WaveFormat(44100, 16, 1),
                    BufferMilliseconds = 50
                };
                waveIn.DataAvailable += GetPeakAudioMono;
                waveIn.StartRecording();
            }
            catch { }
        }

        public void StopWatchingMic()
        {
            try
            {
                if (waveIn != null)
                {
                    // Detaching before StopRecording keeps a final buffer from reaching the
                    // callback after watching has stopped.
                    waveIn.DataAvailable -= GetPeakAudioMono;
                }

                waveIn?.StopRecording();
            }
            catch { }
        }

        /// <summary>
        /// Finds the largest absolute sample in the buffer and converts it to a percentage for the
        /// callback.
        /// </summary>
        private void GetPeakAudioMono(object sender, WaveInEventArgs args)
        {
            float maxSample = 32767;
            int maxPeak = 0;
            const int bytesPerSample = 2;
            // The buffer holds 16-bit samples, two bytes each, as set in StartWatchingMic. Only
            // the first BytesRecorded bytes are valid.
            for (int index = 0; index < args.BytesRecorded; index += bytesPerSample)
            {
                var value = BitConverter.ToInt16(args.Buffer, index);
                maxPeak = Math.Max(maxPeak, Math.Abs((int)value));
            }
            // The square root lifts low peaks. A peak of 8192 gives sqrt(8192/32767) ≈ 0.5, which
            // is 50, and a full-scale 32767 gives 100.
            int percentlevel = (int)(100 * Math.Sqrt(maxPeak / maxSample));
            _callBack?.Invoke(percentlevel);
        }

        /// <summary>
        /// Matches ProductName exactly. An unknown or null name falls back to index 0, the first
        /// device.
        /// </summary>
        private int GetMicIndex(string micName)
        {
            for (int i = 0; i < Mics.Count; i++)
            {
                if (Mics[i].ProductName == micName)
                {
                    return i;
                }
            }
            return 0;
        }

        public void LoadMics()
        {
            // On OS version 6.1 the ffmpeg listing is tried first, with NAudio as the fallback; on
            // other versions the order is reversed. Each loader clears Mics before filling it.
            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1)
            {
                if (!LoadMics_ffmpeg())
                {
                    LoadMics_NAudio();
                }
            }
            else
            {
                if (!LoadMics_NAudio())
                {
                    LoadMics_ffmpeg();
                }
            }
        }

        /// <summary>
        /// Runs ffmpeg's DirectShow device listing and lets AudioOutputHandler build Mics from the
        /// output lines. It returns true whenever nothing throws, even when no audio device was
        /// found, and in that case LoadMics skips its fallback.
        /// </summary>
        internal bool LoadMics_ffmpeg()
        {
            try
            {
                inAudioSection = false;

                Mics.Clear();

                Process audioDevicesProcess = new Process()
                {
                    StartInfo =
                    {
                        FileName = FilesHelper.GetFFMPEGFileName(),
                        Arguments = @"-list_devices true -f dshow -i dummy",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };

                // UTF-8 decoding keeps non-ASCII device names intact in the parsed names.
                audioDevicesProcess.StartInfo.StandardOutputEncoding = Encoding.UTF8;
                audioDevicesProcess.StartInfo.StandardErrorEncoding = Encoding.UTF8;

                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                {
                    // ffmpeg writes its log, including this listing, to stderr. Stdout goes to the
                    // same parser.
                    audioDevicesProcess.OutputDataReceived += AudioOutputHandler;
                    audioDevicesProcess.ErrorDataReceived += AudioOutputHandler;

                    audioDevicesProcess.Start();
                    audioDevicesProcess.BeginOutputReadLine();
                    audioDevicesProcess.BeginErrorReadLine();

                    // Waits at most 1000 ms for ffmpeg to exit. The method returns true whether or
                    // not ffmpeg exited in that time.
                    int timeout = 1000;
                    if (audioDevicesProcess.WaitForExit(timeout))
                    {
                        if (outputWaitHandle.WaitOne(timeout))
                        {
                            errorWaitHandle.WaitOne(timeout);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                JSLog.Log(ex.ToString(), JSLog.LogType.Exception, JSLog.LogLevel.Trace);
                return false;
            }
        }

        /// <summary>
        /// Parses one output line. A line containing "(audio)" opens an audio entry, and while the
        /// entry is open each quoted string becomes a new Mic. An "Alternative name" line sets that
        /// Mic's ProductId and closes the entry. For example, a line "USB Mic" (audio) adds a Mic
        /// named USB Mic, and the alternative-name line that follows gives it an id. Lines before
        /// any "(audio)" line are ignored.
        /// </summary>
        private void AudioOutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            try
            {
                Console.WriteLine(outLine.Data);
                // A null line marks the end of a stream.
                if (outLine.Data == null) return;
                if (outLine.Data.Contains("(audio)"))
                {
                    inAudioSection = true;
                }
                if (inAudioSection)
                {
                    MatchCollection Matches_altName = Regex.Matches(outLine.Data, "Alternative name \\\"(.*?)\\\"");
                    if (Matches_altName.Count > 0)
                    {
                        foreach (Match m in Matches_altName)
                        {
                            if (m.Value.Length > 0 && m.Groups.Count > 1)
                            {
                                // Attaches the id to the most recently added Mic. If no Mic was
                                // added yet, the index is -1; the resulting exception is logged by
                                // the catch.
                                Mics[Mics.Count - 1].ProductId = m.Groups[1].Value;
                            }
                        }
                        inAudioSection = false;
                    }
                    else
                    {
                        MatchCollection Matches = Regex.Matches(outLine.Data, "\\\"(.*?)\\\"");
                        foreach (Match m in Matches)
                        {
                            this.Mics.Add(new Mic
                            {
                                ProductName = m.Groups[1].Value
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                JSLog.Log(ex.ToString(), JSLog.LogType.Exception, JSLog.LogLevel.Trace);
            }
        }

        /// <summary>
        /// Lists WaveIn devices by index. For each one, the product name is replaced by the
        /// friendly name of the first active capture endpoint that starts with it, so a WaveIn name
        /// that was cut short becomes the full endpoint name. If no endpoint matches, the WaveIn
        /// name is kept. ProductId and ProductName get the same value.
        /// </summary>
        internal bool LoadMics_NAudio()
        {
            try
            {
                Mics.Clear();
                MMDeviceEnumerator devEnum = new MMDeviceEnumerator();
                for (int deviceId = 0; deviceId < WaveIn.DeviceCount; deviceId++)
                {
                    WaveInCapabilities deviceCapabilities = WaveIn.GetCapabilities(deviceId);
                    string name = deviceCapabilities.ProductName;
                    foreach (MMDevice mmDevice in devEnum.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                    {
                        if (mmDevice.FriendlyName.StartsWith(deviceCapabilities.ProductName))
                        {
                            Console.WriteLine("Name: {0}, State: {1}", mmDevice.FriendlyName, mmDevice.State);
                            name = mmDevice.FriendlyName;
                            break;
                        }
                    }
                    Mics.Add(new Mic
                    {
                        Capabilities = deviceCapabilities,
                        ProductId = name,
                        ProductName = name
                    });
                }
                return true;
            }
            catch (Exception ex)
            {
                JSLog.Log(ex.ToString(), JSLog.LogType.Exception, JSLog.LogLevel.Trace);
                return false;
            }
        }

        /// <summary>
        /// Builds sourceStream and attaches the handlers. With no selected mic, device 0 records at
        /// 22100 Hz, 16-bit mono. With a selected mic, device 0 records at 44100 Hz, 16-bit, with
        /// that device's channel count. When no mic is selected and Mics is empty, nothing is
        /// created and sourceStream keeps whatever it held.
        /// </summary>
        public void InitSourceStream(WaveInCapabilities? selectedMic, EventHandler<WaveInEventArgs> dataAvailable, EventHandler<StoppedEventArgs> recordingStopped = null)
        {
            if (selectedMic == null)
            {
                if (defaultInAsWasapi)
                {
                    sourceStream = new WasapiLoopbackCapture();
                }
                else if (Mics.Count > 0)
                {
                    sourceStream = new WaveIn();
                    (sourceStream as WaveIn).DeviceNumber = 0;
                    sourceStream.WaveFormat = new NAudio.Wave.WaveFormat(22100, 16, 1);
                }
            }
            else
            {
                sourceStream = new WaveIn();

                if (Mics.Count > 0)
                {
                    int deviceNumber = 0;
                    (sourceStream as WaveIn).DeviceNumber = deviceNumber;
                    sourceStream.WaveFormat = new NAudio.Wave.WaveFormat(44100, WaveIn.GetCapabilities(deviceNumber).Channels);
                }
            }

            if (sourceStream != null)
            {
                sourceStream.DataAvailable += dataAvailable;
                sourceStream.RecordingStopped += recordingStopped;
            }
        }

        /// <summary>
        /// Attaches more handlers to the existing stream. Before InitSourceStream it does nothing.
        /// </summary>
        public void AddReferences(EventHandler<WaveInEventArgs> dataAvailable, EventHandler<StoppedEventArgs> recordingStopped = null)
        {
            if (sourceStream != null)
            {
                sourceStream.DataAvailable += dataAvailable;
                sourceStream.RecordingStopped += recordingStopped;
            }
        }

        /// <summary>
        /// Example: at 25 FPS with 44100 Hz, 16-bit mono, this gives 40 × 441 × 2 × 1 × 2 = 70560
        /// bytes. SampleRate/100 uses integer division.
        /// </summary>
        internal int GetAudioBufferSize(int FPS)
        {
            return (int)((1000d / FPS) * (GetWaveFormat().SampleRate / 100) * (GetWaveFormat().BitsPerSample/8) * GetWaveFormat().Channels * 2);
        }

        /// <summary>
        /// Returns false only if starting the stream throws. With no stream, it returns true
        /// without recording.
        /// </summary>
        public bool StartRecording(bool playSilence = false)
        {
            try
            {
                sourceStream?.StartRecording();
            }
            catch (Exception)
            {
                return false;
            }

            if (defaultInAsWasapi && playSilence)
            {
                var silenceProvider = new SilenceProvider(new NAudio.Wave.WaveFormat()).ToSampleProvider();
                wo = new WaveOutEvent();
                wo.Init(silenceProvider);
                wo.Play();
            }
            return true;
        }

        public NAudio.Wave.WaveFormat GetWaveFormat()
        {
            return sourceStream?.WaveFormat;
        }

        public void InitFileWriter(string filename)
        {
            if (sourceStream == null)
            {
                throw new NullReferenceException("AudioController.InitFileWriter sourceStream must be initialized first");
            }
            // Every "mp3" in the path becomes "wav", so clip.mp3 is written as clip.wav, which is
            // the name Compress later reads. The WAV takes the stream's format.
            waveWriter = new WaveFileWriter(filename.Replace("mp3", "wav"), sourceStream.WaveFormat);
        }

        /// <summary>
        /// Builds ffmpeg raw-input options from the stream format. A 16-bit stream turns "s32le"
        /// into "s16le", giving "-f s16le -acodec pcm_s16le -ar 44100 -ac 1" for 44.1 kHz mono.
        /// </summary>
        internal object GetFFMPEGAudioInParams()
        {
            string AudioType = "s32le";
            if (defaultInAsWasapi)
            {
                AudioType = AudioType.Replace("s", "f");
            }
            if (GetWaveFormat().BitsPerSample == 16)
            {
                AudioType = AudioType.Replace("32", "16");
            }
            else if (GetWaveFormat().BitsPerSample == 8)
            {
                AudioType = AudioType.Replace("32", "8");
            }
            return string.Format("-f {0} -acodec pcm_{1} -ar {2} -ac {3}", AudioType, AudioType, GetWaveFormat().SampleRate, GetWaveFormat().Channels);
        }

        /// <summary>
        /// Does nothing before InitFileWriter or after StopFileWriter. Flushing after each buffer
        /// keeps the file on disk current while recording.
        /// </summary>
        public void FileWriterWrite(byte[] buffer, int offset, int bytesRecorded)
        {
            if (waveWriter == null) return;
            waveWriter.Write(buffer, offset, bytesRecorded);
            waveWriter.Flush();
        }

        /// <summary>
        /// Detaches handlers added by InitSourceStream or AddReferences. Removing a handler that
        /// was never added has no effect.
        /// </summary>
        public void RemoveReferences(EventHandler<WaveInEventArgs> dataAvailable, EventHandler<StoppedEventArgs> recordingStopped = null)
        {
            if(sourceStream == null)
            {
                return;
            }
            sourceStream.DataAvailable -= dataAvailable;
            if (recordingStopped != null)
            {
                sourceStream.RecordingStopped -= recordingStopped;
            }
        }

        public void StopRecording(bool playSilence = false)
        {
            sourceStream?.StopRecording();
            if (defaultInAsWasapi && playSilence)
            {
                wo?.Stop();
            }
        }

        /// <summary>
        /// Releases the stream and the silence player but not waveWriter, which StopFileWriter
        /// closes. After this, InitSourceStream must run again before recording.
        /// </summary>
        public void Dispose()
        {
            sourceStream?.Dispose();
            sourceStream = null;
            wo?.Dispose();
            wo = null;
        }

        /// <summary>
        /// Disposing the writer completes the WAV file so that Compress can read it.
        /// </summary>
        public void StopFileWriter()
        {
            waveWriter?.Dispose();
            waveWriter = null;
        }

        /// <summary>
        /// Reads the WAV whose name has "mp3" swapped for "wav", and writes the MP3 bytes to
        /// filename itself. The WAV file is left in place.
        /// </summary>
        public void Compress(string filename)
        {
            File.WriteAllBytes(filename, ConvertWavToMp3(File.ReadAllBytes(filename.Replace("mp3", "wav"))));
        }

        /// <summary>
        /// Encodes a whole WAV image to a 128 kbps MP3 in memory with LAME. The writer is disposed
        /// before ToArray so that its last encoded frames are already in retMs.
        /// </summary>
        public static byte[] ConvertWavToMp3(byte[] wavFile)
        {
            using (var retMs = new MemoryStream())
            {
                using (var ms = new MemoryStream(wavFile))
                {
                    using (var rdr = new WaveFileReader(ms))
                    {
                        using (var wtr = new LameMP3FileWriter(retMs, rdr.WaveFormat, 128, null))
                        {
                            rdr.CopyTo(wtr);
                        }

                        return retMs.ToArray();
                    }
                }
            }
        }

    }
}
