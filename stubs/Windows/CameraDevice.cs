// Part of the stand-in for the Windows Runtime camera types: the one camera this machine lists, whose
// preview modes MediaCapture offers. A plain device: it has no picture of its own.
namespace Windows
{
    internal static class CameraDevice
    {
        internal const string Name = "Stand-in Camera";
        internal const string Id = @"\\?\stand-in#camera#0";
        internal static readonly uint[][] PreviewModes = { new uint[] { 640, 480 }, new uint[] { 1280, 720 } };
    }
}
