namespace Dalriria.Core.Helpers
{
    public enum ArrowShapeType
    {
        standard,
        fancy,
        curved,
        double_header,
        none
    }
}
