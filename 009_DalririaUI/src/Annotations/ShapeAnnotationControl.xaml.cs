/*
 * Hosts one annotation's WPF shapes on a canvas sized from its ShapeData, and manages the
 * selection outline, color, stroke thickness and the corner and middle thumbs. The constructor
 * adds the supplied shapes and, for polylines only, a hidden outline. SelectionChangeTrigger shows
 * or hides that outline and ColorChangeTrigger recolors it. Thumb placement has two steps:
 * InitializeThumbs or DirectionChangedHandler set the thumb alignments, and SetThumbMargins turns
 * those alignments into margins and a middle point. The rotate thumbs are recorded by name as they
 * load, and IsReverseRotateMode reads the top one.
 */
using Dalriria.Core;
using Dalriria.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dalriria.UI.Annotations
{
    /// <summary>
    /// Interaction logic for ShapeAnnotationControl.xaml
    /// </summary>
    public partial class ShapeAnnotationControl : AbstractAnnotationControl
    {
        // used to perform actions on the main colored shape.
        private int _mainShapeIndex;
        // used to tell the adorner which shape is the selection shape.
        private int _selectionLineIndex;
        /// <summary>
        /// Set by RotateThumb_Loaded according to the thumb's Name, and null until that thumb has
        /// loaded.
        /// </summary>
        private ShapeRotate topRotateThumb;
        private ShapeRotate bottomRotateThumb;
        private ShapeRotate middleRotateThumb;

        /// <summary>
        /// Defaults to false, and every change goes through OnIsInResizeModeChanged.
        /// </summary>
        public static readonly DependencyProperty IsInResizeModeProperty =
            DependencyProperty.Register("IsInResizeMode", typeof(bool), typeof(ShapeAnnotationControl),
                new UIPropertyMetadata(false, OnIsInResizeModeChanged));

        public ShapeAnnotationControl(ImageAnnotation parent, ShapeAnnotation shapeAnnotation, ShapeData shapeData, IEnumerable<Shape> childrenList)
            : base(parent, shapeAnnotation, shapeData)
        {
            this.InitializeComponent();

            // this must be before adding shapes to the canvas or selection line won't be captured.
            canvas.Width = shapeData.size.Width;
            canvas.Height = shapeData.size.Height;

            try
            {
                // After the loop, _mainShapeIndex holds the index of the last shape added, and it
                // stays 0 for an empty list. An exception while adding is written to the console
                // and construction continues.
                foreach (var shape in childrenList)
                    _mainShapeIndex = canvas.Children.Add(shape);
            }
            catch (Exception e)
            {
                Console.WriteLine("ShapeAnnotationControl: " + e.ToString());
            }

            // Reads _mainShapeIndex, so it must run after the shapes are added.
            DrawSelectionLine();

            // Marker shapes ignore hit testing, so mouse input passes through them to the elements
            // beneath.
            if (shapeData.shapeType == ShapeType.MarkerLine || shapeData.shapeType == ShapeType.MarkerRectangle)
            {
                this.IsHitTestVisible = false;
            }

            this.Focusable = true;
            // Setting true does not move focus, because the change callback acts only when the
            // mode turns false.
            IsInResizeMode = true; // Select annotation i.e. by default to start the resizing...
            // If the top rotate thumb has not been recorded yet, IsReverseRotateMode returns false
            // and the vertical alignments keep their current values.
            InitializeThumbs();
        }

        private void DrawSelectionLine()
        {
            // Only polylines get an outline; for every other type _selectionLineIndex stays 0.
            if (ShapeData.shapeType == ShapeType.Polyline)
            {
                var selectionLine = new Polyline();
                SetSelectionLineColor(selectionLine);
                selectionLine.StrokeThickness = 1;
                // Expects the shape at _mainShapeIndex to be a Polyline, and gives the outline its
                // Points so that both trace the same path.
                selectionLine.Points = (canvas.Children[_mainShapeIndex] as Polyline).Points;
                // The outline is added after the main shape, so it draws on top of it. It stays
                // collapsed until the annotation is selected.
                _selectionLineIndex = canvas.Children.Add(selectionLine);

                canvas.Children[_selectionLineIndex].Visibility = Visibility.Collapsed;
            }
        }

        private void SetSelectionLineColor(Shape selectionLine)
        {
            // The cast throws if CurrentColor is not a SolidColorBrush.
            var mainShapeColor = (SolidColorBrush)CurrentColor;
            var selectionColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#2691FC");
            var whiteColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");

            // Colors are compared rather than brush objects. If the main shape already uses the
            // selection color, the outline becomes white so that it stays visible against the
            // shape.
            if (mainShapeColor.Color != selectionColor.Color)
                selectionLine.Stroke = selectionColor;
            else
                selectionLine.Stroke = whiteColor;
        }

        public bool IsInResizeMode
        {
            get { return (bool)GetValue(IsInResizeModeProperty); }
            set { SetValue(IsInResizeModeProperty, value); }
        }

        /// <summary>
        /// Leaving resize mode while keyboard focus is on this control or inside it moves focus
        /// onto the control itself.
        /// </summary>
        private static void OnIsInResizeModeChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            var control = depObj as ShapeAnnotationControl;
            if (control != null && !control.IsInResizeMode && control.IsKeyboardFocusWithin)
                control.Focus();
        }

        public override void MouseDownTrigger()
        {
        }

        public override void SelectionChangeTrigger()
        {
            // Only polylines have an outline, so the selection state is shown for them alone:
            // visible while selected and collapsed otherwise.
            if (ShapeData.shapeType == ShapeType.Polyline)
            {
                if (canvas.Children[_selectionLineIndex] != null)
                {
                    canvas.Children[_selectionLineIndex].Visibility = IsSelected ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public override void ColorChangeTrigger()
        {
            // Recomputes the outline stroke so that it keeps contrasting with the new
            // CurrentColor.
            if (ShapeData.shapeType == ShapeType.Polyline)
            {
                if (canvas.Children[_selectionLineIndex] != null)
                {
                    SetSelectionLineColor(canvas.Children[_selectionLineIndex] as Shape);
                }
            }
        }

        /// <summary>
        /// Only arrows, lines, rectangles and ellipses get corner thumbs; their placement follows
        /// the direction from the start point to the end point.
        /// </summary>
        public override void InitializeThumbs()
        {
            if (ShapeData.shapeType == ShapeType.Arrow || ShapeData.shapeType == ShapeType.Rectangle || ShapeData.shapeType == ShapeType.Ellipse
                || ShapeData.shapeType == ShapeType.Line || ShapeData.shapeType == ShapeType.connectedarrow)
            {
                // Only the vertical alignments change here, and only when the top rotate thumb is
                // aligned to the bottom; otherwise they keep their current values.
                if (IsReverseRotateMode())
                {
                    TopThumbVA = VerticalAlignment.Top;
                    BottomThumbVA = VerticalAlignment.Bottom;
                }

                // From (0,0) to (10,10) takes the first branch, and from (10,10) to (0,0) takes
                // the second; both put the top thumb on the left. From (0,10) to (10,0) takes the
                // third branch and puts it on the right. From (0,0) to (0,10) matches no branch,
                // because X does not change and Y does not decrease, so the horizontal alignments
                // keep their values.
                if (ShapeData.from.X < ShapeData.to.X && ShapeData.from.Y < ShapeData.to.Y)  // arrow to bottom right
                {
                    TopThumbHA = HorizontalAlignment.Left;
                    BottomThumbHA = HorizontalAlignment.Right;
                }
                else if (ShapeData.from.X > ShapeData.to.X && ShapeData.from.Y > ShapeData.to.Y) // arrow to top left
                {
                    TopThumbHA = HorizontalAlignment.Left;
                    BottomThumbHA = HorizontalAlignment.Right;
                }
                else if (ShapeData.from.X > ShapeData.to.X || ShapeData.from.Y > ShapeData.to.Y) // arrow to top right & botom left
                {
                    TopThumbHA = HorizontalAlignment.Right;
                    BottomThumbHA = HorizontalAlignment.Left;
                }

                SetThumbMargins();
            }
        }

        private void SetThumbMargins()
        {
            // Each thumb gets a -5 margin on the two sides of the corner it is aligned to, so it
            // sits 5 units outside that corner; for example, Right and Bottom gives (0, 0, -5,
            // -5). Any other alignment pair, such as Center, leaves that thumb's margin unchanged.
            if (TopThumbHA == HorizontalAlignment.Left && TopThumbVA == VerticalAlignment.Top)
            {
                TopThumbMargin = new Thickness(-5, -5, 0, 0);
            }
            else if (TopThumbHA == HorizontalAlignment.Right && TopThumbVA == VerticalAlignment.Top)
            {
                TopThumbMargin = new Thickness(0, -5, -5, 0);
            }
            else if (TopThumbHA == HorizontalAlignment.Left && TopThumbVA == VerticalAlignment.Bottom)
            {
                TopThumbMargin = new Thickness(-5, 0, 0, -5);
            }
            else if (TopThumbHA == HorizontalAlignment.Right && TopThumbVA == VerticalAlignment.Bottom)
            {
                TopThumbMargin = new Thickness(0, 0, -5, -5);
            }

            if (BottomThumbHA == HorizontalAlignment.Left && BottomThumbVA == VerticalAlignment.Top)
            {
                BottomThumbMargin = new Thickness(-5, -5, 0, 0);
            }
            else if (BottomThumbHA == HorizontalAlignment.Right && BottomThumbVA == VerticalAlignment.Top)
            {
                BottomThumbMargin = new Thickness(0, -5, -5, 0);
            }
            else if (BottomThumbHA == HorizontalAlignment.Left && BottomThumbVA == VerticalAlignment.Bottom)
            {
                BottomThumbMargin = new Thickness(-5, 0, 0, -5);
            }
            else if (BottomThumbHA == HorizontalAlignment.Right && BottomThumbVA == VerticalAlignment.Bottom)
            {
                BottomThumbMargin = new Thickness(0, 0, -5, -5);
            }

            // Only shapes with a middle control point get a middle thumb position: the from,
            // middle and to points are passed to the helper, and its result is stored as MiddleX
            // and MiddleY.
            if (ShapeData.middle.HasValue)
            {
                var middlePoint = AnnotationHelper.GetClosestPointOnBezier(ShapeData.from, ShapeData.middle.Value, ShapeData.to);

                MiddleX = middlePoint.X;
                MiddleY = middlePoint.Y;
            }
        }

        internal void SetColor(Brush currentColor)
        {
            CurrentColor = currentColor;

            // Only the first canvas child is restyled, and only for the listed types; for the
            // rest, just CurrentColor is recorded.
            if (ShapeData.shapeType == ShapeType.Polyline || ShapeData.shapeType == ShapeType.Line || ShapeData.shapeType == ShapeType.Arrow
                || ShapeData.shapeType == ShapeType.PixelatePen || ShapeData.shapeType == ShapeType.PixelateErase || ShapeData.shapeType == ShapeType.Ellipse
                || ShapeData.shapeType == ShapeType.Rectangle || ShapeData.shapeType == ShapeType.Freehand || ShapeData.shapeType == ShapeType.Highlighter
                || ShapeData.shapeType == ShapeType.Blur)
            {
                (canvas.Children[0] as Shape).Stroke = currentColor;

                // Ellipses and highlighters are filled as well as stroked with the new color.
                if (ShapeData.shapeType == ShapeType.Ellipse || ShapeData.shapeType == ShapeType.Highlighter)
                {
                    (canvas.Children[0] as Shape).Fill = currentColor;
                }

            }

            // Runs for every type, but only a polyline's outline is affected.
            ColorChangeTrigger();
        }

        internal void SetStrokeThickness(double strokeThickness)
        {
            CurrentStrokeThickness = strokeThickness;

            // Highlighter is not in this list, so its stroke keeps its thickness while
            // CurrentStrokeThickness still changes.
            if (ShapeData.shapeType == ShapeType.Polyline || ShapeData.shapeType == ShapeType.Line || ShapeData.shapeType == ShapeType.Arrow
                || ShapeData.shapeType == ShapeType.PixelatePen || ShapeData.shapeType == ShapeType.PixelateErase || ShapeData.shapeType == ShapeType.Ellipse
                || ShapeData.shapeType == ShapeType.Rectangle || ShapeData.shapeType == ShapeType.Freehand || ShapeData.shapeType == ShapeType.Blur)
            {
                (canvas.Children[0] as Shape).StrokeThickness = strokeThickness;
            }
        }

        internal double GetStrokeThickness()
        {
            if (ShapeData.shapeType == ShapeType.Polyline || ShapeData.shapeType == ShapeType.Line || ShapeData.shapeType == ShapeType.Arrow
                || ShapeData.shapeType == ShapeType.PixelatePen || ShapeData.shapeType == ShapeType.PixelateErase || ShapeData.shapeType == ShapeType.Ellipse
                || ShapeData.shapeType == ShapeType.Rectangle || ShapeData.shapeType == ShapeType.Freehand || ShapeData.shapeType == ShapeType.Blur)
            {
                return (canvas.Children[0] as Shape).StrokeThickness;
            }
            // Types outside the list, including Highlighter, report 0.
            return 0;
        }

        public void DirectionChangedHandler(bool BottomMode, bool MiddleMode, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment)
        {
            // With BottomMode set, the top thumb is realigned; with neither flag set, the bottom
            // thumb is realigned; with only MiddleMode set, no alignment changes. The stored
            // alignment is the corner opposite the one passed in, so Left and Top becomes Right
            // and Bottom.
            if (BottomMode)
            {
                TopThumbHA = horizontalAlignment == HorizontalAlignment.Left ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                TopThumbVA = verticalAlignment == VerticalAlignment.Top ? VerticalAlignment.Bottom : VerticalAlignment.Top;
            }
            else if (!MiddleMode) // BottomThumb
            {
                BottomThumbHA = horizontalAlignment == HorizontalAlignment.Left ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                BottomThumbVA = verticalAlignment == VerticalAlignment.Top ? VerticalAlignment.Bottom : VerticalAlignment.Top;
            }

            // Margins and the middle point are recomputed in every case, including middle mode.
            SetThumbMargins();
        }

        private void RotateThumb_Loaded(object sender, RoutedEventArgs e)
        {
            var thumb = (sender as ShapeRotate);
            // A thumb whose Name matches none of the three is ignored.
            if (thumb.Name == "topThumb")
                topRotateThumb = thumb;
            else if (thumb.Name == "middleThumbCover")
                middleRotateThumb = thumb;
            else if (thumb.Name == "bottomThumb")
                bottomRotateThumb = thumb;
        }

        public bool IsReverseRotateMode()
        {
            // Returns false until the top thumb has loaded, and after that only while it is
            // aligned to the bottom.
            if (topRotateThumb != null && topRotateThumb.VerticalAlignment == VerticalAlignment.Bottom)
            {
                return true;
            }
            else
                return false;
        }
    }
}
