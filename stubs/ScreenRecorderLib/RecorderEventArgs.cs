// Stand-in for ScreenRecorderLib's recorder events: status changes, completion, failure, frames, snapshots.
using System;

namespace ScreenRecorderLib
{
    public enum RecorderStatus
    {
        Idle,
        Recording,
        Paused,
        Finishing,
    }

    public class RecordingStatusEventArgs : EventArgs
    {
        public RecordingStatusEventArgs(RecorderStatus status)
        {
            Status = status;
        }

        public RecorderStatus Status { get; }
    }

    public class RecordingCompleteEventArgs : EventArgs
    {
        public RecordingCompleteEventArgs(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }

    public class RecordingFailedEventArgs : EventArgs
    {
        public RecordingFailedEventArgs(string error)
        {
            Error = error;
        }

        public string Error { get; }
    }

    /// <summary>
    /// Empty in this stub; ScreenRecorderLib's frame event carries the frame number and timestamp.
    /// </summary>
    public class FrameRecordedEventArgs : EventArgs
    {
    }

    public class SnapshotSavedEventArgs : EventArgs
    {
    }
}
