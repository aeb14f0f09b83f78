using System.Windows;

namespace Dalriria.UI.Annotations
{
    /// <summary>
    /// The end points (and the middle control point of a curved arrow) of a line-like
    /// annotation, in the coordinates of its own canvas; kept by the undo steps of a rotate.
    /// </summary>
    public class ShapePosition
    {
        public Point from { get; set; }

        public Point to { get; set; }

        public Point? middle { get; set; }
    }
}
