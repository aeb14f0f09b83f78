/*
 * Two share targets; Email and CopyLink alias EMAIL and ADVANCE_LINK.
 */
namespace Dalriria.Core.Helpers
{
    public enum SharePlatformType
    {
        EMAIL,
        ADVANCE_LINK,
        Email = EMAIL,
        CopyLink = ADVANCE_LINK
    }
}
