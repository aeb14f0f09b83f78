/*
 * Resizes an annotation when the user drags one of its edge or corner handles, a Thumb whose own
 * vertical and horizontal alignment say which edges move. DragStarted resolves the designer item,
 * the annotation control and the visual inside it, then records the starting location, size and
 * font size. DragDelta changes either the canvas size of a drawn shape or, for text, the font size
 * or text box width, moving the location as needed and clamping growth to the container.
 * DragCompleted hands the start and end values to the annotation. The three handlers share the
 * cached element fields, so DragStarted must run first.
 */
using Dalriria.Core.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Dalriria.UI.Annotations {
    /// <summary>
    /// Which edges move is read from this thumb's own VerticalAlignment (Top or Bottom) and
    /// HorizontalAlignment (Left or Right); any other alignment value leaves that axis unchanged
    /// during a drag.
    /// </summary>
    public class ShapeResize : Thumb {
        /// <summary>
        /// Designer item taken from this thumb's DataContext; its DataContext is the annotation
        /// control and its Content is the visual being resized.
        /// </summary>
        private ContentControl designerItem;
        private Canvas canvas;
        /// <summary>
        /// For text shapes all four of these are reassigned on every drag start; each helper below
        /// uses the first non-null one in its own fixed order.
        /// </summary>
        private TextBox textbox;
        private OutlinedTextBlock textblock;
        private Emoji.Wpf.TextBlock emojiTextblock;
        private System.Windows.Controls.Image logoImage;
        private AbstractAnnotationControl parent;

        public ShapeResize() {
            DragStarted += new DragStartedEventHandler(ShapeResize_DragStarted);
            DragDelta += new DragDeltaEventHandler(ShapeResize_DragDelta);
            DragCompleted += new DragCompletedEventHandler(DragCompletedEventHandler);
        }



        // gets the initial position and size at for the undo task
        private Point startingLocation;
        /// <summary>
        /// For non-text shapes with a canvas this is the canvas Width and Height; otherwise it is
        /// the slack above minimum from ContentWidth and ContentHeight, so DragCompleted must
        /// measure the end size the same way.
        /// </summary>
        private Size startingSize;
        /// <summary>
        /// Font size at drag start, recorded only on the text path and paired with the final font
        /// size when the drag completes.
        /// </summary>
        private double startingFontSize;
        /// <summary>
        /// Fixed floors subtracted from logo images and canvases in the slack helpers; text
        /// elements use their own MinWidth and MinHeight instead.
        /// </summary>
        private double minWidth = 10;
        private double minHeight = 10;

        /// <summary>
        /// Caches the elements the later handlers need and records the starting state; DragDelta
        /// does nothing while designerItem is null.
        /// </summary>
        void ShapeResize_DragStarted(object sender, DragStartedEventArgs e) {
            designerItem = DataContext as ContentControl;
            if (designerItem != null) {
                parent = designerItem.DataContext as AbstractAnnotationControl;

                // Watermark-subtype text is not resized by this thumb, so no starting state is
                // taken; DragDelta and DragCompleted return on the same test.
                if (parent.ShapeData.textSubType == TextShapeType.watermark)
                    return;

                if (parent.ShapeData.shapeType == ShapeType.text) {
                    // Raw content kept as the root for a visual-tree search when the direct
                    // patterns below do not yield an outlined text block or image.
                    var _stackPanel = designerItem.Content as DependencyObject;
                    // Direct content shapes recognised: a Border wrapping a TextBox or an
                    // OutlinedTextBlock, a Grid whose first child is an emoji text block, or a
                    // bare Image; each cast yields null on a mismatch.
                    textbox = (designerItem.Content as Border)?.Child as TextBox;
                    emojiTextblock = (designerItem.Content as Grid)?.Children[0] as Emoji.Wpf.TextBlock;
                    textblock = (designerItem.Content as Border)?.Child as OutlinedTextBlock;
                    logoImage = designerItem.Content as System.Windows.Controls.Image;
                    // Fallback for nested content: a depth-first search finds the first
                    // OutlinedTextBlock or Image anywhere below the content.
                    if (_stackPanel != null) {
                        if (textblock == null)
                            textblock = FindDescendant<OutlinedTextBlock>(_stackPanel);
                        if (logoImage == null)
                            logoImage = FindDescendant<System.Windows.Controls.Image>(_stackPanel);
                    }
                } else {
                    // Drawn shapes keep their geometry in a Canvas, whose explicit Width and
                    // Height DragDelta edits.
                    canvas = designerItem.Content as Canvas;
                }
            }

            startingLocation = parent.GetLocation();
            if (parent.ShapeType != ShapeType.text && canvas != null) {
                startingSize = new Size(canvas.Width, canvas.Height);
            } else {
                startingSize = new Size(ContentWidth(), ContentHeight());
                startingFontSize = parent.CurrentFontSize;
            }
        }

        /// <summary>
        /// Reports the start and end state to the annotation: drawn shapes as a resize, text as a
        /// font update carrying both font sizes; a non-text shape without a canvas reports nothing.
        /// </summary>
        private void DragCompletedEventHandler(object sender, DragCompletedEventArgs e) {
            if (parent.ShapeData.textSubType == TextShapeType.watermark)
                return;

            var endingLocation = parent.GetLocation();
            if (parent.ShapeData.shapeType != ShapeType.text && canvas != null) {
                var endingSize = new Size(canvas.Width, canvas.Height);

                // generate ResizeTask that can perform the undo operation of move
                parent.AnnotationResized(startingLocation, startingSize, endingLocation, endingSize);

            } else if (parent.ShapeData.shapeType == ShapeType.text) {
                // End size is measured as slack above minimum, matching how DragStarted measured
                // the start size for text.
                var endingSize = new Size(ContentWidth(), ContentHeight());
                parent.AnnotationFontUpdated(startingLocation, startingSize, endingLocation, endingSize, startingFontSize, parent.CurrentFontSize);
            }
        }

        /// <summary>
        /// Height above the element's minimum, never negative, used to cap how far a drag can
        /// shrink the shape. For a canvas of ActualHeight 50 it returns 50 - 10 = 40, so a
        /// shrinking drag of 60 is cut to 40 and the canvas ends 10 high.
        /// </summary>
        private double ContentHeight() {
            if (parent.ShapeType == ShapeType.text) {
                if (textblock != null)
                    return Math.Max(0, textblock.ActualHeight - textblock.MinHeight);
                if (textbox != null)
                    return Math.Max(0, textbox.ActualHeight - textbox.MinHeight);
                if (emojiTextblock != null)
                    return Math.Max(0, emojiTextblock.ActualHeight - emojiTextblock.MinHeight);
                if (logoImage != null)
                    return Math.Max(0, logoImage.ActualHeight - minHeight);
                // A text shape with none of the four elements has no slack, so every shrinking
                // drag is capped at 0.
                return 0;
            } else {
                return Math.Max(0, canvas.ActualHeight - minHeight);
            }
        }

        /// <summary>
        /// Width counterpart of ContentHeight with the same lookup order and floors; DragDelta caps
        /// horizontal shrinking by it and, on the right edge of text, uses it as the width in the
        /// container check.
        /// </summary>
        private double ContentWidth() {
            if (parent.ShapeType == ShapeType.text) {
                if (textblock != null)
                    return Math.Max(0, textblock.ActualWidth - textblock.MinWidth);
                if (textbox != null)
                    return Math.Max(0, textbox.ActualWidth - textbox.MinWidth);
                if (emojiTextblock != null)
                    return Math.Max(0, emojiTextblock.ActualWidth - emojiTextblock.MinWidth);
                if (logoImage != null)
                    return Math.Max(0, logoImage.ActualWidth - minWidth);
                return 0;
            } else {
                return Math.Max(0, canvas.ActualWidth - minWidth);
            }
        }

        /// <summary>
        /// Moves the font one point per call, whatever the drag size: a negative change grows it,
        /// a positive change shrinks it, never below 1, and zero leaves it. Returns how much the content height
        /// changed, or 0 when growth is undone.
        /// </summary>
        private double UpdateFontSize(double change, Size containerSize) {
            // Measured before the font changes so the return value is the resulting height
            // difference, which the top-edge drag uses to shift the location.
            var prevHeight = ContentHeight();
            // Current font size from the first of the text block, emoji block or text box that
            // exists, else the annotation's stored size (the logo case).
            var prevFontSize = textblock != null ? textblock.FontSize : emojiTextblock != null ? emojiTextblock.FontSize : textbox != null ? textbox.FontSize : parent.CurrentFontSize;
            var newFontSize = prevFontSize;
            var oldFontSize = prevFontSize;
            // Steps by sign only: from 12, a change of -37 gives 13 and a change of 4 gives 11;
            // from 1, a change of 4 gives 0, which the next check raises to 1.
            newFontSize -= change < 0 ? -1 : change > 0 ? 1 : 0;
            if (newFontSize <= 0)
                newFontSize = 1;
            parent.CurrentFontSize = newFontSize;
            // Watermark text also keeps its own font size in step with the annotation's.
            if (parent is TextAnnotationControl textAnnotationControl && textAnnotationControl.IsWatermarkText) {
                textAnnotationControl.WatermarkTextFontSize = newFontSize;
            }

            var location = parent.GetLocation();
            // Extent of the element from its last layout, used with the location to see whether
            // grown content would pass the container's right or bottom edge.
            var width = textblock != null ? textblock.ActualWidth : emojiTextblock != null ? emojiTextblock.ActualWidth : textbox != null ? textbox.ActualWidth : logoImage != null ? logoImage.ActualWidth : 0;
            var height = textblock != null ? textblock.ActualHeight : emojiTextblock != null ? emojiTextblock.ActualHeight : textbox != null ? textbox.ActualHeight : logoImage != null ? logoImage.ActualHeight : 0;
            // Only growth is checked; a shrink is always kept. On overflow the annotation's font
            // size is put back and 0 returned, so the caller moves nothing.
            if (newFontSize > oldFontSize) {
                if (location.X + width > containerSize.Width || location.Y + height > containerSize.Height) {
                    parent.CurrentFontSize = oldFontSize;
                    return 0;
                }
            }

            // Positive when the content got taller; the top-edge drag subtracts this from Y so the
            // bottom edge stays where it was.
            return ContentHeight() - prevHeight;
        }

        /// <summary>
        /// Horizontal resize for text: a text block or text box gets a width equal to its current
        /// width minus the change, so a change of 15 on a 200-wide box gives 185 and -15 gives 215;
        /// emoji and logo content instead steps the font one point.
        /// </summary>
        private void UpdateTextboxSize(double change, Size containerSize) {
            if (textblock != null) {
                var currentWidthOfText = textblock.ActualWidth;
                (parent as TextAnnotationControl).SetTextBoxWidth(currentWidthOfText - change);

            } else if (textbox != null) {
                var currentWidthOfText = textbox.ActualWidth;
                (parent as TextAnnotationControl).SetTextBoxWidth(currentWidthOfText - change);
            } else if (emojiTextblock != null) {
                UpdateFontSize(change, containerSize);
            } else if (logoImage != null) {
                UpdateFontSize(change, containerSize);
            }
        }

        /// <summary>
        /// Depth-first, pre-order search of the visual tree: each child is tested before its own
        /// subtree and the first match wins, so a deep match under an earlier child beats a direct
        /// later child. Returns null for a null root or no match.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject parent) where T : DependencyObject {
            if (parent == null)
                return null;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++) {
                var child = VisualTreeHelper.GetChild(parent, i);
                var typedChild = child as T;
                if (typedChild != null) {
                    return typedChild;
                }
                var match = FindDescendant<T>(child);
                if (match != null) {
                    return match;
                }
            }
            return null;
        }

        /// <summary>
        /// Applies one increment of the drag, vertical part first, then horizontal. On every edge a
        /// positive delta means the shape shrinks and a negative one that it grows.
        /// </summary>
        private void ShapeResize_DragDelta(object sender, DragDeltaEventArgs e) {
            if (designerItem != null) {
                if (parent.ShapeData.textSubType == TextShapeType.watermark)
                    return;

                double deltaVertical, deltaHorizontal, left, top;

                // Size of the area the annotation lives in; growth is clamped so the shape stays
                // inside it.
                var containerSize = parent.GetContainerSize();

                switch (VerticalAlignment) {
                    case VerticalAlignment.Bottom: // dragging from bottom or bottom-right corners, so width and Height change
                        // Dragging the bottom edge up gives a positive delta (shrink), down a
                        // negative one (grow); the cap keeps a shrink from going below the
                        // minimum.
                        deltaVertical = -e.VerticalChange;
                        deltaVertical = Math.Min(deltaVertical, ContentHeight());

                        // Prevents resizing canvas body of shapes outside the image. (downwards)
                        var currentLocationY = parent.GetLocation();
                        // Example: Y 100, canvas height 50, container height 200 and an 80-pixel
                        // downward drag give -80; 100 + 50 + 80 = 230 exceeds 200, so the delta
                        // becomes -50 and the bottom lands at 200. Text growing past the bottom
                        // instead drops the whole increment, horizontal part included.
                        if (
                               parent.ShapeType != ShapeType.text
                               && deltaVertical < 0
                               && (currentLocationY.Y + canvas.Height + Math.Abs(deltaVertical) > containerSize.Height)
                            )
                            deltaVertical = -(containerSize.Height - (currentLocationY.Y + canvas.Height));

                        // Prevents resizing textblock outside the image. (downwards)
                        if (
                               parent.ShapeType == ShapeType.text
                               && deltaVertical < 0
                               && (currentLocationY.Y + ContentHeight() + Math.Abs(deltaVertical) > containerSize.Height)
                            )
                            return;

                        // A bottom drag keeps the top-left corner, so the location is written back
                        // unchanged.
                        var location = parent.GetLocation();
                        top = location.Y;
                        left = location.X;
                        parent.UpdateLocation(new Point(left, top));

                        // Text grows or shrinks by one font point regardless of drag size; drawn
                        // shapes change canvas height by the full delta, floored at 0.
                        if (parent.ShapeType == ShapeType.text) {
                            UpdateFontSize(deltaVertical, containerSize);
                        } else {
                            var canvasHeight = canvas.Height;
                            canvasHeight -= deltaVertical;
                            if (canvasHeight < 0)
                                canvasHeight = 0;

                            canvas.Height = canvasHeight;

                            // special treatment to square and ellipse so it doesnt overflow
                            if (canvas.Children[0] is System.Windows.Shapes.Rectangle || canvas.Children[0] is System.Windows.Shapes.Ellipse) {
                                var canvasBody = (System.Windows.Shapes.Shape)canvas.Children[0];
                                canvasBody.Height = canvasHeight;
                                // A zoomin shape is kept square: its body and canvas width follow
                                // the new height.
                                if (parent.ShapeData.shapeType == ShapeType.zoomin) {
                                    canvasBody.Width = canvasHeight;
                                    canvas.Width = canvasHeight;
                                }
                            }
                        }
                        break;
                    case VerticalAlignment.Top:
                        // Dragging the top edge down gives a positive delta (shrink), up a
                        // negative one (grow), capped the same way as the bottom edge.
                        deltaVertical = Math.Min(e.VerticalChange, ContentHeight());

                        // Prevents resizing canvas body of shapes outside the image. (upwards)
                        var currentLocationX = parent.GetLocation();
                        // Growth upward is limited to the distance to the container's top: at Y 30
                        // an upward drag of 50 becomes -30, moving the top to 0. Text already
                        // within 5 pixels of the top ignores growth entirely.
                        if (
                               parent.ShapeType != ShapeType.text
                               && (deltaVertical < 0)
                               && (Math.Abs(deltaVertical) > currentLocationX.Y)
                            )
                            deltaVertical = -currentLocationX.Y;

                        // Prevents resizing textblock outside the image. (upwards)
                        if (
                               parent.ShapeType == ShapeType.text
                               && deltaVertical < 0
                               && (currentLocationX.Y <= 5)
                            )
                            return;

                        // The top edge moves by the delta while the height changes by the opposite
                        // amount, so the bottom edge stays fixed for drawn shapes.
                        top = currentLocationX.Y + deltaVertical;
                        left = currentLocationX.X;

                        // Text is not moved by the drag delta; its location is set from the height
                        // change below.
                        if (parent.ShapeType != ShapeType.text)
                            parent.UpdateLocation(new Point(left, top));

                        if (parent.ShapeType == ShapeType.text) {
                            // If the font step made the text 4 pixels taller, the location moves
                            // from Y to Y - 4 so the bottom edge holds; no change or a reverted
                            // growth leaves it in place.
                            var movement = UpdateFontSize(deltaVertical, containerSize);
                            if (movement != 0) {
                                parent.UpdateLocation(new Point(left, currentLocationX.Y - movement));
                            }
                        } else {
                            var canvasHeight = canvas.Height;
                            canvasHeight -= deltaVertical;
                            if (canvasHeight < 0)
                                canvasHeight = 0;
                            canvas.Height = canvasHeight;

                            // special treatment to square and ellipse so it doesnt overflow
                            if (canvas.Children[0] is System.Windows.Shapes.Rectangle || canvas.Children[0] is System.Windows.Shapes.Ellipse) {
                                var canvasBody = (System.Windows.Shapes.Shape)canvas.Children[0];
                                canvasBody.Height = canvasHeight;
                                if (parent.ShapeData.shapeType == ShapeType.zoomin) {
                                    canvasBody.Width = canvasHeight;
                                    canvas.Width = canvasHeight;
                                }
                            }
                        }
                        break;
                }
                // True whenever emoji or logo content is present, otherwise only for watermark
                // text; it routes the horizontal drag to proportional font scaling instead of a
                // text box width change.
                bool textAnnotationIsWatermark;
                if (emojiTextblock == null && logoImage == null)
                    textAnnotationIsWatermark = parent is TextAnnotationControl textAnnotationControl && textAnnotationControl.IsWatermarkText;
                else
                    textAnnotationIsWatermark = true;

                switch (HorizontalAlignment) {
                    case HorizontalAlignment.Left: // dragging from top-left, bottom-left or left corners
                        // Dragging the left edge right gives a positive delta (shrink), left a
                        // negative one (grow).
                        deltaHorizontal = Math.Min(e.HorizontalChange, ContentWidth());
                        // Prevents resizing canvas body of shapes outside the image. (upwards)
                        var currentLocationX = parent.GetLocation();
                        // Growth to the left stops at the container's left edge: at X 12 a
                        // 40-pixel leftward drag becomes -12.
                        if (deltaHorizontal < 0 && Math.Abs(deltaHorizontal) > currentLocationX.X)
                            deltaHorizontal = -currentLocationX.X;
                        top = currentLocationX.Y;
                        left = currentLocationX.X + deltaHorizontal;
                        // The left edge moves by the delta while the width changes by the opposite
                        // amount, keeping the right edge fixed.
                        parent.UpdateLocation(new Point(left, top));

                        if (parent.ShapeType != ShapeType.text) {
                            var canvasWidth = canvas.Width;
                            canvasWidth -= deltaHorizontal;
                            if (canvasWidth < 0)
                                canvasWidth = 0;

                            canvas.Width = canvasWidth;

                            // special treatment to square and ellipse so it doesnt overflow
                            if (canvas.Children[0] is System.Windows.Shapes.Rectangle || canvas.Children[0] is System.Windows.Shapes.Ellipse) {
                                var canvasBody = (System.Windows.Shapes.Shape)canvas.Children[0];
                                canvasBody.Width = canvasWidth;
                                if (parent.ShapeData.shapeType == ShapeType.zoomin) {
                                    canvasBody.Height = canvasWidth;
                                    canvas.Height = canvasWidth;
                                }
                            }
                        } else if (textAnnotationIsWatermark) {
                            // Watermark text scales its font in proportion to width instead of
                            // reflowing.
                            var watermarkTextAnnotationControl = parent as TextAnnotationControl;
                            if (watermarkTextAnnotationControl?.IsWatermarkText == true) {
                                var oldWatermarkFontSize = textblock?.FontSize ?? parent.CurrentFontSize;
                                // Width before the drag, at least 1 so it can divide the new width
                                // below.
                                var oldWatermarkWidth = Math.Max(1, textblock?.ActualWidth ?? 1);
                                var effectiveDeltaHorizontal = deltaHorizontal;
                                if (deltaHorizontal > 0) {
                                    // A shrink is capped so the width stays at least 20: with
                                    // width 100, a 90-pixel rightward drag is cut to 80, giving
                                    // width 20.
                                    effectiveDeltaHorizontal = Math.Min(deltaHorizontal, Math.Max(0, oldWatermarkWidth - 20));
                                }

                                var newWatermarkWidth = Math.Max(20, oldWatermarkWidth - effectiveDeltaHorizontal);
                                // Font follows the width ratio: with font 40 and width going from
                                // 100 to 20 it becomes 40 * 20 / 100 = 8, never below 1.
                                var newWatermarkFontSize = Math.Max(1, oldWatermarkFontSize * newWatermarkWidth / oldWatermarkWidth);

                                parent.CurrentFontSize = newWatermarkFontSize;
                                watermarkTextAnnotationControl.WatermarkTextFontSize = newWatermarkFontSize;

                                // Replaces the location set above with one based on the capped
                                // delta, floored at 0.
                                left = currentLocationX.X + effectiveDeltaHorizontal;
                                if (left < 0)
                                    left = 0;
                                parent.UpdateLocation(new Point(left, top));
                            } else {
                                var oldFontSize = emojiTextblock?.FontSize ?? parent.CurrentFontSize;
                                // Width from the emoji block, else the logo image, else the font
                                // size itself; at least 1.
                                var oldWidth = Math.Max(1, emojiTextblock?.ActualWidth ?? logoImage?.ActualWidth ?? oldFontSize);
                                var effectiveDeltaHorizontal = deltaHorizontal;
                                if (deltaHorizontal > 0) {
                                    effectiveDeltaHorizontal = Math.Min(deltaHorizontal, Math.Max(0, oldWidth - 20));
                                }

                                var newWidth = Math.Max(20, oldWidth - effectiveDeltaHorizontal);
                                var newFontSize = Math.Max(1, oldFontSize * newWidth / oldWidth);

                                // Only the annotation's font size changes here; the watermark font
                                // size is left alone.
                                parent.CurrentFontSize = newFontSize;

                                left = currentLocationX.X + effectiveDeltaHorizontal;
                                if (left < 0)
                                    left = 0;
                                parent.UpdateLocation(new Point(left, top));
                            }
                        } else {
                            // Plain text changes its box width: a left drag has already moved the
                            // left edge by the delta and now narrows the box by the same amount.
                            UpdateTextboxSize(deltaHorizontal, containerSize);
                        }

                        break;

                    case HorizontalAlignment.Right: // dragging from top-right, bottom-right, or right corners
                        // Dragging the right edge left gives a positive delta (shrink), right a
                        // negative one (grow).
                        deltaHorizontal = Math.Min(-e.HorizontalChange, ContentWidth());

                        // Prevents resizing canvas body of shapes outside the image. (downwards)
                        var currentLocationY = parent.GetLocation();
                        // Growth stops at the container's right edge: drawn shapes measure their
                        // extent with the canvas width, text with its width slack from
                        // ContentWidth.
                        if (parent.ShapeType != ShapeType.text && deltaHorizontal < 0 && currentLocationY.X + canvas.Width + Math.Abs(deltaHorizontal) > containerSize.Width)
                            deltaHorizontal = -(containerSize.Width - (currentLocationY.X + canvas.Width));
                        else if (parent.ShapeType == ShapeType.text && deltaHorizontal < 0 && currentLocationY.X + ContentWidth() + Math.Abs(deltaHorizontal) > containerSize.Width)
                            deltaHorizontal = -(containerSize.Width - (currentLocationY.X + ContentWidth()));

                        top = currentLocationY.Y;
                        left = currentLocationY.X;
                        // A right-edge drag keeps the left edge, so the location is written back
                        // unchanged.
                        parent.UpdateLocation(new Point(left, top));

                        if (parent.ShapeType != ShapeType.text) {
                            var canvasWidth = canvas.Width;
                            canvasWidth -= deltaHorizontal;
                            if (canvasWidth < 0)
                                canvasWidth = 0;

                            canvas.Width = canvasWidth;

                            // special treatment to square and ellipse so it doesnt overflow
                            if (canvas.Children[0] is System.Windows.Shapes.Rectangle || canvas.Children[0] is System.Windows.Shapes.Ellipse) {
                                var canvasBody = (System.Windows.Shapes.Shape)canvas.Children[0];
                                canvasBody.Width = canvasWidth;
                                if (parent.ShapeData.shapeType == ShapeType.zoomin) {
                                    canvasBody.Height = canvasWidth;
                                    canvas.Height = canvasWidth;
                                }
                            }
                        } else if (textAnnotationIsWatermark) {
                            var watermarkTextAnnotationControl = parent as TextAnnotationControl;
                            if (watermarkTextAnnotationControl?.IsWatermarkText == true) {
                                var oldWatermarkFontSize = textblock?.FontSize ?? parent.CurrentFontSize;
                                var oldWatermarkWidth = Math.Max(1, textblock?.ActualWidth ?? 1);
                                // Unlike the left edge, the new watermark width here is floored at
                                // 1 rather than 20: width 100 and font 30 with a 50-pixel
                                // rightward drag give width 150 and font 45.
                                var newWatermarkWidth = Math.Max(1, oldWatermarkWidth - deltaHorizontal);
                                var newWatermarkFontSize = Math.Max(1, oldWatermarkFontSize * newWatermarkWidth / oldWatermarkWidth);

                                parent.CurrentFontSize = newWatermarkFontSize;
                                watermarkTextAnnotationControl.WatermarkTextFontSize = newWatermarkFontSize;
                            } else {
                                var oldFontSize = emojiTextblock?.FontSize ?? parent.CurrentFontSize;
                                var oldWidth = Math.Max(1, emojiTextblock?.ActualWidth ?? logoImage?.ActualWidth ?? oldFontSize);
                                // Emoji and logo width is floored at 20 and the font scaled by the
                                // width ratio.
                                var newWidth = Math.Max(20, oldWidth - deltaHorizontal);
                                parent.CurrentFontSize = Math.Max(1, oldFontSize * newWidth / oldWidth);
                            }
                        } else {
                            UpdateTextboxSize(deltaHorizontal, containerSize);
                        }

                        break;
                }

                // After the geometry changes, highlight and obscure masks and the zoom-in image
                // are refreshed for the new size.
                if (parent.ShapeData.shapeType == ShapeType.obscure || parent.ShapeData.shapeType == ShapeType.highlight) {
                    parent.UpdateHighlightMask();
                } else if (parent.ShapeData.shapeType == ShapeType.zoomin) {
                    parent.UpdateMagnifyImage();
                }
            }
            // Marked handled even when designerItem is null, so handlers further along the route
            // do not act on it.
            e.Handled = true;
        }
    }
}
