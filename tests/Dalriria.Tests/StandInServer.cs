using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Dalriria.Core;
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
    }

    [CollectionDefinition(StandInServer.Collection, DisableParallelization = true)]
    public sealed class StandInServerCollection : ICollectionFixture<StandInServer>
    {
    }
}
