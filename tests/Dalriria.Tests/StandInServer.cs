using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>
    /// Starts stubs/server (node) on a free loopback port with a temporary data folder and points the
    /// app's site and push server settings at it. Tests that use it join its collection; they run one
    /// after another and apart from all other tests, since they change the shared settings.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        public const string Collection = "Stand-in server";

        private readonly Process _node;

        public string Url { get; }

        public string DataDir { get; } = TestFolders.Make();

        public StandInServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Dalriria.sln")))
            {
                root = Path.GetDirectoryName(root);
            }
            _node = Process.Start(new ProcessStartInfo("node", $"stubs/server/server.js --port {port} --data \"{DataDir}\"")
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            _node.StandardOutput.ReadLine(); // its "listening" line
            Url = "http://127.0.0.1:" + port;
            Settings.Default.WebBaseUrl = Url;
            Settings.Default.PushServerUrl = Url;
        }

        public void Dispose()
        {
            _node.Kill();
            _node.Dispose();
        }

        /// <summary>The data field named key of a server answer, which must be 200.</summary>
        public static string Data(JSWebApiResponse response, string key)
        {
            Assert.Equal(HttpStatusCode.OK, response.HttpStatusCode);
            return (string)JObject.Parse(response.Json)["data"][key];
        }

        /// <summary>Signs a new user up through WebAPI and makes its access token and workspace the app's.</summary>
        public static void SignUp(string email)
        {
            string code = Data(WebAPI.PerformUserSignUp("Ann", "Lee", email, "secret1"), "code");
            UserData.SetAccessToken(Data(WebAPI.GetAccessToken(code), "access_token"));
            UserSettings.Default.SelectedWorkspaceId = (string)JObject.Parse(WebAPI.GetUserInformation().Json)["data"]["workspaces"][0]["id"];
        }
    }

    /// <summary>
    /// A test of JSController against the stand-in server: a signed-out controller listening to the names sent, made on the
    /// shared dispatcher thread (it changes its lists there), and an inbox of the names received.
    /// </summary>
    public abstract class ControllerTestBase : IDisposable
    {
        /// <summary>Mono runs one dispatcher loop per process: all the tests' controllers share it.</summary>
        private static readonly Dispatcher ListThread = TestFolders.StartDispatcher();

        protected readonly StandInServer _server;
        protected readonly Inbox _inbox;
        protected readonly JSController _controller;

        protected ControllerTestBase(StandInServer server, string[] sent, string[] received)
        {
            _server = server;
            _inbox = new Inbox(received);
            UserData.SetAccessToken("");
            UserSettings.Default.SelectedWorkspaceId = "";
            UserSettings.Default.ListSelected = "Personal";
            var ready = new ManualResetEventSlim();
            JSController controller = null;
            ListThread.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                controller = new JSController { ListenTo = sent };
                ready.Set();
            }));
            ready.Wait();
            _controller = controller;
            MessageManager.Shared.AddMessageListener(_controller);
            MessageManager.Shared.AddMessageListener(_inbox);
        }

        public virtual void Dispose()
        {
            MessageManager.Shared.RemoveMessageListener(_controller.ListenTo, _controller);
            MessageManager.Shared.RemoveMessageListener(_inbox.ListenTo, _inbox);
            _controller.Dispose();
        }

        protected static void Send(string name, object data = null)
        {
            MessageManager.Shared.SendMessage(new JSMessage(name, data));
        }

        /// <summary>Signs a new user up; answers the personal list shown.</summary>
        protected FileItemList SignUp(string email)
        {
            Send(JSMessageNames.SignUpUser, new[] { "Eve", "Ray", email, "secret1" });
            Assert.Equal(JSErrorCodes.SUCCESS, _inbox.Take(JSMessageNames.LoginResult).Data);
            return (FileItemList)_inbox.Take(JSMessageNames.SetupListSource).Data;
        }
    }

    [CollectionDefinition(StandInServer.Collection, DisableParallelization = true)]
    public sealed class StandInServerCollection : ICollectionFixture<StandInServer>
    {
    }
}
