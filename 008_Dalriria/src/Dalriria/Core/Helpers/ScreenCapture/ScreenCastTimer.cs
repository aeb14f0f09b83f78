/*
 * Drives a recording clock. A Stopwatch measures time, and a one-second DispatcherTimer reports it
 * through OnTimerTicked: elapsed time when counting up, or time left before maxValue seconds when
 * counting down. Set must come before Start, since it loads the limits and resets the stopwatch.
 * Once elapsed time reaches maxValue, OnTimerFinished is raised on that tick and on every later
 * one until Stop.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    /// <summary>
    /// Carries the time shown to the user: elapsed time when counting up, remaining time when
    /// counting down.
    /// </summary>
    public class TimerEventArgs : EventArgs
    {
        public TimeSpan TimeSpan { get; private set; }

        public TimerEventArgs(TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
        }
    }

    public class ScreenCastTimer
    {
        public delegate void TimerFinishedHandler(object sender, EventArgs e);
        public event TimerFinishedHandler OnTimerFinished;

        public delegate void TimerTickedHandler(object sender, TimerEventArgs e);
        public event TimerTickedHandler OnTimerTicked;

        private DispatcherTimer displayTimer;
        private Stopwatch stopwatch;
        private TimeSpan maxTimeSpan;
        private long maxValue;
        private int atleastSecsCapture;

        private bool countUp;
        public ScreenCastTimer()
        {
            stopwatch = new Stopwatch();
            // Ticks run on the application's dispatcher when one exists, otherwise on the
            // dispatcher of the thread that constructs the timer.
            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            displayTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher);
            displayTimer.Tick += DisplayTimerTick;
            displayTimer.Interval = TimeSpan.FromSeconds(1);
        }

        /// <summary>
        /// atleastSecsCapture is the minimum recording length that InTime checks. Stopwatch.Reset
        /// also stops the stopwatch, so Start must follow.
        /// </summary>
        public void Set(bool countUp, long maxValue, int atleastSecsCapture = 1)
        {
            this.atleastSecsCapture = atleastSecsCapture;
            this.countUp = countUp;
            this.maxValue = maxValue;
            maxTimeSpan = TimeSpan.FromSeconds(maxValue);

            stopwatch.Reset();
        }

        private TimeSpan GetCurrentDisplayTime()
        {
            var elapsed = stopwatch.Elapsed;
            if (countUp)
            {
                return elapsed;
            }
            else
            {
                // Clamped so the countdown never goes negative: with maxValue 60 and 75 s elapsed,
                // it shows zero.
                var countDown = maxTimeSpan - elapsed;
                return countDown > TimeSpan.Zero ? countDown : TimeSpan.Zero;
            }
        }

        private TimeSpan GetElapsedTime()
        {
            return stopwatch.Elapsed;
        }

        private void DisplayTimerTick(object sender, EventArgs e)
        {
            var timeSpan = GetCurrentDisplayTime();
            var elapsed = GetElapsedTime();
            OnTimerTicked?.Invoke(this, new TimerEventArgs(timeSpan));
            // The limit is checked against elapsed time in both modes, so counting up also
            // finishes at maxValue seconds.
            if (elapsed.TotalSeconds >= maxValue)
            {
                OnTimerFinished?.Invoke(this, null);
            }
        }

        public void Start()
        {
            stopwatch.Start();
            displayTimer.Start();
        }

        /// <summary>
        /// Stopping pauses without resetting, so a later Start continues from the time already
        /// measured.
        /// </summary>
        public void Stop()
        {
            stopwatch.Stop();
            displayTimer.Stop();
        }

        public void StopAndTrigger()
        {
            this.Stop();
            OnTimerFinished?.Invoke(this, null);
        }

        public bool IsEnabled()
        {
            return displayTimer.IsEnabled;
        }

        public bool InTime()
        {
            return GetElapsedTime().TotalSeconds >= atleastSecsCapture;
        }

        public int GetMaxSeconds()
        {
            // Convert.ToInt32 throws OverflowException for a maxValue outside the int range.
            return Convert.ToInt32(maxValue);
        }

        public TimeSpan GetTimeSpan()
        {
            return GetCurrentDisplayTime();
        }
    }
}
