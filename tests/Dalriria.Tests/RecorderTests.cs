/*
 * Starts the built recorder as a child process with NativeWriter-style key=value arguments,
 * collects its standard output lines, and drives it by writing [pause], [resume] and [end] to its
 * named pipe. Status lines on the output tell a test when the next command may be sent, and the
 * exit code and the files written show the outcome. RecorderArguments.Parse and the private
 * OutputScale are also tested directly. The collection attribute keeps these tests from running in
 * parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Dalriria.Recorder;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>Dalriria.Recorder.exe (with the ScreenRecorderLib stand-in) started as NativeWriter starts it.</summary>
    [Collection(RecorderPipeCollection.RecorderPipe)]
    public class RecorderTests : IDisposable
    {
        /// <summary>
        /// Written from the output-reader thread and read from the test thread, so every access
        /// takes a lock on it.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// The last process started, kept so that Dispose can end it.
        /// </summary>
        private Process _process;

        /// <summary>A recorder a failed test left running would hold the pipe: it is ended here.</summary>
        public void Dispose()
        {
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
            }
            _process?.Dispose();
        }

        [Fact]
        public void Recorder_ReportsRecordingPausesResumesAndEndsOnThePipe()
        {
            var dir = TestFolders.Make();
            var path = Path.Combine(dir, "Screen Recording.mp4");
            // NativeWriter's argument line; dhe=0 (hardware encoding on) makes the stand-in, which has no
            // hardware encoder, fail once: the recorder says so and records again without it.
            var recorder = Start($"screen=\\\\.\\DISPLAY1 area=0,0,320,200 fps=10 q=720p type=video cr=0 a=\"\" sa=0 rc=1 dhe=0 path=\"{path}\"", dir);
            WaitForLine("RECORDER STATUS ::: Recording");
            // Timed from the first Recording status, so the video length can be compared with real
            // time.
            var recording = Stopwatch.StartNew();
            Thread.Sleep(1000);
            Send("[pause]");
            WaitForLine("RECORDER STATUS ::: Paused");
            Thread.Sleep(1500);
            Send("[resume]");
            // Only a second Recording line shows that the resume took effect; the first one is
            // already in the list.
            TestFolders.WaitFor(() => Lines().Count(l => l == "RECORDER STATUS ::: Recording") == 2);
            Thread.Sleep(1000);
            Send("[end]");
            // Wall time minus the 1.5 paused seconds is the expected video length, about 2 plus
            // the time spent waiting, and the assert allows 0.6 below and 0.3 above it.
            double unpaused = recording.Elapsed.TotalSeconds - 1.5;

            Assert.Equal(0, ExitCode(recorder));
            // This line shows that the failed hardware attempt led to a retry without it.
            Assert.Contains("MSG::HardwareEncoding=false", Lines());
            Assert.DoesNotContain("MSG::RecordingFailed", Lines());
            var video = TestFolders.Probe(path);
            Assert.Equal((320, 200), (video.Width, video.Height));
            Assert.InRange(video.Duration, unpaused - 0.6, unpaused + 0.3);
        }

        [Fact]
        public void Recorder_RecordsTheGivenAreaWhenNoQualityIsGiven()
        {
            var dir = TestFolders.Make();
            var path = Path.Combine(dir, "a.mp4");
            // No q is given, so the output keeps the area's own 320 by 200 size.
            var recorder = Start($"area=0,0,320,200 fps=5 type=video cr=0 dhe=1 path=\"{path}\"", dir);
            WaitForLine("RECORDER STATUS ::: Recording");
            Send("[end]");
            Assert.Equal(0, ExitCode(recorder));
            var video = TestFolders.Probe(path);
            Assert.Equal((320, 200), (video.Width, video.Height));
        }

        [Fact]
        public void Recorder_ChunkRecordingFeedsTheStreamToFfmpegForHls()
        {
            // The script hands all its arguments to the real ffmpeg, which must write init.mp4,
            // the segment files, and a rec.m3u8 that lists each of them.
            var hls = RecordChunks("exec ffmpeg \"$@\"", 0);
            var segments = Directory.GetFiles(hls, "segment_*.m4s").Select(Path.GetFileName).OrderBy(n => n).ToList();
            Assert.True(File.Exists(Path.Combine(hls, "init.mp4")));
            Assert.NotEmpty(segments);
            Assert.Equal(segments, File.ReadAllLines(Path.Combine(hls, "rec.m3u8")).Where(l => l.StartsWith("segment_")).OrderBy(n => n));
        }

        [Fact]
        public void Recorder_FailsAChunkRecordingWhoseFfmpegWritesNoPlaylist()
        {
            // This script reads and discards its input and writes no playlist, so the recorder
            // must exit with 1.
            RecordChunks("cat > /dev/null", 1);
        }

        /// <summary>
        /// The first set gives an area with only three values; the second set's output folder does
        /// not exist.
        /// </summary>
        [Theory]
        [InlineData("area=0,0,320 path=\"{0}/a.mp4\"")]
        [InlineData("area=0,0,320,200 dhe=1 path=\"{0}/missing/a.mp4\"")]
        public void Recorder_ReportsAFailureForABadArgumentSet(string arguments)
        {
            var dir = TestFolders.Make();
            var recorder = Start(string.Format(arguments, dir), dir);
            Assert.Equal(1, ExitCode(recorder));
            Assert.Contains("MSG::RecordingFailed", Lines());
        }

        [Fact]
        public void Arguments_ReadNativeWritersLine()
        {
            var a = RecorderArguments.Parse(new[] { "screen=\\\\.\\DISPLAY2", "area=10,20,640,480", "fps=24", "q=1080p", "type=gif", "cr=1",
                "a=Mic (USB)", "sa=1", "rc=0", "dhe=1", "path=C:\\t\\Screen Recording" });

            Assert.Equal("\\\\.\\DISPLAY2", a.ScreenName);
            Assert.Equal(new System.Drawing.Rectangle(10, 20, 640, 480), a.Area);
            Assert.Equal((24, "1080p", "gif", "Mic (USB)", "C:\\t\\Screen Recording"), (a.FPS, a.Quality, a.Type, a.AudioSource, a.Path));
            // cr=1, sa=1, rc=0 and dhe=1 map to these flags in that order.
            Assert.Equal((true, true, false, true), (a.IsChunkRecording, a.SystemAudio, a.RecordCursor, a.DisableHE));
            // Leaving out area gives Rectangle.Empty, not an error.
            Assert.Equal(System.Drawing.Rectangle.Empty, RecorderArguments.Parse(new[] { "path=a.mp4" }).Area);
        }

        /// <summary>
        /// In turn: zero fps, an unknown type, cr outside 0 and 1, an unknown key, a negative
        /// width, and no path.
        /// </summary>
        [Theory]
        [InlineData("fps=0 path=a.mp4")]
        [InlineData("type=mov path=a.mp4")]
        [InlineData("cr=2 path=a.mp4")]
        [InlineData("size=4 path=a.mp4")]
        [InlineData("area=1,2,-3,4 path=a.mp4")]
        [InlineData("fps=30")]
        public void Arguments_RejectBadValuesAndAMissingPath(string arguments)
        {
            Assert.Throws<ArgumentException>(() => RecorderArguments.Parse(arguments.Split(' ')));
        }

        /// <summary>
        /// For example, 1920 by 1080 at 720p becomes 1280 by 720, while 1280 by 600 already fits
        /// and is kept as is.
        /// </summary>
        [Theory]
        [InlineData("720p", 1920, 1080, 1280, 720)]
        [InlineData("1080p", 2560, 1440, 1920, 1080)]
        [InlineData("720p", 1280, 600, 1280, 600)]
        public void Recorder_ScalesTheOutputDownToTheQualityKeepingItsShape(string quality, int width, int height, double outWidth, double outHeight)
        {
            // GetUninitializedObject makes a JSRecorder without running its constructor, just to
            // have an instance on which to invoke OutputScale.
            var recorder = FormatterServices.GetUninitializedObject(typeof(JSRecorder));
            var size = (ScreenRecorderLib.ScreenSize)typeof(JSRecorder).GetMethod("OutputScale", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(recorder, new object[] { quality, new ScreenRecorderLib.ScreenRect(0, 0, width, height) });
            Assert.Equal((outWidth, outHeight), (size.Width, size.Height));
        }

        /// <summary>
        /// A chunk recording ended at once, the script being the ffmpeg.exe in its working folder (where the recorder looks
        /// first); checks its exit code and gives its HLS folder.
        /// </summary>
        private string RecordChunks(string ffmpegScript, int exitCode)
        {
            var dir = TestFolders.Make();
            var ffmpeg = Path.Combine(dir, "ffmpeg.exe");
            File.WriteAllText(ffmpeg, "#!/bin/sh\n" + ffmpegScript + "\n");
            TestFolders.MakeExecutable(ffmpeg);
            // cr=1 turns on chunk recording; ffmpeg.exe is found in the working folder set by
            // Start.
            var recorder = Start($"area=0,0,320,200 fps=10 type=video cr=1 dhe=1 path=\"{Path.Combine(dir, "rec.mp4")}\"", dir);
            WaitForLine("RECORDER STATUS ::: Recording");
            Send("[end]");
            Assert.Equal(exitCode, ExitCode(recorder));
            // The HLS folder takes the output file's name without its extension, so rec.mp4 gives
            // rec.
            return Path.Combine(dir, "rec");
        }

        private Process Start(string arguments, string dir)
        {
            // UseShellExecute must be false for standard output to be redirected.
            var process = _process = new Process
            {
                StartInfo = new ProcessStartInfo(TestFolders.Built("Dalriria.Recorder.exe"), arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = dir,
                },
            };
            // e.Data is null when the stream ends, and that null is added to the list too.
            process.OutputDataReceived += (s, e) =>
            {
                lock (_lines)
                {
                    _lines.Add(e.Data);
                }
            };
            process.Start();
            // Starts the asynchronous reads that raise OutputDataReceived for each line.
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>Waits for the recorder to end, and for its last output lines, and gives its exit code.</summary>
        private static int ExitCode(Process recorder)
        {
            // The timed wait limits a hung recorder to 20000 ms; the untimed wait that follows
            // also waits for the redirected output to be read to its end.
            Assert.True(recorder.WaitForExit(20000));
            recorder.WaitForExit();
            return recorder.ExitCode;
        }

        private List<string> Lines()
        {
            lock (_lines)
            {
                return _lines.ToList();
            }
        }

        private void WaitForLine(string line)
        {
            TestFolders.WaitFor(() => Lines().Contains(line));
        }

        /// <summary>Sends one message as the app's pipe client does: one connection per message.</summary>
        private static void Send(string message)
        {
            using (var pipe = new NamedPipeClientStream(".", Program.PipeName, PipeDirection.Out))
            {
                // Waits up to 5000 ms for the recorder's pipe server; each message uses its own
                // connection, which is closed when the stream is disposed.
                pipe.Connect(5000);
                var bytes = Encoding.UTF8.GetBytes(message);
                pipe.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
