/*
 * Holds per-user settings that Json.NET writes under snake_case keys: whether the desktop
 * onboarding and the no-activity popup should show, and which onboarding steps are done. The bool
 * constructor builds one of two consistent states: either a fresh user who sees everything with no
 * steps done, or a user who sees nothing with every step marked done.
 */
using System;
using Newtonsoft.Json;

namespace Dalriria.Core.Helpers {
    [Serializable]
    public class CustomUserData {
        /// <summary>
        /// for checking user should view onboard or no.
        /// </summary>
        [JsonProperty(PropertyName = "desktop_onboarding")]
        public DesktopOnboarding DesktopOnBoarding { get; set; } = new DesktopOnboarding();

        [JsonProperty(PropertyName = "show_no_activity_popup")]
        public bool ShowNoActivityPopup { get; set; }

        /// <summary>
        /// Json.NET uses a public parameterless constructor when one exists, so deserialized data
        /// starts from the inline defaults plus the JSON values rather than from either branch
        /// below.
        /// </summary>
        public CustomUserData() {}

        public CustomUserData(bool defaultShow) {
            if (defaultShow) {
                DesktopOnBoarding.ShowOnBoard = true;
                ShowNoActivityPopup = true;
                DesktopOnBoarding.StepsCompletedStatus.Screenshot = false;
                DesktopOnBoarding.StepsCompletedStatus.Screencast = false;
                DesktopOnBoarding.StepsCompletedStatus.DragAndDrop = false;
                DesktopOnBoarding.StepsCompletedStatus.ViewFilePreview = false;
                DesktopOnBoarding.StepsCompletedStatus.VisitWebDashboard = false;
                DesktopOnBoarding.StepsCompletedStatus.SetupDalriria = false;
            } else {
                DesktopOnBoarding.ShowOnBoard = false;
                ShowNoActivityPopup = false;
                DesktopOnBoarding.StepsCompletedStatus.Screenshot = true;
                DesktopOnBoarding.StepsCompletedStatus.Screencast = true;
                DesktopOnBoarding.StepsCompletedStatus.DragAndDrop = true;
                DesktopOnBoarding.StepsCompletedStatus.ViewFilePreview = true;
                DesktopOnBoarding.StepsCompletedStatus.VisitWebDashboard = true;
                DesktopOnBoarding.StepsCompletedStatus.SetupDalriria = true;
            }
        }
    }

    [Serializable]
    public class DesktopOnboarding {
        [JsonProperty(PropertyName = "show_onboard")]
        public bool ShowOnBoard { get; set; }

        [JsonProperty(PropertyName = "steps_completed_status")]
        public StepsCompletedStatus StepsCompletedStatus { get; set; } = new StepsCompletedStatus();
    }
}
