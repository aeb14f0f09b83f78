using Dalriria.Core.Helpers;

namespace Dalriria.Core.Lib.StreamingUpload
{
    /// <summary>
    /// Picks how a recording is uploaded.
    /// </summary>
    public static class RecordingUploaderService
    {
        /// <summary>
        /// A streamed recording (path: its folder of init.mp4 and segment_N.m4s) is uploaded while it
        /// is made; any other (path: its file) goes to the regular upload flow when it stops.
        /// </summary>
        public static IRecordingUploader CreateUploader(bool isStreaming, string path, CaptureControllerType type)
        {
            if (isStreaming)
            {
                return new StreamingRecordingUploader(path, type);
            }
            UploadSource source = type == CaptureControllerType.GIF ? UploadSource.GifRecording
                : type == CaptureControllerType.Audio ? UploadSource.AudioRecording : UploadSource.ScreenRecording;
            return new TraditionalRecordingUploader(path, source);
        }
    }
}
