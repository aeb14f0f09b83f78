using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Dalriria.Core.Lib.StreamingUpload
{
    /// <summary>
    /// Uploads a recording while it is made. The recording's folder fills with init.mp4 and
    /// segment_N.m4s; each file goes to its chunk URL of a streamed item once it is finished (a
    /// later segment exists, or the recording stopped), init.mp4 as chunk 0 and the segments as
    /// chunks 1, 2, ... in their order. When all are sent the item is completed and the folder
    /// removed. The item's creation, progress and completion are sent as the StreamingUpload*
    /// messages, with their event arguments as data.
    /// </summary>
    public class StreamingRecordingUploader : IRecordingUploader
    {
        private readonly CaptureControllerType _type;
        private readonly object _lock = new object();
        private readonly Dictionary<int, string> _chunkUrls = new Dictionary<int, string>();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private int _nextUrlOffset;
        private bool _created;
        private bool _stopped;
        private Task _worker;

        public event Action<int> ProgressChanged;

        public event Action<object> UploadCompleted;

        public event Action<string> UploadError;

        public StreamingRecordingUploader(string folderPath, CaptureControllerType type)
        {
            FolderPath = folderPath;
            _type = type;
            BucketFileCode = TempId;
        }

        /// <summary>
        /// The recording's folder.
        /// </summary>
        public string FolderPath { get; }

        /// <summary>
        /// The item's code once it is created; the folder's name until then.
        /// </summary>
        public string BucketFileCode { get; private set; }

        internal string TempId => Path.GetFileName(FolderPath.TrimEnd('\\', '/'));

        /// <summary>
        /// Lists the recording: as waiting (forceQueued, when others go first) or by creating its
        /// item on the server at once, so its link exists while it is recorded.
        /// </summary>
        public void Prepare(bool forceQueued)
        {
            if (forceQueued)
            {
                Send(JSMessageNames.StreamingUploadQueued, new StreamingUploadItemCreatedEventArgs { TempId = TempId, RecordingName = TempId });
            }
            else
            {
                CreateItem();
            }
        }

        /// <summary>
        /// Starts sending the finished files, in the background.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_worker == null)
                {
                    _worker = Task.Run(() => Run());
                }
            }
        }

        /// <summary>
        /// A recording left on disk is complete: every file in it is finished.
        /// </summary>
        public void Recover()
        {
            _stopped = true;
        }

        public void Stop(bool toUpload, string finalFilePath = null)
        {
            if (toUpload)
            {
                _stopped = true;
            }
            else
            {
                Cancel();
            }
        }

        /// <summary>
        /// Stops sending; an item already created is deleted from the server.
        /// </summary>
        public void Cancel()
        {
            _cancel.Cancel();
            if (_created)
            {
                WebAPI.DeleteItem(BucketFileCode);
            }
        }

        public void Dispose()
        {
            _cancel.Cancel();
        }

        private bool CreateItem()
        {
            if (_created)
            {
                return true;
            }
            JSWebApiResponse response = WebAPI.CreateItem(TempId, _type == CaptureControllerType.Audio ? "m4a" : "mp4", 0, null, stream: true);
            if (response.HttpStatusCode != HttpStatusCode.OK)
            {
                if (response.HttpStatusCode == HttpStatusCode.PaymentRequired)
                {
                    JSHelperFuncs.NotifyUploadsLimitReached();
                }
                return false;
            }
            CreateStreamingUploadData data = JsonConvert.DeserializeObject<CreateStreamingUploadResponse>(response.Json).Data;
            BucketFileCode = data.BucketFileCode;
            AddUrls(data.Urls, data.NextOffset);
            _created = true;
            Send(JSMessageNames.StreamingUploadItemCreated, new StreamingUploadItemCreatedEventArgs
            {
                BucketFileCode = BucketFileCode, Item = data.Item, RecordingName = TempId, TempId = TempId
            });
            return true;
        }

        private void AddUrls(ChunkUrlsContainer urls, int nextOffset)
        {
            foreach (ChunkUrlInfo chunk in urls?.Chunks ?? new List<ChunkUrlInfo>())
            {
                _chunkUrls[chunk.ChunkNumber] = chunk.UploadUrl;
            }
            _nextUrlOffset = nextOffset;
        }

        private string ChunkUrl(int chunkNumber)
        {
            while (!_chunkUrls.ContainsKey(chunkNumber))
            {
                JSWebApiResponse response = WebAPI.GetNextChunkUrls(BucketFileCode, _nextUrlOffset);
                GetNextChunkUrlsData data = response.HttpStatusCode == HttpStatusCode.OK ? JsonConvert.DeserializeObject<GetNextChunkUrlsResponse>(response.Json).Data : null;
                if (data == null || data.NextOffset <= _nextUrlOffset)
                {
                    throw new WebException("No upload address for chunk " + chunkNumber + ".");
                }
                AddUrls(data.Urls, data.NextOffset);
            }
            return _chunkUrls[chunkNumber];
        }

        private void Run()
        {
            try
            {
                if (!CreateItem())
                {
                    throw new WebException("The recording's item was not created.");
                }
                DateTime startedAt = DateTime.UtcNow;
                int sent = 0;
                long sentBytes = 0;
                while (!_cancel.IsCancellationRequested)
                {
                    bool stopped = _stopped;
                    List<string> files = Files();
                    // A file is finished when a later one exists, or when nothing more will come.
                    if (sent < files.Count && (stopped || sent < files.Count - 1))
                    {
                        string file = files[sent];
                        JSWebApiResponse response = WebAPI.UploadChunk(ChunkUrl(sent), file, sent == 0 ? 0 : Duration(file));
                        if (response.HttpStatusCode != HttpStatusCode.OK)
                        {
                            throw new WebException("Chunk " + sent + " was not sent (" + (int)response.HttpStatusCode + ").");
                        }
                        sent++;
                        sentBytes += new FileInfo(file).Length;
                        var progress = new StreamingUploadProgressEventArgs
                        {
                            TotalChunks = files.Count, UploadedChunks = sent, UploadedBytes = sentBytes, IsTotalKnown = stopped,
                            TotalBytes = files.Sum(f => new FileInfo(f).Length), CurrentChunkNumber = sent - 1
                        };
                        ProgressChanged?.Invoke(progress.ProgressPercentage);
                        Send(JSMessageNames.StreamingUploadProgress, progress);
                    }
                    else if (stopped)
                    {
                        break;
                    }
                    else
                    {
                        _cancel.Token.WaitHandle.WaitOne(500);
                    }
                }
                if (_cancel.IsCancellationRequested)
                {
                    // Reported as an error, so whoever waits for the end (crash recovery's queue) moves on.
                    throw new OperationCanceledException("The upload was cancelled.");
                }

                JSWebApiResponse completed = WebAPI.CompleteStreamingUpload(BucketFileCode);
                if (completed.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new WebException("The recording was not completed (" + (int)completed.HttpStatusCode + ").");
                }
                JObject item = JsonConvert.DeserializeObject<CompleteStreamingUploadResponse>(completed.Json).Data?.Item;
                Send(JSMessageNames.StreamingUploadCompleted, new StreamingUploadCompletedEventArgs
                {
                    BucketFileCode = BucketFileCode, Item = item, TotalChunksUploaded = sent, TotalUploadTime = (DateTime.UtcNow - startedAt).TotalSeconds
                });
                try
                {
                    Directory.Delete(FolderPath, true);
                }
                catch (Exception e)
                {
                    JSLog.Log("StreamingUpload :: Folder not removed: " + e.Message, JSLog.LogType.Info);
                }
                UploadCompleted?.Invoke(item);
            }
            catch (Exception e)
            {
                JSLog.Log("StreamingUpload :: " + TempId + " failed: " + e.Message, JSLog.LogType.Exception);
                UploadError?.Invoke(e.Message);
            }
        }

        /// <summary>
        /// init.mp4 (when there), then the segments by their number.
        /// </summary>
        private List<string> Files()
        {
            string init = Path.Combine(FolderPath, "init.mp4");
            if (!File.Exists(init))
            {
                return new List<string>();
            }
            var segments = Directory.GetFiles(FolderPath, "segment_*.m4s")
                .Select(f => new { File = f, Number = int.TryParse(Path.GetFileNameWithoutExtension(f).Substring(8), out int n) ? n : -1 })
                .Where(s => s.Number >= 0).OrderBy(s => s.Number).Select(s => s.File);
            return new[] { init }.Concat(segments).ToList();
        }

        /// <summary>
        /// The segment's length as the recorder's playlist in the folder gives it; 0 when unknown.
        /// </summary>
        private double Duration(string segment)
        {
            string playlist = Directory.GetFiles(FolderPath, "*.m3u8").FirstOrDefault();
            if (playlist == null)
            {
                return 0;
            }
            string[] lines = File.ReadAllLines(playlist);
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim() == Path.GetFileName(segment) && lines[i - 1].StartsWith("#EXTINF:")
                    && double.TryParse(lines[i - 1].Substring(8).Split(',')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                {
                    return seconds;
                }
            }
            return 0;
        }

        private static void Send(string name, object args)
        {
            MessageManager.Shared.SendMessage(new JSMessage(name, args));
        }
    }
}
