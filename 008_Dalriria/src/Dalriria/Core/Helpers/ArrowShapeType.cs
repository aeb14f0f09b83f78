/*
 * Five distinct arrow shapes; the capitalised names are synonyms, and Arc shares curved's value.
 */
namespace Dalriria.Core.Helpers
{
    public enum ArrowShapeType
    {
        standard,
        fancy,
        curved,
        double_header,
        none,
        Default = standard,
        Fancy = fancy,
        Curved = curved,
        Arc = curved,
        DoubleHead = double_header,
        NoArrow = none
    }
}
