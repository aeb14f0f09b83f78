/*
 * Callback type that takes one string reply and returns nothing.
 */
namespace Dalriria.Core.Helpers
{
    public delegate void DelegateMessage(string Reply);
}
