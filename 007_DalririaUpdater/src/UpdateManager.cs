/*
 * Lazily created singleton that holds the update source URL, the proxy and the last parsed feed,
 * which Utils reads on every request. Callers set UpdateSource, and optionally Proxy, before
 * calling CheckForUpdates. CheckForUpdates downloads feed.json and compares its version with the
 * local executable's product version. If the feed is newer, it sets UpdateAvailable and fetches
 * changelog.html. LaunchInstaller and ApplyUpdates then start the downloaded installer or the
 * separate updater executable as windowless child processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Dalriria.Updater
{
    public class UpdateManager
    {
        private static UpdateManager _instance;

        public FeedClass Feed;

        public static UpdateManager Instance
        {
            get
            {
                if (_instance == null) _instance = new UpdateManager();

                return _instance;
            }
            // The setter lets callers replace the shared instance that Utils reads its source and
            // proxy from.
            set => _instance = value;
        }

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
                    // Version compares numerically, so a local 1.2.0 is older than a feed 1.10.0.
                    // A version string that Version cannot parse throws, and the catch below
                    // handles it.
                    var productVersion = new Version(Utils.getVersion("dalriria.exe"));

                    var feedVersion = new Version(Feed.Version);
                    if (productVersion.CompareTo(feedVersion) < 0)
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
                // Any exception, including an unparsable version or a feed without a version, ends
                // with no update reported.
                UpdateAvailable = false;
            }
        }

        private bool DownloadFeed()
        {
            var feed = Utils.DownloadString("feed.json");
            // An empty reply means nothing could be read; a JSON parse failure also returns false.
            if (feed == "") return false;

            try
            {
                Feed = Newtonsoft.Json.JsonConvert.DeserializeObject<FeedClass>(feed);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private void DownloadChangelog()
        {
            Changelog = Utils.DownloadString("changelog.html");
        }

        public void LaunchInstaller(string installerName)
        {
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
