using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Timer = System.Timers.Timer;

namespace Dalriria.CustomNotifyIcon
{
    /// <summary>
    /// The tray icon's upload animation: an arrow rising through the icon, frame after frame,
    /// and a tick when the upload is done. White on a dark taskbar, black on a light one.
    /// </summary>
    public class TrayAnimator : IDisposable
    {
        public const int FrameCount = 8;
        private const int IconSize = 32;
        private const int FrameMilliseconds = 120;

        private readonly NotifyIcon _notifyIcon;
        private readonly Icon[] _frames;
        private readonly Icon _completeIcon;
        private readonly Timer _timer;
        private readonly object _lock = new object();
        private Icon _iconBefore;
        private int _frame;
        private bool _running;

        public TrayAnimator(NotifyIcon notifyIcon, bool isLightTheme)
        {
            _notifyIcon = notifyIcon;
            Color colour = isLightTheme ? Color.Black : Color.White;
            _frames = new Icon[FrameCount];
            for (int i = 0; i < FrameCount; i++)
            {
                _frames[i] = DrawIcon(g => DrawArrow(g, colour, i));
            }
            _completeIcon = DrawIcon(g => DrawTick(g, colour));
            _timer = new Timer(FrameMilliseconds);
            _timer.Elapsed += (s, e) => NextFrame();
        }

        /// <summary>
        /// Starts the arrow; the icon shown before comes back on Stop. Does nothing while running.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_running)
                {
                    return;
                }
                _running = true;
                _iconBefore = _notifyIcon.Icon;
                _frame = 0;
                _notifyIcon.Icon = _frames[0];
                _timer.Start();
            }
        }

        /// <summary>
        /// Stops the arrow and puts back the icon from before Start. The done tick, once shown,
        /// stays until someone sets another icon.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!_running)
                {
                    return;
                }
                _running = false;
                _timer.Stop();
                _notifyIcon.Icon = _iconBefore;
            }
        }

        /// <summary>
        /// Ends the arrow and shows the done tick.
        /// </summary>
        public void ShowComplete()
        {
            lock (_lock)
            {
                _running = false;
                _timer.Stop();
                _notifyIcon.Icon = _completeIcon;
            }
        }

        private void NextFrame()
        {
            lock (_lock)
            {
                if (!_running)
                {
                    return;
                }
                _frame = (_frame + 1) % FrameCount;
                _notifyIcon.Icon = _frames[_frame];
            }
        }

        private static Icon DrawIcon(Action<Graphics> draw)
        {
            using (var bitmap = new Bitmap(IconSize, IconSize))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    draw(g);
                }
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }

        /// <summary>
        /// Frame n draws the arrow n eighths of the icon higher; what leaves the top comes back in
        /// at the bottom, so the frames loop without a jump.
        /// </summary>
        private static void DrawArrow(Graphics g, Color colour, int frame)
        {
            int rise = frame * IconSize / FrameCount;
            using (var brush = new SolidBrush(colour))
            {
                foreach (int top in new[] { 4 - rise, 4 - rise + IconSize })
                {
                    g.FillPolygon(brush, new[] { new Point(16, top), new Point(26, top + 11), new Point(6, top + 11) });
                    g.FillRectangle(brush, 12, top + 11, 8, 13);
                }
            }
        }

        private static void DrawTick(Graphics g, Color colour)
        {
            using (var pen = new Pen(colour, 4))
            {
                g.DrawLines(pen, new[] { new Point(5, 17), new Point(13, 25), new Point(27, 8) });
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _running = false;
                _timer.Dispose();
            }
        }
    }
}
