/*
 * Flag values for upload kinds; File and Link combine to 3.
 */
using System;

namespace Dalriria.Core.Helpers
{
    [Flags]
    public enum JSUploadType
    {
        JSUploadTypeNone = 0b_0000_0000,
        JSUploadTypeFile = 0b_0000_0001,
        JSUploadTypeLink = 0b_0000_0010
    }
}
