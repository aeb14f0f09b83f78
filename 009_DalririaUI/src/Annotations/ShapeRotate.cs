/*
 * Moves the endpoints or the middle point of a line, arrow or connected arrow annotation as the
 * user drags one of its handles. DragStarted caches the annotation and its canvas, works out from
 * the thumb's Name whether it is the bottom or the middle handle, and records location, size and
 * line points. DragDelta either shifts the middle point or resizes the canvas like an edge drag
 * and puts the two endpoints on opposite canvas corners, then redraws the line or rebuilds the
 * arrow. DragCompleted stores the final points and reports start and end state to the annotation.
 */
using Dalriria.Core;
using Dalriria.Core.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;


namespace Dalriria.UI.Annotations {

    /// <summary>
    /// The thumb's Name decides its role: "bottomThumb" moves the to point, "middleThumb" the
    /// middle point, and any other name the from point.
    /// </summary>
    public class ShapeRotate : Thumb {
        // gets the initial position and size at for the undo task
        private Point startingLocation;
        private Size startingSize;
        /// <summary>
        /// Line endpoints (and the middle for connected arrows) before and after the drag, handed
        /// to AnnotationRotated together with location and size.
        /// </summary>
        private ShapePosition startingLinePoints { get; set; }
        private ShapePosition endingLinePoints { get; set; }

        private ContentControl designerItem;
        private Canvas canvas;
        private AbstractAnnotationControl parent;
        /// <summary>
        /// Set from the thumb's Name at each drag start; BottomMode picks which endpoint follows
        /// this thumb, MiddleMode switches to moving the middle point.
        /// </summary>
        private bool BottomMode = true;
        private bool MiddleMode = false;

        public ShapeRotate() {
            DragStarted += new DragStartedEventHandler(ShapeRotate_DragStarted);
            DragDelta += new DragDeltaEventHandler(ShapeRotate_DragDelta);
            DragCompleted += new DragCompletedEventHandler(DragCompletedEventHandler);
        }

        /// <summary>
        /// Caches the annotation and its canvas and records the pre-drag state; arrows and lines
        /// read their endpoints from the Line element, connected arrows from the stored shape data.
        /// </summary>
        void ShapeRotate_DragStarted(object sender, DragStartedEventArgs e) {
            designerItem = DataContext as ContentControl;
            if (designerItem != null) {
                parent = designerItem.DataContext as AbstractAnnotationControl;
                canvas = designerItem.Content as Canvas;
            }
            BottomMode = Name == "bottomThumb";
            MiddleMode = Name == "middleThumb";

            startingLocation = parent.GetLocation();
            if (canvas != null) {
                startingSize = new Size(canvas.Width, canvas.Height);

                if (parent.ShapeData.shapeType == ShapeType.arrow || parent.ShapeData.shapeType == ShapeType.line) {
                    if (canvas.Children[0] is System.Windows.Shapes.Line) {
                        var element = canvas.Children[0] as System.Windows.Shapes.Line;
                        startingLinePoints = new ShapePosition {
                            from = new Point(element.X1, element.Y1),
                            to = new Point(element.X2, element.Y2),
                        };
                    }
                } else if (parent.ShapeData.shapeType == ShapeType.connectedarrow) {
                    startingLinePoints = new ShapePosition {
                        from = parent.ShapeData.from,
                        to = parent.ShapeData.to,
                        middle = parent.ShapeData.middle,
                    };
                }
            }
        }

