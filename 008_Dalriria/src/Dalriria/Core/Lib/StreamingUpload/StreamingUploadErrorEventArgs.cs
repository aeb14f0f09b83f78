using System;

namespace Dalriria.Core.Lib.StreamingUpload
{
    /// <summary>
    /// Event arguments for streaming upload errors
    /// </summary>
    public class StreamingUploadErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Error message describing what went wrong
        /// </summary>
        public string Error { get; set; }
        
        /// <summary>
        /// Exception that caused the error (if applicable)
        /// </summary>
        public Exception Exception { get; set; }
        
        /// <summary>
        /// Chunk number that failed (if applicable)
        /// </summary>
        public int? FailedChunkNumber { get; set; }
        
        /// <summary>
        /// Whether the error is retryable
        /// </summary>
        public bool CanRetry { get; set; }
    }
}
