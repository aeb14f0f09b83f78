namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Where the webcam window sits. The long names are synonyms of the short ones.
    /// </summary>
    public enum WebCamPostion
    {
        LT,
        LB,
        RT,
        RB,
        L,
        R,
        FREE,
        TopLeft = LT,
        BottomLeft = LB,
        TopRight = RT,
        BottomRight = RB,
        PanelLeft = L,
        PanelRight = R,
        Free = FREE
    }
}
