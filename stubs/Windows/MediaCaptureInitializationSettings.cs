// Stand-in for Windows.Media.Capture.MediaCaptureInitializationSettings.
namespace Windows.Media.Capture
{
    public class MediaCaptureInitializationSettings
    {
        public string VideoDeviceId { get; set; } = "";

        public StreamingCaptureMode StreamingCaptureMode { get; set; }
    }
}
