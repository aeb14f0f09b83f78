using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Newtonsoft.Json.Linq;

namespace Dalriria.Core.Utils
{
    /// <summary>
    /// Sends the item the controller hands over (FilesReadyToUpload) to the server, one at a time: a
    /// file, a folder with all it holds, or a link (as an Internet shortcut file), into its
    /// Destination folder when one is named. The same item, filled with the server's values, is
    /// reported by exactly one of UploadComplete, UploadFailed (the reason in Message) or
    /// UploadCancelled; UploadProgress carries tenths (0-10), the tray's frames. A name that already
    /// exists there is asked about first (UIShowReplaceDuplicate) unless the FileExists preference
    /// answers, then replaced or duplicated.
    /// </summary>
    public class UploadManager : IMessageListener, IDisposable
    {
        private readonly MessageManager _messageManager = MessageManager.Shared;
        private readonly object _lock = new object();
        private JSItem _current;
        private CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// The listed items of the same name while the user is asked; null otherwise.
        /// </summary>
        private List<string> _existing;
        private long _progressTotal;
        private long _progressDone;
        private int _progressShown;

        public string[] ListenTo { get; set; }

        public void ReceiveMessage(JSMessage msg)
        {
            if (msg.Name == JSMessageNames.FilesReadyToUpload)
            {
                var item = (JSItem)msg.Data;
                lock (_lock)
                {
                    _current = item;
                    _existing = null;
                    _cancel = new CancellationTokenSource();
                }
                Upload(item, askIfExists: true);
            }
            else if (msg.Name == JSMessageNames.ReplaceItem || msg.Name == JSMessageNames.DuplicateItem)
            {
                var item = msg.Data as JSItem;
                List<string> existing;
                lock (_lock)
                {
                    if (!ReferenceEquals(item, _current) || _existing == null)
                    {
                        return;
                    }
                    existing = _existing;
                    _existing = null;
                }
                if (msg.Name == JSMessageNames.ReplaceItem)
                {
                    existing.ForEach(code => WebAPI.DeleteItem(code));
                }
                Upload(item, askIfExists: false);
            }
            else if (msg.Name == JSMessageNames.CancelUpload || msg.Name == JSMessageNames.CancelReplaceDuplicate)
            {
                Cancel(msg.Data as JSItem);
            }
            else if (msg.Name == JSMessageNames.ApplicationState)
            {
                // Signing out or closing stops the upload on its way.
                var state = (JSApplicationState)msg.Data;
                if (!state.HasFlag(JSApplicationState.Login) || state.HasFlag(JSApplicationState.ApplicationClosing))
                {
                    Cancel(null);
                }
            }
            else if (msg.Name == JSMessageNames.UploadFileAndDelete)
            {
                _messageManager.SendMessage(new JSMessage(JSMessageNames.TryUploadFiles, new Dictionary<string, object>
                {
                    { "File", (string)msg.Data }, { "Delete", true }
                }));
            }
        }

        /// <summary>
        /// Stops the item on its way (any, when item is null). One waiting for the replace or
        /// duplicate answer is reported cancelled here; one being sent is reported by its upload.
        /// </summary>
        private void Cancel(JSItem item)
        {
            JSItem asked = null;
            lock (_lock)
            {
                if (_current == null || (item != null && !ReferenceEquals(item, _current)))
                {
                    return;
                }
                if (_existing != null)
                {
                    asked = _current;
                    _existing = null;
                    _current = null;
                }
                _cancel.Cancel();
            }
            if (asked != null)
            {
                Finish(asked, JSMessageNames.UploadCancelled);
            }
        }

        private void Upload(JSItem item, bool askIfExists)
        {
            CancellationToken cancel;
            lock (_lock)
            {
                cancel = _cancel.Token;
            }
            string shortcut = null;
            try
            {
                bool link = item.UploadType.HasFlag(JSUploadType.JSUploadTypeLink);
                bool folder = !link && Directory.Exists(item.FilePath);
                if (!link && !folder && !File.Exists(item.FilePath))
                {
                    throw new FileNotFoundException("The file no longer exists.");
                }
                string ext = link ? "url" : folder ? "" : item.FileExt;
                bool team = item.Parent == "team";
                string parent = team ? "team" : "root";
                if (!string.IsNullOrEmpty(item.Destination))
                {
                    JObject destination = Children(parent, team).FirstOrDefault(c => c.Value<string>("type") == "folder" && c.Value<string>("name") == item.Destination)
                        ?? Check(WebAPI.CreateLibraryFolder(item.Destination, null, team));
                    parent = destination.Value<string>("code");
                }
                if (askIfExists)
                {
                    List<string> existing = Children(parent, team).Where(c => c.Value<string>("name") == item.Name && c.Value<string>("file_ext") == ext
                        && c.Value<string>("type") == (folder ? "folder" : "file")).Select(c => c.Value<string>("code")).ToList();
                    if (existing.Count > 0)
                    {
                        lock (_lock)
                        {
                            _existing = existing;
                        }
                        // The "When a file already exists" preference: 0 asks, 1 replaces, 2 keeps both,
                        // each as the user's answer would.
                        int fileExists = Settings.Default.FileExists;
                        _messageManager.SendMessage(new JSMessage(fileExists == 1 ? JSMessageNames.ReplaceItem
                            : fileExists == 2 ? JSMessageNames.DuplicateItem : JSMessageNames.UIShowReplaceDuplicate, item));
                        return;
                    }
                }

                string path = item.FilePath;
                if (link)
                {
                    path = shortcut = Path.Combine(JSPaths.GetTempFolder(), Guid.NewGuid().ToString("N") + ".url");
                    File.WriteAllText(shortcut, "[InternetShortcut]\r\nURL=" + item.FilePath + "\r\n");
                }
                _progressDone = 0;
                _progressShown = -1;
                _progressTotal = folder ? Directory.GetFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : new FileInfo(path).Length;
                Progress(0);
                JObject result = folder ? SendFolder(path, item.Name, parent, cancel) : SendFile(path, item.Name, ext, parent, cancel);
                item.ParseItemInfo(result);
                Finish(item, JSMessageNames.UploadComplete);
            }
            catch (OperationCanceledException)
            {
                Finish(item, JSMessageNames.UploadCancelled);
            }
            catch (Exception e)
            {
                JSLog.Log("UploadManager > " + item.FilePath + " not uploaded: " + e.Message, JSLog.LogType.Exception);
                Finish(item, cancel.IsCancellationRequested ? JSMessageNames.UploadCancelled : JSMessageNames.UploadFailed, e.Message);
            }
            finally
            {
                if (shortcut != null)
                {
                    File.Delete(shortcut);
                }
            }
        }

