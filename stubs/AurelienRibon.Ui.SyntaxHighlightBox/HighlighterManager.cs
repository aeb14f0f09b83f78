// Stand-in for the SyntaxHighlightBox library's HighlighterManager: the named highlighters
// ("Text", "Code", "Markdown") TextWindow picks from.
using System.Collections.Generic;

namespace AurelienRibon.Ui.SyntaxHighlightBox
{
    /// <summary>
    /// Holds the highlighters by name.
    /// </summary>
    public sealed class HighlighterManager
    {
        private static HighlighterManager _instance;

        public static HighlighterManager Instance => _instance ?? (_instance = new HighlighterManager());

        public IDictionary<string, IHighlighter> Highlighters { get; } = new Dictionary<string, IHighlighter>();

        private HighlighterManager()
        {
            // Plain notes: only links and e-mail addresses stand out.
            Highlighters["Text"] = new RegexHighlighter()
                .Add(@"\b(https?://|www\.)[^\s<>""]+", "#2F76FF")
                .Add(@"\b[\w.+-]+@[\w-]+(\.[\w-]+)+\b", "#2F76FF");

            // Code in the C family (C#, Java, JavaScript, C/C++ and the like).
            Highlighters["Code"] = new RegexHighlighter()
                .Add(@"//[^\n]*|/\*[\s\S]*?\*/|^\s*#[^\n]*", "#008000")
                .Add(@"@?""(\\.|[^""\\\n])*""|'(\\.|[^'\\\n])*'|`[^`]*`", "#A31515")
                .Add(@"\b(abstract|async|await|bool|break|case|catch|char|class|const|continue|def|default|delegate|do|double|else|enum|export|extends|false|final|finally|float|for|foreach|function|if|implements|import|in|int|interface|let|long|namespace|new|null|override|package|private|protected|public|readonly|return|static|string|struct|super|switch|this|throw|true|try|typeof|using|var|virtual|void|while|yield)\b", "#0000FF")
                .Add(@"\b\d+(\.\d+)?[fFdDmMlL]?\b|\b0x[0-9a-fA-F]+\b", "#098658");

            // Markdown: headings, quotes, list markers, code, links and emphasis.
            Highlighters["Markdown"] = new RegexHighlighter()
                .Add(@"^```[\s\S]*?^```|`[^`\n]+`", "#A31515")
                .Add(@"^#{1,6}\s[^\n]*", "#0000FF")
                .Add(@"^>[^\n]*", "#808080")
                .Add(@"^\s*(?<v>[-*+]|\d+\.)\s", "#800080")
                .Add(@"!?\[[^\]\n]*\]\([^)\n]*\)", "#2F76FF")
                .Add(@"(\*\*|__)[^\n]+?\1|(\*|_)[^\s*_][^\n]*?\2", "#B8860B");
        }
    }
}
