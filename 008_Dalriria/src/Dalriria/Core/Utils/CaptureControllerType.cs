/*
 * Defines three capture modes: video with audio, video without audio, and GIF.
 */
using System.Windows;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.Core.Utils
{
    public enum CaptureControllerType
    {
        VideoWithAudio,
        VideoWithoutAudio,
        GIF
    }
}
