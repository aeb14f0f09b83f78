// Stand-in for Emoji.Wpf's TextBlock (a text block that draws colour emoji): a plain WPF TextBlock,
// which shows the emoji with the system font.
namespace Emoji.Wpf
{
    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }
}
