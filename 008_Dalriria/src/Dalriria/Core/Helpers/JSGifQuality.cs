/*
 * Quality levels carry explicit numbers: High 12, Medium 6, Low 3.
 */
namespace Dalriria.Core.Helpers
{
    public enum JSGifQuality
    {
        High = 12,
        Medium = 6,
        Low = 3
    }
}
