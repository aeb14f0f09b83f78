// Stand-in for Emoji.Wpf.TextBlock of the Emoji.Wpf library, which is not served here.
// It shows its text as a plain WPF TextBlock does (emoji in the system font's glyphs).
namespace Emoji.Wpf
{
    /// <summary>
    /// A text block for emoji; the annotation editor shows emoji and number badges in it.
    /// </summary>
    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }
}
