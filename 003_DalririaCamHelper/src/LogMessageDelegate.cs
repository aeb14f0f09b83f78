/*
 * Logging callback signature; callers that omit the level get Info.
 */
namespace Dalriria.CamHelper
{
    public delegate void LogMessageDelegate(string message, LogLevel level = LogLevel.Info);
}
