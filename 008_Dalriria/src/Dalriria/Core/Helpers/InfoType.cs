/*
 * Six information kinds, with None as the zero default value.
 */
namespace Dalriria.Core.Helpers
{
    public enum InfoType
    {
        None, Email, CreditCard, IPAddress, Password, APIKey
    }
}
