// Stand-in for NAudio.Lame's LameMP3FileWriter: a stream that takes samples in the given wave format
// and writes them as MP3. The encoding is handed to ffmpeg's libmp3lame encoder: ffmpeg.exe found as
// the app finds it (working folder, the app's folder, PATH), else the "ffmpeg" the system provides.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using NAudio.Wave;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : Stream
    {
        private readonly Process _encoder;
        private readonly Stream _output;
        private readonly bool _ownsOutput;
        private readonly Task _copy;
        private readonly StringBuilder _errors = new StringBuilder();
        private bool _closed;

        public LameMP3FileWriter(string outFileName, WaveFormat format, int bitRate)
            : this(File.Create(outFileName), format, bitRate, true)
        {
        }

        /// <summary>
        /// The MP3 goes to outStream, which stays open. No ID3 tag is written.
        /// </summary>
        public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate, object id3)
            : this(outStream, format, bitRate, false)
        {
        }

        private LameMP3FileWriter(Stream output, WaveFormat format, int bitRate, bool ownsOutput)
        {
            _output = output;
            _ownsOutput = ownsOutput;
            var info = new ProcessStartInfo(FindEncoder(), string.Format(
                "-hide_banner -loglevel error -f {0} -ar {1} -ac {2} -i pipe:0 -c:a libmp3lame -b:a {3}k -f mp3 pipe:1",
                SampleFormat(format), format.SampleRate, format.Channels, bitRate))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            _encoder = new Process { StartInfo = info };
            _encoder.ErrorDataReceived += (s, e) =>
            {
                lock (_errors)
                {
                    _errors.AppendLine(e.Data);
                }
            };
            _encoder.Start();
            _encoder.BeginErrorReadLine();
            // In this stub the MP3 bytes reach the output through this background copy, whenever
            // ffmpeg emits them, and not within Write as they do in the LAME-based class; the
            // output is complete only once Dispose returns.
            _copy = _encoder.StandardOutput.BaseStream.CopyToAsync(_output);
        }

        private static string SampleFormat(WaveFormat format)
        {
            if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
            {
                return "f32le";
            }
            if (format.Encoding == WaveFormatEncoding.Pcm)
            {
                switch (format.BitsPerSample)
                {
                    case 8:
                        return "u8";
                    case 16:
                        return "s16le";
                    case 24:
                        return "s24le";
                    case 32:
                        return "s32le";
                }
            }
            throw new ArgumentException("Unsupported wave format: " + format);
        }

        private static string FindEncoder()
        {
            string appFolder = Path.GetDirectoryName(new Uri(typeof(LameMP3FileWriter).Assembly.CodeBase).LocalPath);
            var folders = new[] { Environment.CurrentDirectory, appFolder }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'));
            foreach (string folder in folders)
            {
                string path = Path.Combine(folder, "ffmpeg.exe");
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return "ffmpeg";
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => !_closed;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _encoder.StandardInput.BaseStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            _encoder.StandardInput.BaseStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Ends the input and waits until the encoder has written the last frames.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_closed)
            {
                _closed = true;
                _encoder.StandardInput.Close();
                _copy.Wait();
                _encoder.WaitForExit();
                int exitCode = _encoder.ExitCode;
                _encoder.Dispose();
                if (_ownsOutput)
                {
                    _output.Dispose();
                }
                // Unlike the LAME-based class, which encodes in process, this stub can fail at
                // Dispose: it waits for ffmpeg to exit, and a nonzero exit code throws IOException
                // with ffmpeg's collected error lines, after the output has been closed.
                if (exitCode != 0)
                {
                    throw new IOException("MP3 encoding failed: " + _errors.ToString().Trim());
                }
            }
            base.Dispose(disposing);
        }
    }
}
