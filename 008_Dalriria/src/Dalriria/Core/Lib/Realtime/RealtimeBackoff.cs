using System;

namespace Dalriria.Core.Lib.Realtime
{
    /// <summary>
    /// Full-jitter exponential backoff: a random delay in [0, window) where the
    /// window doubles per attempt starting at 2 seconds, capped at the given ceiling.
    /// </summary>
    internal static class RealtimeBackoff
    {
        public static TimeSpan Delay(int attempt, double capSeconds, IRealtimeRandom rng, double firstWindowOverride = 0d)
        {
            // Attempts below one are treated as the first attempt, so the window is never under 2
            // seconds by way of a negative exponent.
            if (attempt < 1) attempt = 1;
            if (capSeconds < 0d) capSeconds = 0d;
            if (rng == null) throw new ArgumentNullException("rng");

            // The override applies only to the first attempt and is not capped; for example
            // attempt 4 with cap 60 gives min(60, 16) = 16 s, attempt 7 gives min(60, 128) = 60 s.
            double window = (attempt == 1 && firstWindowOverride > 0d)
                ? firstWindowOverride
                : Math.Min(capSeconds, 2d * Math.Pow(2d, attempt - 1));

            // NextDouble is in [0, 1), so the delay can be zero but never reaches the window.
            return TimeSpan.FromSeconds(rng.NextDouble() * window);
        }
    }
}
