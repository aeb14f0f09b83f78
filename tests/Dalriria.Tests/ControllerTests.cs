/*
 * Drives JSController end to end: each test posts a message on the bus with Send, then takes the
 * controller's answers from _inbox and checks them together with the WebAPI, UserData and settings
 * state they change. Sent and Received list the message names the tests post and wait for, and
 * both go to the base class with the server. Two tests point Settings.Default.WebBaseUrl at an
 * address nothing answers and put it back in finally, because that setting is shared by every
 * later test. One test reaches the private HandleApiResponse by reflection to check how it handles
 * a 417 answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Lib.Realtime;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>JSController through the message bus, against the stand-in server.</summary>
    [Collection(StandInServer.Collection)]
    public sealed class ControllerTests : ControllerTestBase
    {
        /// <summary>
        /// Every message name passed to Send in this class is in this list.
        /// </summary>
        private static readonly string[] Sent =
        {
            JSMessageNames.LoginUser, JSMessageNames.SignUpUser, JSMessageNames.LogOutUser,
            JSMessageNames.LoadList, JSMessageNames.RenameFileFolder, JSMessageNames.DeleteFile, JSMessageNames.SendShare,
            JSMessageNames.FilesReceivedForUpload, JSMessageNames.FilesQueuedToUpload
        };

        /// <summary>
        /// Every message name taken from _inbox in this class is in this list.
        /// </summary>
        private static readonly string[] Received =
        {
            JSMessageNames.LoginResult, JSMessageNames.SetupListSource, JSMessageNames.LoggedOut, JSMessageNames.ShowNotification,
            JSMessageNames.UIShowControl, JSMessageNames.FilesReadyToUpload, JSMessageNames.UIShowConfirmationWindow
        };

        public ControllerTests(StandInServer server) : base(server, Sent, Received)
        {
        }

        [Fact]
        public void SignUpSignOutAndSignInWithTheRightPasswordOnly()
        {
            // SignUp comes from the base class, and a non-empty access token afterwards shows that
            // the new user is signed in.
            SignUp("eve@example.org");
            Assert.NotEqual("", UserData.GetAccessToken());
            // A second sign-up with the same email is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, WebAPI.PerformUserSignUp("A", "B", "eve@example.org", "secret1").HttpStatusCode);
            // The free plan's limits come from the server's workspace.
            Assert.Equal("Free", UserSettings.Default.UserType);
            // 25 is the free plan's upload allowance as it is set on the server.
            Assert.Equal(25, UserSettings.Default.UploadsAvailable);

            Send(JSMessageNames.LogOutUser);
            // LoggedOut carries ok, and the stored token is cleared straight away.
            Assert.Equal(JSErrorCodes.ok, _inbox.Take(JSMessageNames.LoggedOut).Data);
            Assert.Equal("", UserData.GetAccessToken());

            // The login data is a two-element array: the email, then the password.
            Send(JSMessageNames.LoginUser, new[] { "eve@example.org", "wrong1" });
            JSMessage failed = _inbox.Take(JSMessageNames.LoginResult);
            Assert.Equal(JSErrorCodes.FAILURE, failed.Data);
            Assert.Equal("Invalid email or password.", failed.Message);
            // A failed login must leave the token empty, not keep an earlier one.
            Assert.Equal("", UserData.GetAccessToken());

            Send(JSMessageNames.LoginUser, new[] { "eve@example.org", "secret1" });
            // A successful login sends LoginResult, then SetupListSource with the FileItemList,
            // then shows the file panel; the predicate picks the UIShowControl message that names
            // that panel.
            Assert.Equal(JSErrorCodes.SUCCESS, _inbox.Take(JSMessageNames.LoginResult).Data);
            Assert.IsType<FileItemList>(_inbox.Take(JSMessageNames.SetupListSource).Data);
            Assert.Equal(SYVAVOControlNames.UIControlFilePanel, _inbox.Take(JSMessageNames.UIShowControl, m => (string)m.Data == SYVAVOControlNames.UIControlFilePanel).Data);
        }

        [Fact]
        public void ACallAnswered417IsMadeAgainAndTheSecondAnswerIsHandled()
        {
            // HandleApiResponse is private, so it is looked up by reflection, and its parameter
            // types are read so that the lambdas below can be turned into delegates of exactly
            // those types.
            var handle = typeof(JSController).GetMethod("HandleApiResponse", BindingFlags.NonPublic | BindingFlags.Instance);
            Type[] delegates = handle.GetParameters().Select(p => p.ParameterType).ToArray();
            // The first call gets 417 and the second gets 200, and a third call would find the
            // queue empty and throw, so OK reaching afterCall means exactly one retry.
            var answers = new Queue<HttpStatusCode>(new[] { HttpStatusCode.ExpectationFailed, HttpStatusCode.OK });
            Func<JSWebApiResponse> call = () => new JSWebApiResponse(answers.Dequeue(), "{}");
            JSWebApiResponse handled = null;
            Action<JSWebApiResponse> afterCall = response => handled = response;

            // Arguments in order: true, the call, the after-call handler and null for the last
            // parameter.
            handle.Invoke(_controller, new object[] { true, call.Method.CreateDelegate(delegates[1], call.Target), afterCall.Method.CreateDelegate(delegates[2], afterCall.Target), null });
            // handled stays null if afterCall never runs, so ?. gives null and the assert fails.
            Assert.Equal(HttpStatusCode.OK, handled?.HttpStatusCode);
        }

        [Fact]
        public void ItemsAreRenamedDeletedAndSharedAndFollowTheRealtimeChannel()
        {
            FileItemList list = SignUp("fay@example.org");
            // The items are created directly through WebAPI, not through the controller, and each
            // new item's code is read from data.code in the JSON answer.
            string keep = (string)JObject.Parse(WebAPI.CreateItem("keep", "txt", 1, null).Json)["data"]["code"];
            string drop = (string)JObject.Parse(WebAPI.CreateItem("drop", "txt", 1, null).Json)["data"]["code"];
            Send(JSMessageNames.LoadList, "Personal");
            // LoadList fills the list asynchronously, so the test polls until both items are in
            // it.
            TestFolders.WaitFor(() => list.GetItem(keep) != null && list.GetItem(drop) != null);

            // A change made elsewhere reaches the list over the realtime channel.
            JSItem item = list.GetItem(keep);
            // The join is awaited first, so the rename that follows happens while the channel is
            // listening.
            TestFolders.WaitFor(() => RealtimeChannel.Shared.IsJoined);
            WebAPI.RenameItem(keep, "renamed elsewhere");
            TestFolders.WaitFor(() => item.Name == "renamed elsewhere");

            // RenameFileFolder takes the item object, its new name, its code and the bucket type
            // in one dictionary.
            Send(JSMessageNames.RenameFileFolder, new Dictionary<string, object> { { "JSItem", item }, { "name", "renamed" }, { "code", keep }, { "bucketType", "file" } });
            TestFolders.WaitFor(() => item.Name == "renamed");

            Send(JSMessageNames.DeleteFile, list.GetItem(drop));
            TestFolders.WaitFor(() => list.GetItem(drop) == null);
            // The server's own list (personal, first 10) must now hold only the renamed item,
            // which confirms both the rename and the delete on the server side.
            var names = ((JArray)JObject.Parse(WebAPI.GetItemList("personal", 0, 10).Json)["data"]).Select(i => (string)i["name"]);
            Assert.Equal(new[] { "renamed" }, names);

            // SendShare needs all six keys; the email list is a plain string and schedule_date is
            // left empty.
            Send(JSMessageNames.SendShare, new Dictionary<string, object>
            {
                { "id", keep }, { "emailsList", "zed@example.org" }, { "message", "Look" }, { "sharePlatformType", SharePlatformType.Email },
                { "type", "file" }, { "schedule_date", "" }
            });
            // The predicate picks the notification titled Shared from any others, and its title
            // must match ShareSent.
            Assert.Equal(JSNotifyMessageNames.ShareSent.Title, ((JSNotifyMessage)_inbox.Take(JSMessageNames.ShowNotification, m => ((JSNotifyMessage)m.Data).Title == "Shared").Data).Title);
            // The server keeps shares in shares.json in its data folder; there must be exactly one
            // share, and it must name the kept item and its recipient.
            var share = JObject.Parse(File.ReadAllText(Path.Combine(_server.DataDir, "shares.json"))).Properties().Single().Value;
            Assert.Equal(keep, (string)share["item"]);
            Assert.Equal("zed@example.org", (string)share["emails"][0]);
        }

        [Fact]
        public void AnItemActionTheServerDoesNotAnswerIsToldAsUnreachable()
        {
            FileItemList list = SignUp("ned@example.org");
            string code = (string)JObject.Parse(WebAPI.CreateItem("note", "txt", 1, null).Json)["data"]["code"];
            Send(JSMessageNames.LoadList, "Personal");
            TestFolders.WaitFor(() => list.GetItem(code) != null);
            string url = Settings.Default.WebBaseUrl;
            // While nothing answers, the rename's API call fails, and the controller must show
            // ServerUnreachable instead.
            Settings.Default.WebBaseUrl = "http://127.0.0.1:1";
            try
            {
                Send(JSMessageNames.RenameFileFolder, new Dictionary<string, object> { { "JSItem", list.GetItem(code) }, { "name", "n" }, { "code", code }, { "bucketType", "file" } });
                var notice = (JSNotifyMessage)_inbox.Take(JSMessageNames.ShowNotification).Data;
                Assert.Equal(JSNotifyMessageNames.ServerUnreachable.Title, notice.Title);
            }
            finally
            {
                // Restored in finally so that a failed assert cannot leave later tests pointed at
                // the dead address.
                Settings.Default.WebBaseUrl = url;
            }
        }

        [Fact]
        public void AnUnreachableServerIsToldAndTheLoginShown()
        {
            string url = Settings.Default.WebBaseUrl;
            Settings.Default.WebBaseUrl = "http://127.0.0.1:1";
            try
            {
                // WebAPI answers 417 for a network failure.
                Assert.Equal(HttpStatusCode.ExpectationFailed, WebAPI.PerformUserLogin("a@example.org", "secret1").HttpStatusCode);
                // The controller must turn the same failure into the ServerUnreachable notice,
                // show the login control and leave no token.
                Send(JSMessageNames.LoginUser, new[] { "gus@example.org", "secret1" });
                var notice = (JSNotifyMessage)_inbox.Take(JSMessageNames.ShowNotification).Data;
                Assert.Equal(JSNotifyMessageNames.ServerUnreachable.Title, notice.Title);
                _inbox.Take(JSMessageNames.UIShowControl, m => (string)m.Data == SYVAVOControlNames.UIControlLogin);
                Assert.Equal("", UserData.GetAccessToken());
            }
            finally
            {
                Settings.Default.WebBaseUrl = url;
            }
        }

        [Fact]
        public void ReceivedFilesAreQueuedAndSentOnOneAtATimeWithinTheFreePlan()
        {
            SignUp("hal@example.org");
            string file = Path.Combine(TestFolders.Make(), "note.txt");
            File.WriteAllText(file, "hello");
            // The payload gives the file paths, the action to take once the upload is done, and
            // where the upload came from.
            Send(JSMessageNames.FilesReceivedForUpload, new Dictionary<string, object>
            {
                { "FileList", new[] { file } }, { "PostAction", JSPostUploadAction.GetRawFileLink }, { "UploadSource", UploadSource.ManualUpload }
            });
            var ready = (JSItem)_inbox.Take(JSMessageNames.FilesReadyToUpload).Data;
            // The item is not yet on the server, so its Code is "processing", and its name and
            // extension are split from "note.txt".
            Assert.Equal("processing", ready.Code);
            Assert.Equal(file, ready.FilePath);
            Assert.Equal("note", ready.Name);
            Assert.Equal("txt", ready.FileExt);
            Assert.Equal(JSPostUploadAction.GetRawFileLink, ready.PostUploadAction);

            // With one upload left and one on its way, the next file is refused with the upgrade notice.
            UserSettings.Default.UploadsAvailable = 1;
            // This payload gives only FileList, so the refusal does not depend on the other keys.
            Send(JSMessageNames.FilesReceivedForUpload, new Dictionary<string, object> { { "FileList", new[] { file } } });
            Assert.Equal(JSNotifyMessageNames.UploadsLimitReached.Title, ((JSNotifyMessageItem)_inbox.Take(JSMessageNames.UIShowConfirmationWindow).Data).Title);
            // TryTake waits up to 1000 and returns null if nothing comes, which proves the refused
            // file was never queued.
            Assert.Null(_inbox.TryTake(JSMessageNames.FilesReadyToUpload, 1000));
        }
    }
}
