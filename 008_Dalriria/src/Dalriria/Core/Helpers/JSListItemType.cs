using System;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// File | Folder gives 3, which has no name of its own. File and Files are JSListItemTypeFile.
    /// </summary>
    [Flags]
    public enum JSListItemType
    {
        JSListItemTypeNone = 0b_0000_0000,
        JSListItemTypeFile = 0b_0000_0001,
        JSListItemTypeFolder = 0b_0000_0010,
        File = JSListItemTypeFile,
        Files = JSListItemTypeFile
    }
}
