/*
 * Event data for a webcam background change: a type plus an image and a color, each an empty
 * string when not given.
 */
using System;

namespace Dalriria.UI
{
    public class WebcamBackgroundChangedEventArgs : EventArgs
    {
        public string BackgroundType { get; set; }
        public string BackgroundImage { get; set; }
        public string BackgroundColor { get; set; }

        public WebcamBackgroundChangedEventArgs(string backgroundType, string backgroundImage = "", string backgroundColor = "")
        {
            BackgroundType = backgroundType;
            BackgroundImage = backgroundImage;
            BackgroundColor = backgroundColor;
        }
    }
}
