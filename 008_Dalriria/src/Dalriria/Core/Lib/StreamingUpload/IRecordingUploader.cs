/*
 * Defines a disposable uploader controlled by Start, Stop and Cancel that reports progress,
 * completion and errors through events.
 */
using System;

namespace Dalriria.Core.Lib.StreamingUpload
{
    public interface IRecordingUploader : IDisposable
    {
        event Action<int> ProgressChanged;

        event Action<object> UploadCompleted;

        event Action<string> UploadError;

        void Start();

        void Stop(bool toUpload, string finalFilePath = null);

        void Cancel();

        string BucketFileCode { get; }
    }
}
