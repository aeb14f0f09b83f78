// Stand-in for the SyntaxHighlightBox control: a TextBox that paints its own text in the colours of
// its current highlighter, with an optional line-number margin and a placeholder while empty.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AurelienRibon.Ui.SyntaxHighlightBox
{
    /// <summary>
    /// A text box whose text is drawn highlighted. The box's own glyphs are transparent (the caret and
    /// the selection stay), and OnRender draws the text again at the place the box lays it out.
    /// </summary>
    public class SyntaxHighlightBox : TextBox
    {
        private const double LineNumbersMarginWidth = 40;

        public IHighlighter CurrentHighlighter { get; set; }

        public bool IsLineNumbersMarginVisible { get; set; }

        public string PlaceholderText { get; set; } = "";

        public SyntaxHighlightBox()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.Wrap;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            FontFamily = new FontFamily("Consolas");
            Background = Brushes.Transparent;
            Foreground = Brushes.Transparent;
            CaretBrush = Brushes.Black;
            TextChanged += (s, e) => InvalidateVisual();
            AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) => InvalidateVisual()));
        }

        /// <summary>
        /// Applies a new highlighter, margin or wrapping and paints the text again.
        /// </summary>
        public void CurrentHighlighterChanged()
        {
            Padding = new Thickness(IsLineNumbersMarginVisible ? LineNumbersMarginWidth : 2, 2, 2, 2);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var area = new Rect(RenderSize);
            dc.DrawRectangle(Brushes.White, null, area);
            dc.PushClip(new RectangleGeometry(area));
            if (IsLineNumbersMarginVisible)
            {
                dc.DrawRectangle(Brushes.WhiteSmoke, null, new Rect(0, 0, LineNumbersMarginWidth - 4, RenderSize.Height));
            }

            if (string.IsNullOrEmpty(Text))
            {
                var hint = Format(PlaceholderText ?? "", Brushes.Gray);
                dc.DrawText(hint, new Point(BorderThickness.Left + Padding.Left + 2, BorderThickness.Top + Padding.Top));
            }
            else
            {
                Rect first = GetRectFromCharacterIndex(0);
                if (!first.IsEmpty)
                {
                    var text = Format(Text, Brushes.Black);
                    if (TextWrapping != TextWrapping.NoWrap)
                    {
                        text.MaxTextWidth = Math.Max(1, ViewportWidth - Padding.Left - Padding.Right - 4);
                    }
                    var highlighter = CurrentHighlighter;
                    if (highlighter != null)
                    {
                        foreach (var span in highlighter.Highlight(Text))
                        {
                            text.SetForegroundBrush((Brush)new BrushConverter().ConvertFromString(span.Color), span.Start, span.Length);
                        }
                    }
                    dc.DrawText(text, first.TopLeft);
                    if (IsLineNumbersMarginVisible)
                    {
                        DrawLineNumbers(dc);
                    }
                }
            }
            dc.Pop();
        }

        /// <summary>
        /// Numbers the lines that start after a line break (a wrapped line keeps its number).
        /// </summary>
        private void DrawLineNumbers(DrawingContext dc)
        {
            int number = 0;
            for (int line = 0; line < LineCount; line++)
            {
                int index = GetCharacterIndexFromLineIndex(line);
                if (index > 0 && Text[index - 1] != '\n')
                {
                    continue;
                }
                number++;
                Rect at = GetRectFromCharacterIndex(index);
                if (!at.IsEmpty)
                {
                    var label = Format(number.ToString(CultureInfo.InvariantCulture), Brushes.Gray);
                    dc.DrawText(label, new Point(LineNumbersMarginWidth - 8 - label.Width, at.Top));
                }
            }
        }

        private FormattedText Format(string text, Brush brush)
        {
            return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
    }
}
