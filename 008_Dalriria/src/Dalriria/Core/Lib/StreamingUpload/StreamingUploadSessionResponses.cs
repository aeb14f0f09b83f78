using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Dalriria.Core.Lib.StreamingUpload
{
    /// <summary>
    /// Response from the create_item endpoint with res_type: stream
    /// </summary>
    public class CreateStreamingUploadResponse
    {
        /// <summary>
        /// The whole reply is nested under "data"; a reply without it leaves Data null rather than
        /// failing to deserialize.
        /// </summary>
        [JsonProperty("data")]
        public CreateStreamingUploadData Data { get; set; }
    }

    /// <summary>
    /// Data container for streaming upload creation response
    /// </summary>
    public class CreateStreamingUploadData
    {
        /// <summary>
        /// The created item information
        /// </summary>
        [JsonProperty("item")]
        public JObject Item { get; set; }

        /// <summary>
        /// Container with chunk URLs for uploading
        /// </summary>
        [JsonProperty("urls")]
        public ChunkUrlsContainer Urls { get; set; }

        /// <summary>
        /// Bucket file code for the upload session
        /// </summary>
        [JsonProperty("bucket_file_code")]
        public string BucketFileCode { get; set; }

        /// <summary>
        /// Next offset for URL fetching
        /// </summary>
        [JsonProperty("next_offset")]
        public int NextOffset { get; set; }
    }

    /// <summary>
    /// Response with the next set of chunk URLs
    /// </summary>
    public class GetNextChunkUrlsResponse
    {
        [JsonProperty("data")]
        public GetNextChunkUrlsData Data { get; set; }
    }

    /// <summary>
    /// Data container for next chunk URLs response
    /// </summary>
    public class GetNextChunkUrlsData
    {
        /// <summary>
        /// Kept as a raw JObject so item fields not modeled here pass through unchanged.
        /// </summary>
        [JsonProperty("item")]
        public JObject Item { get; set; }

        [JsonProperty("urls")]
        public ChunkUrlsContainer Urls { get; set; }

        [JsonProperty("bucket_file_code")]
        public string BucketFileCode { get; set; }

        /// <summary>
        /// Offset to send with the next request for more chunk URLs.
        /// </summary>
        [JsonProperty("next_offset")]
        public int NextOffset { get; set; }
    }

    /// <summary>
    /// Response when all data has been uploaded
    /// </summary>
    public class CompleteStreamingUploadResponse
    {
        [JsonProperty("data")]
        public CompleteStreamingUploadData Data { get; set; }
    }

    /// <summary>
    /// A finished session returns only the item, with no further URLs or offset.
    /// </summary>
    public class CompleteStreamingUploadData
    {
        [JsonProperty("item")]
        public JObject Item { get; set; }
    }

    /// <summary>
    /// Container for chunk URLs
    /// </summary>
    public class ChunkUrlsContainer
    {
        /// <summary>
        /// Null when the reply carries no "urls.chunks" array; callers should check before
        /// iterating.
        /// </summary>
        [JsonProperty("chunks")]
        public List<ChunkUrlInfo> Chunks { get; set; }
    }

    /// <summary>
    /// Individual chunk URL information
    /// </summary>
    public class ChunkUrlInfo
    {
        /// <summary>
        /// Chunk numbers come from the server and are not checked here for order or gaps.
        /// </summary>
        [JsonProperty("chunk_number")]
        public int ChunkNumber { get; set; }

        [JsonProperty("audio_url")]
        public string AudioUrl { get; set; }

        /// <summary>
        /// Any of the three URL fields may be missing; UploadUrl picks the first non-empty one.
        /// </summary>
        [JsonProperty("video_url")]
        public string VideoUrl { get; set; }

        /// <summary>
        /// Combined audio/video URL - fallback for when audio and video have combined segment URLs
        /// </summary>
        [JsonProperty("audio/video_url")]
        public string AudioVideoUrl { get; set; }

        /// <summary>
        /// Gets the actual upload URL to use (video, then audio/video, then audio URL)
        /// </summary>
        [JsonIgnore]
        public string UploadUrl => !string.IsNullOrEmpty(VideoUrl) ? VideoUrl : (!string.IsNullOrEmpty(AudioVideoUrl) ? AudioVideoUrl : AudioUrl);
    }
}
