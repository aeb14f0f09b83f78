/*
 * Exception for FFmpeg failures; the message puts a fixed label before the given reason.
 */
using System;

namespace Dalriria.Core.Exceptoins
{
    [Serializable()]
    class FFmpegException : Exception
    {
        public FFmpegException(string reason) : base(String.Format("FFmpeg Exception: {0}", reason))
        {
        }
    }
}
