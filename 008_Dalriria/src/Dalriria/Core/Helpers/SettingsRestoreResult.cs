/*
 * A three-valued outcome of a settings restore: empty, succeeded or failed.
 */
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Dalriria.Core.Helpers
{
    public enum SettingsRestoreResult
    {
        Empty = 0,
        Success = 1,
        Failed = 2
    }
}
