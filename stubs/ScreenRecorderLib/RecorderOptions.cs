// Stand-in for ScreenRecorderLib's recording options: the option groups and values 006's JSRecorder sets.
using System.Collections.Generic;

namespace ScreenRecorderLib
{
    /// <summary>
    /// Only Video and Slideshow here; ScreenRecorderLib also has a Screenshot mode.
    /// </summary>
    public enum RecorderMode
    {
        Video,
        Slideshow,
    }

    /// <summary>
    /// Only Debug here; ScreenRecorderLib's LogLevel also has other severities, such as Error.
    /// </summary>
    public enum LogLevel
    {
        Debug,
    }

    public enum AudioChannels
    {
        Mono = 1,
        Stereo = 2,
    }

    /// <summary>
    /// Only JPEG here; ScreenRecorderLib can also save snapshots as PNG, BMP or TIFF.
    /// </summary>
    public enum ImageFormat
    {
        JPEG,
    }

    public enum H264BitrateControlMode
    {
        UnconstrainedVBR,
    }

    /// <summary>
    /// Only High here; ScreenRecorderLib also offers the Baseline and Main profiles.
    /// </summary>
    public enum H264Profile
    {
        High,
    }

    public class H264VideoEncoder
    {
        public H264BitrateControlMode BitrateMode { get; set; }
        public H264Profile EncoderProfile { get; set; }
    }

    public class LogOptions
    {
        public string LogFilePath { get; set; }
        public LogLevel LogSeverityLevel { get; set; }
    }

    public class OutputOptions
    {
        public RecorderMode RecorderMode { get; set; } = RecorderMode.Video;
    }

    public class VideoEncoderOptions
    {
        public int HlsTargetSegmentSeconds { get; set; }
        public bool IsHardwareEncodingEnabled { get; set; } = true;
        public int Bitrate { get; set; }
        public int Framerate { get; set; } = 30;
        public bool IsFixedFramerate { get; set; }
        public int Quality { get; set; } = 70;
        public bool IsLowLatencyEnabled { get; set; }
        public bool IsFragmentedMp4Enabled { get; set; }
        public bool IsMp4FastStartEnabled { get; set; }
        public H264VideoEncoder Encoder { get; set; }
    }

    public class MouseOptions
    {
        public bool IsMousePointerEnabled { get; set; } = true;
    }

    public class AudioOptions
    {
        public bool? IsAudioEnabled { get; set; }
        public bool? IsInputDeviceEnabled { get; set; }
        public bool? IsOutputDeviceEnabled { get; set; }
        public string AudioInputDevice { get; set; }
        public AudioChannels? Channels { get; set; }
    }

    public class SnapshotOptions
    {
        public bool SnapshotsWithVideo { get; set; }
        public string SnapshotsDirectory { get; set; }
        public ImageFormat SnapshotFormat { get; set; }
        public int SnapshotsIntervalMillis { get; set; } = 1000;
    }

    public class SourceOptions
    {
        public List<RecordingSourceBase> RecordingSources { get; set; } = new List<RecordingSourceBase>();
    }

    public class RecorderOptions
    {
        /// <summary>A new set of options with the library's defaults.</summary>
        public static RecorderOptions Default => new RecorderOptions();

        public LogOptions LogOptions { get; set; } = new LogOptions();
        public OutputOptions OutputOptions { get; set; } = new OutputOptions();
        public VideoEncoderOptions VideoEncoderOptions { get; set; } = new VideoEncoderOptions();
        public MouseOptions MouseOptions { get; set; } = new MouseOptions();
        public AudioOptions AudioOptions { get; set; } = new AudioOptions();
        public SnapshotOptions SnapshotOptions { get; set; } = new SnapshotOptions();
        public SourceOptions SourceOptions { get; set; } = new SourceOptions();
    }
}
