// Stand-in for the SyntaxHighlightBox library's highlighters: each is a list of rules (a pattern and
// a colour); earlier rules win where matches overlap, so comments and strings hide keywords in them.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AurelienRibon.Ui.SyntaxHighlightBox
{
    /// <summary>
    /// Colours every match of its rules' patterns.
    /// </summary>
    public class RegexHighlighter : IHighlighter
    {
        private readonly List<KeyValuePair<Regex, string>> _rules = new List<KeyValuePair<Regex, string>>();

        /// <summary>
        /// Adds a rule; a pattern with a group named "v" colours only that group.
        /// </summary>
        public RegexHighlighter Add(string pattern, string color)
        {
            _rules.Add(new KeyValuePair<Regex, string>(new Regex(pattern, RegexOptions.Multiline), color));
            return this;
        }

        public IList<HighlightSpan> Highlight(string text)
        {
            var spans = new List<HighlightSpan>();
            var taken = new bool[text.Length];
            foreach (var rule in _rules)
            {
                foreach (Match m in rule.Key.Matches(text))
                {
                    Group g = m.Groups["v"].Success ? m.Groups["v"] : m.Groups[0];
                    if (g.Length == 0 || Enumerable.Range(g.Index, g.Length).Any(i => taken[i]))
                    {
                        continue;
                    }
                    for (int i = g.Index; i < g.Index + g.Length; i++)
                    {
                        taken[i] = true;
                    }
                    spans.Add(new HighlightSpan { Start = g.Index, Length = g.Length, Color = rule.Value });
                }
            }
            return spans.OrderBy(s => s.Start).ToList();
        }
    }
}
