using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Dalriria.Core.Messenger;

namespace Dalriria.Tests
{
    /// <summary>Temporary folders and started programs for the tests.</summary>
    internal static class TestFolders
    {
        public static string Make()
        {
            var dir = Path.Combine(Path.GetTempPath(), "dalriria-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Built(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        public static void MakeExecutable(string path)
        {
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        }

        /// <summary>Starts a program (a managed .exe runs under Mono here) and waits for it to end.</summary>
        public static int Run(string exe, string arguments, string workingDirectory, int timeoutMs = 60000)
        {
            var info = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
            };
            using (var process = Process.Start(info))
            {
                Assert(process.WaitForExit(timeoutMs), exe + " did not end");
                return process.ExitCode;
            }
        }

        /// <summary>What ffprobe reads of a video: its frame size and duration (seconds).</summary>
        public static (int Width, int Height, double Duration) Probe(string video)
        {
            var info = new ProcessStartInfo("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height:format=duration -of csv=p=0 \"{video}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(info))
            {
                var values = process.StandardOutput.ReadToEnd().Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                process.WaitForExit();
                return (int.Parse(values[0]), int.Parse(values[1]), double.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public static void WaitFor(Func<bool> condition, int timeoutMs = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Before the first WinForms call: Mono's WinForms reads the desktop colours through GTK 2 unless the session is KDE's,
        /// and GTK 2 cannot share the test process with OpenCV's GTK 3 (CamHelperTests).
        /// </summary>
        public static void UseKdeSession()
        {
            Environment.SetEnvironmentVariable("DESKTOP_SESSION", "KDE");
        }

        /// <summary>A thread running a dispatcher loop of its own (a frame, as Mono runs a single Dispatcher.Run per process).</summary>
        public static Dispatcher StartDispatcher()
        {
            Dispatcher dispatcher = null;
            var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.PushFrame(new DispatcherFrame());
            }) { IsBackground = true }.Start();
            ready.Wait();
            return dispatcher;
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new TimeoutException(message);
            }
        }
    }

    /// <summary>Keeps the messages it gets; Take waits for the first of a name (that matches) not yet taken.</summary>
    public sealed class Inbox : IMessageListener
    {
        private readonly List<JSMessage> _messages = new List<JSMessage>();

        public Inbox(params string[] names)
        {
            ListenTo = names;
        }

        public string[] ListenTo { get; set; }

        public void ReceiveMessage(JSMessage msg)
        {
            lock (_messages)
            {
                _messages.Add(msg);
                Monitor.PulseAll(_messages);
            }
        }

        public JSMessage TryTake(string name, int timeoutMs, Func<JSMessage, bool> match = null)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_messages)
            {
                while (true)
                {
                    JSMessage found = _messages.FirstOrDefault(m => m.Name == name && (match == null || match(m)));
                    if (found != null)
                    {
                        _messages.Remove(found);
                        return found;
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return null;
                    }
                    Monitor.Wait(_messages, left);
                }
            }
        }

        public JSMessage Take(string name, Func<JSMessage, bool> match = null)
        {
            return TryTake(name, 20000, match) ?? throw new TimeoutException("no " + name);
        }
    }
}
