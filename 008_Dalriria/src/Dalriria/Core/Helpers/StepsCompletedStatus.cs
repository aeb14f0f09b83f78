using System;
using Newtonsoft.Json;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Which onboarding steps the user has done. The PropertyName values are the stored JSON
    /// format that JSOnBoardController reads.
    /// </summary>
    [Serializable]
    public class StepsCompletedStatus
    {
        [JsonProperty(PropertyName = "screenshot")]
        public bool Screenshot { get; set; }

        [JsonProperty(PropertyName = "screencast")]
        public bool Screencast { get; set; }

        [JsonProperty(PropertyName = "drag_and_drop")]
        public bool DragAndDrop { get; set; }

        [JsonProperty(PropertyName = "view_file_preview")]
        public bool ViewFilePreview { get; set; }

        [JsonProperty(PropertyName = "visit_web_dashboard")]
        public bool VisitWebDashboard { get; set; }

        [JsonProperty(PropertyName = "setup_dalriria")]
        public bool SetupDalriria { get; set; }
    }
}
