// Stand-in for AForge.Video.DirectShow's VideoCaptureDevice (a camera opened through DirectShow).
// The one camera of this machine generates its frames: a person-like figure (head and shoulders)
// swaying in front of a moving colour gradient, at the chosen mode's size and 30 frames a second, raised
// through NewFrame from a thread of its own. A moniker of no listed device offers no modes and
// delivers no frames.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using AForge.Video;

namespace AForge.Video.DirectShow
{
    public class VideoCaptureDevice
    {
        internal const string StandInName = "Stand-in Camera";
        internal const string StandInMoniker = @"@device:pnp:\\?\stand-in#camera#0";

        private readonly string _moniker;
        private Thread _thread;
        private volatile bool _stop;

        public VideoCaptureDevice(string deviceMoniker)
        {
            _moniker = deviceMoniker;
            VideoCapabilities = deviceMoniker == StandInMoniker
                ? new[] { new VideoCapabilities(640, 480), new VideoCapabilities(1280, 720), new VideoCapabilities(1920, 1080) }
                : new VideoCapabilities[0];
        }

        public event NewFrameEventHandler NewFrame;

        public VideoCapabilities[] VideoCapabilities { get; }

        /// <summary>
        /// The mode Start uses; unset, the device's first mode.
        /// </summary>
        public VideoCapabilities VideoResolution { get; set; }

        public bool IsRunning => _thread != null && _thread.IsAlive;

        public void Start()
        {
            if (IsRunning || VideoCapabilities.Length == 0)
            {
                return;
            }
            VideoCapabilities mode = VideoResolution ?? VideoCapabilities[0];
            _stop = false;
            _thread = new Thread(() => Run(mode)) { IsBackground = true, Name = _moniker };
            _thread.Start();
        }

        /// <summary>
        /// Asks the capture thread to stop after the frame in hand; it does not wait.
        /// </summary>
        public void SignalToStop()
        {
            _stop = true;
        }

        private void Run(VideoCapabilities mode)
        {
            const int period = 1000 / 30;
            for (int index = 0; !_stop; index++)
            {
                DateTime started = DateTime.UtcNow;
                using (Bitmap frame = DrawFrame(mode.FrameSize.Width, mode.FrameSize.Height, index))
                {
                    NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                }
                int rest = period - (int)(DateTime.UtcNow - started).TotalMilliseconds;
                if (rest > 0)
                {
                    Thread.Sleep(rest);
                }
            }
        }

        private static Bitmap DrawFrame(int width, int height, int index)
        {
            var frame = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(frame))
            using (var background = new LinearGradientBrush(new Rectangle(0, 0, width, height),
                Color.FromArgb(20, 40 + index % 100, 120), Color.FromArgb(90, 20, 60 + index % 150), (index * 3) % 360f))
            using (var skin = new SolidBrush(Color.FromArgb(224, 172, 140)))
            using (var shirt = new SolidBrush(Color.FromArgb(60, 60, 70)))
            {
                g.FillRectangle(background, 0, 0, width, height);
                float centre = width / 2f + (float)Math.Sin(index / 15.0) * width / 20f;
                float head = height / 4f;
                g.FillEllipse(shirt, centre - head * 1.5f, height - head * 1.2f, head * 3f, head * 2.4f);
                g.FillEllipse(skin, centre - head / 2f, height / 2f - head * 0.8f, head, head * 1.2f);
            }
            return frame;
        }
    }
}
