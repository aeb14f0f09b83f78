using System;
using System.Collections.Generic;
using Dalriria.Core.Messenger;
using Dalriria.Core.Helpers;

namespace Dalriria.Core.Lib.StreamingUpload
{
    /// <summary>
    /// Traditional recording uploader that hands the finished recording to the regular upload flow.
    /// </summary>
    public class TraditionalRecordingUploader : IRecordingUploader
    {
        /// <summary>
        /// Used when Stop receives no final path.
        /// </summary>
        private readonly string _filePath;
        private readonly UploadSource _uploadSource;
        /// <summary>
        /// Only flipped by Dispose; no other member reads it.
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// Bucket file code - returns null for traditional uploader as it uses the old flow
        /// </summary>
        public string BucketFileCode => null;

        /// <summary>
        /// These events are declared to satisfy the interface but this class never raises them;
        /// completion is reported by the regular upload flow instead.
        /// </summary>
        public event Action<int> ProgressChanged;
        public event Action<object> UploadCompleted;
        public event Action<string> UploadError;

        /// <summary>
        /// Initializes the traditional recording uploader
        /// </summary>
        /// <param name="filePath">File path of the recording</param>
        /// <param name="uploadSource">Source of the upload</param>
        public TraditionalRecordingUploader(
            string filePath,
            UploadSource uploadSource = UploadSource.ScreenRecording)
        {
            _filePath = filePath;
            _uploadSource = uploadSource;
        }

        /// <summary>
        /// Start method - no-op for traditional uploader
        /// </summary>
        public void Start()
        {
            // No-op: Traditional uploader doesn't need to start streaming
        }

        /// <summary>
        /// Stop the traditional uploader and start the upload
        /// </summary>
        /// <param name="toUpload">When false, only the recording is stopped</param>
        /// <param name="finalFilePath">Final path to send to traditional pipeline</param>
        public void Stop(bool toUpload, string finalFilePath = null)
        {
            // With toUpload false nothing is sent, so the recording file stays where it is.
            if (toUpload)
            {
                // Use the traditional upload flow
                Dictionary<string, object> uploadParams = new Dictionary<string, object>()
                {
                    { "File", string.IsNullOrEmpty(finalFilePath) ? _filePath : finalFilePath },
                    { "Delete", !Settings.Default.SaveRecordings },
                    { "UploadSource", _uploadSource }
                };

                // The message is fire-and-forget: success or failure of the upload is not seen
                // here, and Cancel cannot stop it once sent.
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.TryUploadFiles, uploadParams));
            }
        }

        /// <summary>
        /// Cancels the upload
        /// </summary>
        public void Cancel()
        {
            // For traditional uploads, there's not much to cancel since it's a single file operation
        }

        /// <summary>
        /// Disposes the traditional recording uploader and releases associated resources.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls to Dispose do nothing after the first.
            if (!_isDisposed)
            {
                _isDisposed = true;
            }
        }
    }
}
