/*
 * Three options numbered zero to two; ALWAYSASK is the zero default.
 */
namespace Dalriria.Core.Helpers
{
    public enum JSFileExistsOption
    {
        ALWAYSASK,
        REPLACE, 
        DUPLICATE

    }
}
