using System;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Members are combined bitwise, e.g. Uploading | Lock = 3. There is no zero member, so "no
    /// state" is an unnamed default value.
    /// </summary>
    [Flags]
    public enum JSItemState
    {
        Uploading = 0b_0000_0001,
        Lock = 0b_0000_0010,
        Rename = 0b_0000_0100
    }
}
