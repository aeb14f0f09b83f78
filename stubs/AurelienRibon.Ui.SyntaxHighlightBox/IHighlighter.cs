// Stand-in for the SyntaxHighlightBox library's highlighter contract: a highlighter turns text into
// coloured ranges, which the box paints over its text.
using System.Collections.Generic;

namespace AurelienRibon.Ui.SyntaxHighlightBox
{
    /// <summary>
    /// Finds the coloured ranges of a text.
    /// </summary>
    public interface IHighlighter
    {
        /// <summary>
        /// The ranges to colour, in text order; they never overlap.
        /// </summary>
        IList<HighlightSpan> Highlight(string text);
    }

    /// <summary>
    /// A range of the text and the colour it is painted in ("#RRGGBB").
    /// </summary>
    public sealed class HighlightSpan
    {
        public int Start { get; set; }

        public int Length { get; set; }

        public string Color { get; set; }
    }
}
