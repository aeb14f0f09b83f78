/*
 * Ten distinct window modes, numbered zero to nine, with no aliases among them.
 */
namespace Dalriria.Core.Helpers
{
    public enum BlurWindowMode
    {
        HideAll,
        ShowAll,
        HideBackgroundOnly,
        ShowBackgroundOnly,
        Recording,
        NonRecording,
        InActive,
        BlurMode,
        NonBlurMode,
        MASKED
    }
}
