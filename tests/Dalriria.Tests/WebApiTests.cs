using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Lib.Realtime;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>WebAPI and the realtime channel against the stand-in server.</summary>
    [Collection(StandInServer.Collection)]
    public class WebApiTests
    {
        private readonly StandInServer _server;

        public WebApiTests(StandInServer server)
        {
            _server = server;
        }

        private static string Data(JSWebApiResponse response, string key)
        {
            Assert.Equal(HttpStatusCode.OK, response.HttpStatusCode);
            return (string)JObject.Parse(response.Json)["data"][key];
        }

        /// <summary>Signs a new user up and makes its access token the app's.</summary>
        private static void SignUp(string email)
        {
            string code = Data(WebAPI.PerformUserSignUp("Ann", "Lee", email, "secret1"), "code");
            UserData.SetAccessToken(Data(WebAPI.GetAccessToken(code), "access_token"));
            UserSettings.Default.SelectedWorkspaceId = (string)JObject.Parse(WebAPI.GetUserInformation().Json)["data"]["workspaces"][0]["id"];
        }

        [Fact]
        public void SignUpIsOnTheFreePlanAndLoginChecksThePassword()
        {
            SignUp("ann@example.org");
            var user = JObject.Parse(WebAPI.GetUserInformation().Json)["data"];
            Assert.Equal("free", (string)user["workspaces"][0]["plan"]);
            Assert.NotEmpty(Data(WebAPI.PerformUserLogin("ann@example.org", "secret1"), "code"));

            var wrong = WebAPI.PerformUserLogin("ann@example.org", "wrong1");
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.HttpStatusCode);
            Assert.Equal("Invalid email or password.", (string)JObject.Parse(wrong.Json)["errors"][0]["message"]);
            Assert.Equal(HttpStatusCode.Unauthorized, WebAPI.PerformUserSignUp("A", "B", "ann@example.org", "secret1").HttpStatusCode);
        }

        [Fact]
        public void BrowserSignInHandsBackACodeTheAppSwapsForAToken()
        {
            var request = (HttpWebRequest)WebRequest.Create(_server.Url + "/auth/google");
            request.Method = "POST";
            request.AllowAutoRedirect = false;
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] form = Encoding.ASCII.GetBytes("email=bo%40example.org");
            request.GetRequestStream().Write(form, 0, form.Length);
            string location;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                location = response.Headers["Location"];
            }
            Assert.StartsWith("dalriria://", location);
            string token = location.Substring(location.IndexOf("token=") + 6);
            var json = JObject.Parse(Encoding.ASCII.GetString(Convert.FromBase64String(token)));

            string code = Data(WebAPI.PerformOAuthLogin(json), "code");
            Assert.NotEmpty(Data(WebAPI.GetAccessToken(code), "access_token"));
            Assert.Equal(HttpStatusCode.Unauthorized, WebAPI.PerformOAuthLogin(json).HttpStatusCode); // a code is good once
        }

        [Fact]
        public void AnUploadIsListedRenamedLockedOnlyOnAPaidPlanAndDownloaded()
        {
            SignUp("cy@example.org");
            string file = Path.Combine(TestFolders.Make(), "note.txt");
            File.WriteAllText(file, "hello");
            var created = WebAPI.CreateItem("note", "txt", 5, null);
            Assert.Equal(HttpStatusCode.OK, WebAPI.UploadFile(Data(created, "upload_url"), file).HttpStatusCode);
            string code = Data(created, "code");

            Assert.Equal(HttpStatusCode.OK, WebAPI.RenameItem(code, "renamed").HttpStatusCode);
            Assert.Equal(HttpStatusCode.PaymentRequired, WebAPI.SetItemLockState(code, true, "pass1234").HttpStatusCode);
            var item = Assert.Single((JArray)JObject.Parse(WebAPI.GetItemList("personal", 0, 10).Json)["data"]);
            Assert.Equal("renamed", (string)item["name"]);
            Assert.Empty((JArray)JObject.Parse(WebAPI.GetItemList("favorites", 0, 10).Json)["data"]);

            string copy = Path.Combine(TestFolders.Make(), "sub", "copy.txt");
            Assert.True(WebAPI.DownloadFile((string)item["download_url"], copy));
            Assert.Equal("hello", File.ReadAllText(copy));
            Assert.False(WebAPI.DownloadFile(_server.Url + "/f/nothing/x.txt", copy + "2"));
            Assert.False(File.Exists(copy + "2"));
        }

        [Fact]
        public void AnUnreachableServerAnswers417()
        {
            string url = Settings.Default.WebBaseUrl;
            Settings.Default.WebBaseUrl = "http://127.0.0.1:1";
            try
            {
                Assert.Equal(HttpStatusCode.ExpectationFailed, WebAPI.PerformUserLogin("a@example.org", "secret1").HttpStatusCode);
            }
            finally
            {
                Settings.Default.WebBaseUrl = url;
            }
        }

        [Fact]
        public void TheRealtimeChannelJoinsAndDeliversItemChanges()
        {
            SignUp("di@example.org");
            string code = Data(WebAPI.CreateItem("clip", "mp4", 1, null), "code");
            var channel = new RealtimeChannel();
            var updates = new BlockingCollection<JObject>();
            channel.ItemUpdated += updates.Add;
            channel.Start();
            try
            {
                TestFolders.WaitFor(() => channel.IsJoined);
                WebAPI.RenameItem(code, "renamed");
                Assert.True(updates.TryTake(out JObject item, 10000));
                Assert.Equal("renamed", (string)item["name"]);
                Assert.Equal("updated", (string)item["action"]);
            }
            finally
            {
                channel.Stop();
            }
        }
    }
}
