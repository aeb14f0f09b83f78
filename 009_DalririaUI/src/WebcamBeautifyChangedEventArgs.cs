/*
 * Event data for webcam beautify changes, holding an on/off flag and a float intensity passed
 * straight through.
 */
using System;

namespace Dalriria.UI
{
    public class WebcamBeautifyChangedEventArgs : EventArgs
    {
        public bool IsEnabled { get; set; }
        public float Intensity { get; set; }

        public WebcamBeautifyChangedEventArgs(bool isEnabled, float intensity)
        {
            IsEnabled = isEnabled;
            Intensity = intensity;
        }
    }
}
