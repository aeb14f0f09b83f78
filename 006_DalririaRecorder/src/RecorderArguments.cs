using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Dalriria.Recorder
{
    /// <summary>
    /// The command line NativeWriter starts the recorder with: screen= area=x,y,w,h fps= q= type=video|gif
    /// cr=0|1 a="mic" sa=0|1 rc=0|1 dhe=0|1 path="…". Only path= is required.
    /// </summary>
    public class RecorderArguments
    {
        public string ScreenName { get; private set; } = "";
        public Rectangle Area { get; private set; } = Rectangle.Empty;
        public int FPS { get; private set; } = 30;
        public string Quality { get; private set; } = "";
        public string Type { get; private set; } = "video";
        public bool IsChunkRecording { get; private set; }
        public string AudioSource { get; private set; } = "";
        public bool SystemAudio { get; private set; }
        public bool RecordCursor { get; private set; } = true;
        public bool DisableHE { get; private set; }
        public string Path { get; private set; }

        /// <summary>Reads key=value arguments; throws ArgumentException on an unknown key or a bad value.</summary>
        public static RecorderArguments Parse(string[] args)
        {
            var result = new RecorderArguments();
            foreach (var arg in args)
            {
                int split = arg.IndexOf('=');
                string key = split > 0 ? arg.Substring(0, split) : arg;
                string value = split > 0 ? arg.Substring(split + 1) : "";
                if (key == "screen")
                {
                    result.ScreenName = value;
                }
                else if (key == "area")
                {
                    var parts = value.Split(',').Select(p => int.TryParse(p, out int n) ? n : -1).ToArray();
                    if (parts.Length != 4 || parts[2] < 0 || parts[3] < 0)
                    {
                        throw new ArgumentException("area must be x,y,width,height: " + value);
                    }
                    result.Area = new Rectangle(parts[0], parts[1], parts[2], parts[3]);
                }
                else if (key == "fps")
                {
                    if (!int.TryParse(value, out int fps) || fps <= 0)
                    {
                        throw new ArgumentException("fps must be a positive number: " + value);
                    }
                    result.FPS = fps;
                }
                else if (key == "q")
                {
                    result.Quality = value;
                }
                else if (key == "type")
                {
                    if (value != "video" && value != "gif")
                    {
                        throw new ArgumentException("type must be video or gif: " + value);
                    }
                    result.Type = value;
                }
                else if (key == "cr")
                {
                    result.IsChunkRecording = Flag(key, value);
                }
                else if (key == "a")
                {
                    result.AudioSource = value;
                }
                else if (key == "sa")
                {
                    result.SystemAudio = Flag(key, value);
                }
                else if (key == "rc")
                {
                    result.RecordCursor = Flag(key, value);
                }
                else if (key == "dhe")
                {
                    result.DisableHE = Flag(key, value);
                }
                else if (key == "path")
                {
                    result.Path = value;
                }
                else
                {
                    throw new ArgumentException("unknown argument: " + arg);
                }
            }
            if (string.IsNullOrEmpty(result.Path))
            {
                throw new ArgumentException("path= is missing");
            }
            return result;
        }

        private static bool Flag(string key, string value)
        {
            if (value != "0" && value != "1")
            {
                throw new ArgumentException(key + " must be 0 or 1: " + value);
            }
            return value == "1";
        }
    }
}
