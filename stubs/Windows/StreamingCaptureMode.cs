// Stand-in for Windows.Media.Capture.StreamingCaptureMode.
namespace Windows.Media.Capture
{
    public enum StreamingCaptureMode
    {
        Video = 2
    }
}
