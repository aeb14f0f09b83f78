// Stand-in for MediaCaptureWPF's CapturePreview: a MediaCapture preview as a WPF image source (a
// Direct3D image the capture engine renders into). A plain renderer: the stand-in engine delivers no
// picture, so the image stays empty while the preview runs.
using System;
using System.Threading.Tasks;
using System.Windows.Interop;
using Windows.Media.Capture;

namespace MediaCaptureWPF
{
    public class CapturePreview : D3DImage
    {
        private readonly MediaCapture _capture;

        public CapturePreview(MediaCapture capture)
        {
            _capture = capture;
        }

        public Task StartAsync()
        {
            if (_capture.VideoDeviceController == null)
            {
                throw new InvalidOperationException("The capture engine is not initialized.");
            }
            return Task.CompletedTask;
        }
    }
}
