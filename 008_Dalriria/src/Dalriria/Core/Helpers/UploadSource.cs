/*
 * Eight distinct upload origins; the last five names are aliases, e.g. Default equals ManualUpload
 * and SELF equals Screenshot.
 */
namespace Dalriria.Core.Helpers
{
    public enum UploadSource
    {
        ManualUpload,
        Screenshot,
        ScrollingScreenshot,
        ScreenRecording,
        GifRecording,
        AudioRecording,
        ComposeNote,
        UploadLink,
        Default = ManualUpload,
        SELF = Screenshot,
        RecordAudioWindow = AudioRecording,
        TextComposer = ComposeNote,
        BookmarkLink = UploadLink
    }
}
