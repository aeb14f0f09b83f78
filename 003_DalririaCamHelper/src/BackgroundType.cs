/*
 * Background modes; Custom shares Image's underlying value, so both compare equal.
 */
namespace Dalriria.CamHelper
{
    public enum BackgroundType
    {
        None,
        Blur,
        Image,
        Color,
        Custom = Image
    }
}
