namespace Dalriria.Core.Helpers
{
    public enum ShapeType
    {
        pencil,
        highlight,
        highlightLayer,
        highlightLayerGrey,
        highlightCircle,
        highlightRect,
        line,
        arrow,
        circle,
        rectangle,
        solidRectangle,
        roundedRectangle,
        blur,
        gblur,
        magnify,
        text,
        crop,
        numberBadge,
        none
    }
}
