namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Video is the microphone-with-video recording, the same as VideoWithAudio.
    /// </summary>
    public enum CaptureControllerType
    {
        VideoWithAudio,
        VideoWithoutAudio,
        GIF,
        Audio,
        Video = VideoWithAudio
    }
}
