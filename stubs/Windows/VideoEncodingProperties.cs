// Stand-in for Windows.Media.MediaProperties.VideoEncodingProperties: a video stream's format.
namespace Windows.Media.MediaProperties
{
    public class VideoEncodingProperties : IMediaEncodingProperties
    {
        public uint Width { get; set; }

        public uint Height { get; set; }
    }
}
