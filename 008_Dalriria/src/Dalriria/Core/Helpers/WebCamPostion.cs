namespace Dalriria.Core.Helpers
{
    public enum WebCamPostion
    {
        LT,
        LB,
        RT,
        RB,
        L,
        R,
        FREE
    }
}