        /// <summary>
        /// Arrows and lines report the current Line endpoints; a connected arrow is reported only
        /// once a redraw has recorded end points, and its stored data is updated first.
        /// </summary>
        private void DragCompletedEventHandler(object sender, DragCompletedEventArgs e) {
            var endingLocation = parent.GetLocation();
            if (canvas != null) {
                var endingSize = new Size(canvas.Width, canvas.Height);
                if (parent.ShapeData.shapeType == ShapeType.arrow || parent.ShapeData.shapeType == ShapeType.line) {
                    if (canvas.Children[0] is System.Windows.Shapes.Line) {
                        var element = canvas.Children[0] as System.Windows.Shapes.Line;
                        endingLinePoints = new ShapePosition {
                            from = new Point(element.X1, element.Y1),
                            to = new Point(element.X2, element.Y2),
                        };
                        parent.AnnotationRotated(startingLocation, startingSize, endingLocation, endingSize, startingLinePoints, endingLinePoints);
                    }
                } else if (parent.ShapeData.shapeType == ShapeType.connectedarrow && endingLinePoints != null) {
                    // RedrawArrow stored its points reversed, so they are swapped back: from
                    // becomes the first point passed to the rebuilt arrow and to the second.
                    parent.ShapeData.from = endingLinePoints.to;
                    parent.ShapeData.to = endingLinePoints.from;
                    parent.ShapeData.middle = endingLinePoints.middle;
                    // Handles are rebuilt for the new from, to and middle before the change is
                    // reported.
                    parent.InitializeThumbs();
                    parent.AnnotationRotated(startingLocation, startingSize, endingLocation, endingSize, startingLinePoints, endingLinePoints);
                }


            }
        }

