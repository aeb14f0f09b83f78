using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Lib.StreamingUpload;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Dalriria.UI.UIHelper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>
    /// Uploads as the app joins them (TryUploadFiles → SYVAVOUploaderHelper → JSController →
    /// UploadManager) and streamed recordings, against the stand-in server.
    /// </summary>
    [Collection(StandInServer.Collection)]
    public sealed class UploadTests : ControllerTestBase
    {
        /// <summary>
        /// These are the names the controller listens to, passed to the base class as the names
        /// sent.
        /// </summary>
        private static readonly string[] ToController =
        {
            JSMessageNames.SignUpUser, JSMessageNames.FilesReceivedForUpload, JSMessageNames.FilesQueuedToUpload, JSMessageNames.PostLoginQueue,
            JSMessageNames.UploadComplete, JSMessageNames.UploadFailed, JSMessageNames.UploadCancelled, JSMessageNames.UploadProgress,
            JSMessageNames.CancelUpload, JSMessageNames.ReplaceItem, JSMessageNames.StreamingUploadItemCreated,
            JSMessageNames.StreamingUploadQueued, JSMessageNames.StreamingUploadCompleted, JSMessageNames.StreamingUploadProgress
        };

        /// <summary>
        /// These are the only names the inbox keeps. Taking any other name waits the full timeout
        /// and then throws.
        /// </summary>
        private static readonly string[] Received =
        {
            JSMessageNames.LoginResult, JSMessageNames.SetupListSource, JSMessageNames.UploadComplete, JSMessageNames.UploadFailed,
            JSMessageNames.UploadCancelled, JSMessageNames.UploadProgress, JSMessageNames.UIShowReplaceDuplicate,
            JSMessageNames.UIShowConfirmationWindow, JSMessageNames.StreamingUploadCompleted
        };

        /// <summary>
        /// UploadManager takes the ready files and the user's answers about duplicate names. The
        /// controller and the helper hand work on to it.
        /// </summary>
        private readonly UploadManager _uploads = new UploadManager
        {
            ListenTo = new[]
            {
                JSMessageNames.FilesReadyToUpload, JSMessageNames.CancelUpload, JSMessageNames.ApplicationState, JSMessageNames.UploadFileAndDelete,
                JSMessageNames.CancelReplaceDuplicate, JSMessageNames.ReplaceItem, JSMessageNames.DuplicateItem
            }
        };
        /// <summary>
        /// The helper turns TryUploadFiles dictionaries into upload requests and also follows
        /// ApplicationState.
        /// </summary>
        private readonly SYVAVOUploaderHelper _helper = new SYVAVOUploaderHelper { ListenTo = new[] { JSMessageNames.ApplicationState, JSMessageNames.TryUploadFiles } };

        static UploadTests()
        {
            // The post-upload action copies the link with WinForms.
            TestFolders.UseKdeSession();
        }

        public UploadTests(StandInServer server) : base(server, ToController, Received)
        {
            MessageManager.Shared.AddMessageListener(_uploads);
            MessageManager.Shared.AddMessageListener(_helper);
        }

        /// <summary>
        /// Both listeners leave the bus before UploadManager is disposed. The base class then does
        /// the same for the controller and the inbox.
        /// </summary>
        public override void Dispose()
        {
            MessageManager.Shared.RemoveMessageListener(_uploads.ListenTo, _uploads);
            MessageManager.Shared.RemoveMessageListener(_helper.ListenTo, _helper);
            _uploads.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// This builds the TryUploadFiles payload with one or two keys. For example, ("FileList",
        /// [folder], "Destination", "My Uploads") gives a dictionary with both entries.
        /// </summary>
        private static void TryUpload(string key, object value, string key2 = null, object value2 = null)
        {
            var data = new Dictionary<string, object> { { key, value } };
            if (key2 != null)
            {
                data[key2] = value2;
            }
            Send(JSMessageNames.TryUploadFiles, data);
        }

        /// <summary>
        /// Only the first message of that name whose item has this FilePath is taken, and the
        /// others stay queued. This means concurrent uploads can finish in any order.
        /// </summary>
        private JSItem Reported(string name, string path)
        {
            return (JSItem)_inbox.Take(name, m => ((JSItem)m.Data).FilePath == path).Data;
        }

        /// <summary>
        /// Lists up to 100 entries, from offset 0, of a folder in the personal list. A null folder
        /// means the top level.
        /// </summary>
        private static JObject[] Children(string folder)
        {
            return ((JArray)JObject.Parse(WebAPI.ListRequestFolders("personal", folder, 0, 100).Json)["data"]).Cast<JObject>().ToArray();
        }

        /// <summary>
        /// The playlist is named after the folder and always lists two segments, of 4.0 and 2.5
        /// seconds. Only the segment files passed in are written, so passing one leaves segment_1
        /// to be written later.
        /// </summary>
        private static string MakeRecording(string folder, params string[] segments)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "init.mp4"), "init");
            File.WriteAllText(Path.Combine(folder, Path.GetFileName(folder) + ".m3u8"), "#EXTM3U\n#EXTINF:4.000000,\nsegment_0.m4s\n#EXTINF:2.500000,\nsegment_1.m4s\n");
            for (int i = 0; i < segments.Length; i++)
            {
                File.WriteAllText(Path.Combine(folder, "segment_" + i + ".m4s"), segments[i]);
            }
            return folder;
        }

        [Fact]
        public void AFileAFolderALinkAndADroppedNoteAreUploadedIntoTheList()
        {
            FileItemList list = SignUp("ida@example.org");
            string dir = TestFolders.Make();
            string file = Path.Combine(dir, "report.txt");
            File.WriteAllText(file, "numbers");
            // This creates album/more and keeps album, the parent of more, as the folder to
            // upload.
            string folder = Directory.CreateDirectory(Path.Combine(dir, "album", "more")).Parent.FullName;
            File.WriteAllText(Path.Combine(folder, "a.png"), "png");
            File.WriteAllText(Path.Combine(folder, "more", "b.txt"), "b");

            TryUpload("File", file);
            TryUpload("FileList", new[] { folder }, "Destination", "My Uploads");
            TryUpload("URL", "https://example.org/page");
            // The note gets a unique name in the app's temp folder, where it counts as a temporary
            // file.
            string note = Path.Combine(JSPaths.GetTempFolder(), "Note " + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(note, "dropped");
            Send(JSMessageNames.UploadFileAndDelete, note);
            JSItem sent = Reported(JSMessageNames.UploadComplete, file);
            JSItem album = Reported(JSMessageNames.UploadComplete, folder);
            JSItem link = Reported(JSMessageNames.UploadComplete, "https://example.org/page");
            JSItem dropped = Reported(JSMessageNames.UploadComplete, note);
            // The controller adds items to the list on the dispatcher thread, so the test waits
            // until those same item objects appear.
            TestFolders.WaitFor(() => new[] { sent, album, link, dropped }.All(i => list.Any(l => ReferenceEquals(l, i))));
            // This waits for a progress message whose value is 10.
            _inbox.Take(JSMessageNames.UploadProgress, m => (int)m.Data == 10);

            Assert.Equal(new[] { "report", "txt" }, new[] { sent.Name, sent.FileExt });
            // The server stores each upload's content under files/ by its code.
            Assert.Equal("numbers", File.ReadAllText(Path.Combine(_server.DataDir, "files", sent.Code)));
            // The folder went into the named folder at the top, with all it holds.
            JObject destination = Children(null).Single(c => (string)c["type"] == "folder" && (string)c["name"] == "My Uploads");
            Assert.Equal((string)destination["code"], album.Parent);
            // Names are joined with their extension, so the subfolder more, which has an empty
            // extension, reads "more.".
            Assert.Equal(new[] { "a.png", "more." }, Children(album.Code).Select(c => c["name"] + "." + c["file_ext"]).OrderBy(n => n));
            string more = (string)Children(album.Code).Single(c => (string)c["name"] == "more")["code"];
            Assert.Equal("b", File.ReadAllText(Path.Combine(_server.DataDir, "files", (string)Children(more).Single()["code"])));
            // A link is sent as an Internet shortcut; its temporary file goes.
            Assert.Equal("url", link.FileExt);
            Assert.Contains("URL=https://example.org/page", File.ReadAllText(Path.Combine(_server.DataDir, "files", link.Code)));
            // The .url shortcut made for the link is gone from the temp folder.
            Assert.Empty(Directory.GetFiles(JSPaths.GetTempFolder(), "*.url"));
            // A dropped note is a temporary file: it goes once it is sent.
            Assert.Equal("dropped", File.ReadAllText(Path.Combine(_server.DataDir, "files", dropped.Code)));
            TestFolders.WaitFor(() => !File.Exists(note));
        }

        [Fact]
        public void AnExistingNameIsAskedAboutAndAnUploadPastThePlanFails()
        {
            FileItemList list = SignUp("jo@example.org");
            string file = Path.Combine(TestFolders.Make(), "memo.txt");
            File.WriteAllText(file, "one");
            TryUpload("File", file);
            string first = Reported(JSMessageNames.UploadComplete, file).Code;

            // Asked about the name, the user cancels, then replaces the listed item.
            TryUpload("File", file);
            // The second upload under the same name is held, and the duplicate question arrives
            // carrying the item.
            var asked = (JSItem)_inbox.Take(JSMessageNames.UIShowReplaceDuplicate).Data;
            Send(JSMessageNames.CancelReplaceDuplicate, asked);
            // Cancelling reports back the very item that was asked about.
            Assert.Same(asked, Reported(JSMessageNames.UploadCancelled, file));
            File.WriteAllText(file, "two");
            TryUpload("File", file);
            asked = (JSItem)_inbox.Take(JSMessageNames.UIShowReplaceDuplicate).Data;
            Send(JSMessageNames.ReplaceItem, asked);
            Assert.Same(asked, Reported(JSMessageNames.UploadComplete, file));
            // After the replace the top level still holds a single entry, but with a new code.
            JObject memo = Children(null).Single();
            Assert.NotEqual(first, (string)memo["code"]);
            Assert.Equal("two", File.ReadAllText(Path.Combine(_server.DataDir, "files", asked.Code)));
            // The list ends with a single memo item for the replaced upload.
            TestFolders.WaitFor(() => list.Count(i => i.Name == "memo") == 1);

            // The server counts the free plan's uploads: past them it refuses, and the upgrade prompt shows.
            for (int i = 0; i < 24; i++)
            {
                // Items created directly through WebAPI count against the server's free-plan
                // allowance, so the next upload is refused.
                WebAPI.CreateItem("x" + i, "txt", 1, null);
            }
            string other = Path.Combine(Path.GetDirectoryName(file), "other.txt");
            File.WriteAllText(other, "three");
            TryUpload("File", other);
            JSMessage failed = _inbox.Take(JSMessageNames.UploadFailed);
            Assert.Contains("upload limit", failed.Message);
            Assert.Equal(JSNotifyMessageNames.UploadsLimitReached.Title, ((JSNotifyMessageItem)_inbox.Take(JSMessageNames.UIShowConfirmationWindow).Data).Title);
            // After the refusal the app's count of uploads left is 0.
            Assert.Equal(0, UserSettings.Default.UploadsAvailable);
            // The failed item is removed from the list.
            TestFolders.WaitFor(() => !list.Any(i => ReferenceEquals(i, failed.Data)));
        }

        [Fact]
        public void TheFileExistsPreferenceAnswersForTheUser()
        {
            SignUp("kai@example.org");
            string file = Path.Combine(TestFolders.Make(), "memo.txt");
            File.WriteAllText(file, "one");
            TryUpload("File", file);
            Reported(JSMessageNames.UploadComplete, file);
            try
            {
                // Replace, then keep both: no question either time.
                Settings.Default.FileExists = 1;
                File.WriteAllText(file, "two");
                TryUpload("File", file);
                JSItem replaced = Reported(JSMessageNames.UploadComplete, file);
                Assert.Equal("two", File.ReadAllText(Path.Combine(_server.DataDir, "files", Children(null).Single()["code"].ToString())));
                Settings.Default.FileExists = 2;
                TryUpload("File", file);
                Reported(JSMessageNames.UploadComplete, file);
                Assert.Equal(2, Children(null).Length);
                // A zero timeout checks that no duplicate question was queued at any point.
                Assert.Null(_inbox.TryTake(JSMessageNames.UIShowReplaceDuplicate, 0));
                // The item replaced earlier is still one of the two top-level entries.
                Assert.Contains(Children(null), c => (string)c["code"] == replaced.Code);
            }
            finally
            {
                Settings.Default.FileExists = 0;
            }
        }

        [Fact]
        public void ARecordingIsStreamedInChunksWhileItIsMade()
        {
            FileItemList list = SignUp("kim@example.org");
            string folder = MakeRecording(Path.Combine(TestFolders.Make(), "Screen Recording 1"), "first");
            IRecordingUploader uploader = RecordingUploaderService.CreateUploader(true, folder, CaptureControllerType.VideoWithAudio);
            uploader.Start();

            // The segment still being written waits for the next one.
            TestFolders.WaitFor(() => File.Exists(Path.Combine(_server.DataDir, "chunks", uploader.BucketFileCode, "0")));
            string chunks = Path.Combine(_server.DataDir, "chunks", uploader.BucketFileCode);
            Thread.Sleep(1000);
            Assert.Single(Directory.GetFiles(chunks));
            // Writing segment_1 lets segment 0 go. Stop(true) then ends the stream and sends what
            // is left.
            File.WriteAllText(Path.Combine(folder, "segment_1.m4s"), "second");
            uploader.Stop(true);

            var done = (StreamingUploadCompletedEventArgs)_inbox.Take(JSMessageNames.StreamingUploadCompleted).Data;
            // The three chunks are init, first and second, stored as 0, 1 and 2.
            Assert.Equal(3, done.TotalChunksUploaded);
            Assert.Equal(new[] { "init", "first", "second" }, new[] { "0", "1", "2" }.Select(n => File.ReadAllText(Path.Combine(chunks, n))));
            string manifest = new WebClient().DownloadString(_server.Url + "/f/" + done.BucketFileCode + "/index.m3u8");
            // The server's manifest writes the durations with three decimals, so the playlist's
            // 4.000000 becomes 4.000.
            Assert.Contains("#EXTINF:4.000,", manifest);
            Assert.Contains("#EXTINF:2.500,", manifest);
            // The folder goes after the completion is announced (the message comes through the thread pool meanwhile).
            TestFolders.WaitFor(() => !Directory.Exists(folder));
            TestFolders.WaitFor(() => list.Any(i => i.Code == done.BucketFileCode && !i.State.HasFlag(JSItemState.Uploading)));
        }

        [Fact]
        public void ARecordingLeftOnDiskIsRecoveredAfterSignIn()
        {
            string name = "Screen Recording left " + Guid.NewGuid().ToString("N");
            string folder = MakeRecording(Path.Combine(JSPaths.GetTempFolder(), name), "a", "b");
            // Left a while ago (Mono reads a folder's creation time as the older of its change and write times).
            Directory.SetCreationTime(folder, DateTime.Now.AddMinutes(-5));
            Directory.SetLastWriteTime(folder, DateTime.Now.AddMinutes(-5));
            // The scan runs once per process, once the lists have loaded; an earlier test may have used it.
            typeof(StreamingUploadCrashRecovery).GetField("_hasRun", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            FileItemList list = SignUp("lee@example.org");

            // The recovered folder is deleted once its upload ends. The server item is then ready
            // with 3 chunks: init, a and b.
            TestFolders.WaitFor(() => !Directory.Exists(folder));
            JObject item = Children(null).Single(c => (string)c["name"] == name);
            Assert.Equal("ready", (string)item["state"]);
            Assert.Equal(3, Directory.GetFiles(Path.Combine(_server.DataDir, "chunks", (string)item["code"])).Length);
            TestFolders.WaitFor(() => list.Any(i => i.Code == (string)item["code"] && !i.State.HasFlag(JSItemState.Uploading)));
        }
    }
}
