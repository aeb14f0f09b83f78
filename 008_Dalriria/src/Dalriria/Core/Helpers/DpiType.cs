namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// The declared order gives 0, 1, 2, matching the MDT_ constants named below; reordering
    /// changes the numbers.
    /// </summary>
    public enum DpiType
    {
        Effective, // MDT_EFFECTIVE_DPI, what the process sees
        Angular, // MDT_ANGULAR_DPI, used to calculate DPIs per orientation
        Raw // MDT_RAW_DPI, the actual dpi of the monitor
    }
}
