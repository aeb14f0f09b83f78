using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dalriria.Core.Messenger;
using Newtonsoft.Json.Linq;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// A file or folder of a list. Two items are equal when their Code is equal.
    /// </summary>
    [Serializable]
    public class JSItem : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        private string _code;
        private string _name;
        private JSListItemType _type;
        private JSItemState _state;
        private string _parent;
        private string _fileExt;
        private string _originalFileExt;
        private string _fileType;
        private string _shareURL;
        private string _statsURL;
        private string _downloadURL;
        private string _embedThumbUrl;
        private bool _isStreamingManifest;
        private bool _isFavorite;
        private bool _isBucketLocked;
        private DateTime? _scheduleTime;
        private string _emailAddresses;
        private string _emailMessage;

        /// <summary>
        /// The item's id on the server; "queued" or "processing" while it waits or uploads.
        /// </summary>
        public string Code
        {
            get { return _code; }
            set { SetField(ref _code, value); }
        }

        public string Name
        {
            get { return _name; }
            set { SetField(ref _name, value); }
        }

        public JSListItemType Type
        {
            get { return _type; }
            set { SetField(ref _type, value); }
        }

        public JSItemState State
        {
            get { return _state; }
            set { SetField(ref _state, value); }
        }

        /// <summary>
        /// The id of the folder or list the item is in.
        /// </summary>
        public string Parent
        {
            get { return _parent; }
            set { SetField(ref _parent, value); }
        }

        public string FileExt
        {
            get { return _fileExt; }
            set { SetField(ref _fileExt, value); }
        }

        public string OriginalFileExt
        {
            get { return _originalFileExt; }
            set { SetField(ref _originalFileExt, value); }
        }

        public string FileType
        {
            get { return _fileType; }
            set { SetField(ref _fileType, value); }
        }

        public string ShareURL
        {
            get { return _shareURL; }
            set { SetField(ref _shareURL, value); }
        }

        public string StatsURL
        {
            get { return _statsURL; }
            set { SetField(ref _statsURL, value); }
        }

        public string DownloadURL
        {
            get { return _downloadURL; }
            set { SetField(ref _downloadURL, value); }
        }

        public string EmbedThumbUrl
        {
            get { return _embedThumbUrl; }
            set { SetField(ref _embedThumbUrl, value); }
        }

        /// <summary>
        /// True for a streamed (HLS) recording.
        /// </summary>
        public bool IsStreamingManifest
        {
            get { return _isStreamingManifest; }
            set { SetField(ref _isStreamingManifest, value); }
        }

        public bool IsFavorite
        {
            get { return _isFavorite; }
            set { SetField(ref _isFavorite, value); }
        }

        public bool IsBucketLocked
        {
            get { return _isBucketLocked; }
            set { SetField(ref _isBucketLocked, value); }
        }

        public DateTime? ScheduleTime
        {
            get { return _scheduleTime; }
            set { SetField(ref _scheduleTime, value); }
        }

        public string EmailAddresses
        {
            get { return _emailAddresses; }
            set { SetField(ref _emailAddresses, value); }
        }

        public string EmailMessage
        {
            get { return _emailMessage; }
            set { SetField(ref _emailMessage, value); }
        }

        /// <summary>
        /// For an upload: the local file or folder, or the address of a link.
        /// </summary>
        public string FilePath { get; set; }

        public JSUploadType UploadType { get; set; }

        /// <summary>
        /// What follows the upload (copy the link, open it, delete the file, ...).
        /// </summary>
        public JSPostUploadAction PostUploadAction { get; set; }

        public UploadSource UploadSource { get; set; }

        /// <summary>
        /// The folder name the upload was asked for ("My Uploads", "Desktop Uploads"), when given.
        /// </summary>
        public string Destination { get; set; }

        /// <summary>
        /// True for a recording whose chunks were streamed while it was made.
        /// </summary>
        public bool IsChunkRecording { get; set; }

        /// <summary>
        /// Images of the item downloaded for its preview: their URL and the local file.
        /// </summary>
        public List<KeyValuePair<string, string>> DownloadedImages { get; set; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Share messages waiting until the item is done processing.
        /// </summary>
        public List<JSMessage> ShareQueue { get; set; } = new List<JSMessage>();

        /// <summary>
        /// Fills this item from the server's item object (keys code, name, file_ext, type, parent,
        /// state, is_favorite, is_locked, is_streaming_manifest, share_url, download_url, stats_url,
        /// embed_thumb_url) and returns it. Only the Uploading flag of State follows the server's
        /// state, so a rename or lock in progress is kept.
        /// </summary>
        public JSItem ParseItemInfo(JObject json)
        {
            bool isFile = (json.Value<string>("type") ?? "file") == "file";
            Code = json.Value<string>("code");
            Name = json.Value<string>("name") ?? "";
            FileExt = json.Value<string>("file_ext") ?? "";
            OriginalFileExt = FileExt;
            Type = isFile ? JSListItemType.File : JSListItemType.JSListItemTypeFolder;
            FileType = isFile ? "file" : "";
            Parent = json.Value<string>("parent");
            State = json.Value<string>("state") == "uploading" ? State | JSItemState.Uploading : State & ~JSItemState.Uploading;
            IsFavorite = json.Value<bool?>("is_favorite") ?? false;
            IsBucketLocked = json.Value<bool?>("is_locked") ?? false;
            IsStreamingManifest = json.Value<bool?>("is_streaming_manifest") ?? false;
            ShareURL = json.Value<string>("share_url") ?? "";
            DownloadURL = json.Value<string>("download_url") ?? "";
            StatsURL = json.Value<string>("stats_url") ?? "";
            EmbedThumbUrl = json.Value<string>("embed_thumb_url") ?? "";
            return this;
        }

        public JSItem Copy()
        {
            var copy = (JSItem)MemberwiseClone();
            copy.PropertyChanged = null;
            copy.DownloadedImages = new List<KeyValuePair<string, string>>(DownloadedImages);
            copy.ShareQueue = new List<JSMessage>(ShareQueue);
            return copy;
        }

        public override bool Equals(object obj)
        {
            return obj is JSItem other && other.Code == Code;
        }

        public override int GetHashCode()
        {
            return Code == null ? 0 : Code.GetHashCode();
        }

        protected void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
