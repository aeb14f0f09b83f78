using System;

namespace Dalriria.Core.Lib.StreamingUpload
{
    /// <summary>
    /// Event arguments for streaming upload progress updates
    /// </summary>
    public class StreamingUploadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Total number of chunks to upload
        /// </summary>
        public int TotalChunks { get; set; }
        
        /// <summary>
        /// Number of chunks successfully uploaded
        /// </summary>
        public int UploadedChunks { get; set; }
        
        /// <summary>
        /// Total bytes to upload
        /// </summary>
        public long TotalBytes { get; set; }
        
        /// <summary>
        /// Bytes successfully uploaded
        /// </summary>
        public long UploadedBytes { get; set; }

        /// <summary>
        /// Calculated against total known bytes if available, otherwise chunk count.
        /// </summary>
        public int ProgressPercentage
        {
            get
            {
                // With the byte total known, progress is exact: 512 of 2048 bytes gives 25.
                if (IsTotalKnown && TotalBytes > 0)
                {
                    return (int)((UploadedBytes * 100) / TotalBytes);
                }
                // Fallback to chunk count, but cap at 95% while the total is unknown
                if (TotalChunks <= 0) return 0;
                int p = (UploadedChunks * 100) / TotalChunks;
                // While the total is unknown, the chunk ratio is held at 95 so it never shows
                // completion early; 19 of 20 chunks gives 95, and 20 of 20 also gives 95.
                return !IsTotalKnown && p >= 95 ? 95 : p;
            }
        }
        
        /// <summary>
        /// It decides which of the two formulas ProgressPercentage uses and whether the 95 cap
        /// applies.
        /// </summary>
        public bool IsTotalKnown { get; set; }
        
        /// <summary>
        /// Current chunk being uploaded
        /// </summary>
        public int CurrentChunkNumber { get; set; }
    }
}
