// Stand-in for Windows.Media.Devices.VideoDeviceController: the opened camera's stream formats.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;

namespace Windows.Media.Devices
{
    /// <summary>
    /// A plain device: the chosen format changes nothing, as its preview has no picture.
    /// </summary>
    public class VideoDeviceController
    {
        internal VideoDeviceController()
        {
        }

        /// <summary>
        /// The camera's preview modes.
        /// </summary>
        public IReadOnlyList<IMediaEncodingProperties> GetAvailableMediaStreamProperties(MediaStreamType mediaStreamType)
        {
            return CameraDevice.PreviewModes.Select(m => (IMediaEncodingProperties)new VideoEncodingProperties { Width = m[0], Height = m[1] }).ToList();
        }

        public Task SetMediaStreamPropertiesAsync(MediaStreamType mediaStreamType, IMediaEncodingProperties mediaEncodingProperties)
        {
            return Task.CompletedTask;
        }
    }
}
