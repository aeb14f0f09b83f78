/*
 * Three proxy modes; NoProxy is zero, the default for new values.
 */
namespace Dalriria.Core.Helpers
{
    public enum JSProxySetting
    {
        NoProxy,
        AutoDetect,
        Manual
    }
}
