// Stand-in for AForge.Video's NewFrameEventArgs and NewFrameEventHandler: the frame a video source
// hands to its NewFrame handlers. The source owns the frame and disposes it once the handlers return.
using System;
using System.Drawing;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        /// <summary>
        /// The new frame; a handler that keeps it past the event clones it.
        /// </summary>
        public Bitmap Frame { get; }
    }
}
