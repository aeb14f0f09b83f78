// Stand-in for AForge.Video.DirectShow's VideoCapabilities: one capture mode a device offers.
using System.Drawing;

namespace AForge.Video.DirectShow
{
    public class VideoCapabilities
    {
        internal VideoCapabilities(int width, int height)
        {
            FrameSize = new Size(width, height);
        }

        public Size FrameSize { get; }
    }
}
