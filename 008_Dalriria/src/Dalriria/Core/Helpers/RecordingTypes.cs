namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// What a recording captures. Names that mean the same share a value.
    /// </summary>
    public enum RecordingTypes
    {
        Video,
        Gif,
        Audio,
        FullScreen,
        video = Video,
        Screen = Video,
        SCREEN = Video,
        gif = Gif,
        GIF = Gif,
        audio_only = Audio
    }
}
