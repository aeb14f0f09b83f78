/*
 * Tests that start recorder processes: NativeWriter driving Dalriria.Recorder.exe and waiting on
 * its status lines, FFmpegWriter's argument list caught by a shell script written where ffmpeg.exe
 * is looked for, and ScreenCaptureController stopping a recording at a shortened plan limit and
 * handing the file to upload. All of them share one collection with parallel runs off, plus a file
 * lock held across test runs, since the recorder pipe is one per machine. Scripts start with
 * #!/bin/sh and are made executable, so they run as the .exe files they are named after. Settings,
 * PATH and the mic list are changed for a test and put back in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Helpers.ScreenCapture;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>Tests that start Dalriria.Recorder.exe: they share its pipe "Dalriria.Recorder.Pipe", so they never run at once.</summary>
    [CollectionDefinition(RecorderPipe, DisableParallelization = true)]
    public class RecorderPipeCollection : ICollectionFixture<RecorderPipeCollection.MachineLock>
    {
        /// <summary>
        /// One constant names the collection for both the definition and the tests that join it.
        /// </summary>
        public const string RecorderPipe = "Recorder pipe";

        /// <summary>
        /// The pipe is one socket file in the machine's temp folder: a recorder that another test run starts takes it over
        /// and gets this run's [pause] and [end]. Runs take turns by a lock on a file there (released when a process ends).
        /// </summary>
        public sealed class MachineLock : IDisposable
        {
            /// <summary>
            /// FileShare.ReadWrite lets every run open the same file; exclusion comes from locking
            /// its first byte, not from the open.
            /// </summary>
            private readonly FileStream _file = new FileStream(Path.Combine(Path.GetTempPath(), "Dalriria.Recorder.Pipe.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.ReadWrite);

            public MachineLock()
            {
                // Lock throws IOException while another process holds the byte, so this retries
                // for up to 600000 ms, ten minutes.
                TestFolders.WaitFor(() =>
                {
                    try
                    {
                        _file.Lock(0, 1);
                        return true;
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                }, 600000);
            }

            public void Dispose()
            {
                // Closing the stream releases the byte lock for the next run.
                _file.Dispose();
            }
        }
    }

    /// <summary>
    /// The recording writers as the app's Recorder drives them (Dalriria.Recorder.exe with the ScreenRecorderLib stand-in,
    /// a script in ffmpeg's place) and ScreenCaptureController's plan time limit.
    /// </summary>
    [Collection(RecorderPipeCollection.RecorderPipe)]
    public class RecordingTests
    {
        /// <summary>
        /// Offset 10, 20 and size 640 × 480; these show up in the expected ffmpeg arguments as
        /// -offset_x 10 -offset_y 20 -video_size 640x480.
        /// </summary>
        private static readonly Rectangle Area = new Rectangle(10, 20, 640, 480);

        [Fact]
        public void NativeWriter_DrivesTheRecorderThroughStartPauseResumeAndEnd()
        {
            var dir = TestFolders.Make();
            // Output lines arrive on process events off the test thread; the blocking collection
            // lets Next wait for them.
            var lines = new BlockingCollection<string>();
            // -1 means no exit yet; the exit handler stores the real code.
            int exitCode = -1;
            var writer = new NativeWriter(Area, "\\\\.\\DISPLAY1", CaptureControllerType.VideoWithoutAudio, false, "none", false, true, 10, "720p",
                Path.Combine(dir, "rec"), (s, e) => lines.Add(e.Data), (s, e) => exitCode = ((Process)s).ExitCode);

            // Each control is sent only after the matching status line, so pause is not sent
            // before recording has begun.
            Next(lines, "RECORDER STATUS ::: Recording");
            writer.PauseRecording();
            Next(lines, "RECORDER STATUS ::: Paused");
            writer.ResumeRecording();
            Next(lines, "RECORDER STATUS ::: Recording");
            writer.StopRecording();
            writer.Dispose();

            TestFolders.WaitFor(() => exitCode != -1);
            Assert.Equal(0, exitCode);
            // The output "rec" gets the .mp4 extension, and the video's frame size must match the
            // 640 × 480 area.
            var video = TestFolders.Probe(Path.Combine(dir, "rec.mp4"));
            Assert.Equal((Area.Width, Area.Height), (video.Width, video.Height));
        }

        [Theory]
        [InlineData(CaptureControllerType.VideoWithAudio, "Mic 1", true, 30, ".mp4", "-f dshow -i audio=Mic 1 ;-f dshow -i audio=Stereo Mix ;" +
            "-filter_complex [0:a][1:a]amerge=inputs=2[a] -map 2 -map [a] ;-f gdigrab ;-offset_x 10 -offset_y 20 -video_size 640x480 -framerate 30 ;-vf scale=-2:min(1080,ih) ", "-af ")]
        [InlineData(CaptureControllerType.VideoWithAudio, "none", false, 30, ".mp4", "-f gdigrab ;-framerate 30 ", "dshow;-af ;-filter_complex")]
        [InlineData(CaptureControllerType.GIF, "Mic 1", true, 12, ".mp4", "-f gdigrab ;-framerate 12 ", "dshow;-af ;-filter_complex")]
        [InlineData(CaptureControllerType.Audio, "Mic 1", false, 30, ".m4a", "-f dshow -i audio=Mic 1 ;-af volume=1.3, arnndn=m=filter.rnnn, pan=mono|c0=0.5*c0+0.5*c1 ",
            "gdigrab;-filter_complex;-vf")]
        public void FFmpegWriter_BuildsFfmpegsArgumentsFromTheTypeDevicesAndSettings(CaptureControllerType type, string mic, bool systemAudio, int fps,
            string extension, string expected, string absent)
        {
            var dir = TestFolders.Make();
            // ffmpeg lies beside the app, where FilesHelper looks: a script that keeps its arguments and reads until stopped.
            var ffmpeg = TestFolders.Built("ffmpeg.exe");
            var args = Path.Combine(dir, "args.txt");
            // Adds the mic whose name the writer resolves; it is cleared in finally.
            AudioController.Instance.Mics.Add(new Mic { ProductId = "Mic 1", ProductName = "Mic 1" });
            bool noise = Settings.Default.NoiseCancellation, mono = Settings.Default.MonoRecording;
            // Both set true so the audio-only case shows the noise and mono filters.
            Settings.Default.NoiseCancellation = Settings.Default.MonoRecording = true;
            try
            {
                // The script writes each argument on its own line to args.txt, then reads its
                // input to the end, so it keeps running until that input ends.
                File.WriteAllText(ffmpeg, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > \"{args}\"\ncat > /dev/null\n");
                TestFolders.MakeExecutable(ffmpeg);
                var writer = new FFmpegWriter(Area, type, mic, systemAudio, true, "Stereo Mix", fps, "1080p", Path.Combine(dir, "rec"), (s, e) => { }, (s, e) => { });
                // args.txt exists once the process has started with its arguments.
                TestFolders.WaitFor(() => File.Exists(args));
                writer.StopRecording();
                writer.Dispose();
            }
            finally
            {
                File.Delete(ffmpeg);
                AudioController.Instance.Mics.Clear();
                Settings.Default.NoiseCancellation = noise;
                Settings.Default.MonoRecording = mono;
            }

            // One argument a line: what the writer quoted arrives as one argument.
            var argv = File.ReadAllLines(args);
            // The trailing space lets a part's own trailing space match after the last argument
            // too.
            var line = string.Join(" ", argv) + " ";
            Assert.All(expected.Split(';'), part => Assert.Contains(part, line));
            Assert.All(absent.Split(';'), part => Assert.DoesNotContain(part, line));
            if (line.Contains("dshow"))
            {
                // An exact element match: "audio=Mic 1" arrives as one argument, so the space in
                // the mic name did not split it.
                Assert.Contains("audio=Mic 1", argv);
            }
            // The output path is the last argument, with the type's extension.
            Assert.Equal(Path.Combine(dir, "rec" + extension), argv.Last());
        }

        [Theory]
        [InlineData(RecordingTypes.Video, "Video", "Screen Recording ", UploadSource.ScreenRecording, 4, "ftyp")]
        [InlineData(RecordingTypes.Gif, "GIF", "GIF Recording ", UploadSource.GifRecording, 0, "GIF89a")]
        public void Controller_StopsAndUploadsARecordingAtThePlansTimeLimit(RecordingTypes type, string limit, string name, UploadSource source, int at,
            string magic)
        {
            var inbox = new Inbox(JSMessageNames.RecordingStopped, JSMessageNames.TryUploadFiles, JSMessageNames.UpdateApplicationState);
            MessageManager.Shared.AddMessageListener(inbox);
            // Settings are read by name through the indexer, e.g. "TimeLimitFreeVideo", and kept
            // to restore.
            object free = Settings.Default["TimeLimitFree" + limit], plus = Settings.Default["TimeLimitPlus" + limit];
            // Free and Plus limits are both set to 2 s, so the stop comes whichever plan the
            // account has.
            Settings.Default["TimeLimitFree" + limit] = Settings.Default["TimeLimitPlus" + limit] = TimeSpan.FromSeconds(2);
            // The native GIF's frames become the GIF through cmd.exe (a script running what follows /c) and ffmpeg.exe (the system's).
            string bin = TestFolders.Make(), path = Environment.GetEnvironmentVariable("PATH");
            // The cmd.exe script drops its first argument (/c) with shift and runs the rest; the
            // ffmpeg.exe script runs the system ffmpeg.
            File.WriteAllText(Path.Combine(bin, "cmd.exe"), "#!/bin/sh\nshift\nexec \"$@\"\n");
            File.WriteAllText(Path.Combine(bin, "ffmpeg.exe"), "#!/bin/sh\nexec ffmpeg \"$@\"\n");
            TestFolders.MakeExecutable(Path.Combine(bin, "cmd.exe"));
            TestFolders.MakeExecutable(Path.Combine(bin, "ffmpeg.exe"));
            // bin goes first on PATH so these scripts are found before any others; the old PATH is
            // restored in finally.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                var ticks = new BlockingCollection<TimeSpan>();
                ScreenCaptureController controller = null;
                // Messages come through the thread pool, late while it grows: the limit is timed from before the start.
                var started = DateTime.UtcNow;
                OnDispatcher(() =>
                {
                    controller = new ScreenCaptureController();
                    controller.AddTimerHandler((s, e) => ticks.Add(e.TimeSpan));
                    controller.SetToUpload(true);
                    controller.Start(type, Area, "\\\\.\\DISPLAY1", "none", false, "", true, true);
                });

                // Skips messages about other flags, for which State gives null, until Recording is
                // set true.
                inbox.Take(JSMessageNames.UpdateApplicationState, m => State(m, JSApplicationState.Recording) == true);
                // At least one timer tick must arrive within 5 s.
                Assert.True(ticks.TryTake(out _, 5000));
                inbox.Take(JSMessageNames.RecordingStopped);
                // The stop must come no earlier than 1.5 s after the start, against the 2 s limit.
                Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(1.5));
                inbox.Take(JSMessageNames.UpdateApplicationState, m => State(m, JSApplicationState.Recording) == false);

                var upload = (Dictionary<string, object>)inbox.Take(JSMessageNames.TryUploadFiles).Data;
                var file = (string)upload["File"];
                Assert.StartsWith(Path.Combine(JSPaths.GetTempFolder(), name), file);
                // Reads magic.Length bytes at offset at to check the file's type.
                Assert.Equal(magic, Encoding.ASCII.GetString(File.ReadAllBytes(file), at, magic.Length));
                Assert.Equal(source, upload["UploadSource"]);
                // The file is marked for deletion after upload exactly when SaveRecordings is off.
                Assert.Equal(!Settings.Default.SaveRecordings, upload["Delete"]);
                // Waits for the controller to finish processing before the file is deleted.
                TestFolders.WaitFor(() => !controller.isProcessing);
                File.Delete(file);
            }
            finally
            {
                MessageManager.Shared.RemoveMessageListener(inbox.ListenTo, inbox);
                Environment.SetEnvironmentVariable("PATH", path);
                Settings.Default["TimeLimitFree" + limit] = free;
                Settings.Default["TimeLimitPlus" + limit] = plus;
            }
        }

        [Fact]
        public void Controller_ShowsTheLimitOfTheOverlaysTypeBeforeARecording()
        {
            string userType = UserSettings.Default.UserType;
            // As a Free user, GetTimeSpan must give the Free limits for each type.
            UserSettings.Default.UserType = "Free";
            try
            {
                ScreenCaptureController controller = null;
                // Built on a dispatcher thread because its timer takes the current dispatcher.
                OnDispatcher(() => controller = new ScreenCaptureController());
                Assert.Equal(Settings.Default.TimeLimitFreeVideo, controller.GetTimeSpan(RecordingTypes.Video));
                Assert.Equal(Settings.Default.TimeLimitFreeGIF, controller.GetTimeSpan(RecordingTypes.Gif));
            }
            finally
            {
                UserSettings.Default.UserType = userType;
            }
        }

        /// <summary>
        /// Discards lines until the wanted one; the 20 s are shared by all waits, with the
        /// remaining time recomputed each loop and clamped to zero, and no match ends in
        /// TimeoutException.
        /// </summary>
        private static void Next(BlockingCollection<string> lines, string line)
        {
            var end = DateTime.UtcNow.AddSeconds(20);
            while (lines.TryTake(out string read, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (read == line)
                {
                    return;
                }
            }
            throw new TimeoutException("no line " + line);
        }

        private static bool? State(JSMessage message, JSApplicationState state)
        {
            var data = (Dictionary<string, object>)message.Data;
            // Null when the message concerns another flag, otherwise that flag's new value.
            return (JSApplicationState)data["AppStateEnum"] == state ? (bool?)data["AppStateValue"] : null;
        }

        /// <summary>
        /// Runs the action on a dispatcher loop of its own, where ScreenCastTimer ticks. WPF's Application is absent under Mono:
        /// a test-made PresentationFramework says that no WPF application runs (Application.Current is null), so the timer
        /// takes the current dispatcher, as it would in one.
        /// </summary>
        private static void OnDispatcher(Action action)
        {
            // Hooked before the action runs, so a load of PresentationFramework gets the built
            // assembly.
            AppDomain.CurrentDomain.AssemblyResolve += NoWpfApplication;
            Dispatcher dispatcher = TestFolders.StartDispatcher();
            Exception error = null;
            var done = new ManualResetEventSlim();
            // Errors thrown by the action on the dispatcher thread are captured and fail the test
            // on this thread through Assert.Null.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
                done.Set();
            }));
            done.Wait();
            Assert.Null(error);
        }

        /// <summary>
        /// Built once under the lock and returned for every later request.
        /// </summary>
        private static Assembly _presentationFramework;

        private static Assembly NoWpfApplication(object sender, ResolveEventArgs args)
        {
            // Returning null leaves other assembly names to normal resolution.
            if (!args.Name.StartsWith("PresentationFramework,"))
            {
                return null;
            }
            // Resolution may be requested on several threads at once; the lock keeps the assembly
            // from being built twice.
            lock (typeof(RecordingTests))
            {
                if (_presentationFramework == null)
                {
                    // Defines a public System.Windows.Application deriving from DispatcherObject,
                    // with a static Current property whose getter emits ldnull and ret, so it
                    // always returns null.
                    var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
                    var application = assembly.DefineDynamicModule("PresentationFramework").DefineType("System.Windows.Application", TypeAttributes.Public, typeof(DispatcherObject));
                    var current = application.DefineMethod("get_Current", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.SpecialName, application, Type.EmptyTypes);
                    var il = current.GetILGenerator();
                    il.Emit(OpCodes.Ldnull);
                    il.Emit(OpCodes.Ret);
                    application.DefineProperty("Current", PropertyAttributes.None, application, null).SetGetMethod(current);
                    application.CreateType();
                    _presentationFramework = assembly;
                }
                return _presentationFramework;
            }
        }
    }
}
