using System;

namespace Dalriria.Core.Lib.StreamingUpload
{
    /// <summary>
    /// Event arguments for streaming upload completion
    /// </summary>
    public class StreamingUploadCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Bucket file code identifier
        /// </summary>
        public string BucketFileCode { get; set; }
        
        /// <summary>
        /// Item object
        /// </summary>
        public object Item { get; set; }
        
        /// <summary>
        /// Total number of chunks that were uploaded
        /// </summary>
        public int TotalChunksUploaded { get; set; }
        
        /// <summary>
        /// Total upload time
        /// </summary>
        public double TotalUploadTime { get; set; }
    }
}
