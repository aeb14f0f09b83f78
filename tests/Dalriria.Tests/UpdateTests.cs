using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Dalriria.Updater;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>The update check (JSUpdater → UpdateManager → Utils) and the installer download against the stand-in server.</summary>
    [Collection(StandInServer.Collection)]
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Every add and every read of Received happens under a lock on the list, because the test
        /// polls it while messages arrive.
        /// </summary>
        private class Listener : IMessageListener
        {
            public readonly List<JSMessage> Received = new List<JSMessage>();
            public string[] ListenTo { get; set; }

            public void ReceiveMessage(JSMessage msg)
            {
                lock (Received) Received.Add(msg);
            }
        }

        /// <summary>
        /// Ui listens for both the update window and the confirmation window, so Check answers
        /// whichever one the check shows.
        /// </summary>
        private static readonly Listener Ui = new Listener { ListenTo = new[] { JSMessageNames.UIShowUpdateWindow, JSMessageNames.UIShowConfirmationWindow } };
        private static readonly JSUpdater Updater = new JSUpdater { ListenTo = new[] { JSMessageNames.StartUpdater } };

        private readonly StandInServer _server;
        private readonly string _published;
        /// <summary>
        /// This is captured before the constructor changes the working directory, so Dispose can
        /// return to it.
        /// </summary>
        private readonly string _oldDirectory = Directory.GetCurrentDirectory();

        static UpdateTests()
        {
            MessageManager.Shared.AddMessageListener(Ui);
            MessageManager.Shared.AddMessageListener(Updater);
        }

        public UpdateTests(StandInServer server)
        {
            _server = server;
            _published = Path.Combine(server.DataDir, "public", "update");
            Directory.CreateDirectory(_published);
            File.WriteAllText(Path.Combine(_published, "changelog.html"), "<p>Faster uploads</p>");
            // Byte i holds i mod 256 for i from 0 to 19999. That gives 20000 bytes, the length the
            // download test checks.
            File.WriteAllBytes(Path.Combine(_published, "DalririaSetup.exe"), Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray());
            // The app runs in its own folder: the version is read and the update saved there.
            Directory.SetCurrentDirectory(TestFolders.Make());
            // Ui is static and still holds earlier tests' messages. Check waits for a count of
            // exactly one, so the list must start empty.
            lock (Ui.Received) Ui.Received.Clear();
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_oldDirectory);
        }

        /// <summary>Publishes a feed (the server fills in the installer's MD5) and runs a manual check as TopBar does.</summary>
        private JSMessage Check(string version)
        {
            // The feed names the installer but gives no hash. The feed_url ends in /update/, the
            // folder published above.
            File.WriteAllText(Path.Combine(_published, "feed.json"),
                "{\"feed_url\":\"" + _server.Url + "/update/\",\"version\":\"" + version + "\",\"installer\":{\"name\":\"DalririaSetup.exe\"}}");
            // Each check gets a fresh UpdateManager, so no state carries over from an earlier
            // check.
            UpdateManager.Instance = new UpdateManager();
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.StartUpdater, "manual"));
            TestFolders.WaitFor(() => { lock (Ui.Received) return Ui.Received.Count == 1; });
            return Ui.Received[0];
        }

        [Fact]
        public void ANewerVersionIsOfferedAndItsInstallerDownloadsOnlyWithTheRightHash()
        {
            // The offer arrives as a dictionary of strings that the tests read by key, including
            // the hash that is handed to the download.
            var offer = (Dictionary<string, string>)Check("99.1.0").Data;
            Assert.Equal("<p>Faster uploads</p>", offer["Changelog"]);
            Assert.Equal("99.1.0", offer["InstallerVersion"]);
            Assert.Equal("DalririaSetup.exe", offer["InstallerName"]);
            Assert.Equal(_server.Url + "/update/", offer["InstallerURL"]);

            var events = new List<string>();
            // On success "ok" is recorded, and on failure the failure text is recorded, so the
            // list keeps the outcomes in call order.
            EventHandler<string> success = (s, e) => events.Add("ok"), failed = (s, e) => events.Add(e);
            // These events are static on Utils. The finally block unhooks them so later tests do
            // not add to this list.
            Utils.DownloadSuccessfull += success;
            Utils.DownloadFailed += failed;
            try
            {
                // The download window's call, then a hash that does not match and a file the server lacks.
                Assert.True(Utils.DownloadInstaller(offer["InstallerURL"], offer["InstallerName"], offer["InstallerHash"], CancellationToken.None));
                // The installer is saved under update/ in the current directory, which is the
                // fresh folder set by the constructor.
                Assert.Equal(20000, new FileInfo(Path.Combine("update", "DalririaSetup.exe")).Length);
                Assert.False(Utils.DownloadInstaller(offer["InstallerURL"], offer["InstallerName"], new string('0', 32), CancellationToken.None));
                Assert.False(Utils.DownloadInstaller(offer["InstallerURL"], "missing.exe", offer["InstallerHash"], CancellationToken.None));
            }
            finally
            {
                Utils.DownloadSuccessfull -= success;
                Utils.DownloadFailed -= failed;
            }
            Assert.Equal("ok", events[0]);
            Assert.Equal("Failed: Hash mismatch", events[1]);
            // Only the prefix is fixed for the missing file, because the text after "Failed: "
            // comes from the failed request.
            Assert.StartsWith("Failed: ", events[2]);
        }

        [Fact]
        public void TheCurrentVersionIsAlreadyTheLatest()
        {
            // The feed advertises the same version that Utils.getVersion reads, so the check
            // answers with the confirmation window carrying AlreadyLatestAppVersion's title.
            var answer = Check(Utils.getVersion("dalriria.exe"));
            Assert.Equal(JSMessageNames.UIShowConfirmationWindow, answer.Name);
            Assert.Equal(JSNotifyMessageNames.AlreadyLatestAppVersion.Title, ((JSNotifyMessageItem)answer.Data).Title);
        }
    }
}
