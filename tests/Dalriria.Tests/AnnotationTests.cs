using System;
using System.Drawing;
using System.Drawing.Imaging;
using Dalriria.Core.Helpers;
using Dalriria.UI.Annotations;
using Xunit;
using WpfPoint = System.Windows.Point;

namespace Dalriria.Tests
{
    /// <summary>
    /// The annotation editor's rules that run without WPF: tool names, the curved arrow's middle
    /// thumb, a shape's box, and the image effects behind the blur tool.
    /// </summary>
    public class AnnotationTests
    {
        [Fact]
        public void ToolNames_ThatMeanOneShape_AreOneValue()
        {
            // The arrow button sets Mark; the arrow style picker shows for Arrow.
            Assert.Equal(ShapeType.Arrow, ShapeType.Mark);
            // A badge is selected as Numbers and drawn as NumberBadge.
            Assert.Equal(ShapeType.NumberBadge, ShapeType.Numbers);
            // A name read back from text compares as the value, whichever synonym ToString gives.
            Assert.Equal(ShapeType.text, (ShapeType)Enum.Parse(typeof(ShapeType), ShapeType.TextBox.ToString()));
            Assert.Equal(ShapeType.Magnify, (ShapeType)Enum.Parse(typeof(ShapeType), "zoomin"));
            Assert.NotEqual(ShapeType.Polyline, ShapeType.Pencil);
            Assert.Equal(ArrowShapeType.Curved, ArrowShapeType.Arc);
            Assert.Equal(TextShapeType.Outlined, TextShapeType.TextOutline);
            // The text style picker sets these; the text control makes text mono, boxed or
            // outlined under its own names for them.
            Assert.Equal(TextShapeType.Mono, TextShapeType.SmallMono);
            Assert.Equal(TextShapeType.Box, TextShapeType.SmallBoxed);
            Assert.Equal(TextShapeType.MonoBox, TextShapeType.SmallBoxedMono);
            Assert.Equal(TextShapeType.RoundedBox, TextShapeType.MediumBoxed);
            Assert.Equal(TextShapeType.Outlined, TextShapeType.OutlinedTextSelected);
            Assert.Equal(TextShapeType.OutlinedInverse, TextShapeType.TransparentTextSelected);
            // Undo checks ShowHide for the step that added a shape.
            Assert.Equal(AnnotationActions.Add, AnnotationActions.ShowHide);
        }

        [Fact]
        public void MiddleThumb_SitsOnTheCurveWhereItIsClosestToTheControlPoint()
        {
            // A symmetric curve is closest to its control point at its apex.
            var apex = AnnotationHelper.GetClosestPointOnBezier(new WpfPoint(0, 0), new WpfPoint(50, 100), new WpfPoint(100, 0));
            Assert.Equal(50, apex.X, 3);
            Assert.Equal(50, apex.Y, 3);

            // On a lopsided curve it matches a fine search over the curve.
            WpfPoint start = new WpfPoint(0, 0), control = new WpfPoint(120, 40), end = new WpfPoint(30, 90);
            var found = AnnotationHelper.GetClosestPointOnBezier(start, control, end);
            double best = double.MaxValue;
            for (int i = 0; i <= 100000; i++)
            {
                double t = i / 100000.0, u = 1 - t;
                double x = u * u * start.X + 2 * u * t * control.X + t * t * end.X;
                double y = u * u * start.Y + 2 * u * t * control.Y + t * t * end.Y;
                best = Math.Min(best, Math.Sqrt((x - control.X) * (x - control.X) + (y - control.Y) * (y - control.Y)));
            }
            Assert.Equal(best, (found - control).Length, 3);
        }

        [Fact]
        public void ShapeBox_HoldsBothEndsAndTheBend()
        {
            var data = new ShapeData(ShapeType.connectedarrow, new WpfPoint(200, 50), new WpfPoint(100, 150), new WpfPoint(250, 180),
                TextShapeType.none, ArrowShapeType.Curved);
            Assert.Equal(new WpfPoint(100, 50), data.location);
            Assert.Equal(150, data.size.Width);
            Assert.Equal(130, data.size.Height);
        }

        [Fact]
        public void Pixelate_MakesEachBlockItsAverageColour()
        {
            using (var bitmap = new Bitmap(30, 15, PixelFormat.Format32bppArgb))
            {
                // Left half of the first block black, right half white; the second block red.
                for (int y = 0; y < 15; y++)
                    for (int x = 0; x < 30; x++)
                        bitmap.SetPixel(x, y, x >= 15 ? Color.Red : x < 5 ? Color.Black : Color.White);

                new JSBitmapEffects(bitmap).Pixelate(15, pixelateHorizontally: false);

                var grey = bitmap.GetPixel(0, 0);
                Assert.Equal(grey, bitmap.GetPixel(14, 14));
                Assert.InRange(grey.R, 165, 175); // two thirds white
                Assert.Equal(grey.R, grey.B);
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(20, 7).ToArgb());
            }
        }

        [Fact]
        public void GaussianBlur_SpreadsALineAndLeavesFarPixels()
        {
            using (var bitmap = new Bitmap(41, 5, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bitmap))
                    g.Clear(Color.Black);
                for (int y = 0; y < 5; y++)
                    bitmap.SetPixel(20, y, Color.White);

                new JSBitmapEffects(bitmap).GaussianBlur(2);

                int middle = bitmap.GetPixel(20, 2).R, near = bitmap.GetPixel(22, 2).R, far = bitmap.GetPixel(35, 2).R;
                Assert.InRange(middle, 1, 254);
                Assert.InRange(near, 1, middle);
                Assert.Equal(0, far);
                // Left and right of the line alike.
                Assert.Equal(near, bitmap.GetPixel(18, 2).R);
            }
        }
    }
}
