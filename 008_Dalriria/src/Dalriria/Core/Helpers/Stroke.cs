/*
 * Three stroke sizes; Thin, Medium and Thick alias small, medium and large.
 */
namespace Dalriria.Core.Helpers
{
    public enum Stroke
    {
        small,
        medium,
        large,
        Thin = small,
        Medium = medium,
        Thick = large
    }
}
