using System;
using System.Collections.Generic;

namespace Dalriria.Core.Lib.Realtime
{
    /// <summary>
    /// Short-lived incoming-update dedup filter.
    /// Drop an item only when an item with the SAME
    /// <c>(code, state, action, progress)</c> was received within the last
    /// <see cref="RealtimeConstants.DedupWindow"/>.
    /// </summary>
    internal sealed class RealtimeIncomingFilter
    {
        /// <summary>
        /// Maps each key to the time it was last accepted; a dropped duplicate does not refresh its
        /// time.
        /// </summary>
        private readonly Dictionary<string, DateTime> _seen = new Dictionary<string, DateTime>();

        /// <summary>
        /// Returns <c>true</c> if the item should be processed (not a duplicate in
        /// the window) and records/refreshes its key; <c>false</c> if it should be
        /// skipped.
        /// </summary>
        public bool ShouldProcess(string code, string state, string action, string progress, DateTime nowUtc)
        {
            // The key includes progress so progress frames are never collapsed
            // by this filter.
            string key = code + "|" + state + "|" + action + "|" + progress;

            // Purging on every call keeps the dictionary bounded to keys seen within the window,
            // at a cost linear in its size.
            Purge(nowUtc);

            DateTime firstSeen;
            if (_seen.TryGetValue(key, out firstSeen))
            {
                // Purge already removed entries at or past the window, so this check only repeats
                // the same bound.
                if (nowUtc - firstSeen < RealtimeConstants.DedupWindow)
                {
                    return false; // duplicate within window — skip
                }
            }

            // Accepted keys restart their window here, so an update repeated every 3 s with a 2 s
            // window is always processed.
            _seen[key] = nowUtc;
            return true;
        }

        private void Purge(DateTime nowUtc)
        {
            if (_seen.Count == 0) return;

            // Expired keys are gathered first because removing from a Dictionary while enumerating
            // it throws.
            List<string> expired = new List<string>();
            foreach (KeyValuePair<string, DateTime> kv in _seen)
            {
                if (nowUtc - kv.Value >= RealtimeConstants.DedupWindow)
                {
                    expired.Add(kv.Key);
                }
            }
            for (int i = 0; i < expired.Count; i++)
            {
                _seen.Remove(expired[i]);
            }
        }
    }
}
