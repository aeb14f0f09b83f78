/*
 * Seven webcam shapes or modes; Full is an alias of FullScreen.
 */
namespace Dalriria.Core.Helpers
{
    public enum WebCamType
    {
        Rect,
        FullScreen,
        Circle,
        Square,
        Portrait,
        Landscape,
        None,
        Full = FullScreen
    }
}