        /// <summary>
        /// Creates the file's item in parent and sends its bytes; answers the finished item. An item
        /// whose bytes did not all arrive is deleted again.
        /// </summary>
        private JObject SendFile(string path, string name, string ext, string parent, CancellationToken cancel)
        {
            long size = new FileInfo(path).Length;
            JObject created = Check(WebAPI.CreateItem(name, ext, size, parent));
            try
            {
                cancel.ThrowIfCancellationRequested();
                JSWebApiResponse sent = WebAPI.UploadFile(created.Value<string>("upload_url"), path, (done, total) => Progress(done), cancel);
                cancel.ThrowIfCancellationRequested();
                _progressDone += size;
                return (JObject)Check(sent)["item"];
            }
            catch
            {
                WebAPI.DeleteItem(created.Value<string>("code"));
                throw;
            }
        }

        /// <summary>
        /// Creates the folder in parent and sends what it holds into it; the folder goes again
        /// when any of it fails.
        /// </summary>
        private JObject SendFolder(string path, string name, string parent, CancellationToken cancel)
        {
            JObject created = Check(WebAPI.CreateLibraryFolder(name, parent == "root" || parent == "team" ? null : parent, parent == "team"));
            string code = created.Value<string>("code");
            try
            {
                foreach (string file in Directory.GetFiles(path))
                {
                    SendFile(file, Path.GetFileNameWithoutExtension(file), Path.GetExtension(file).TrimStart('.'), code, cancel);
                }
                foreach (string folder in Directory.GetDirectories(path))
                {
                    SendFolder(folder, Path.GetFileName(folder), code, cancel);
                }
                return Check(WebAPI.GetItem(code));
            }
            catch
            {
                WebAPI.DeleteItem(code);
                throw;
            }
        }

        /// <summary>
        /// The items directly in parent ("root", "team" or a folder's code).
        /// </summary>
        private static IEnumerable<JObject> Children(string parent, bool team)
        {
            JSWebApiResponse response = WebAPI.ListRequestFolders(team ? "team" : "personal", parent == "root" || parent == "team" ? null : parent, 0, 1000);
            return response.HttpStatusCode == HttpStatusCode.OK ? ((JArray)JObject.Parse(response.Json)["data"]).OfType<JObject>() : Enumerable.Empty<JObject>();
        }

        /// <summary>
        /// The answer's data; otherwise the server's reason as an exception. A plan with no uploads
        /// left (402) also shows the upgrade prompt.
        /// </summary>
        private static JObject Check(JSWebApiResponse response)
        {
            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                return (JObject)JObject.Parse(response.Json)["data"];
            }
            if (response.HttpStatusCode == HttpStatusCode.PaymentRequired)
            {
                UserSettings.Default.UploadsAvailable = 0;
                JSHelperFuncs.NotifyUploadsLimitReached();
            }
            string reason = null;
            try
            {
                reason = (string)JObject.Parse(response.Json)["errors"]?[0]?["message"];
            }
            catch (Exception)
            {
            }
            throw new WebException(reason ?? "The server could not be reached (" + (int)response.HttpStatusCode + ").");
        }

        /// <summary>
        /// Tells the tray each new tenth of the bytes sent.
        /// </summary>
        private void Progress(long sentOfFile)
        {
            int tenth = _progressTotal <= 0 ? 10 : (int)Math.Min(10, (_progressDone + sentOfFile) * 10 / _progressTotal);
            if (tenth != _progressShown)
            {
                _progressShown = tenth;
                _messageManager.SendMessage(new JSMessage(JSMessageNames.UploadProgress, tenth));
            }
        }

        private void Finish(JSItem item, string name, string reason = null)
        {
            lock (_lock)
            {
                if (ReferenceEquals(item, _current))
                {
                    _current = null;
                }
            }
            _messageManager.SendMessage(new JSMessage(name, item, reason));
        }

        public void Dispose()
        {
            Cancel(null);
        }
    }
}
