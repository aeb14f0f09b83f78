namespace Dalriria.Core.Helpers
{
    public enum CaptureControllerType
    {
        VideoWithAudio,
        VideoWithoutAudio,
        GIF,
        Audio
    }
}
