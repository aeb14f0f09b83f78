// Stand-in for AForge.Video.DirectShow's FilterInfo: one capture device as the system lists it.
namespace AForge.Video.DirectShow
{
    public class FilterInfo
    {
        internal FilterInfo(string name, string monikerString)
        {
            Name = name;
            MonikerString = monikerString;
        }

        /// <summary>
        /// The device's display name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The device's moniker, which VideoCaptureDevice opens.
        /// </summary>
        public string MonikerString { get; }
    }
}
