using System;

namespace Dalriria.Core.Lib.StreamingUpload
{
    /// <summary>
    /// Event arguments for when a streaming upload item is created
    /// </summary>
    public class StreamingUploadItemCreatedEventArgs : EventArgs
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
        /// Recording name
        /// </summary>
        public string RecordingName { get; set; }
        
        /// <summary>
        /// Temporary ID for the upload
        /// </summary>
        public string TempId { get; set; }
    }
}
