// Stand-in for Windows.Media.Capture.MediaStreamType.
namespace Windows.Media.Capture
{
    public enum MediaStreamType
    {
        VideoPreview = 0
    }
}
