/*
 * Two result codes; lowercase ok and error alias SUCCESS and FAILURE.
 */
namespace Dalriria.Core.Helpers
{
    public enum JSErrorCodes
    {
        SUCCESS,
        FAILURE,
        ok = SUCCESS,
        error = FAILURE
    }
}
