using System.Drawing;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// A piece of sensitive text OCRHelper found on an image: what it is and where, in the
    /// image's pixels.
    /// </summary>
    public class OCRInfo
    {
        public InfoType Type { get; set; }

        public Rectangle Coordinates { get; set; }
    }
}
