namespace Dalriria.Core.Helpers
{
    public enum SharePlatformType
    {
        EMAIL,
        ADVANCE_LINK
    }
}
