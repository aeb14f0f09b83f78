/*
 * Checks a remote feed for a newer version, fetches a changelog when one exists, and starts
 * external processes to install or apply updates. A lazily created shared instance holds the
 * parsed feed and the results. CheckForUpdates must succeed first, since DownloadChangelog reads
 * Feed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace Dalriria.Updater
{
    public class UpdateManager
    {
        private static UpdateManager _instance;
        public static UpdateManager Instance
        {
            get
            {
                // Created on first read; the setter can replace the shared instance.
                if (_instance == null)
                {
                    _instance = new UpdateManager();
                }
                return _instance;
            }
            set { _instance = value; }
        }
        public FeedClass Feed;
        public IWebProxy Proxy { get; set; }
        public bool UpdateAvailable { get; set; }
        public string UpdateSource { get; set; }
        public string Changelog { get; set; }

        public void CheckForUpdates()
        {
            try
            {
                if (DownloadFeed())
                {
                    var currentVersion = new Version(Utils.getVersion("dalriria.exe"));
                    var newVersion = new Version(Feed.Version);
                    // For example, a current version of 1.2.0 against a feed version of 1.3.0
                    // gives a negative result and marks an update available; an equal or higher
                    // current version does not.
                    if (currentVersion.CompareTo(newVersion) < 0)
                    {
                        UpdateAvailable = true;
                        DownloadChangelog();
                    }
                    else
                    {
                        Console.WriteLine("same version or you have newer version");
                    }
                }
            }
            catch
            {
                // Any exception, including a malformed version string rejected by the Version
                // constructor, leaves no update reported.
                UpdateAvailable = false;
            }
        }

        private bool DownloadFeed()
        {
            string json = Utils.DownloadString("feed.json", "");
            // An empty result from Utils.DownloadString counts as a failed download.
            if (json == "")
            {
                return false;
            }
            try
            {
                Feed = JsonConvert.DeserializeObject<FeedClass>(json);
            }
            catch (Exception)
            {
                return false;

            }
            return true;
        }
        private void DownloadChangelog()
        {
            Changelog = Utils.DownloadString("changelog.html", Feed.FeedUrl);
        }
        public void LaunchInstaller(string installerName)
        {
            // The path depends on the current working directory, not the executable's location.
            new Process
            {
                StartInfo =
                {
                    FileName = Directory.GetCurrentDirectory() + @"\update\" + installerName,
                    Arguments = "",
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            }.Start();
        }
        public void ApplyUpdates(bool shouldRestart)
        {
            // The restart flag reaches the updater as the text "True" or "False".
            new Process
            {
                StartInfo =
                {
                    FileName = "Dalriria.Updater.exe",
                    Arguments = shouldRestart.ToString(),
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            }.Start();
        }
    }
}
