using Dalriria.Core.Helpers;
using Dalriria.UI.Annotations;

namespace Dalriria.UI
{
    /// <summary>
    /// A box the editor drew over a piece of sensitive text, with the kind of text it hides.
    /// </summary>
    public class RedactRectangles
    {
        public InfoType Type { get; set; }

        public AbstractAnnotation AbstractAnnotation { get; set; }
    }
}
