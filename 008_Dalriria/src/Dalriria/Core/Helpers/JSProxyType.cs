/*
 * Proxy protocols; HTTP is zero, followed by SOCKS4 and SOCKS5.
 */
namespace Dalriria.Core.Helpers
{
    public enum JSProxyType
    {
        HTTP,
        SOCKS4,
        SOCKS5
    }
}
