using System;
using System.Windows;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.Annotations
{
    /// <summary>
    /// What a drawn shape is and where: its type and sub types, its points, and the box
    /// (location and size) that its annotation control covers on the draw canvas.
    /// </summary>
    public class ShapeData
    {
        public ShapeType shapeType;
        public TextShapeType textSubType;
        public ArrowShapeType arrowSubType;

        public Point from;
        public Point to;
        public Point? middle;

        /// <summary>
        /// Top-left corner of the box around the points given to the constructor.
        /// </summary>
        public Point location;

        /// <summary>
        /// Size of that box.
        /// </summary>
        public Size size;

        /// <summary>
        /// Where the shape was first placed on the canvas.
        /// </summary>
        public Point originalLocation;

        /// <summary>
        /// The box is taken around from, to and the middle point, so a curved arrow's bend lies
        /// inside it.
        /// </summary>
        public ShapeData(ShapeType shapeType, Point from, Point to, Point? middle, TextShapeType textSubType, ArrowShapeType arrowSubType)
        {
            this.shapeType = shapeType;
            this.from = from;
            this.to = to;
            this.middle = middle;
            this.textSubType = textSubType;
            this.arrowSubType = arrowSubType;

            var box = new Rect(from, to);
            if (middle.HasValue)
            {
                box.Union(middle.Value);
            }
            location = box.Location;
            size = box.Size;
            originalLocation = location;
        }
    }
}
