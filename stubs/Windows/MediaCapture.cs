// Stand-in for Windows.Media.Capture.MediaCapture (the camera capture engine), a plain one: it opens
// the listed camera (or, without an id, the default one), offers its preview modes and runs a preview
// that delivers no picture. An id of no listed device fails as the real engine does.
using System;
using System.Threading.Tasks;
using Windows.Media.Devices;

namespace Windows.Media.Capture
{
    public class MediaCapture : IDisposable
    {
        public VideoDeviceController VideoDeviceController { get; private set; }

        public Task InitializeAsync(MediaCaptureInitializationSettings mediaCaptureInitializationSettings)
        {
            string id = mediaCaptureInitializationSettings.VideoDeviceId;
            if (!string.IsNullOrEmpty(id) && id != CameraDevice.Id)
            {
                throw new ArgumentException("No video capture device with the id " + id);
            }
            VideoDeviceController = new VideoDeviceController();
            return Task.CompletedTask;
        }

        public Task StopPreviewAsync()
        {
            if (VideoDeviceController == null)
            {
                throw new InvalidOperationException("The capture engine is not initialized.");
            }
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            VideoDeviceController = null;
        }
    }
}
