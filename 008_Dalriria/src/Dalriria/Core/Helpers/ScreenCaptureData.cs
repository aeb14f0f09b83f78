/*
 * Bundles a WPF screen rectangle with a title and screen index.
 */
namespace Dalriria.Core.Helpers
{
    public class ScreenCaptureData
    {
        public System.Windows.Rect Rect { get; set; }
        public string Title { get; set; }
        public int SecreenIndex { get; set; }
    }
}
