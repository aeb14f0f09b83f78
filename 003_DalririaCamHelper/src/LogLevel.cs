/*
 * Log severities, where the uppercase names are aliases: INFO equals Info, ERROR equals Error and
 * DEBUG equals Verbose.
 */
namespace Dalriria.CamHelper
{
    public enum LogLevel
    {
        Info,
        Error,
        General,
        Verbose,
        Warning,
        INFO = Info,
        ERROR = Error,
        DEBUG = Verbose
    }
}
