/*
 * Checks two pieces of tray behaviour that need no server. WindowPositioning.GetWindowPosition
 * places a 360×560 window on a 1920×1080 screen for bottom, left and top taskbars, and
 * TrayAnimator swaps a NotifyIcon's icon while it animates. The static constructor sets the KDE
 * session before the animation test creates its NotifyIcon, which is the first WinForms call.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Dalriria.CustomNotifyIcon;
using Dalriria.UI.Helpers;
using Xunit;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Dalriria.Tests
{
    /// <summary>The tray icon's animation and where the main window opens beside the taskbar.</summary>
    public class TrayTests
    {
        private static readonly Rect Screen = new Rect(0, 0, 1920, 1080);
        private static readonly Size Window = new Size(360, 560);

        static TrayTests()
        {
            TestFolders.UseKdeSession();
        }

        [Fact]
        public void MainWindowOpensAgainstTheTaskBarBesideTheIcon()
        {
            var bottom = new WindowPositioning.TaskBarInfo { Alignment = WindowPositioning.TaskBarAlignment.bottom, Position = new Rect(0, 1040, 1920, 40) };
            // The icon's centre x is 992 + 8 = 1000, and the window is centred on it: 1000 - 360 /
            // 2 = 820. Its bottom sits on the taskbar's top edge: 1040 - 560 = 480.
            Assert.Equal(new Point(1000 - 180, 1040 - 560), WindowPositioning.GetWindowPosition(bottom, new Rect(992, 1052, 16, 16), Window, Screen));
            // Near the screen's edge the window stays on the screen; without an icon it goes to the tray end.
            Assert.Equal(new Point(1920 - 360, 480), WindowPositioning.GetWindowPosition(bottom, new Rect(1900, 1052, 16, 16), Window, Screen));
            Assert.Equal(new Point(1920 - 360, 480), WindowPositioning.GetWindowPosition(bottom, Rect.Empty, Window, Screen));

            var left = new WindowPositioning.TaskBarInfo { Alignment = WindowPositioning.TaskBarAlignment.Left, Position = new Rect(0, 0, 60, 1080) };
            // The window's left edge meets the 60 px taskbar. Centring on the icon's y of 1008
            // would reach 1008 + 280 = 1288, past 1080, so the expected y is 1080 - 560 = 520, at
            // the screen's bottom.
            Assert.Equal(new Point(60, 1080 - 560), WindowPositioning.GetWindowPosition(left, new Rect(20, 1000, 16, 16), Window, Screen));

            var top = new WindowPositioning.TaskBarInfo { Alignment = WindowPositioning.TaskBarAlignment.Top, Position = new Rect(0, 0, 1920, 40) };
            // Centring on x 18 would give -162, so the expected x is 0. The y of 40 is just below
            // the taskbar.
            Assert.Equal(new Point(0, 40), WindowPositioning.GetWindowPosition(top, new Rect(10, 10, 16, 16), Window, Screen));
        }

        [Fact]
        public void UploadAnimationRunsItsFramesAndEndsOnTheIconBeforeOrTheTick()
        {
            Icon before = SystemIcons.Application;
            using (var notifyIcon = new NotifyIcon { Icon = before })
            using (var animator = new TrayAnimator(notifyIcon, false))
            {
                // Start changes the icon at once, and WaitFor then proves that a later frame
                // replaces the first one. Stop puts the original icon back.
                animator.Start();
                Icon first = notifyIcon.Icon;
                Assert.NotSame(before, first);
                TestFolders.WaitFor(() => notifyIcon.Icon != first);
                animator.Stop();
                Assert.Same(before, notifyIcon.Icon);

                animator.Start();
                // After ShowComplete the icon is a finished mark, and Stop leaves it in place
                // rather than restoring the original.
                animator.ShowComplete();
                Icon done = notifyIcon.Icon;
                Assert.NotSame(before, done);
                animator.Stop();
                Assert.Same(done, notifyIcon.Icon);
            }
        }
    }
}
