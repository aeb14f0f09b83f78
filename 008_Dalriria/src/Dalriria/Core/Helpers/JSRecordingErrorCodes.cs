/*
 * Four recording error codes, with None as the zero value.
 */
namespace Dalriria.Core.Helpers
{
    public enum JSRecordingErrorCodes
    {
        None,
        FFmpegNotFound,
        AudioDeviceNotFound,
        Unknown,
    }
}
