/*
 * Serializable record of one monitor: its device name, primary flag, bounds in three coordinate
 * spaces, per-axis DPI scale and origin offsets.
 */
using System;
using System.Drawing;

namespace Dalriria.Core.Helpers;

[Serializable]
public class CustomScreen
{
    public bool IsPrimary { get; set; }
    public string Name { get; set; }
    public Rectangle Bounds { get; set; }
    public Rectangle BoundsScaled { get; set; }
    public Rectangle BoundsReal { get; set; }
    public double ScaleX { get; set; }
    public double ScaleY { get; set; }

    public double XAdjustment { get; set; }
    public double YAdjustment { get; set; }

    public override string ToString()
    {
        // Strips the display device prefix, leaving the trailing number.
        return Name.Replace("\\\\.\\DISPLAY", "");
    }
}
