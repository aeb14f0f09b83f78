using System;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// The application's state as a set of flags, changed one flag at a time by
    /// UpdateApplicationState. Names that mean the same state share a value, so a check written
    /// with one name sees a state set with another. None (0) is no state at all.
    /// </summary>
    [Flags]
    public enum JSApplicationState
    {
        None = 0,
        Ready = 1 << 0,
        Login = 1 << 1,
        Internet = 1 << 2,
        IsHostAlive = 1 << 3,
        DNSResolved = 1 << 4,
        Connecting = 1 << 5,
        Processing = 1 << 6,
        Uploading = 1 << 7,
        DownloadingFile = 1 << 8,
        Idle = 1 << 9,
        Recording = 1 << 10,
        RecordingPaused = 1 << 11,
        RecordingStartCounter = 1 << 12,
        RecordingStarting = 1 << 13,
        RecordingResuming = 1 << 14,
        RecordingPausing = 1 << 15,
        RecordingCanBePaused = 1 << 16,
        RecordingFullscreen = 1 << 17,
        IsRecordingGif = 1 << 18,
        IsRecordingStreaming = 1 << 19,
        PausedRecordingCardOpen = 1 << 20,
        filespanel = 1 << 21,
        ActivityMode = 1 << 22,
        NavigateToActivity = 1 << 23,
        SearchMode = 1 << 24,
        SearchList = 1 << 25,
        ApplicationClosing = 1 << 26,

        Closed = None,
        NOT_RECORDING = None,
        APPREADY = Ready,
        ACTIVE = Ready,
        IsConnected = Internet,
        IsUploading = Uploading,
        IsIdle = Idle,
        RECORDING = Recording,
        ScreenRecording = Recording,
        IsRecordingScreen = Recording,
        PAUSED = RecordingPaused,
        ScreenRecordingPaused = RecordingPaused,
        IsRecordingPaused = RecordingPaused,
        ScreenRecordingStartCounter = RecordingStartCounter,
        RECORDING_STARTING = RecordingStarting,
        RECORDING_RESUMED = RecordingResuming,
        DalririaOpen = filespanel,
        HomeScreenTabMyUploadsOpen = filespanel
    }
}
