// Stand-in for ScreenRecorderLib's recording sources: the displays it can record and the geometry types.
namespace ScreenRecorderLib
{
    public enum RecorderApi
    {
        DesktopDuplication,
        WindowsGraphicsCapture,
    }

    public class ScreenRect
    {
        public ScreenRect(int left, int top, int width, int height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public int Left { get; }
        public int Top { get; }
        public int Width { get; }
        public int Height { get; }
    }

    public class ScreenSize
    {
        public ScreenSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }
    }

    public class ScreenPoint
    {
        public ScreenPoint(double left, double top)
        {
            Left = left;
            Top = top;
        }

        public double Left { get; }
        public double Top { get; }
    }

    public abstract class RecordingSourceBase
    {
        public ScreenSize OutputSize { get; set; }
        public ScreenRect SourceRect { get; set; }
        public ScreenPoint Position { get; set; }
        public bool IsCursorCaptureEnabled { get; set; } = true;
    }

    public class DisplayRecordingSource : RecordingSourceBase
    {
        public DisplayRecordingSource(string deviceName)
        {
            DeviceName = deviceName;
        }

        public DisplayRecordingSource(DisplayRecordingSource source)
        {
            DeviceName = source.DeviceName;
            OutputSize = source.OutputSize;
            SourceRect = source.SourceRect;
            Position = source.Position;
            IsCursorCaptureEnabled = source.IsCursorCaptureEnabled;
            RecorderApi = source.RecorderApi;
            IsBorderRequired = source.IsBorderRequired;
        }

        public string DeviceName { get; set; }
        public RecorderApi RecorderApi { get; set; }
        public bool? IsBorderRequired { get; set; }
    }

    /// <summary>A display found on this machine, with its bounds on the desktop.</summary>
    public class RecordableDisplay : DisplayRecordingSource
    {
        public RecordableDisplay(string deviceName, ScreenRect bounds) : base(deviceName)
        {
            SourceRect = bounds;
            Position = new ScreenPoint(bounds.Left, bounds.Top);
        }
    }

    /// <summary>
    /// Only input devices here; ScreenRecorderLib can also list output devices.
    /// </summary>
    public enum AudioDeviceSource
    {
        InputDevices,
    }

    /// <summary>A sound device; this stand-in lists none.</summary>
    public class AudioDevice
    {
        /// <summary>
        /// This stub has no setter or constructor, so both names stay null; ScreenRecorderLib fills
        /// them from the system's audio devices.
        /// </summary>
        public string DeviceName { get; }
        public string FriendlyName { get; }
    }
}
