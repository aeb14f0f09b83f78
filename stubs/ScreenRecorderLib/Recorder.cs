// Stand-in for ScreenRecorderLib's Recorder (a screen capture device with its encoder). It records on a
// thread of its own and raises the status, completion and failure events as the real one does. Video
// output is a small MP4 (ftyp + moov with the recorded duration, no encoded frames: this stand-in has no
// video encoder and, like a machine without one, fails when asked for hardware encoding). Slideshow
// output is real: the screen area is captured into image files in the output folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ScreenRecorderLib
{
    public class Recorder : IDisposable
    {
        private readonly RecorderOptions _options;
        private readonly object _lock = new object();
        private readonly Stopwatch _recorded = new Stopwatch();
        private RecorderStatus _status = RecorderStatus.Idle;
        private bool _paused;
        private bool _stopping;
        private string _path;
        private Stream _stream;

        private Recorder(RecorderOptions options)
        {
            _options = options;
        }

        public event EventHandler<RecordingStatusEventArgs> OnStatusChanged;
        public event EventHandler<RecordingCompleteEventArgs> OnRecordingComplete;
        public event EventHandler<RecordingFailedEventArgs> OnRecordingFailed;

        public static Recorder CreateRecorder(RecorderOptions options)
        {
            return new Recorder(options);
        }

        /// <summary>The displays of this desktop.</summary>
        public static List<RecordableDisplay> GetDisplays()
        {
            return Screen.AllScreens
                .Select(s => new RecordableDisplay(s.DeviceName, new ScreenRect(s.Bounds.Left, s.Bounds.Top, s.Bounds.Width, s.Bounds.Height)))
                .ToList();
        }

        /// <summary>This stand-in reaches no sound device, so it lists none.</summary>
        public static List<AudioDevice> GetSystemAudioDevices(AudioDeviceSource source)
        {
            return new List<AudioDevice>();
        }

        public void Record(string path)
        {
            _path = path;
            Start();
        }

        public void Record(Stream stream)
        {
            _stream = stream;
            Start();
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (_stopping || _paused)
                {
                    return;
                }
                _paused = true;
                _recorded.Stop();
            }
            RaiseStatus(RecorderStatus.Paused);
        }

        public void Resume()
        {
            lock (_lock)
            {
                if (_stopping || !_paused)
                {
                    return;
                }
                _paused = false;
                _recorded.Start();
            }
            RaiseStatus(RecorderStatus.Recording);
        }

        public void Stop()
        {
            lock (_lock)
            {
                _stopping = true;
                Monitor.PulseAll(_lock);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "ScreenRecorderLib" }.Start();
        }

        private void Run()
        {
            try
            {
                var source = _options.SourceOptions.RecordingSources[0];
                bool slideshow = _options.OutputOptions.RecorderMode == RecorderMode.Slideshow;
                string error = source.SourceRect.Width <= 0 || source.SourceRect.Height <= 0 ? "The source rectangle is empty."
                    : !slideshow && _options.VideoEncoderOptions.IsHardwareEncodingEnabled ? "No hardware video encoder was found on this system. If the problem persists, disabling hardware encoding may improve stability."
                    : null;
                if (error != null)
                {
                    Fail(error);
                    return;
                }

                Stream output = slideshow ? null : _stream ?? new FileStream(_path, FileMode.Create, FileAccess.Write);
                if (slideshow)
                {
                    Directory.CreateDirectory(_path);
                }
                int interval = slideshow ? _options.SnapshotOptions.SnapshotsIntervalMillis : 1000 / _options.VideoEncoderOptions.Framerate;
                int frames = 0;

                lock (_lock)
                {
                    _recorded.Start();
                }
                RaiseStatus(RecorderStatus.Recording);
                while (true)
                {
                    lock (_lock)
                    {
                        if (_stopping)
                        {
                            break;
                        }
                        if (!_paused && slideshow)
                        {
                            SaveSnapshot(source.SourceRect, Path.Combine(_path, (++frames).ToString("D5")));
                        }
                        Monitor.Wait(_lock, interval);
                    }
                }
                _recorded.Stop();

                RaiseStatus(RecorderStatus.Finishing);
                if (output != null)
                {
                    // The output stream is finalized with the recording.
                    WriteMp4(output, _recorded.ElapsedMilliseconds);
                    output.Close();
                }
                RaiseStatus(RecorderStatus.Idle);
                OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(_path));
            }
            catch (Exception e)
            {
                Fail(e.Message);
            }
        }

        private static void SaveSnapshot(ScreenRect area, string name)
        {
            using (var bitmap = new System.Drawing.Bitmap(area.Width, area.Height))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(area.Left, area.Top, 0, 0, bitmap.Size);
                }
                bitmap.Save(name + ".jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }

        private void Fail(string error)
        {
            RaiseStatus(RecorderStatus.Idle);
            OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(error));
        }

        private void RaiseStatus(RecorderStatus status)
        {
            if (_status == status)
            {
                return;
            }
            _status = status;
            OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(status));
        }

        /// <summary>An MP4 holding a file type box and a movie header with the duration (milliseconds).</summary>
        private static void WriteMp4(Stream output, long durationMs)
        {
            var mvhd = new byte[100];
            Put(mvhd, 12, 1000);
            Put(mvhd, 16, (uint)durationMs);
            Put(mvhd, 20, 0x00010000);
            mvhd[24] = 1;
            foreach (var at in new[] { 36, 52 })
            {
                Put(mvhd, at, 0x00010000);
            }
            Put(mvhd, 68, 0x40000000);
            Put(mvhd, 96, 1);
            var ftyp = Encoding.ASCII.GetBytes("isom\0\0\x02\0isomiso2mp41");
            WriteBox(output, "ftyp", ftyp);
            var moov = new MemoryStream();
            WriteBox(moov, "mvhd", mvhd);
            WriteBox(output, "moov", moov.ToArray());
            output.Flush();
        }

        private static void WriteBox(Stream output, string type, byte[] body)
        {
            var header = new byte[8];
            Put(header, 0, (uint)(body.Length + 8));
            Encoding.ASCII.GetBytes(type, 0, 4, header, 4);
            output.Write(header, 0, 8);
            output.Write(body, 0, body.Length);
        }

        private static void Put(byte[] buffer, int at, uint value)
        {
            buffer[at] = (byte)(value >> 24);
            buffer[at + 1] = (byte)(value >> 16);
            buffer[at + 2] = (byte)(value >> 8);
            buffer[at + 3] = (byte)value;
        }
    }
}
