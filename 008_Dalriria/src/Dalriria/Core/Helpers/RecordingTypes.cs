namespace Dalriria.Core.Helpers
{
    public enum RecordingTypes
    {
        Video,
        Gif,
        Audio
    }
}
