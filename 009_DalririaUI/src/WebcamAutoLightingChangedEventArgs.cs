/*
 * Event data carrying whether webcam auto lighting is on.
 */
using System;

namespace Dalriria.UI
{
    public class WebcamAutoLightingChangedEventArgs : EventArgs
    {
        public bool IsEnabled { get; set; }

        public WebcamAutoLightingChangedEventArgs(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }
    }
}
