using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Dalriria.Core.Helpers;
using Dalriria.Core.Helpers.ScreenCapture;
using Environment = System.Environment;

namespace Dalriria.Core.Utils
{
    #region Enums

    public enum UPLOADCOMPLETIONSTATUS
    {
        /// <summary>
        /// Only COMPLETED is fixed at 0; CANCELLED and FAILED follow as 1 and 2, so inserting a
        /// member renumbers them.
        /// </summary>
        COMPLETED = 0,
        CANCELLED,
        FAILED,
    }

    public enum SnapshotType
    {
        /// <summary>
        /// Explicit values keep stored or passed numbers stable when members are added.
        /// </summary>
        FullScreen = 0,
        ActiveWindow = 1,
        RectSnap = 2,
        ActiveScreen = 3,

        /// <summary>
        /// The plain screenshot key's capture: the whole desktop.
        /// </summary>
        Default = FullScreen,
    }


    /// <summary>
    /// An enumeration of all the shortcut type for JSWorker Shortcuts
    /// </summary>
    public enum ShortcutType : uint
    {
        /// <summary>
        /// Values after 0 are single bits, so one uint can combine them; UploadCopyLink at 0 cannot
        /// be tested as a flag.
        /// </summary>
        UploadCopyLink = 0,
        UploadShare = 1,
        UploadScreenshot = 2,
        /// <summary>
        /// The bit for 2 is never given a member, so the sequence jumps from 2 to 4.
        /// </summary>
        CaptureActiveWindow = 4,
        DalririaHotkey = 8,
        UploadClipboard = 16,
        CheckRegisterability = 32,
        RecordScreen = 64,
        ComposeNote = 128,
        RecordVoice = 256,
        CaptureArea = 512,
        CaptureActiveScreen = 1024,
        RecordGifScreen = 2048,
        CaptureScrollingArea = 4096,

        /// <summary>
        /// Recording control shortcuts continue the bit sequence at 8192, leaving earlier values
        /// unchanged.
        /// </summary>
        RecordingStartStop = 8192,
        RecordingPauseResume = 16384,
        RecordingRestart = 32768,
        RecordingCancel = 65536,
        RecordingDraw = 131072,

        CaptureAreaAndUpload = 262144,

        SaveScreenshotShortcut = 524288,
        CopyScreenshotShortcut = 1048576,
        UploadScreenshotShortcut = 2097152,

        RecordingPlayPauseSpeakerNotes = 4194304,
        RecordingToggleSpeakerNotes = 8388608,
        RecordingBlurMode = 16777216,

        RecordingConfetti = 33554432,

        /// <summary>
        /// The highest bit in use is 67108864 (1 &lt;&lt; 26), which fits well within a uint.
        /// </summary>
        RECORDING_RESUME_EVENT = 67108864,

        /// <summary>
        /// The names the shortcut messages are read by: each is the shortcut it stands for.
        /// Snapshot is the screenshot key (UploadScreenshot).
        /// </summary>
        Snapshot = UploadScreenshot,
        SaveScreenshot = SaveScreenshotShortcut,
        CopyScreenshot = CopyScreenshotShortcut,
        ANNOTATE_SAVE_EVENT = SaveScreenshotShortcut,
        ANNOTATE_COPY_EVENT = CopyScreenshotShortcut,
        ANNOTATE_UPLOAD_EVENT = UploadScreenshotShortcut,
        RECORDING_PAUSE_EVENT = RecordingPauseResume,
        RECORDING_RESTART_EVENT = RecordingRestart,
        RECORDING_DISCARD_EVENT = RecordingCancel,
        RECORDING_DRAW_EVENT = RecordingDraw,
        RECORDING_SPEAKER_NOTES_PLAY_PAUSE_EVENT = RecordingPlayPauseSpeakerNotes,
        RECORDING_SPEAKER_NOTES_TOGGLE_EVENT = RecordingToggleSpeakerNotes,
        RECORDING_BLUR_EVENT = RecordingBlurMode,
        RECORDING_CONFETTI_EVENT = RecordingConfetti
    }

    /// <summary>
    /// A list defining all possible modifier keys
    /// </summary>
    [FlagsAttribute]
    public enum ModKeys : uint
    {
        /// <summary>
        /// No key should be pressed
        /// </summary>
        None = 0,

        /// <summary>
        /// Alt key should be pressed
        /// </summary>
        Alt = 0x1,

        /// <summary>
        /// Control key should be pressed
        /// </summary>
        Control = 0x2,

        /// <summary>
        /// Shift key should be pressed
        /// </summary>
        Shift = 0x4,

        /// <summary>
        /// Windows key should be pressed
        /// </summary>
        Win = 0x8
    }

    /// <summary>
    /// Members carry implicit values 0 to 3 in order, so reordering changes any stored number.
    /// </summary>
    public enum JSRecordType
    {
        Audio,
        VideoWithoutAudio,
        VideoWithAudio,
        GIF
    }

    #endregion Enums

}
