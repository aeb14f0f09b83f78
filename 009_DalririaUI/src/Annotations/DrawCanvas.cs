using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.Annotations
{
    /// <summary>
    /// Transparent canvas laid over the image while the mouse is pressed. It draws the active
    /// tool's shape as the mouse moves and, on release, hands the finished shape to the editor as
    /// an annotation whose children are in the annotation's own coordinates.
    /// </summary>
    public class DrawCanvas : Canvas
    {
        private readonly ImageAnnotation _parent;
        private readonly bool _loadingState;
        private IInputElement _surface;
        private ShapeType _tool;
        private Shape _preview;
        private readonly List<Point> _points = new List<Point>();
        private Point _start;
        private Point _end;

        /// <summary>
        /// While the image is still loading (loadingState) nothing can be drawn.
        /// </summary>
        public DrawCanvas(ImageAnnotation parent, double width, double height, bool loadingState)
        {
            _parent = parent;
            _loadingState = loadingState;
            Width = width;
            Height = height;
            // A transparent background makes the whole canvas take the mouse.
            Background = Brushes.Transparent;
            Cursor = Cursors.Cross;
            MouseMove += DrawCanvas_MouseMove;
            MouseUp += DrawCanvas_MouseUp;
            LostMouseCapture += (_, __) => Finish();
        }

        public void ResizeCanvas(double width, double height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The tool changed: a shape half drawn is dropped.
        /// </summary>
        public void ShapeChanged()
        {
            _preview = null;
            _points.Clear();
            Children.Clear();
        }

        /// <summary>
        /// Starts the active tool at the press. Text, number badges and emoji are placed at once;
        /// every other tool draws until the mouse is released. Positions are taken on the pressed
        /// surface (the draw canvas's adorned element), whose coordinates this canvas shares.
        /// </summary>
        public void Trigger_MouseDown(object sender, MouseEventArgs e)
        {
            ShapeChanged();
            if (_loadingState)
                return;

            _surface = sender as IInputElement ?? this;
            _tool = _parent.activeShapeType;
            _start = _end = e.GetPosition(_surface);

            if (_parent.RBEmoji.IsChecked == true)
            {
                if (!string.IsNullOrEmpty(_parent.txtEmoji.Text))
                    _parent.AddTextAnnotation(_start, TextShapeType.Emoji, _parent.txtEmoji.Text, true);
                return;
            }
            if (_tool == ShapeType.Text || _tool == ShapeType.Numbers)
            {
                _parent.AddTextAnnotation(sender, e);
                return;
            }
            if (_tool == ShapeType.Crop)
                return;

            _points.Add(_start);
            _preview = MakeShapes(_start, _end, true).FirstOrDefault();
            if (_preview == null)
                return;
            Children.Add(_preview);
            CaptureMouse();
        }

        /// <summary>
        /// Builds an arrow from p1 to p2 (curved through p3 when given) for an arrow being
        /// re-pointed, in the colour and thickness of the selected annotation.
        /// </summary>
        public Shape Trigger_RedrawArrow(Point p1, Point p2, Point? p3 = null)
        {
            var control = _parent.getSelectedAnnotation()?.GetVisualAdorner?.GetControl as AbstractAnnotationControl;
            Brush color = control?.CurrentColor ?? _parent.CurrentColor;
            double thickness = control?.CurrentStrokeThickness ?? _parent.GetCurrentStrokeThickness();
            var style = _parent.GetCurrentArrowShape();
            if (p3.HasValue)
                style = ArrowShapeType.Curved;
            else if (style == ArrowShapeType.Curved)
                style = ArrowShapeType.Default;
            return BuildArrow(p1, p2, p3, style, color, thickness);
        }

        private void DrawCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_preview == null)
                return;
            _end = e.GetPosition(_surface);
            _points.Add(_end);
            Children.Clear();
            _preview = MakeShapes(_start, _end, true).FirstOrDefault();
            if (_preview != null)
                Children.Add(_preview);
        }

        private void DrawCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_preview == null)
                return;
            _end = e.GetPosition(_surface);
            // Releasing the capture ends the drawing through LostMouseCapture.
            if (IsMouseCaptured)
                ReleaseMouseCapture();
            else
                Finish();
        }

        /// <summary>
        /// Turns the drawn shape into an annotation. A press without a drag (under 3 pixels)
        /// makes nothing.
        /// </summary>
        private void Finish()
        {
            if (_preview == null)
                return;
            _preview = null;
            Children.Clear();

            var box = BoundsOfDrawing();
            if (box.Width < 3 && box.Height < 3)
            {
                _points.Clear();
                return;
            }

            ShapeType type = AnnotationType(_tool);
            Point from = _start, to = _end;
            Point? middle = null;
            var arrowStyle = _parent.GetCurrentArrowShape();
            if (type == ShapeType.connectedarrow)
                middle = CurveMiddle(from, to);
            if (IsFreehand(_tool))
            {
                from = box.TopLeft;
                to = box.BottomRight;
            }
            else if (IsBox(_tool))
            {
                var square = SquareFor(_tool, _start, _end);
                from = square.TopLeft;
                to = square.BottomRight;
            }

            var shapeData = new ShapeData(type, from, to, middle, TextShapeType.none, _tool == ShapeType.Mark ? arrowStyle : ArrowShapeType.none);
            var offset = new Vector(-shapeData.location.X, -shapeData.location.Y);
            // Lines and arrows keep their points in the annotation's own canvas.
            shapeData.from = from + offset;
            shapeData.to = to + offset;
            if (middle.HasValue)
                shapeData.middle = middle.Value + offset;
            var localPoints = _points.Select(p => p + offset).ToList();
            _points.Clear();

            var children = MakeShapes(shapeData.from, shapeData.to, false, localPoints, shapeData.middle).ToArray();
            var annotation = _parent.AddShapeAnnotation(shapeData, children, true);

            if (type == ShapeType.Highlighter)
                _parent.AddHighlightLayer(annotation, ShapeType.CompositionMask);
            else if (type == ShapeType.Blur || type == ShapeType.GBlur)
                _parent.ReRenderBlurMagnifyAnnotation(annotation);
        }

        /// <summary>
        /// The shapes of the active tool between two points: while drawing (preview) in this
        /// canvas's coordinates, when finished in the annotation's own.
        /// </summary>
        private IEnumerable<Shape> MakeShapes(Point from, Point to, bool preview, List<Point> points = null, Point? middle = null)
        {
            Brush color = _parent.CurrentColor;
            double thickness = _parent.GetCurrentStrokeThickness(_tool);
            points = points ?? _points;

            if (IsFreehand(_tool))
            {
                var stroke = new Polyline
                {
                    Points = new PointCollection(points),
                    Stroke = color,
                    StrokeThickness = thickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                };
                // A finished marker stroke is drawn by the editor's highlight layer, which lays
                // all markers down at once so overlaps do not darken; the stroke itself only takes
                // the mouse.
                if (_tool == ShapeType.Highlight)
                    stroke.Opacity = preview ? 0.5 : 0;
                yield return stroke;
            }
            else if (_tool == ShapeType.Line)
            {
                yield return new Line { X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y, Stroke = color, StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            }
            else if (_tool == ShapeType.Mark)
            {
                var style = _parent.GetCurrentArrowShape();
                yield return BuildArrow(from, to, style == ArrowShapeType.Curved ? middle ?? CurveMiddle(from, to) : (Point?)null, style, color, thickness);
            }
            else if (IsBox(_tool))
            {
                var box = preview ? SquareFor(_tool, from, to) : new Rect(new Point(0, 0), new Size(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y)));
                Shape shape = _tool == ShapeType.Circle || _tool == ShapeType.HighlightCircle || _tool == ShapeType.Magnify ? (Shape)new Ellipse() : new Rectangle();
                shape.Width = box.Width;
                shape.Height = box.Height;
                if (preview)
                {
                    SetLeft(shape, box.X);
                    SetTop(shape, box.Y);
                }
                if (_tool == ShapeType.SolidRect)
                {
                    shape.Fill = color;
                }
                else if (_tool == ShapeType.HighlightRect || _tool == ShapeType.HighlightCircle || _tool == ShapeType.Blur || _tool == ShapeType.GBlur)
                {
                    // Spotlights are cut out of the highlight layer's shade; blur areas are filled
                    // with the treated image once added. A transparent fill still takes the mouse.
                    shape.Fill = preview ? new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)) : Brushes.Transparent;
                    if (preview)
                    {
                        shape.Stroke = Brushes.Gray;
                        shape.StrokeDashArray = new DoubleCollection { 4, 2 };
                    }
                }
                else
                {
                    shape.Stroke = color;
                    shape.StrokeThickness = thickness;
                    if (_tool == ShapeType.RoundRect && shape is Rectangle rounded)
                        rounded.RadiusX = rounded.RadiusY = 10;
                }
                yield return shape;
            }
        }

        /// <summary>
        /// An arrow as one stroked path: the shaft (a quadratic curve when a middle point is
        /// given) and an open head at the end, or at both ends for the double-headed style. The
        /// fancy style closes its head into a triangle.
        /// </summary>
        private static Shape BuildArrow(Point from, Point to, Point? middle, ArrowShapeType style, Brush color, double thickness)
        {
            var geometry = new PathGeometry();
            var shaft = new PathFigure { StartPoint = from, IsFilled = false };
            if (middle.HasValue)
                shaft.Segments.Add(new QuadraticBezierSegment(middle.Value, to, true));
            else
                shaft.Segments.Add(new LineSegment(to, true));
            geometry.Figures.Add(shaft);

            double headLength = Math.Max(12, thickness * 3);
            geometry.Figures.Add(ArrowHead(to, middle ?? from, headLength, style == ArrowShapeType.Fancy));
            if (style == ArrowShapeType.DoubleHead)
                geometry.Figures.Add(ArrowHead(from, middle ?? to, headLength, false));

            return new Path
            {
                Data = geometry,
                Stroke = color,
                StrokeThickness = thickness,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
        }

        /// <summary>
        /// Two strokes back from the tip at 30 degrees either side of the direction the arrow
        /// comes from.
        /// </summary>
        private static PathFigure ArrowHead(Point tip, Point comingFrom, double length, bool closed)
        {
            Vector back = comingFrom - tip;
            if (back.Length < 0.001)
                back = new Vector(-1, 0);
            back.Normalize();
            back *= length;
            var left = tip + new RotateTransform(30).Value.Transform(back);
            var right = tip + new RotateTransform(-30).Value.Transform(back);
            var head = new PathFigure { StartPoint = left, IsFilled = false, IsClosed = closed };
            head.Segments.Add(new LineSegment(tip, true));
            head.Segments.Add(new LineSegment(right, true));
            return head;
        }

        /// <summary>
        /// A curved arrow starts bent: its control point lies a quarter of its length to the side
        /// of the middle of the line.
        /// </summary>
        private static Point CurveMiddle(Point from, Point to)
        {
            var along = to - from;
            var side = new Vector(-along.Y, along.X) / 4;
            return from + along / 2 + side;
        }

        /// <summary>
        /// The box a box-like tool covers; the magnifier is round, so its box is a square.
        /// </summary>
        private static Rect SquareFor(ShapeType tool, Point from, Point to)
        {
            var box = new Rect(from, to);
            if (tool == ShapeType.Magnify)
            {
                double side = Math.Max(box.Width, box.Height);
                box = new Rect(to.X < from.X ? from.X - side : from.X, to.Y < from.Y ? from.Y - side : from.Y, side, side);
            }
            return box;
        }

        private Rect BoundsOfDrawing()
        {
            if (!IsFreehand(_tool) || _points.Count == 0)
                return SquareFor(_tool, _start, _end);
            var box = new Rect(_points[0], _points[0]);
            foreach (var point in _points)
                box.Union(point);
            return box;
        }

        private static bool IsFreehand(ShapeType tool)
        {
            return tool == ShapeType.Pencil || tool == ShapeType.Highlight;
        }

        private static bool IsBox(ShapeType tool)
        {
            return tool == ShapeType.Rect || tool == ShapeType.SolidRect || tool == ShapeType.RoundRect || tool == ShapeType.Circle
                || tool == ShapeType.HighlightRect || tool == ShapeType.HighlightCircle
                || tool == ShapeType.Blur || tool == ShapeType.GBlur || tool == ShapeType.Magnify;
        }

        /// <summary>
        /// The annotation type a tool makes: pencil strokes are polylines (they get a selection
        /// outline); markers and spotlights are highlighter shapes, which the editor draws in its
        /// highlight layer; a curved arrow is a connected arrow, which can be bent.
        /// </summary>
        private ShapeType AnnotationType(ShapeType tool)
        {
            if (tool == ShapeType.Pencil)
                return ShapeType.Polyline;
            if (tool == ShapeType.Highlight || tool == ShapeType.HighlightRect || tool == ShapeType.HighlightCircle)
                return ShapeType.Highlighter;
            if (tool == ShapeType.Mark)
                return _parent.GetCurrentArrowShape() == ArrowShapeType.Curved ? ShapeType.connectedarrow : ShapeType.Arrow;
            return tool;
        }
    }
}
