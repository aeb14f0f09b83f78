// Stand-in for ScreenRecorderLib's Recorder (a screen capture device with its encoder). It records on a
// thread of its own and raises the status, completion and failure events as the real one does. Video:
// the screen area is captured at the frame rate and its frames, none while paused, are encoded by ffmpeg
// (ffmpeg.exe found as the app finds it: working folder, the app's folder, PATH; else the system's ffmpeg)
// with libx264 at the output size into the MP4 file, or as fragmented MP4 into the stream. It has no
// hardware encoder and, like a machine without one, fails when asked for hardware encoding. Slideshow:
// the screen area is captured into image files in the output folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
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

                int fps = _options.VideoEncoderOptions.Framerate;
                Process encoder = slideshow ? null : StartEncoder(source, fps);
                Task copy = _stream == null ? null : encoder.StandardOutput.BaseStream.CopyToAsync(_stream);
                if (slideshow)
                {
                    Directory.CreateDirectory(_path);
                }
                int interval = slideshow ? _options.SnapshotOptions.SnapshotsIntervalMillis : 1000 / fps;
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
                        else if (!_paused)
                        {
                            byte[] frame = Capture(source.SourceRect);
                            // Frame n shows the recorded (unpaused) time n / fps: a slow capture repeats the last frame.
                            for (; frames <= _recorded.ElapsedMilliseconds * fps / 1000; frames++)
                            {
                                encoder.StandardInput.BaseStream.Write(frame, 0, frame.Length);
                            }
                        }
                        Monitor.Wait(_lock, interval);
                    }
                }
                _recorded.Stop();

                RaiseStatus(RecorderStatus.Finishing);
                if (encoder != null)
                {
                    // The end of its input makes ffmpeg finish the video; the output stream is closed with it.
                    encoder.StandardInput.Close();
                    copy?.Wait();
                    encoder.WaitForExit();
                    _stream?.Close();
                    if (encoder.ExitCode != 0)
                    {
                        throw new IOException("Video encoding failed: ffmpeg exit code " + encoder.ExitCode);
                    }
                }
                RaiseStatus(RecorderStatus.Idle);
                OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(_path));
            }
            catch (Exception e)
            {
                Fail(e.Message);
            }
        }

        /// <summary>
        /// ffmpeg, taking raw frames of the source area on its input and encoding them with libx264 at the output
        /// size (even, as it needs) into the MP4 file, or as fragmented MP4 on its output for a stream.
        /// </summary>
        private Process StartEncoder(RecordingSourceBase source, int fps)
        {
            var area = source.SourceRect;
            int segment = _options.VideoEncoderOptions.HlsTargetSegmentSeconds;
            string args = string.Format(
                "-hide_banner -loglevel error -y -f rawvideo -pix_fmt bgr24 -s {0}x{1} -framerate {2} -i pipe:0 -vf scale={3}:{4} -c:v libx264 -pix_fmt yuv420p{5} {6}",
                area.Width, area.Height, fps, (int)(source.OutputSize?.Width ?? area.Width) & ~1, (int)(source.OutputSize?.Height ?? area.Height) & ~1,
                segment > 0 ? " -g " + segment * fps : "",
                _stream != null ? "-movflags frag_keyframe+empty_moov+default_base_moof -f mp4 pipe:1" : "\"" + _path + "\"");
            var encoder = new Process
            {
                StartInfo = new ProcessStartInfo(FindEncoder(), args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = _stream != null,
                },
            };
            encoder.Start();
            return encoder;
        }

        /// <summary>ffmpeg.exe as the app finds it (working folder, the app's folder, PATH), else the system's ffmpeg.</summary>
        private static string FindEncoder()
        {
            string appFolder = Path.GetDirectoryName(new Uri(typeof(Recorder).Assembly.CodeBase).LocalPath);
            var folders = new[] { Environment.CurrentDirectory, appFolder }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (string folder in folders)
            {
                string path = Path.Combine(folder, "ffmpeg.exe");
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return "ffmpeg";
        }

        private static Bitmap Grab(ScreenRect area)
        {
            var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(area.Left, area.Top, 0, 0, bitmap.Size);
            }
            return bitmap;
        }

        private static void SaveSnapshot(ScreenRect area, string name)
        {
            using (var bitmap = Grab(area))
            {
                bitmap.Save(name + ".jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }

        /// <summary>The area's pixels as rawvideo bgr24 rows (the bitmap's rows without their stride padding).</summary>
        private static byte[] Capture(ScreenRect area)
        {
            using (var bitmap = Grab(area))
            {
                var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, bitmap.PixelFormat);
                int row = area.Width * 3;
                var frame = new byte[row * area.Height];
                for (int y = 0; y < area.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, frame, y * row, row);
                }
                bitmap.UnlockBits(data);
                return frame;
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
    }
}
