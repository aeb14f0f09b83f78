/*
 * Sequential-layout struct matching Win32 CURSORINFO; cbSize must hold the struct's size before
 * native calls fill it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CursorInfo
    {
        public Int32 cbSize;
        public Int32 flags;
        public IntPtr hCursor;
        public Point ptScreenPos;
    }
}
