using System;
using System.Collections.Generic;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Allows at most maxCount actions within a sliding period, and none sooner than
    /// minIntervalSeconds after the previous one.
    /// </summary>
    public class RateLimiter
    {
        private readonly int _maxCount;
        private readonly TimeSpan _minInterval;
        private readonly TimeSpan _period;
        private readonly Queue<DateTime> _times = new Queue<DateTime>();
        private readonly object _lock = new object();

        public RateLimiter(int maxCount, int minIntervalSeconds, TimeSpan period)
        {
            _maxCount = maxCount;
            _minInterval = TimeSpan.FromSeconds(minIntervalSeconds);
            _period = period;
        }

        /// <summary>
        /// True, and the action is counted, when it is allowed now.
        /// </summary>
        public bool TryAcquire()
        {
            DateTime now = DateTime.UtcNow;
            lock (_lock)
            {
                while (_times.Count > 0 && now - _times.Peek() >= _period)
                    _times.Dequeue();

                DateTime last = DateTime.MinValue;
                foreach (var time in _times)
                    last = time;

                if (_times.Count >= _maxCount || (_times.Count > 0 && now - last < _minInterval))
                    return false;

                _times.Enqueue(now);
                return true;
            }
        }
    }
}
