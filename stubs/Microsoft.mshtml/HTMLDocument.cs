// Stand-in for mshtml's HTML document types: the document a browser control shows, its body element
// and that element's inline style. The browser control (the renderer) is outside this program; a
// document it hands out that is not of these types fails the cast, and the caller leaves the page as is.
namespace mshtml
{
    public interface HTMLDocument
    {
        IHTMLElement body { get; }
    }

    public interface IHTMLElement
    {
        IHTMLStyle style { get; }
    }

    public interface IHTMLStyle
    {
        string cssText { get; set; }
    }
}
