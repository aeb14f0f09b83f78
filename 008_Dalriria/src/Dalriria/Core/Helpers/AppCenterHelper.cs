/*
 * Sends usage events to App Center Analytics, using each enum member's Description text as the
 * event name and attaching user and environment properties. TrackEvent resolves the name with
 * GetDescription and sends nothing when that lookup yields null. Otherwise it reads the stored
 * email and plan from UserData, adds app and OS versions, an optional State and any
 * caller-supplied pairs, then passes the result to Analytics.TrackEvent.
 */
using Microsoft.AppCenter.Analytics;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Dalriria.Core.Helpers
{
    public static partial class AppCenterHelper
    {
        /// <summary>
        /// Members assigned from ScreenRecordingActions share its numeric value, so passing
        /// CAPTURE_PAUSE is the same value as ScreenRecordingActions and is reported under that
        /// name.
        /// </summary>
        public enum TrackEventTypes
        {
            [Description("App Launched")]
            AppLaunched,
            [Description("Logged In")]
            SignedIn,
            [Description("Signed Up")]
            SignedUp,
            [Description("Onboarding")]
            Onboarding,
            [Description("List Switching")]
            ListSwitching,
            [Description("Bottom bar Actions")]
            BottomBarActions,
            [Description("Topbar Actions")]
            TopBarActions,
            [Description("User Menu Actions")]
            UserMenuActions,
            [Description("Files Dropped")]
            FilesDropped,
            [Description("Hotkeys Shortcut")]
            HotkeysShortcut,
            [Description("Screenshot Actions")]
            ScreenshotActions,
            [Description("Scrolling Screenshot Actions")]
            ScrollingScreenshotActions,
            [Description("Screen Recording Actions")]
            ScreenRecordingActions,
            [Description("Preferences")]
            Preferences,
            [Description("Free Action Used")]
            FreeActionUsed,
            [Description("Recorder Launched")]
            RecorderLaunched,
            // The recording toolboxes' names for screen recording actions.
            [Description("Screen Recording Actions")]
            CAPTURE_PAUSE = ScreenRecordingActions,
            [Description("Screen Recording Actions")]
            CAPTURE_AUDIO_STATUS = ScreenRecordingActions,
            [Description("Screen Recording Actions")]
            CAPTURE_CLICK_STATUS = ScreenRecordingActions,
            [Description("Screen Recording Actions")]
            CAPTURE_WEBCAM_STATUS = ScreenRecordingActions,
            [Description("Screen Recording Actions")]
            CAPTURE_FULLSCREEN = ScreenRecordingActions,
            [Description("Screen Recording Actions")]
            ANNOTATIONS = ScreenRecordingActions,
            [Description("Screen Recording Actions")]
            PauseRecording = ScreenRecordingActions,
            [Description("Screen Recording Actions")]
            ToggleDrawMode = ScreenRecordingActions,
        };

        /// <summary>
        /// ON and OFF equal Enabled and Disabled, while TOOLBOX and Desktop equal NA, so passing
        /// Desktop counts as NA and adds no State property.
        /// </summary>
        public enum EventState
        {
            [Description("Enabled")]
            Enabled,
            [Description("Disabled")]
            Disabled,
            [Description("")]
            NA,
            [Description("Enabled")]
            ON = Enabled,
            [Description("Disabled")]
            OFF = Disabled,
            [Description("")]
            TOOLBOX = NA,
            [Description("")]
            Desktop = NA
        }

        public static string AppSecret => "YOUR_APP_CENTER_APP_SECRET";
        public static string AppSecretRecorder => "YOUR_APP_CENTER_RECORDER_APP_SECRET";

        /// <summary>
        /// The optional state defaults to NA, which omits State, and a null data argument adds no
        /// extra properties.
        /// </summary>
        public static void TrackEvent(TrackEventTypes et, EventState es = EventState.NA, Dictionary<string, string> data = null)
        {
            var eventType = GetDescription(et);
            if(eventType != null)
            {
                // The "as string" cast gives null when the setting is absent or not a string, and
                // that null is still stored as the property value.
                var userEmail = UserData.GetUserSettingsForKey("Email") as string;
                var userType = UserData.GetUserSettingsForKey("UserType") as string;
                
                var eventData = new Dictionary<string, string>
                    {
                        { "Email",  userEmail },
                        { "Plan",  userType },
                        { "App Version", JSHelperFuncs.GetAppVersion() },
                        { "OS Version", JSHelperFuncs.GetWindowsVersion() }
                    };

                // Only Enabled and Disabled, or their ON and OFF aliases, add a State property,
                // with the value "Enabled" or "Disabled".
                if (es != EventState.NA)
                {
                    eventData.Add("State", GetDescription(es));
                }
                
                if (data != null)
                {
                    foreach (var pair in data)
                    {
                        // Dictionary.Add throws ArgumentException if a caller key repeats one
                        // already present, such as "Email", "Plan" or "State" when State was
                        // added.
                        eventData.Add(pair.Key, pair.Value);
                    }
                }

                // Fires once per call with the merged properties, for example "Preferences" with
                // Email, Plan, App Version, OS Version and State "Enabled".
                Analytics.TrackEvent(eventType, eventData);
            }
        }
    }
}
