/*
 * Declares the Win32 window-interop values the screen-capture code needs: a managed copy of the
 * native ICONINFO struct, window style bits, the index values passed to GetWindow and
 * GetWindowLong, and SetWindowPos flags. The numbers are the ones the native API expects.
 */
using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Rectangle = System.Drawing.Rectangle;
using System.Windows.Shapes;
using Image = System.Drawing.Image;
using Point = System.Windows.Point;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Drawing.Color;
using System.IO.Compression;
using PixelFormat = System.Windows.Media.PixelFormat;
using Microsoft.Win32.SafeHandles;
using System.Windows.Automation;
using Dalriria.Core.Lib;
using Shell32;

namespace Dalriria.Core.Helpers.ScreenCapture
{
    #region Raw structs and enums
    /// <summary>
    /// Field order and types mirror native ICONINFO, so it marshals by value; reordering fields
    /// would break the layout.
    /// </summary>
    public struct IconInfo
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    public enum WindowStyles : long
    {
        Child = 1073741824L,
        ToolWindow = 128L,
        AppWindow = 262144L,
        /// <summary>
        /// AppWindow and SizeBox share 0x40000: one is an extended-style bit, the other a
        /// plain-style bit, so which one a value means depends on whether it came from the ExStyle
        /// or the Style index.
        /// </summary>
        SizeBox = 262144L
    }

    public enum GetWindowEnum : int
    {
        Owner = 4
    }

    public enum GetWindowLongValue : int
    {
        ExStyle = -20,
        Style = -16
    }

    /// <summary>
    /// Bit flags meant to be OR-ed, for example NoActivate | ShowWindow gives 0x0050.
    /// </summary>
    public enum SetWindowPositionFlags : int
    {
        NoActivate = 0x0010,
        ShowWindow = 0x0040
    }
    #endregion
}
