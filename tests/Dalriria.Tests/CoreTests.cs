/*
 * Tests core rules against the process-wide singletons: the message bus's asynchronous delivery
 * and synchronous answers, settings written to file and restored, application-state flags read
 * under other names, item-list copy and merge, workspace parsing and equality, MP4 box reading and
 * annotation preset storage. Messages reach listeners off the test thread, so tests poll with
 * TestFolders.WaitFor rather than reading at once. Tests that change Settings.Default,
 * UserSettings.Default or stored presets put the old values back or delete what they made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>The rules of Dalriria.Core the other parts rest on.</summary>
    public class CoreTests
    {
        /// <summary>
        /// One class serves both roles: it receives asynchronous deliveries for the names in
        /// ListenTo and answers synchronous requests for the names in SynchronousListenTo.
        /// </summary>
        private class Listener : IMessageListener, ISynchronousMessageListener
        {
            /// <summary>
            /// Locked while adding, since deliveries to one listener may arrive on more than one
            /// thread.
            /// </summary>
            public readonly List<JSMessage> Received = new List<JSMessage>();
            /// <summary>
            /// Starts set, so ReceiveMessage passes straight through; a listener given an unset
            /// gate holds its delivery until the test sets it.
            /// </summary>
            public ManualResetEventSlim Gate = new ManualResetEventSlim(true);
            public object Answer;
            public string[] ListenTo { get; set; }
            public string[] SynchronousListenTo { get; set; }

            public void ReceiveMessage(JSMessage msg)
            {
                // Blocks the delivering thread until Gate is set, so the message is recorded only
                // afterwards.
                Gate.Wait();
                lock (Received) Received.Add(msg);
            }

            public object ReceiveSynchronousMessage(JSMessage msg)
            {
                // Every request gets the same Answer, which is null unless the test set one.
                return Answer;
            }
        }

        [Fact]
        public void MessageBus_DeliversToEveryListenerAsynchronously_AndAnswersSynchronously()
        {
            string name = "CoreTests.Ping", other = "CoreTests.Other";
            // Its unset gate holds the first delivery, showing whether SendMessage waits for
            // listeners.
            var blocked = new Listener { ListenTo = new[] { name }, Gate = new ManualResetEventSlim(false) };
            var second = new Listener { ListenTo = new[] { name, other } };
            // Listens only to the other name, so it must receive nothing: delivery goes by name.
            var bystander = new Listener { ListenTo = new[] { other } };
            var answering = new Listener { SynchronousListenTo = new[] { name }, Answer = "pong" };
            foreach (var l in new[] { blocked, second, bystander })
                MessageManager.Shared.AddMessageListener(l);
            // Registered only as a synchronous listener, so it is asked by GetMessageResponse and
            // gets no SendMessage deliveries.
            MessageManager.Shared.AddSynchronusMessageListener(answering);

            // SendMessage returns while the first listener still waits: delivery is asynchronous.
            MessageManager.Shared.SendMessage(new JSMessage(name, 42));
            // second receives while blocked is still held, so one slow listener does not hold back
            // the others.
            TestFolders.WaitFor(() => second.Received.Count == 1);
            Assert.Empty(blocked.Received);
            // Releasing the gate lets the held delivery finish, and the data 42 arrives unchanged.
            blocked.Gate.Set();
            TestFolders.WaitFor(() => blocked.Received.Count == 1);
            Assert.Equal(42, blocked.Received[0].Data);
            Assert.Empty(bystander.Received);

            Assert.Equal("pong", MessageManager.Shared.GetMessageResponse(new JSMessage(name)));
            // With no synchronous listener for a name, GetMessageResponse gives false.
            Assert.Equal(false, MessageManager.Shared.GetMessageResponse(new JSMessage("CoreTests.NoOneAnswers")));

            // A listener that leaves a name leaves the others on it.
            var leaving = new Listener { SynchronousListenTo = new[] { name } };
            MessageManager.Shared.AddSynchronusMessageListener(leaving);
            // Removal takes the names and the listener; answering stays on the same name and still
            // gives "pong" below.
            MessageManager.Shared.RemoveSynchronusMessageListener(leaving.SynchronousListenTo, leaving);
            // After removal blocked's count stays at one while second reaches two.
            MessageManager.Shared.RemoveMessageListener(blocked.ListenTo, blocked);
            MessageManager.Shared.SendMessage(new JSMessage(name, 43));
            TestFolders.WaitFor(() => second.Received.Count == 2);
            Assert.Single(blocked.Received);
            Assert.Equal("pong", MessageManager.Shared.GetMessageResponse(new JSMessage(name)));
        }

        [Fact]
        public void Settings_AreSavedAndReadBack_AndRestoredFromTheirCopy()
        {
            // Kept so finally can write it back even if an assertion fails.
            int fps = Settings.Default.RecordingFPS;
            try
            {
                // Writes the setting by its name; fps + 1 always differs from the stored value,
                // e.g. 30 becomes 31.
                UserData.SetSettingsForKey("RecordingFPS", fps + 1);
                // A new instance reads the saved file, not the values held in memory.
                Assert.Equal(fps + 1, new Settings().RecordingFPS);
                Assert.Equal(fps + 1, UserData.GetSettingsForKey("RecordingFPS"));
            }
            finally
            {
                UserData.SetSettingsForKey("RecordingFPS", fps);
            }

            string team = UserSettings.Default.TeamName;
            UserSettings.Default.TeamName = "Team A";
            // "Team A" is saved here, then changed only in memory; the restore below must bring
            // the saved value back.
            UserData.SaveSettings(JSSettingsType.Account, true);
            UserSettings.Default.TeamName = "Changed";
            Assert.Equal(SettingsRestoreResult.Success, UserData.RestoreAllSettings(JSSettingsType.User));
            Assert.Equal("Team A", UserSettings.Default.TeamName);
            // Both Default and a fresh instance read "Team A" after the restore.
            Assert.Equal("Team A", new UserSettings().TeamName);
            // Puts the old team name back and saves it, so the file no longer holds "Team A".
            UserSettings.Default.TeamName = team;
            UserData.SaveSettings(JSSettingsType.User, true);
        }

        [Fact]
        public void StateSetUnderOneName_IsSeenUnderItsSynonyms()
        {
            var listener = new StateListener();
            MessageManager.Shared.AddMessageListener(listener);

            // Each update sends one UpdateApplicationState message, so the listener waits for at
            // least two.
            JSApplicationStateHelper.UpdateStateRecording(true);
            JSApplicationStateHelper.UpdateStateRecordingPaused(true);
            TestFolders.WaitFor(() => listener.Count >= 2);
            var state = listener.State;

            // State was built from the Recording and RecordingPaused flags; these checks pass only
            // if the other names carry the same bits.
            Assert.True(state.HasOneOfFlags(JSApplicationState.ScreenRecording));
            Assert.True(state.HasFlag(JSApplicationState.IsRecordingScreen) && state.HasFlag(JSApplicationState.RECORDING));
            Assert.True(state.HasFlag(JSApplicationState.PAUSED) && state.HasFlag(JSApplicationState.IsRecordingPaused));
            // IsUploading was never set, so the names checked above are not matching just any
            // flag.
            Assert.False(state.HasFlag(JSApplicationState.IsUploading));

            // The shortcut a recording control sends is read under its event name.
            Assert.Equal(ShortcutType.RECORDING_PAUSE_EVENT, ShortcutType.RecordingPauseResume);
            // Equal values: a capture type of VideoWithAudio reads the same as Video.
            Assert.Equal(CaptureControllerType.Video, CaptureControllerType.VideoWithAudio);
            // The UploadAction setting stores a number that reads back as the action.
            Assert.Equal(JSPostUploadAction.Copy, (JSPostUploadAction)UserData.GetSettingsForKey("UploadAction"));
        }

        private class StateListener : IMessageListener
        {
            public JSApplicationState State;
            public int Count;
            /// <summary>
            /// Each message's Data is a dictionary holding the flag under AppStateEnum and its bool
            /// under AppStateValue.
            /// </summary>
            public string[] ListenTo { get; set; } = { JSMessageNames.UpdateApplicationState };

            public void ReceiveMessage(JSMessage msg)
            {
                var data = (Dictionary<string, object>)msg.Data;
                var flag = (JSApplicationState)data["AppStateEnum"];
                // Only the two states this test sets are counted; other tests may send others.
                if (flag != JSApplicationState.Recording && flag != JSApplicationState.RecordingPaused)
                    return;
                // Messages may arrive on several threads; State and Count change together under
                // one lock.
                lock (this)
                {
                    // True ORs the flag in and false masks it out, e.g. Recording true, then
                    // RecordingPaused true, leaves both bits set.
                    State = (bool)data["AppStateValue"] ? State | flag : State & ~flag;
                    Count++;
                }
            }
        }

        /// <summary>
        /// The name is "name " plus the code, so a changed Name shows which item object was edited.
        /// </summary>
        private static JSItem Item(string code, JSListItemType type = JSListItemType.File)
        {
            return new JSItem { Code = code, Name = "name " + code, Type = type };
        }

        [Fact]
        public void FileItemList_CopiesAndMergesByCodeAndType()
        {
            // Items coded "processing" and "queued" are in the source list but, as the next
            // assertion shows, the copy constructor leaves them out.
            var list = new FileItemList { Item("a"), Item("processing"), Item("queued"), Item("f", JSListItemType.JSListItemTypeFolder) };

            var copy = new FileItemList(list);
            // Only a and f are copied, in their original order.
            Assert.Equal(new[] { "a", "f" }, copy.Select(i => i.Code));
            copy.GetItem("a").Name = "renamed";
            // Renaming in the copy leaves the source item's name as it was, so the copy holds
            // different item objects.
            Assert.Equal("name a", list.GetItem("a").Name);

            // GetItem matches on type as well as code: f is a folder, so asking for a file coded f
            // finds none.
            Assert.Null(copy.GetItem("f", JSListItemType.File));
            copy.AddMore(new FileItemList { Item("a"), Item("f"), Item("b") });
            // AddMore skips a, already there with the same code and type, adds f as a file beside
            // the folder f, and appends b: a, f, f, b.
            Assert.Equal(new[] { "a", "f", "f", "b" }, copy.Select(i => i.Code));
            // The existing a is kept, not replaced, since its name is still "renamed".
            Assert.Equal("renamed", copy.GetItem("a").Name);
        }

        [Fact]
        public void WorkspaceList_FindsAndComparesWorkspacesParsedFromTheServer()
        {
            // The second workspace has no default or uploads_available keys; those fields are read
            // only from w1.
            var json = JArray.Parse("[{\"id\":\"w1\",\"name\":\"Mine\",\"uri\":\"mine\",\"plan\":\"free\",\"default\":true,\"uploads_available\":3}," +
                                    "{\"id\":\"w2\",\"name\":\"Team\",\"uri\":\"team\",\"plan\":\"plus\"}]");
            var list = new WorkspaceList();
            var same = new WorkspaceList();
            foreach (JObject w in json)
            {
                // Both lists are filled from the same JSON through separate new Workspace
                // instances.
                list.Add(new Workspace().ParseWorkspaceInfo(w));
                same.Add(new Workspace().ParseWorkspaceInfo(w));
            }

            Assert.Equal("plus", list.GetWorkspace("w2").Plan);
            Assert.True(list.GetWorkspace("w1").Default);
            Assert.Equal(3, list.GetWorkspace("w1").Uploads_Available);
            // An unknown id gives null, not an exception.
            Assert.Null(list.GetWorkspace("none"));
            Assert.True(list.Equals(same));
            // The same two workspaces in the other order make Equals false, so the comparison
            // depends on order.
            same.Move(0, 1);
            Assert.False(list.Equals(same));
        }

        /// <summary>
        /// An MP4 box: a four-byte big-endian size that counts the eight-byte header, the
        /// four-letter type, then all content arrays joined. E.g. Box("ftyp", Ints(0)) is 12 bytes
        /// with size bytes 0, 0, 0, 12.
        /// </summary>
        private static byte[] Box(string type, params byte[][] content)
        {
            var body = content.SelectMany(b => b).ToArray();
            return BigEndian(8 + body.Length).Concat(System.Text.Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
        }

        private static byte[] BigEndian(int value)
        {
            // Most significant byte first: 30000 becomes 0, 0, 117, 48.
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static byte[] Ints(params int[] values)
        {
            // Each int becomes four bytes, so Ints(0, 90) is eight bytes.
            return values.SelectMany(BigEndian).ToArray();
        }

        [Fact]
        public void M4SHelper_ReadsTheVideoTrackAndSegmentDurations()
        {
            var dir = TestFolders.Make();
            string init = Path.Combine(dir, "init.mp4"), segment = Path.Combine(dir, "seg1.m4s");
            // tkhd v0: flags, created, modified, track id; mdhd v0: flags, created, modified, timescale.
            File.WriteAllBytes(init, Box("ftyp", Ints(0)).Concat(Box("moov", Box("trak",
                Box("tkhd", Ints(0, 0, 0, 1)),
                Box("mdia", Box("mdhd", Ints(0, 0, 0, 30000)), Box("hdlr", Ints(0, 0), System.Text.Encoding.ASCII.GetBytes("vide")))))).ToArray());
            // Track 2 (audio) is ignored; track 1 has 90 samples of the default 1000 ticks, then a
            // run of two samples with their own durations.
            File.WriteAllBytes(segment, Box("moof",
                Box("traf", Box("tfhd", Ints(0x08, 2, 5000)), Box("trun", Ints(0, 10))),
                Box("traf", Box("tfhd", Ints(0x08, 1, 1000)), Box("trun", Ints(0, 90)), Box("trun", Ints(0x100, 2, 1500, 1500))))
                .Concat(Box("mdat", Ints(0))).ToArray());

            var info = M4SHelper.GetVideoTrackInfo(init).Result;
            Assert.Equal(1u, info.TrackId);
            Assert.Equal(30000u, info.Timescale);
            Assert.Equal(3.1m, M4SHelper.GetSegmentDuration(segment, info.Timescale, info.TrackId).Result);
            // A timescale of 0 yields 0 rather than a division error.
            Assert.Equal(0m, M4SHelper.GetSegmentDuration(segment, 0, info.TrackId).Result);
            // The segment has no moov box, so no video track is found and the result is null.
            Assert.Null(M4SHelper.GetVideoTrackInfo(segment).Result);
        }

        [Fact]
        public void AnnotationPresets_AreSavedUpdatedAndDeleted()
        {
            // GUID names keep these presets from clashing with presets already stored.
            string a = "preset " + Guid.NewGuid(), b = "preset " + Guid.NewGuid();
            AnnotationPresets.InsertPreset(new AnnotationPreset { PresetName = a, BackgroundColor = "#112233", Padding = 40, Watermark = true });
            AnnotationPresets.InsertPreset(new AnnotationPreset { PresetName = b, Padding = 10 });

            // An update replaces every field but the name.
            var update = new AnnotationPreset { PresetName = "ignored", BackgroundImage = "bg_3", BackgroundColor = "#445566", Padding = 8, Inset = 5,
                AutoBalance = true, CornerRadius = 12, Shadow = 30, Alignment = "top_left", Ratio = "16:9", WatermarkText = "Mine" };
            AnnotationPresets.UpdatePreset(a, update);
            AnnotationPresets.DeletePreset(b);

            var saved = AnnotationPresets.ReadPresets();
            // With the name set to a, the whole serialized object must equal the stored one: every
            // other field was replaced, e.g. Watermark, true in a and unset in update, reads back
            // false.
            update.PresetName = a;
            Assert.Equal(JsonConvert.SerializeObject(update), JsonConvert.SerializeObject(saved.Single(p => p.PresetName == a)));
            Assert.Null(AnnotationPresets.GetPreset(b));
            // The name "ignored" from the update was not stored under that name.
            Assert.Null(saved.FirstOrDefault(p => p.PresetName == "ignored"));
            AnnotationPresets.DeletePreset(a);
            Assert.Null(AnnotationPresets.GetPreset(a));
        }
    }
}
