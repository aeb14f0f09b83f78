using System;
using System.Collections.Generic;
using Sentry;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Crash and usage reporting through Sentry. The DSN comes from the SENTRY_DSN environment
    /// variable; without one the SDK stays off and nothing is sent.
    /// </summary>
    public static class SentryHelper
    {
        public enum TrackEventTypes
        {
            Auth,
            ANNOTATIONS,
            ButtonClick,
            CAPTURE_AUDIO_STATUS,
            CAPTURE_CLICK_STATUS,
            CAPTURE_FULLSCREEN,
            CAPTURE_PAUSE,
            CAPTURE_WEBCAM_STATUS,
            CapturedScreen,
            CONTROLS,
            FilesDropped,
            LinkClick,
            List,
            Menu,
            PauseRecording,
            ShowControl,
            SystemAction,
            ToggleDrawMode,
            Tool,
            ToolUsed,
            Tour,
            UIRefresh,
            UNHANDLED_EXCEPTION,
            UserAdded
        }

        public enum EventState
        {
            NA,
            Desktop,
            Start,
            Started,
            Ended,
            Finished,
            Success,
            Error,
            Low,
            ON,
            OFF,
            SCREENCAST,
            TOOLBOX,
            Tapped,
            Unique
        }

        /// <summary>
        /// Starts the SDK; disposing the result flushes and stops it.
        /// </summary>
        public static IDisposable InitializeSentry()
        {
            return SentrySdk.Init(options =>
            {
                options.Dsn = Environment.GetEnvironmentVariable("SENTRY_DSN") ?? "";
                options.Release = JSHelperFuncs.GetAppVersion();
                options.AutoSessionTracking = true;
            });
        }

        /// <summary>
        /// Records what the user did as a breadcrumb, sent with the next crash report.
        /// </summary>
        public static void TrackEvent(TrackEventTypes eventType, EventState eventState, Dictionary<string, string> eventData = null)
        {
            SentrySdk.AddBreadcrumb(eventType.ToString(), eventState.ToString(), "user", eventData);
        }

        public static void TrackException(Exception exception)
        {
            if (exception == null)
                return;
            JSLog.Log("Unhandled: " + exception, JSLog.LogType.Exception, JSLog.LogLevel.Critical);
            SentrySdk.CaptureException(exception);
        }
    }
}
