using System;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Members are combined bitwise, e.g. Uploading | Lock = 3. Normal (0) is no state;
    /// Renaming is the same state as Rename.
    /// </summary>
    [Flags]
    public enum JSItemState
    {
        Normal = 0,
        Uploading = 0b_0000_0001,
        Lock = 0b_0000_0010,
        Rename = 0b_0000_0100,
        Deleting = 0b_0000_1000,
        ProcessingInternal = 0b_0001_0000,
        ProcessingShare = 0b_0010_0000,
        Renaming = Rename
    }
}
