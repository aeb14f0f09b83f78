/*
 * Captures one frame from the first camera that WebCamController lists, at a resolution 720 pixels
 * high. It runs that frame through CamHelper with the PPHumanSeg model and a solid background
 * colour. The test checks that the size is kept and that a corner pixel changes. It needs a real
 * camera that offers a 720-line mode.
 */
using System.Drawing;
using System.Linq;
using System.Threading;
using AForge.Video.DirectShow;
using Dalriria.CamHelper;
using Dalriria.Core.Helpers.ScreenCapture;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>
    /// Webcam overlay beneath its WPF windows: the camera WebCamController lists, opened as
    /// WebcamWindow opens it, hands its frames to CamHelper, which gives them back with the new background.
    /// </summary>
    public class WebcamTests
    {
        [Fact]
        public void ListedCamera_FramesComeBackFromCamHelperWithTheColourBackground()
        {
            FilterInfo device = new WebCamController().VideoDevices.First();
            var camera = new VideoCaptureDevice(device.MonikerString);
            // First throws if no capability is 720 high, and the size check below assumes that
            // mode is 1280 wide.
            camera.VideoResolution = camera.VideoCapabilities.First(c => c.FrameSize.Height == 720);
            Bitmap frame = null;
            var arrived = new ManualResetEventSlim();
            camera.NewFrame += (s, e) =>
            {
                // Only the first frame is kept; it is cloned so the copy outlives the event that
                // supplied it.
                if (frame == null)
                {
                    frame = (Bitmap)e.Frame.Clone();
                    arrived.Set();
                }
            };
            camera.Start();
            // The wait is up to 10000 ms; capture is then stopped because one frame is enough.
            Assert.True(arrived.Wait(10000));
            camera.SignalToStop();

            using (var camHelper = new CamHelper.CamHelper(false))
            using (frame)
            {
                camHelper.SetModel(SegmentationModelType.PPHumanSeg, CamHelperTests.PPHumanSeg(TestFolders.Make()));
                camHelper.SetBackgroundColor("#FF8000");
                using (Bitmap processed = camHelper.ProcessFrame(frame))
                {
                    Assert.Equal(new Size(1280, 720), processed.Size);
                    // Pixel (4, 4) sits near the corner, where the background is expected to be
                    // replaced by the set colour.
                    Assert.NotEqual(frame.GetPixel(4, 4).ToArgb(), processed.GetPixel(4, 4).ToArgb());
                }
            }
        }
    }
}
