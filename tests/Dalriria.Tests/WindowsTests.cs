/*
 * Holds two fixtures that run against StandInServer. RequestApiTests calls the internal
 * Dalriria.UI RequestApi by reflection: it creates a folder and a file request into it, lists only
 * folders, and sees both calls refused once the access token is cleared. TourCacheTests seeds four
 * tour videos in the server's data folder. It then checks that JSTourCache, after InitiateSync and
 * DoSync, writes each video to its numbered local path.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using System.Net;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>File requests and the destination folder list against the stand-in server.</summary>
    [Collection(StandInServer.Collection)]
    public class RequestApiTests
    {
        private readonly StandInServer _server;

        public RequestApiTests(StandInServer server)
        {
            _server = server;
        }

        /// <summary>
        /// RequestApi is internal: it is reached by reflection (a friend assembly check would make
        /// Mono read Dalriria.UI's WPF assembly attributes, which it cannot).
        /// </summary>
        private static object Call(string method, params object[] args)
        {
            // The type is looked up by name on each call, and GetMethod without binding flags
            // finds only a public method of that name; passing null to Invoke calls it as static.
            // The result comes back as an untyped object that Get reads.
            return Assembly.Load("Dalriria.UI").GetType("Dalriria.UI.RequestApi").GetMethod(method).Invoke(null, args);
        }

        private static T Get<T>(object result, string property)
        {
            // The public property is read by name and cast to T, so a wrong name or type fails the
            // test with an exception.
            return (T)result.GetType().GetProperty(property).GetValue(result);
        }

        [Fact]
        public void CreatesARequestIntoAFolderAndListsOnlyFolders()
        {
            StandInServer.SignUp("requests@example.org");

            object folder = Call("CreateFolder", "Inbox", null, false);
            Assert.True(Get<bool>(folder, "Ok"));
            // A plain item is created next to the folder so that the listing below can show that
            // non-folders are left out.
            Assert.Equal(HttpStatusCode.OK, WebAPI.CreateItem("note", "txt", 4, null).HttpStatusCode);

            object page = Call("ListFolders", "personal", null, 0);
            Assert.True(Get<bool>(page, "Ok"));
            var folders = Get<IList>(page, "Folders");
            Assert.Equal(1, folders.Count);
            Assert.Equal("Inbox", Get<string>(folders[0], "Name"));
            Assert.Equal(Get<string>(folder, "Code"), Get<string>(folders[0], "Code"));
            Assert.False(Get<bool>(page, "HasMore"));
            // NextOffset is 2 although only one folder comes back, since two entries, the folder
            // and the note, were created in this personal listing.
            Assert.Equal(2, Get<int>(page, "NextOffset"));

            object request = Call("CreateRequest", "Send me files", "upload", Get<string>(folder, "Code"));
            Assert.True(Get<bool>(request, "Ok"));
            Assert.Equal("Send me files", Get<string>(request, "Name"));
            Assert.StartsWith(_server.Url + "/r/", Get<string>(request, "Url"));

            // With the token cleared, both calls below must fail before the made-up folder code
            // "x" matters.
            UserData.SetAccessToken("");
            object refused = Call("CreateRequest", "Again", "upload", "x");
            Assert.False(Get<bool>(refused, "Ok"));
            Assert.Equal("Unauthenticated.", Get<string>(refused, "Message"));
            Assert.False(Get<bool>(Call("ListFolders", "personal", null, 0), "Ok"));
        }
    }

    /// <summary>The tour window's videos, downloaded from the stand-in server.</summary>
    [Collection(StandInServer.Collection)]
    public class TourCacheTests
    {
        private readonly StandInServer _server;

        public TourCacheTests(StandInServer server)
        {
            _server = server;
        }

        [Fact]
        public void EachTourStepsVideoIsDownloadedToItsNumberedFile()
        {
            string tour = Directory.CreateDirectory(Path.Combine(_server.DataDir, "public", "tour")).FullName;
            for (int i = 1; i <= 4; i++)
            {
                // Each video holds its step number followed by 7, so every downloaded file can be
                // matched to its step.
                File.WriteAllBytes(Path.Combine(tour, i + ".mp4"), new byte[] { (byte)i, 7 });
                // Cached copies are removed so that DoSync has to download every step again.
                File.Delete(JSTourCache.GetTourLocalPath(i));
            }

            // InitiateSync fills Content with the four steps, each with a title or message; DoSync
            // then fetches the videos.
            JSTourCache.InitiateSync();
            Assert.Equal(4, JSTourCache.Content.Count);
            Assert.All(JSTourCache.Content, step => Assert.NotEmpty(step.title + step.message));
            JSTourCache.DoSync();

            for (int i = 1; i <= 4; i++)
            {
                Assert.Equal(new byte[] { (byte)i, 7 }, File.ReadAllBytes(JSTourCache.GetTourLocalPath(i)));
            }
        }
    }
}
