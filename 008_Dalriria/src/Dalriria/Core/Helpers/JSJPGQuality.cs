/*
 * JPEG quality values from 90 to 100, with Default at 95.
 */
namespace Dalriria.Core.Helpers
{
    public enum JSJPGQuality
    {
        Default = 95,
        Max = 100,
        Min = 90

    }
}
