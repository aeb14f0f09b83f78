using Dalriria.Core.Messenger;
using System.Collections.Generic;

namespace Dalriria.Core.Helpers
{
    public class JSApplicationStateHelper
    {
        public static void UpdateStateRecordingCanBePaused(bool stateValue)
        {
            UpdateAppState(stateValue, JSApplicationState.RecordingCanBePaused);
        }

        public static void UpdateStateRecordingPaused(bool stateValue)
        {
            UpdateAppState(stateValue, JSApplicationState.RecordingPaused);
        }

        public static void UpdateStateRecording(bool stateValue)
        {
            UpdateAppState(stateValue, JSApplicationState.Recording);
        }

        public static void UpdateStateRecordingStartCounter(bool stateValue)
        {
            UpdateAppState(stateValue, JSApplicationState.RecordingStartCounter);
        }

        public static void UpdateStateRecordingStarting(bool stateValue)
        {
            UpdateAppState(stateValue, JSApplicationState.RecordingStarting);
        }

        public static void UpdateStateRecordingResuming(bool stateValue)
        {
            UpdateAppState(stateValue, JSApplicationState.RecordingResuming);
        }

        public static void UpdateStateRecordingPausing(bool stateValue)
        {
            UpdateAppState(stateValue, JSApplicationState.RecordingPausing);
        }

        public static void UpdateStateRecordingFullscreen(bool stateValue)
        {
            UpdateAppState(stateValue, JSApplicationState.RecordingFullscreen);
        }

        /// <summary>
        /// Listeners read the payload by the keys "AppStateValue" and "AppStateEnum", so these
        /// names must stay in step with the receiving side.
        /// </summary>
        public static void UpdateAppState(bool stateValue, JSApplicationState state)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UpdateApplicationState,
                new Dictionary<string, object>
                {
                    { "AppStateValue", stateValue },
                    { "AppStateEnum", state }
                }));
        }

        public static void UpdateAppStates(List<KeyValuePair<object, bool>> states)
        {
            // Sends the list itself as the payload, under a different message name from the
            // single-state update.
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UpdateApplicationStates, states));
        }

    }
}
