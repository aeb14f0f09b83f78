/*
 * Tests onboarding and feedback end to end through the controller and a local test server. The
 * onboarding checklist is driven by OnBoardFunction messages, reported through ShowOnBoard
 * messages and saved in the user's custom data, which the tests read back from the server.
 * Feedback is checked as the JSON and log zip the server writes to its data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>
    /// Onboarding (JSOnBoardController on the user's custom data) and feedback with the logs, through
    /// JSController and the stand-in server, registered as the program registers them.
    /// </summary>
    [Collection(StandInServer.Collection)]
    public sealed class OnBoardAndFeedbackTests : ControllerTestBase
    {
        /// <summary>
        /// Names the tests send to the controller; Received lists the names the inbox collects, and
        /// both go to the base constructor.
        /// </summary>
        private static readonly string[] Sent =
        {
            JSMessageNames.SignUpUser, JSMessageNames.RefreshUserInformation, JSMessageNames.SetCustomUserData, JSMessageNames.SendFeedback
        };

        /// <summary>
        /// The onboard controller added in the test listens to these; Dispose removes _controller
        /// from them before the base cleanup.
        /// </summary>
        private static readonly string[] OnBoard = { JSMessageNames.GetCustomUserData, JSMessageNames.OnBoardFunction };

        private static readonly string[] Received =
        {
            JSMessageNames.LoginResult, JSMessageNames.SetupListSource, JSMessageNames.ShowOnBoard, JSMessageNames.ShowNotification,
            JSMessageNames.GetCustomUserData
        };

        public OnBoardAndFeedbackTests(StandInServer server) : base(server, Sent, Received)
        {
        }

        public override void Dispose()
        {
            MessageManager.Shared.RemoveMessageListener(OnBoard, _controller);
            base.Dispose();
        }

        private static JObject ServerOnboarding()
        {
            // Reads desktop_onboarding from the user information the server returns, so checks see
            // what was saved there.
            return (JObject)JObject.Parse(WebAPI.GetUserInformation().Json)["data"]["custom_data"]["desktop_onboarding"];
        }

        [Fact]
        public void TheChecklistFollowsTheStepsDoneAndIsSavedOnTheServerUntilItEnds()
        {
            SignUp("onboard@example.org");
            // Sign-up sends a GetCustomUserData message; taking it keeps it from being read later
            // as a response to a step.
            _inbox.Take(JSMessageNames.GetCustomUserData);
            // No inactivity reminder, so each step saves the record once.
            Assert.Equal(200, (int)WebAPI.SetCustomUserData(new JObject { ["desktop_onboarding"] = ServerOnboarding(), ["show_no_activity_popup"] = false }.ToString()).HttpStatusCode);
            MessageManager.Shared.AddMessageListener(new JSOnBoardController { ListenTo = OnBoard });

            Send(JSMessageNames.RefreshUserInformation);
            // A new account starts with no step done.
            var status = (StepsCompletedStatus)_inbox.Take(JSMessageNames.ShowOnBoard).Data;
            Assert.False(status.ViewFilePreview || status.DragAndDrop || status.SetupDalriria);

            // Opening an item in the browser is the file-preview step.
            Send(JSMessageNames.OnBoardFunction, StepsCompletedFunctions.Found);
            status = (StepsCompletedStatus)_inbox.Take(JSMessageNames.ShowOnBoard).Data;
            Assert.True(status.ViewFilePreview);
            Assert.False(status.DragAndDrop);
            // Polled, since the server copy may be updated after the ShowOnBoard message arrives.
            TestFolders.WaitFor(() => (bool)ServerOnboarding()["steps_completed_status"]["view_file_preview"]);

            Send(JSMessageNames.OnBoardFunction, StepsCompletedFunctions.EndDalriRiaTasks);
            // Ending the tasks sends ShowOnBoard with null data, and the server record's
            // show_onboard turns false.
            Assert.Null(_inbox.Take(JSMessageNames.ShowOnBoard).Data);
            TestFolders.WaitFor(() => !(bool)ServerOnboarding()["show_onboard"]);
            // Once ended, steps change nothing more.
            Send(JSMessageNames.OnBoardFunction, StepsCompletedFunctions.DragDrop);
            // TryTake waits up to 1000 ms and gives null when no message comes.
            Assert.Null(_inbox.TryTake(JSMessageNames.ShowOnBoard, 1000));
        }

        [Fact]
        public void FeedbackReachesTheServerWithTheLogsZipped()
        {
            SignUp("feedback@example.org");
            JSLog.Log("a line the logs carry");
            Send(JSMessageNames.SendFeedback, new Dictionary<string, string> { { "message", "Works well" }, { "send_logs", "true" } });
            Assert.Equal(JSNotifyMessageNames.FeedbackSent.Title, ((JSNotifyMessage)_inbox.Take(JSMessageNames.ShowNotification).Data).Title);

            string folder = Path.Combine(_server.DataDir, "feedback");
            // Picking by email finds this test's feedback among files other tests may have written
            // to the same folder.
            JObject feedback = Directory.GetFiles(folder, "*.json").Select(f => JObject.Parse(File.ReadAllText(f)))
                .Single(f => (string)f["email"] == "feedback@example.org");
            Assert.Equal("Works well", (string)feedback["message"]);
            Assert.False(string.IsNullOrEmpty((string)feedback["app_version"]));
            // logs_file names a zip in the same folder; it must hold the current log file, which
            // the line logged above went into.
            using (var zip = new ZipArchive(File.OpenRead(Path.Combine(folder, (string)feedback["logs_file"]))))
            {
                Assert.Contains(zip.Entries, e => e.Name == Path.GetFileName(JSLog.GetLogFilePath()));
            }
        }
    }
}
