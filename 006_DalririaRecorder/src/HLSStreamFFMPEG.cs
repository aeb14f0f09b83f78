using System;
using System.Diagnostics;
using System.IO;
using Dalriria.Core.Helpers;

namespace Dalriria.Recorder
{
    /// <summary>
    /// A write-only stream that hands the recorder's fragmented MP4 to ffmpeg, which cuts it into HLS segments
    /// (init.mp4, segment_N.m4s) and a playlist (the file's name with .m3u8) in a folder named after the file
    /// without its extension. Closing the stream ends ffmpeg's input and waits for it to finish the playlist.
    /// </summary>
    public class HLSStreamFFMPEG : Stream
    {
        private readonly Process _ffmpeg;
        private readonly Stream _input;
        private long _written;

        public HLSStreamFFMPEG(string hlsFile, string name)
        {
            string folder = Path.ChangeExtension(hlsFile, null);
            Directory.CreateDirectory(folder);
            string ffmpeg = FilesHelper.GetFullPath(FilesHelper.GetFFMPEGFileName()) ?? FilesHelper.GetFFMPEGFileName();
            string args = "-hide_banner -loglevel error -y -i pipe:0 -c copy -f hls -hls_time 4 -hls_list_size 0 -hls_playlist_type event"
                + " -hls_segment_type fmp4 -hls_fmp4_init_filename init.mp4 -hls_segment_filename segment_%d.m4s \""
                + Path.ChangeExtension(name, ".m3u8") + "\"";
            _ffmpeg = new Process
            {
                StartInfo = new ProcessStartInfo(ffmpeg, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    WorkingDirectory = folder,
                },
            };
            _ffmpeg.Start();
            _input = _ffmpeg.StandardInput.BaseStream;
            JSLog.Log("HLS stream started: " + folder, JSLog.LogType.Recorder);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _written;

        public override long Position
        {
            get => _written;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _input.Write(buffer, offset, count);
            _written += count;
        }

        public override void Flush()
        {
            _input.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _input.Close();
                _ffmpeg.WaitForExit();
                JSLog.Log("HLS stream ended, ffmpeg exit code " + _ffmpeg.ExitCode, JSLog.LogType.Recorder);
            }
            base.Dispose(disposing);
        }
    }
}
