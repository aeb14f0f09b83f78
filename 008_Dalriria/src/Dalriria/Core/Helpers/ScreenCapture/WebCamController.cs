/*
 * Lists the system's DirectShow video input devices through AForge in an observable collection.
 * The static constructor builds the shared Instance before the type is first used. Each
 * LoadWebCams call replaces the collection with a fresh enumeration.
 */
using AForge.Video.DirectShow;
using System.Collections.ObjectModel;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    public class WebCamController
    {
        public ObservableCollection<FilterInfo> VideoDevices { get; set; }

        public static WebCamController Instance { get; }

        static WebCamController()
        {
            Instance = new WebCamController();
        }

        public WebCamController()
        {
            LoadWebCams();
        }

        internal void LoadWebCams()
        {
            VideoDevices = new ObservableCollection<FilterInfo>();
            foreach (FilterInfo device in new FilterInfoCollection(FilterCategory.VideoInputDevice))
            {
                VideoDevices.Add(device);
            }
        }

        public void Dispose()
        {
        }
    }
}
