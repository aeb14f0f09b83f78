/*
 * Holds fixed tunables for the realtime channel: backoff windows and ceilings in seconds, retry
 * counts, queue and batch limits, token length bounds, wire event and reason names, disconnect
 * reason strings, room and state labels, and timeouts. The TimeSpan values are static readonly
 * rather than const because a C# const cannot hold a TimeSpan.
 */
using System;

namespace Dalriria.Core.Lib.Realtime
{
    /// <summary>Tunables, event names and protocol strings for the realtime channel.</summary>
    internal static class RealtimeConstants
    {
        /// <summary>
        /// If passed as the cap to RealtimeBackoff.Delay, the doubling window runs 2, 4, 8, 16, 32
        /// seconds, then attempt 6 would give 64 and is clamped to 60.
        /// </summary>
        public const double BackoffCapSeconds = 60d;
        public const double AuthUnavailableCeilingSeconds = 300d;
        public const double FirstRetryWindowSeconds = 2d;
        public const double UnexpectedDropFirstWindowSeconds = 10d;
        public const double WakeJitterSeconds = 30d;

        public const int AuthUnavailableCeilingAfter = 5;
        public const int UnknownReasonMaxRetries = 3;
        public const int QueueMax = 100;
        public const int MaxBatchItems = 1000;
        /// <summary>
        /// 921600 bytes is 900 × 1024, that is 900 KiB.
        /// </summary>
        public const int MaxBatchBytes = 921600;
        public const int TokenMinLength = 6;
        public const int TokenMaxLength = 64;
        public const int AckErrorLogChars = 300;

        public const string EventAuthentication = "authentication";
        public const string EventJoin = "join";
        public const string EventItemsUpdated = "items_updated";
        public const string EventPreviewsUpdated = "previews_updated";
        public const string EventUserUpdate = "user_update";
        public const string EventNotification = "notification";

        public const string ReasonInvalidToken = "invalid_token";
        public const string ReasonAuthUnavailable = "auth_unavailable";

        public const string DisconnectIoServer = "io server disconnect";
        public const string DisconnectTransportClose = "transport close";
        public const string DisconnectPingTimeout = "ping timeout";

        public const string RoomFolder = "folder";
        public const string ParentDesktopUpload = "desktop_upload";
        public const string ParentRoot = "root";
        public const string StateUploading = "uploading";

        public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20d);
        public static readonly TimeSpan AuthTimeout = TimeSpan.FromSeconds(25d);
        public static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(15d);
        public static readonly TimeSpan StabilityWindow = TimeSpan.FromSeconds(45d);
        public static readonly TimeSpan NetworkLossGrace = TimeSpan.FromSeconds(2d);
        public static readonly TimeSpan QueueTtl = TimeSpan.FromSeconds(60d);
        public static readonly TimeSpan ProgressThrottle = TimeSpan.FromSeconds(1d);
        /// <summary>
        /// RealtimeIncomingFilter drops a repeat key seen under 2 seconds ago; an entry exactly 2
        /// seconds old is purged and counted as new.
        /// </summary>
        public static readonly TimeSpan DedupWindow = TimeSpan.FromSeconds(2d);
        public static readonly TimeSpan MetricsLogInterval = TimeSpan.FromSeconds(60d);
    }
}
