using System;
using Dalriria.Core.Helpers;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dalriria.UI
{
    /// <summary>
    /// One image of a JSImage: its key (an http URL, a file path or a pack URI), the loaded image and
    /// whether it came from the network.
    /// </summary>
    public class KeyImage
    {
        public string Key { get; set; }

        public ImageSource Image { get; set; }

        /// <summary>
        /// True once the image was downloaded from Key; local images stay false.
        /// </summary>
        public bool Downloaded { get; set; }

        /// <summary>
        /// A local key (file path or pack URI) is loaded at once; an http key waits for JSImage to
        /// download it.
        /// </summary>
        public KeyImage(string key)
        {
            Key = key;
            if (!string.IsNullOrEmpty(key) && !key.StartsWith("http"))
            {
                try
                {
                    Image = new BitmapImage(new Uri(key));
                }
                catch (Exception e)
                {
                    JSLog.Log("KeyImage could not load " + key + ": " + e.Message, JSLog.LogType.Exception);
                }
            }
        }
    }
}
