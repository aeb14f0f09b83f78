/*
 * Runs WebAPI helpers against the shared StandInServer fixture. One test sends the browser sign-in
 * form and reads the app redirect from the Location header. It decodes the JSON token in that
 * redirect, swaps the login code it yields for an access token and checks that the code cannot be
 * used twice. The other test signs up a fresh account, creates and uploads an item, then checks
 * renaming, the refused lock, list filtering and downloads.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Dalriria.Core.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;
using static Dalriria.Tests.StandInServer;

namespace Dalriria.Tests
{
    /// <summary>WebAPI against the stand-in server.</summary>
    [Collection(StandInServer.Collection)]
    public class WebApiTests
    {
        private readonly StandInServer _server;

        public WebApiTests(StandInServer server)
        {
            _server = server;
        }

        [Fact]
        public void BrowserSignInHandsBackACodeTheAppSwapsForAToken()
        {
            var request = (HttpWebRequest)WebRequest.Create(_server.Url + "/auth/google");
            request.Method = "POST";
            // Redirects are not followed, so this response itself carries the Location header that
            // is read below.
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
            // The six added characters are the length of "token=", so the rest of the location is
            // taken: for "...token=abc" this yields "abc", which is base64 of the JSON handed to
            // PerformOAuthLogin.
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
            // The size 5 matches the five bytes of "hello" written above.
            var created = WebAPI.CreateItem("note", "txt", 5, null);
            Assert.Equal(HttpStatusCode.OK, WebAPI.UploadFile(Data(created, "upload_url"), file).HttpStatusCode);
            string code = Data(created, "code");

            Assert.Equal(HttpStatusCode.OK, WebAPI.RenameItem(code, "renamed").HttpStatusCode);
            // The newly signed-up account is expected not to be on a paid plan, so locking must be
            // refused with 402 PaymentRequired.
            Assert.Equal(HttpStatusCode.PaymentRequired, WebAPI.SetItemLockState(code, true, "pass1234").HttpStatusCode);
            // Single holds only because the account is new, so the upload is its only personal
            // item; its name must show the rename.
            var item = Assert.Single((JArray)JObject.Parse(WebAPI.GetItemList("personal", 0, 10).Json)["data"]);
            Assert.Equal("renamed", (string)item["name"]);
            Assert.Empty((JArray)JObject.Parse(WebAPI.GetItemList("favorites", 0, 10).Json)["data"]);

            // The "sub" folder does not exist yet, so DownloadFile must create it before writing.
            string copy = Path.Combine(TestFolders.Make(), "sub", "copy.txt");
            Assert.True(WebAPI.DownloadFile((string)item["download_url"], copy));
            Assert.Equal("hello", File.ReadAllText(copy));
            // A missing remote file must return false and leave no local file behind.
            Assert.False(WebAPI.DownloadFile(_server.Url + "/f/nothing/x.txt", copy + "2"));
            Assert.False(File.Exists(copy + "2"));
        }
    }
}
