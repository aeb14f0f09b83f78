namespace Dalriria.UI
{
    /// <summary>
    /// Distinguishes between text-based and logo-based watermark annotations.
    /// </summary>
    public enum WatermarkMode { Text, Logo }
}
