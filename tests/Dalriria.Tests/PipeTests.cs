using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Dalriria.ShellExtension.Helpers;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>
    /// The pipe "Dalriria.WindowsApp.Pipe": JSPipeClient (a second copy, the shell extension) to the
    /// running app's JSShellManager, registered as the program registers it. One manager listens for
    /// the whole test run, so these tests share it and set the app state they need, apart from the
    /// other tests, which change the same settings.
    /// </summary>
    [CollectionDefinition("Pipe", DisableParallelization = true)]
    public class PipeCollection
    {
    }

    [Collection("Pipe")]
    public class PipeTests
    {
        private const string PipeName = "Dalriria.WindowsApp.Pipe";
        private static readonly Listener Heard = new Listener();
        private static readonly JSShellManager Shell = StartShell();

        private class Listener : IMessageListener
        {
            public readonly List<JSMessage> Received = new List<JSMessage>();
            public string[] ListenTo { get; set; } =
            {
                JSMessageNames.FilesReceivedForUpload, JSMessageNames.AnnotateImage, JSMessageNames.ToggleWindowVisibility,
                JSMessageNames.OAuthResponse, JSMessageNames.PostLoginQueue, JSMessageNames.GetItemDetailsDownloadAndAnnotateImage,
                JSMessageNames.ApplicationState,
            };

            public void ReceiveMessage(JSMessage msg)
            {
                lock (Received) Received.Add(msg);
            }

            public int Count
            {
                get { lock (Received) return Received.Count; }
            }

            /// <summary>Waits for a message of that name heard after the first <c>from</c> ones.</summary>
            public object Next(string name, int from)
            {
                JSMessage found = null;
                TestFolders.WaitFor(() =>
                {
                    lock (Received) found = Received.Skip(from).FirstOrDefault(m => m.Name == name);
                    return found != null;
                });
                return found.Data;
            }
        }

        private static JSShellManager StartShell()
        {
            MessageManager.Shared.AddMessageListener(Heard);
            var shell = new JSShellManager();
            shell.ListenTo = new[] { JSMessageNames.FilesReceivedFromExtension, JSMessageNames.ApplicationState };
            MessageManager.Shared.AddMessageListener(shell);
            return shell;
        }

        /// <summary>A verified account; the app in the given state.</summary>
        private static void SetState(JSApplicationState state)
        {
            UserSettings.Default.Verified = true;
            int from = Heard.Count;
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ApplicationState, state));
            Heard.Next(JSMessageNames.ApplicationState, from);
        }

        private static void Send(string text)
        {
            Assert.NotNull(Shell);
            Assert.True(new JSPipeClient().Send(text, PipeName, 5000));
        }

        [Fact]
        public void PipeText_ReachesTheApp_FilesWaitForReadyOnlineAndSignedIn()
        {
            // Online but not signed in: files and images wait in the post-login queue, the
            // browser's sign-in answer and a wake-up go through.
            SetState(JSApplicationState.Ready | JSApplicationState.Internet);
            int from = Heard.Count;
            Send("[upload]C:\\a b.png::::C:\\ü.txt");
            var queued = (JSMessage)Heard.Next(JSMessageNames.PostLoginQueue, from);
            Assert.Equal(JSMessageNames.FilesReceivedForUpload, queued.Name);
            Assert.Equal(new[] { "C:\\a b.png", "C:\\ü.txt" }, ((Dictionary<string, object>)queued.Data)["FileList"]);

            Send("[oauth]::" + Convert.ToBase64String(Encoding.ASCII.GetBytes("{\"code\":\"42\"}")));
            Assert.Equal("{\"code\":\"42\"}", Heard.Next(JSMessageNames.OAuthResponse, from));
            Send("[wakeup]");
            Assert.Equal("wakeup", Heard.Next(JSMessageNames.ToggleWindowVisibility, from));

            // Ready, online and signed in: forwarded at once, also when sent back to back.
            SetState(JSApplicationState.Ready | JSApplicationState.Internet | JSApplicationState.Login);
            from = Heard.Count;
            Send("[annotate]C:\\shot.png::C:\\other.png");
            Send("[web-annotate]::item42");
            Send("[upload]C:\\a.png");
            Assert.Equal("C:\\shot.png", Heard.Next(JSMessageNames.AnnotateImage, from));
            Assert.Equal("item42", Heard.Next(JSMessageNames.GetItemDetailsDownloadAndAnnotateImage, from));
            var upload = (Dictionary<string, object>)Heard.Next(JSMessageNames.FilesReceivedForUpload, from);
            Assert.Equal(new[] { "C:\\a.png" }, upload["FileList"]);
        }

        [Fact]
        public void ShellExtensionHost_DeliversBothMenuItemsOverThePipe_WhileTheAppHoldsItsMutex()
        {
            var image = Path.Combine(TestFolders.Make(), "shot.png");
            File.WriteAllText(image, "");
            SetState(JSApplicationState.Ready | JSApplicationState.Internet | JSApplicationState.Login);
            int from = Heard.Count;

            TestFolders.UseKdeSession();
            // This thread is the running app: it holds the mutex the extension probes. Named
            // mutexes are process-local under Mono, so the example runs in this process, on its
            // own thread, as Explorer runs the extension.
            using (var mutex = new Mutex(true, "Dalriria.WindowsApp.Mutex.Lock"))
            {
                object result = null;
                var explorer = new Thread(() =>
                {
                    try
                    {
                        var main = Assembly.LoadFrom(TestFolders.Built("ShellExtensionHost.exe")).EntryPoint;
                        result = main.Invoke(null, new object[] { new[] { image } });
                    }
                    catch (TargetInvocationException e)
                    {
                        result = e.InnerException;
                    }
                });
                explorer.SetApartmentState(ApartmentState.STA);
                explorer.Start();
                Assert.True(explorer.Join(30000));
                Assert.Equal(0, result);
                mutex.ReleaseMutex();
            }

            // One image shows both items: "Annotate with Dalriria" and "Share with Dalriria".
            Assert.Equal(image, Heard.Next(JSMessageNames.AnnotateImage, from));
            var upload = (Dictionary<string, object>)Heard.Next(JSMessageNames.FilesReceivedForUpload, from);
            Assert.Equal(new[] { image }, upload["FileList"]);
        }
    }
}