        /// <summary>
        /// Applies one increment of the drag; any exception is written to the console and the rest
        /// of that increment is skipped.
        /// </summary>
        void ShapeRotate_DragDelta(object sender, DragDeltaEventArgs e) {
            if (designerItem != null) {
                double deltaVertical, deltaHorizontal, left, top;
                Point p1 = new Point();
                Point p2 = new Point();
                Point p3 = new Point();
                var containerSize = parent.GetContainerSize();
                try {
                    // Middle handle: only the middle point follows the pointer, by the raw drag
                    // change, so from (10, 10) a drag of (+5, -3) gives (15, 7); the endpoints are
                    // reused unchanged.
                    if (MiddleMode) {
                        deltaVertical = -e.VerticalChange;
                        deltaHorizontal = e.HorizontalChange;
                        p1 = parent.ShapeData.from;
                        p2 = parent.ShapeData.to;
                        p3.X = parent.ShapeData.middle.Value.X + deltaHorizontal;
                        p3.Y = parent.ShapeData.middle.Value.Y - deltaVertical;
                    } else {
                        switch (VerticalAlignment) {
                            case VerticalAlignment.Bottom:

                                // Same edge arithmetic as the resize thumb: a positive delta
                                // shrinks the canvas and growth is clamped to the container, but
                                // the shrink cap is the full canvas height, so the height can
                                // reach 0.
                                deltaVertical = Math.Min(-e.VerticalChange, canvas.ActualHeight);

                                // Prevents resizing canvas body of shapes outside the image. (downwards)
                                var currentLocationY = parent.GetLocation();
                                if (deltaVertical < 0 && (currentLocationY.Y + canvas.Height + Math.Abs(deltaVertical) > containerSize.Height))
                                    deltaVertical = -(containerSize.Height - (currentLocationY.Y + canvas.Height));

                                top = currentLocationY.Y;
                                left = currentLocationY.X;
                                parent.UpdateLocation(new Point(left, top));
                                var canvasHeight = canvas.Height;
                                canvasHeight -= deltaVertical;
                                if (canvasHeight < 0)
                                    canvasHeight = 0;
                                canvas.Height = canvasHeight;
                                // At a height of 1 or less the drag has passed the opposite edge:
                                // the alignment stored on the annotation for this thumb is flipped
                                // to Top and DirectionChangedHandler is called with the thumb's
                                // mode and current alignments.
                                if (canvas.Height <= 1) {

                                    if (BottomMode)
                                        parent.BottomThumbVA = VerticalAlignment.Top;
                                    else
                                        parent.TopThumbVA = VerticalAlignment.Top;

                                    var parent1 = parent as ShapeAnnotationControl;
                                    parent1.DirectionChangedHandler(BottomMode, MiddleMode, HorizontalAlignment, VerticalAlignment);
                                }

                                // Endpoints sit on opposite canvas corners: in bottom mode p2 (the
                                // to point) takes the corner on the edges being dragged and p1 the
                                // opposite one, otherwise p1 takes it. With bottom mode and a
                                // bottom-right drag on a 40 by 30 canvas, p1 is (0, 0) and p2 is
                                // (40, 30).
                                if (BottomMode) {
                                    p1.Y = 0;
                                    p2.Y = canvas.Height;
                                } else {
                                    p1.Y = canvas.Height;
                                    p2.Y = 0;
                                }
                                break;
                            case VerticalAlignment.Top:
                                deltaVertical = Math.Min(e.VerticalChange, canvas.ActualHeight);

                                // Prevents resizing canvas body of shapes outside the image. (upwards)
                                var currentLocationX = parent.GetLocation();
                                if (deltaVertical < 0 && (Math.Abs(deltaVertical) > currentLocationX.Y))
                                    deltaVertical = -currentLocationX.Y;

                                top = currentLocationX.Y + deltaVertical;
                                left = currentLocationX.X;
                                parent.UpdateLocation(new Point(left, top));
                                var canvasHeight1 = canvas.Height;
                                canvasHeight1 -= deltaVertical;
                                if (canvasHeight1 < 0)
                                    canvasHeight1 = 0;
                                canvas.Height = canvasHeight1;
                                // Collapsing while dragging the top edge flips the stored vertical
                                // alignment to Bottom.
                                if (canvas.Height <= 1) {
                                    if (BottomMode)
                                        parent.BottomThumbVA = VerticalAlignment.Bottom;
                                    else
                                        parent.TopThumbVA = VerticalAlignment.Bottom;

                                    var parent1 = parent as ShapeAnnotationControl;
                                    parent1.DirectionChangedHandler(BottomMode, MiddleMode, HorizontalAlignment, VerticalAlignment);
                                }
                                if (BottomMode) {
                                    p1.Y = canvas.Height;
                                    p2.Y = 0;
                                } else {
                                    p1.Y = 0;
                                    p2.Y = canvas.Height;
                                }
                                break;
                        }
                        switch (HorizontalAlignment) {
                            case HorizontalAlignment.Left:
                                // Left edge: the location moves by the delta, clamped at the
                                // container's left, and the width changes by the opposite amount.
                                deltaHorizontal = Math.Min(e.HorizontalChange, canvas.ActualWidth);

                                // Prevents resizing canvas body of shapes outside the image. (upwards)
                                var currentLocationX = parent.GetLocation();
                                if (deltaHorizontal < 0 && Math.Abs(deltaHorizontal) > currentLocationX.X)
                                    deltaHorizontal = -currentLocationX.X;

                                top = currentLocationX.Y;
                                left = currentLocationX.X + deltaHorizontal;
                                parent.UpdateLocation(new Point(left, top));

                                var canvasWidth = canvas.Width;
                                canvasWidth -= deltaHorizontal;
                                if (canvasWidth < 0)
                                    canvasWidth = 0;
                                canvas.Width = canvasWidth;
                                // A collapsed width flips the stored horizontal alignment to Right
                                // here, and to Left in the right-edge case below.
                                if (canvas.Width <= 1) {
                                    if (BottomMode)
                                        parent.BottomThumbHA = HorizontalAlignment.Right;
                                    else
                                        parent.TopThumbHA = HorizontalAlignment.Right;

                                    var parent1 = parent as ShapeAnnotationControl;
                                    parent1.DirectionChangedHandler(BottomMode, MiddleMode, HorizontalAlignment, VerticalAlignment);
                                }

                                if (BottomMode) {
                                    p1.X = canvas.Width;
                                    p2.X = 0;
                                } else {
                                    p1.X = 0;
                                    p2.X = canvas.Width;
                                }
                                break;
                            case HorizontalAlignment.Right:
                                deltaHorizontal = Math.Min(-e.HorizontalChange, canvas.ActualWidth);

                                // Prevents resizing canvas body of shapes outside the image. (downwards)
                                var currentLocationY = parent.GetLocation();
                                if (deltaHorizontal < 0 && currentLocationY.X + canvas.Width + Math.Abs(deltaHorizontal) > containerSize.Width)
                                    deltaHorizontal = -(containerSize.Width - (currentLocationY.X + canvas.Width));

                                top = currentLocationY.Y;
                                left = currentLocationY.X;
                                parent.UpdateLocation(new Point(left, top));
                                var canvasWidth1 = canvas.Width;
                                canvasWidth1 -= deltaHorizontal;
                                if (canvasWidth1 < 0)
                                    canvasWidth1 = 0;
                                canvas.Width = canvasWidth1;
                                if (canvas.Width <= 1) {
                                    if (BottomMode)
                                        parent.BottomThumbHA = HorizontalAlignment.Left;
                                    else
                                        parent.TopThumbHA = HorizontalAlignment.Left;

                                    var parent1 = parent as ShapeAnnotationControl;
                                    parent1.DirectionChangedHandler(BottomMode, MiddleMode, HorizontalAlignment, VerticalAlignment);
                                }
                                if (BottomMode) {
                                    p1.X = 0;
                                    p2.X = canvas.Width;
                                } else {
                                    p1.X = canvas.Width;
                                    p2.X = 0;
                                }
                                break;
                        }
                    }
                    // Lines and arrows only move the Line's endpoints; connected arrows are
                    // rebuilt as a new element.
                    if (parent.ShapeData.shapeType == ShapeType.line || parent.ShapeData.shapeType == ShapeType.arrow) {
                        RedrawLine(p1, p2);
                    } else if (parent.ShapeData.shapeType == ShapeType.connectedarrow) {
                        Console.WriteLine(p1.ToString() + "===" + p2.ToString());

                        // A middle point of exactly (0, 0) is taken as not moved, so the stored
                        // middle is used.
                        var middlePoint = p3.X == 0 && p3.Y == 0 ? parent.ShapeData.middle : p3;

                        RedrawArrow(p1, p2, middlePoint);
                        // For a curved arrow the stored middle coordinates are set from
                        // GetClosestPointOnBezier applied to the endpoints and the middle point.
                        if (parent.IsCurved) {

                            var closestPoint = AnnotationHelper.GetClosestPointOnBezier(p1, p3.X == 0 && p3.Y == 0 ? parent.ShapeData.middle.Value : p3, p2);
                            parent.MiddleX = closestPoint.X;
                            parent.MiddleY = closestPoint.Y;
                        }
                    }
                } catch (Exception ex) {
                    Console.WriteLine("Shape Resize Exception: " + ex.ToString());
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Writes the endpoints both to the shape data and to the Line element at canvas child 0,
        /// keeping the two in step.
        /// </summary>
        private void RedrawLine(Point p1, Point p2) {
            var element = (Line)canvas.Children[0];
            parent.ShapeData.from = p1;
            parent.ShapeData.to = p2;
            element.X1 = p1.X;
            element.Y1 = p1.Y;
            element.X2 = p2.X;
            element.Y2 = p2.Y;
        }

        /// <summary>
        /// Builds a replacement arrow element and records the end points for DragCompleted.
        /// </summary>
        private void RedrawArrow(Point p1, Point p2, Point? p3 = null) {


            var p4 = p1;
            var p5 = p2;
            var p6 = p3;

            // When the stored from point has a larger Y than the stored to point and a different
            // X, the points passed to the arrow builder are swapped.
            if (parent.ShapeData.from.Y > parent.ShapeData.to.Y && parent.ShapeData.from.X > parent.ShapeData.to.X ||
                parent.ShapeData.from.Y > parent.ShapeData.to.Y && parent.ShapeData.from.X < parent.ShapeData.to.X) {
                p4 = p2;
                p5 = p1;
            }

            var newArrow = parent.RedrawArrow(p4, p5, p6);
            // Stored reversed (from is the second builder argument, to the first); DragCompleted
            // swaps them back into the shape data.
            endingLinePoints = new ShapePosition {
                from = p5,
                to = p4,
                middle = p6,
            };
            // The old element at index 0 is removed and the new arrow appended.
            canvas.Children.Remove(canvas.Children[0]);
            canvas.Children.Add(newArrow);
        }
    }
}
