namespace Dalriria.Core.Helpers
{
    public enum TextShapeType
    {
        standard,
        rounded,
        outlined,
        inverseOutlined,
        mono,
        box,
        monoBox,
        roundedBox,
        emoji,
        numberBadge,
        logoWatermark,
        none
    }
}
