using System;
using System.Threading;
using Dalriria.Core.Helpers;

namespace Dalriria.Core.Lib.Realtime
{
    /// <summary>
    /// Real <see cref="IRealtimeClock"/>. Each scheduled call owns its OWN
    /// <see cref="Timer"/>. Disposing the handle disposes the timer so a pending
    /// retry is severed synchronously.
    /// </summary>
    internal sealed class SystemRealtimeClock : IRealtimeClock
    {
        public DateTime UtcNow => DateTime.UtcNow;

        public IDisposable Schedule(TimeSpan delay, Action callback)
        {
            return new SystemTimerHandle(delay, callback);
        }

        private sealed class SystemTimerHandle : IDisposable
        {
            private Timer _timer;
            private int _disposed;

            public SystemTimerHandle(TimeSpan delay, Action callback)
            {
                // A negative due time other than -1 ms makes the Timer constructor throw, so clamp
                // to zero and fire as soon as possible.
                if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
                // One-shot timer: the infinite period means the callback runs at most once per
                // handle.
                _timer = new Timer(_ =>
                {
                    // CompareExchange with equal comparand and value only reads the flag
                    // atomically; a callback already queued when Dispose runs is dropped here.
                    if (Interlocked.CompareExchange(ref _disposed, 1, 1) == 1) return;
                    // Exceptions are swallowed so a throwing callback cannot escape onto a
                    // thread-pool thread and end the process.
                    try { callback(); }
                    catch { /* the state machine handles its own exceptions */ }
                }, null, delay, Timeout.InfiniteTimeSpan);
            }

            public void Dispose()
            {
                // Exchange makes Dispose idempotent: only the first caller disposes the timer,
                // later or concurrent calls return at once.
                if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
                try { _timer.Dispose(); }
                catch { }
                _timer = null;
            }
        }
    }

    /// <summary>
    /// Thread-safe wrapper over <see cref="System.Random"/> (which is not
    /// thread-safe) for backoff jitter.
    /// </summary>
    internal sealed class LockedRandom : IRealtimeRandom
    {
        private readonly Random _rng = new Random();
        private readonly object _lock = new object();

        public double NextDouble()
        {
            // The lock serialises access because concurrent calls can corrupt Random's internal
            // state and make it return zeros.
            lock (_lock) return _rng.NextDouble();
        }
    }

    /// <summary>
    /// Real <see cref="IRealtimeLog"/> backed by <c>JSLog</c>.
    /// Info logs at the general level; Debug logs at the debug level.
    /// </summary>
    internal sealed class JsRealtimeLog : IRealtimeLog
    {
        public void Info(string message)
        {
            JSLog.Log(message, JSLog.LogType.Info, JSLog.LogLevel.General);
        }

        public void Debug(string message)
        {
            JSLog.Log(message, JSLog.LogType.Info, JSLog.LogLevel.Debug);
        }
    }

    /// <summary>
    /// Reads the JWT from <see cref="UserData.GetAccessToken"/>, the workspace from
    /// <see cref="UserSettings.SelectedWorkspaceId"/>, and the push server host
    /// from <see cref="WebUrls.URL_PUSH_SERVER"/>.
    /// </summary>
    internal sealed class AppRealtimeCredentials : IRealtimeCredentials
    {
        public string GetToken()
        {
            return UserData.GetAccessToken();
        }

        public string GetWorkspaceId()
        {
            // Null is mapped to an empty string so callers never see null for the workspace.
            return UserSettings.Default.SelectedWorkspaceId ?? string.Empty;
        }

        public string GetServerUrl()
        {
            return WebUrls.URL_PUSH_SERVER;
        }
    }

    /// <summary>
    /// The production wiring bundle consumed by the channel constructor.
    /// Kept as one explicit factory return so the wiring is documented
    /// and auditable at a glance.
    /// </summary>
    internal sealed class RealtimeHost
    {
        /// <summary>The real Socket.IO transport factory (production).</summary>
        public IRealtimeSocketFactory SocketFactory { get; set; }

        /// <summary>The real clock/timer (production).</summary>
        public IRealtimeClock Clock { get; set; }

        /// <summary>The real jitter source (production).</summary>
        public IRealtimeRandom Random { get; set; }

        /// <summary>The real logger (production).</summary>
        public IRealtimeLog Log { get; set; }

        /// <summary>The real credentials store reader (production).</summary>
        public IRealtimeCredentials Credentials { get; set; }

        /// <summary>
        /// <c>true</c> when the channel should subscribe to system wake and
        /// network availability notifications.
        /// </summary>
        public bool SubscribeSystemHooks { get; set; }

        /// <summary>
        /// The exact production assembly, so no caller threads the 5 production
        /// collaborators through individually.
        /// </summary>
        public static RealtimeHost Production()
        {
            // Every call builds fresh instances, so each host gets its own clock, random source
            // and credentials reader.
            return new RealtimeHost
            {
                SocketFactory = new SocketIOClientFactory(),
                Clock = new SystemRealtimeClock(),
                Random = new LockedRandom(),
                Log = new JsRealtimeLog(),
                Credentials = new AppRealtimeCredentials(),
                SubscribeSystemHooks = true
            };
        }
    }
}
