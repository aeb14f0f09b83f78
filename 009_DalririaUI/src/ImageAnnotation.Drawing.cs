using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Dalriria.Core.Helpers;
using Dalriria.UI.Annotations;
using HitType = Dalriria.UI.ScreencastWindowContainer.HitType;

namespace Dalriria.UI
{
    /// <summary>
    /// The drawing and editing side of the editor: undo and redo, pickers, the highlight layer,
    /// blur and magnifier rendering, and crop.
    /// </summary>
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        private const double CropHandleSize = 10;
        private const double CropGrip = 8;

        private BitmapSource _pixelatedSource, _blurredSource;
        private ImageSource _effectsMadeFrom;
        private BitmapSource _uncroppedImage;
        private System.Drawing.Bitmap _uncroppedBitmap;
        private Vector _cropOffset;
        private Rect _cropStart;

        #region Undo and redo

        /// <summary>
        /// Drops the undone steps past the counter, so a new edit cannot be followed by a redo of
        /// them. An undone add leaves a hidden annotation behind; it is deleted with its step.
        /// </summary>
        private void ClearRemovedStack()
        {
            for (int i = annotationActions.Count - 1; i >= annotationActionsCounter; i--)
            {
                var undone = annotationActions[i];
                annotationActions.RemoveAt(i);
                if (undone.Action == AnnotationActions.Add && undone.Annotation != null && undone.Annotation.IsHidden())
                    undone.Annotation.Delete();
            }
        }

        private void ResetUndoRedo()
        {
            UndoAvailable = annotationActionsCounter > 0;
            RedoAvailable = annotationActionsCounter < annotationActions.Count;
        }

        /// <summary>
        /// Applies again the step that the last undo took back.
        /// </summary>
        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (annotationActionsCounter < annotationActions.Count)
                {
                    var step = annotationActions[annotationActionsCounter];
                    var control = step.Annotation?.GetVisualAdorner?.GetControl as AbstractAnnotationControl;
                    var width = controlToSetOverTheDrawCanvas.ActualWidth;
                    var height = controlToSetOverTheDrawCanvas.ActualHeight;

                    if (step.Action == AnnotationActions.ShowHide || step.Action == AnnotationActions.Delete)
                    {
                        unSelectAnnotation(step.Annotation);
                        if (step.Action == AnnotationActions.ShowHide)
                            step.Annotation.UnHide();
                        else
                            step.Annotation.Hide();
                        SyncWatermarkToggleIfNeeded(step.Annotation);
                        if (control != null && control == currentSelectedControl)
                            currentSelectedControl = null;
                        if (step.Annotation.ShapeType == ShapeType.Highlighter || step.Annotation.ShapeType == ShapeType.Pen)
                            UpdateHighlightMask(null, ShapeType.CompositionMask);
                    }
                    else if (step.Action == AnnotationActions.ThicknessChange)
                    {
                        (control as ShapeAnnotationControl).SetStrokeThickness(step.NewThickness);
                    }
                    else if (step.Action == AnnotationActions.ColorChange)
                    {
                        SetSelectedColor(control, step.NewColor, false);
                    }
                    else if (step.Action == AnnotationActions.TextFontSizeChange)
                    {
                        SetSelectedFontSize(control, step.NewFontSize, false);
                    }
                    else if (step.Action == AnnotationActions.TextTypeChange)
                    {
                        SetTextTypeValues(control, step.NewTextType, false);
                    }
                    else if (step.Action == AnnotationActions.Move)
                    {
                        UpdateAnnotationLocation(control, step.NewLocation, width, height);
                    }
                    else if (step.Action == AnnotationActions.Resize)
                    {
                        UpdateAnnotationSize(control, step.NewSize);
                        UpdateAnnotationLocation(control, step.NewLocation, width, height);
                    }
                    else if (step.Action == AnnotationActions.Rotate)
                    {
                        UpdateAnnotationSize(control, step.NewSize);
                        UpdateAnnotationDrawPoints(control, step.NewLinePoints);
                        UpdateAnnotationLocation(control, step.NewLocation, width, height);
                    }
                    else if (step.Action == AnnotationActions.TextResized)
                    {
                        UpdateAnnotationLocation(control, step.NewLocation, width, height);
                        SetSelectedFontSize(control, step.NewFontSize, false);
                    }
                    else if (step.Action == AnnotationActions.TextChanged)
                    {
                        (step.Annotation as TextAnnotation).Text = step.NewText;
                    }
                    else if (step.Action == AnnotationActions.Crop)
                    {
                        CropImage(new Rect(step.NewLocation, step.NewSize));
                    }
                    annotationActionsCounter++;
                }
                ResetUndoRedo();
            }
            catch (Exception ex)
            {
                JSLog.Log("Redo_Click: " + ex, JSLog.LogType.System, JSLog.LogLevel.Error);
            }
        }

        /// <summary>
        /// Gives a text annotation another text style; a change the user made is recorded for
        /// undo.
        /// </summary>
        private void SetTextTypeValues(AbstractAnnotationControl control, TextShapeType textType, bool isMouseEvent = false)
        {
            if (IsDedicatedWatermarkControl(control) || !(control is TextAnnotationControl textControl))
                return;
            if (isMouseEvent && textControl.TextType != textType)
            {
                ClearRemovedStack();
                annotationActions.Add(new AnnotationAction()
                {
                    Action = AnnotationActions.TextTypeChange,
                    Annotation = control.getAbstractAnnotation(),
                    OldTextType = textControl.TextType,
                    NewTextType = textType
                });
                annotationActionsCounter++;
                ResetUndoRedo();
            }
            textControl.SetTextType(textType);
        }

        /// <summary>
        /// The text style changed (or the colour it is drawn from): the selected text takes it
        /// and listeners of CurrentTextShapeType are told.
        /// </summary>
        private void NotifyTextTypeChange(TextShapeType textType, bool isMouseEvent)
        {
            SetTextTypeValues(currentSelectedControl, textType, isMouseEvent);
            NotifyPropertyChanged(nameof(CurrentTextShapeType));
        }

        #endregion

        #region Pickers

        /// <summary>
        /// Closes every picker popup but the given one (null closes them all).
        /// </summary>
        private void ClosePickersExcept(Popup keepOpen)
        {
            if (popups == null)
                return;
            foreach (var popup in popups)
            {
                if (popup != null && popup != keepOpen)
                    popup.IsOpen = false;
            }
        }

        /// <summary>
        /// An open popup does not follow its button when the window moves or resizes; nudging its
        /// offset makes it place itself again.
        /// </summary>
        private void AdjustPickerPosition()
        {
            if (popups == null)
                return;
            foreach (var popup in popups.Where(p => p != null && p.IsOpen))
            {
                var offset = popup.HorizontalOffset;
                popup.HorizontalOffset = offset + 1;
                popup.HorizontalOffset = offset;
            }
        }

        /// <summary>
        /// The draw canvas covers everything the scroll viewer can show, so it grows with a
        /// zoomed or larger image.
        /// </summary>
        private void scrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (drawCanvasAdorner != null && (e.ExtentWidthChange != 0 || e.ExtentHeightChange != 0 || e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0))
                (drawCanvasAdorner.GetControl as DrawCanvas).ResizeCanvas(scrollViewer.ActualWidth + scrollViewer.ScrollableWidth, scrollViewer.ActualHeight + scrollViewer.ScrollableHeight);
        }

        #endregion

        #region Highlight layer, blur and magnifier

        /// <summary>
        /// The layer in which markers and spotlights are drawn, if one was made.
        /// </summary>
        private AbstractAnnotation FindHighlightLayer(bool includeHidden)
        {
            return annotations.FirstOrDefault(a => a.ShapeType == ShapeType.highlightLayer && !a.IsDeleted && (includeHidden || !a.IsHidden()));
        }

        /// <summary>
        /// Makes the highlight layer over the image if there is none yet, then draws it.
        /// </summary>
        internal void AddHighlightLayer(AbstractAnnotation annotation, ShapeType shapeType)
        {
            if (FindHighlightLayer(true) == null && imageElement.ActualWidth > 0 && imageElement.ActualHeight > 0)
            {
                var imageAt = imageElement.TranslatePoint(new Point(0, 0), controlToSetOverTheDrawCanvas);
                var shapeData = new ShapeData(ShapeType.highlightLayer, imageAt,
                    new Point(imageAt.X + imageElement.ActualWidth, imageAt.Y + imageElement.ActualHeight), null, TextShapeType.none, ArrowShapeType.none);
                highlightPathGrey = new Path { Fill = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)) };
                highlightLayerShape = new Shape[] { highlightPathGrey };
                var layer = ShapeAnnotation.Create(this, controlToSetOverTheDrawCanvas, imageElement, shapeData, highlightLayerShape, DeleteAnnotation);
                AddAnnotation(layer, false, true);
                // The layer only shows; the mouse goes to the annotations under it.
                var layerControl = layer.GetVisualAdorner.GetControl as ShapeAnnotationControl;
                layerControl.IsHitTestVisible = false;
                layerControl.IsInResizeMode = false;
            }
            UpdateHighlightMask(annotation, shapeType);
        }

        /// <summary>
        /// Draws the highlight layer again from the shown highlighter annotations: marker strokes
        /// are laid down together at half opacity, so where they cross they do not darken, and
        /// spotlights (highlighter rectangles and circles) are cut out of a shade over the rest
        /// of the image.
        /// </summary>
        internal void UpdateHighlightMask(AbstractAnnotation annotation, ShapeType shapeType)
        {
            var layer = FindHighlightLayer(true);
            var layerCanvas = (layer?.GetVisualAdorner?.GetControl as ShapeAnnotationControl)?.canvas;
            if (layerCanvas == null || highlightPathGrey == null)
                return;

            var origin = layer.GetLocation();
            var markers = new Canvas { Opacity = 0.5 };
            var spots = new GeometryGroup();
            foreach (var highlight in annotations.Where(a => (a.ShapeType == ShapeType.Highlighter || a.ShapeType == ShapeType.Pen) && !a.IsHidden() && !a.IsDeleted))
            {
                var shape = (highlight.GetVisualAdorner?.GetControl as ShapeAnnotationControl)?.canvas.Children[0] as Shape;
                var at = highlight.GetLocation() - origin;
                if (shape is Polyline stroke)
                {
                    markers.Children.Add(new Polyline
                    {
                        Points = stroke.Points,
                        Stroke = stroke.Stroke,
                        StrokeThickness = stroke.StrokeThickness,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                        RenderTransform = new TranslateTransform(at.X, at.Y)
                    });
                }
                else if (shape != null)
                {
                    var box = new Rect(at.X, at.Y, shape.Width, shape.Height);
                    spots.Children.Add(shape is Ellipse ? (Geometry)new EllipseGeometry(box) : new RectangleGeometry(box));
                }
            }

            highlightPathGrey.Data = spots.Children.Count == 0 ? null
                : new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, layerCanvas.Width, layerCanvas.Height)), spots);
            layerCanvas.Children.Clear();
            layerCanvas.Children.Add(markers);
            layerCanvas.Children.Add(highlightPathGrey);
        }

        /// <summary>
        /// Shows again the part of the image under every blur and magnifier annotation.
        /// </summary>
        internal void ReRenderBlurMagnifyAnnotations()
        {
            foreach (var annotation in annotations.ToList())
            {
                if (annotation.ShapeType == ShapeType.Blur || annotation.ShapeType == ShapeType.GBlur || annotation.ShapeType == ShapeType.Magnify)
                    ReRenderBlurMagnifyAnnotation(annotation);
            }
        }

        /// <summary>
        /// Magnifiers show their part of the image again (the annotation given, or all of them).
        /// </summary>
        internal void UpdateMagnifyImage(AbstractAnnotation annotation)
        {
            if (annotation != null)
            {
                ReRenderBlurMagnifyAnnotation(annotation);
                return;
            }
            foreach (var magnifier in annotations.Where(a => a.ShapeType == ShapeType.Magnify).ToList())
                ReRenderBlurMagnifyAnnotation(magnifier);
        }

        /// <summary>
        /// Fills a blur or magnifier shape with the part of the image under it: pixelated for
        /// Blur, blurred for GBlur, and for a magnifier the middle half of its area at twice the
        /// size.
        /// </summary>
        internal void ReRenderBlurMagnifyAnnotation(AbstractAnnotation annotation)
        {
            var control = annotation?.GetVisualAdorner?.GetControl as ShapeAnnotationControl;
            var source = imageElement.Source as BitmapSource;
            if (control == null || source == null || imageElement.ActualWidth <= 0 || imageElement.ActualHeight <= 0 || !(control.canvas.Children[0] is Shape shape))
                return;
            try
            {
                var imageAt = imageElement.TranslatePoint(new Point(0, 0), controlToSetOverTheDrawCanvas);
                var at = annotation.GetLocation();
                var box = new Rect((at.X - imageAt.X) / imageElement.ActualWidth, (at.Y - imageAt.Y) / imageElement.ActualHeight,
                    control.canvas.Width / imageElement.ActualWidth, control.canvas.Height / imageElement.ActualHeight);
                if (annotation.ShapeType == ShapeType.Magnify)
                    box = new Rect(box.X + box.Width / 4, box.Y + box.Height / 4, box.Width / 2, box.Height / 2);

                shape.Fill = new ImageBrush(EffectSource(annotation.ShapeType, source))
                {
                    Viewbox = box,
                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                    Stretch = Stretch.Fill
                };
            }
            catch (Exception ex)
            {
                JSLog.Log("ReRenderBlurMagnifyAnnotation: " + ex, JSLog.LogType.System, JSLog.LogLevel.Error);
            }
        }

        /// <summary>
        /// The shown image pixelated or blurred once, made again when the image changes.
        /// </summary>
        private BitmapSource EffectSource(ShapeType shapeType, BitmapSource source)
        {
            if (_effectsMadeFrom != source)
            {
                _effectsMadeFrom = source;
                PixelatedImage = GBlurImage = null;
                _pixelatedSource = _blurredSource = null;
            }
            if (shapeType == ShapeType.Blur)
            {
                if (_pixelatedSource == null)
                {
                    PixelatedImage = JSBitmapHelper.Pixelate(source);
                    _pixelatedSource = JSBitmapHelper.ConvertBitmapToSource(PixelatedImage);
                }
                return _pixelatedSource;
            }
            if (shapeType == ShapeType.GBlur)
            {
                if (_blurredSource == null)
                {
                    GBlurImage = JSBitmapHelper.GaussianBlur(source);
                    _blurredSource = JSBitmapHelper.ConvertBitmapToSource(GBlurImage);
                }
                return _blurredSource;
            }
            return source;
        }

        #endregion

        #region Crop

        private void CropCancel_Click(object sender, RoutedEventArgs e)
        {
            CropAreaResized = false;
            CropMode = false;
            reselectRBTool();
        }

        /// <summary>
        /// Keeps only the chosen area of the image, as one undo step.
        /// </summary>
        private void Crop_Click(object sender, RoutedEventArgs e)
        {
            if (!CropMode)
                return;
            var area = new Rect(MaskX, MaskY, MaskWidth, MaskHeight);
            bool smaller = area.Width < imageElement.ActualWidth - 0.5 || area.Height < imageElement.ActualHeight - 0.5;
            if (area.Width >= 1 && area.Height >= 1 && smaller && CropImage(area))
            {
                ClearRemovedStack();
                annotationActions.Add(new AnnotationAction() { Action = AnnotationActions.Crop, NewLocation = area.Location, NewSize = area.Size });
                annotationActionsCounter++;
                ResetUndoRedo();
            }
            CropAreaResized = false;
            CropMode = false;
            reselectRBTool();
        }

        /// <summary>
        /// Brings back the whole image and puts the annotations where they were on it.
        /// </summary>
        private void ResetCrop_Click(object sender, RoutedEventArgs e)
        {
            if (_uncroppedImage != null)
            {
                OriginalImage = _uncroppedImage;
                OriginalImageBitmap = _uncroppedBitmap;
                _uncroppedImage = null;
                _uncroppedBitmap = null;
                imageElement.Source = OriginalImage;
                foreach (var annotation in annotations.Where(a => a.ShapeType != ShapeType.highlightLayer))
                    annotation.UpdateLocationBy(new Point(_cropOffset.X, _cropOffset.Y));
                _cropOffset = new Vector();
                HasUsedCrop = false;
                AfterImageChanged();
            }
            CropAreaResized = false;
            AdjustCropMask();
        }

        /// <summary>
        /// Crops the shown image to an area given in the image element's coordinates; the
        /// annotations move with the picture under them. The first crop keeps the whole image
        /// for ResetCrop_Click.
        /// </summary>
        private bool CropImage(Rect area)
        {
            var source = imageElement.Source as BitmapSource;
            if (source == null || imageElement.ActualWidth <= 0 || imageElement.ActualHeight <= 0)
                return false;
            double scaleX = source.PixelWidth / imageElement.ActualWidth;
            double scaleY = source.PixelHeight / imageElement.ActualHeight;
            int x = Math.Max(0, (int)Math.Round(area.X * scaleX));
            int y = Math.Max(0, (int)Math.Round(area.Y * scaleY));
            int width = Math.Min(source.PixelWidth - x, (int)Math.Round(area.Width * scaleX));
            int height = Math.Min(source.PixelHeight - y, (int)Math.Round(area.Height * scaleY));
            if (width < 1 || height < 1)
                return false;

            if (_uncroppedImage == null)
            {
                _uncroppedImage = OriginalImage;
                _uncroppedBitmap = OriginalImageBitmap;
            }
            var cropped = new CroppedBitmap(source, new Int32Rect(x, y, width, height));
            cropped.Freeze();
            OriginalImage = cropped;
            OriginalImageBitmap = JSBitmapHelper.ConvertSourceToBitmap(cropped);
            imageElement.Source = cropped;
            HasUsedCrop = true;

            foreach (var annotation in annotations.Where(a => a.ShapeType != ShapeType.highlightLayer))
                annotation.UpdateLocationBy(new Point(-area.X, -area.Y));
            _cropOffset += new Vector(area.X, area.Y);
            AfterImageChanged();
            return true;
        }

        /// <summary>
        /// After the image changed size, the highlight layer is made again at the new size and
        /// blur and magnifier areas show the new picture.
        /// </summary>
        private void AfterImageChanged()
        {
            UpdateLayout();
            var layer = FindHighlightLayer(true);
            if (layer != null)
            {
                layer.Delete();
                AddHighlightLayer(null, ShapeType.CompositionMask);
            }
            ReRenderBlurMagnifyAnnotations();
        }

        /// <summary>
        /// Places the crop shade (the image darkened outside the crop area), its eight handles
        /// and the size labels. Outside crop mode, or before the area was changed, the area is
        /// the whole image.
        /// </summary>
        private void AdjustCropMask()
        {
            if (imageElement == null || backgroundPath == null)
                return;
            double width = imageElement.ActualWidth, height = imageElement.ActualHeight;
            bool show = CropMode;
            if (!show || !CropAreaResized)
            {
                MaskX = 0;
                MaskY = 0;
                MaskWidth = width;
                MaskHeight = height;
            }
            MaskX = Math.Max(0, Math.Min(MaskX, width));
            MaskY = Math.Max(0, Math.Min(MaskY, height));
            MaskWidth = Math.Max(0, Math.Min(MaskWidth, width - MaskX));
            MaskHeight = Math.Max(0, Math.Min(MaskHeight, height - MaskY));

            var visibility = show ? Visibility.Visible : Visibility.Collapsed;
            backgroundPath.Fill = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0));
            backgroundPath.Data = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, width, height)),
                new RectangleGeometry(new Rect(MaskX, MaskY, MaskWidth, MaskHeight)));
            backgroundPath.Visibility = visibility;

            double left = MaskX, top = MaskY, right = MaskX + MaskWidth, bottom = MaskY + MaskHeight;
            double middleX = left + MaskWidth / 2, middleY = top + MaskHeight / 2;
            PlaceCropHandle(topLeftCorner, left, top, width, height, visibility);
            PlaceCropHandle(topCenterCorner, middleX, top, width, height, visibility);
            PlaceCropHandle(topRightCorner, right, top, width, height, visibility);
            PlaceCropHandle(leftCenterCorner, left, middleY, width, height, visibility);
            PlaceCropHandle(rightCenterCorner, right, middleY, width, height, visibility);
            PlaceCropHandle(bottomLeftCorner, left, bottom, width, height, visibility);
            PlaceCropHandle(bottomCenterCorner, middleX, bottom, width, height, visibility);
            PlaceCropHandle(bottomRightCorner, right, bottom, width, height, visibility);

            // The labels give the size in the image's pixels.
            var source = imageElement.Source as BitmapSource;
            double scale = source != null && width > 0 ? source.PixelWidth / width : 1;
            lblCropWidth.Content = Math.Round(MaskWidth * scale).ToString();
            lblCropHeight.Content = Math.Round(MaskHeight * scale).ToString();
        }

        /// <summary>
        /// Centres a handle on a point of the image through its margin, whatever its alignment in
        /// the image's grid.
        /// </summary>
        private static void PlaceCropHandle(Image handle, double x, double y, double width, double height, Visibility visibility)
        {
            double half = CropHandleSize / 2;
            var margin = new Thickness();
            if (handle.HorizontalAlignment == HorizontalAlignment.Left)
                margin.Left = x - half;
            else if (handle.HorizontalAlignment == HorizontalAlignment.Right)
                margin.Right = width - x - half;
            else
            {
                margin.Left = Math.Max(0, 2 * x - width);
                margin.Right = Math.Max(0, width - 2 * x);
            }
            if (handle.VerticalAlignment == VerticalAlignment.Top)
                margin.Top = y - half;
            else if (handle.VerticalAlignment == VerticalAlignment.Bottom)
                margin.Bottom = height - y - half;
            else
            {
                margin.Top = Math.Max(0, 2 * y - height);
                margin.Bottom = Math.Max(0, height - 2 * y);
            }
            handle.Margin = margin;
            handle.Width = handle.Height = CropHandleSize;
            handle.Visibility = visibility;
        }

        /// <summary>
        /// Which part of the crop area a point of the image is on: a handle, an edge, the inside,
        /// or none.
        /// </summary>
        private HitType SetHitType(Point point)
        {
            bool nearLeft = Math.Abs(point.X - MaskX) <= CropGrip, nearRight = Math.Abs(point.X - (MaskX + MaskWidth)) <= CropGrip;
            bool nearTop = Math.Abs(point.Y - MaskY) <= CropGrip, nearBottom = Math.Abs(point.Y - (MaskY + MaskHeight)) <= CropGrip;
            bool insideX = point.X > MaskX - CropGrip && point.X < MaskX + MaskWidth + CropGrip;
            bool insideY = point.Y > MaskY - CropGrip && point.Y < MaskY + MaskHeight + CropGrip;
            if (nearLeft && nearTop) return HitType.UL;
            if (nearRight && nearTop) return HitType.UR;
            if (nearRight && nearBottom) return HitType.LR;
            if (nearLeft && nearBottom) return HitType.LL;
            if (nearLeft && insideY) return HitType.L;
            if (nearRight && insideY) return HitType.R;
            if (nearTop && insideX) return HitType.T;
            if (nearBottom && insideX) return HitType.B;
            if (insideX && insideY) return HitType.Body;
            return HitType.None;
        }

        /// <summary>
        /// In crop mode a press on the image takes hold of the crop area (to move it or to pull
        /// an edge or corner); a press outside it starts a new area there.
        /// </summary>
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (GrabMouse(e, true, false))
            {
                e.Handled = true;
                return;
            }
            if (!CropMode || imageElement.ActualWidth <= 0)
                return;
            var point = e.GetPosition(imageElement);
            if (point.X < -CropGrip || point.Y < -CropGrip || point.X > imageElement.ActualWidth + CropGrip || point.Y > imageElement.ActualHeight + CropGrip)
                return;

            currentHitType = SetHitType(point);
            if (currentHitType == HitType.None || !CropAreaResized)
            {
                MaskX = Math.Max(0, point.X);
                MaskY = Math.Max(0, point.Y);
                MaskWidth = MaskHeight = 0;
                currentHitType = HitType.LR;
            }
            _startPos = point;
            _cropStart = new Rect(MaskX, MaskY, MaskWidth, MaskHeight);
            LastPoint = point;
            dragAction = currentHitType == HitType.Body;
            resizeAction = !dragAction;
            CaptureMouse();
            e.Handled = true;
        }

        private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (GrabMouse(e, false, false))
                return;
            if (!CropMode || !(dragAction || resizeAction))
                return;
            var point = e.GetPosition(imageElement);
            LastPoint = point;
            double dx = point.X - _startPos.X, dy = point.Y - _startPos.Y;
            double width = imageElement.ActualWidth, height = imageElement.ActualHeight;
            double left = _cropStart.Left, top = _cropStart.Top, right = _cropStart.Right, bottom = _cropStart.Bottom;

            if (dragAction)
            {
                dx = Math.Max(-left, Math.Min(dx, width - right));
                dy = Math.Max(-top, Math.Min(dy, height - bottom));
                left += dx; right += dx; top += dy; bottom += dy;
            }
            else
            {
                if (currentHitType == HitType.UL || currentHitType == HitType.LL || currentHitType == HitType.L) left += dx;
                if (currentHitType == HitType.UR || currentHitType == HitType.LR || currentHitType == HitType.R) right += dx;
                if (currentHitType == HitType.UL || currentHitType == HitType.UR || currentHitType == HitType.T) top += dy;
                if (currentHitType == HitType.LL || currentHitType == HitType.LR || currentHitType == HitType.B) bottom += dy;
                left = Math.Max(0, Math.Min(left, width));
                right = Math.Max(0, Math.Min(right, width));
                top = Math.Max(0, Math.Min(top, height));
                bottom = Math.Max(0, Math.Min(bottom, height));
            }

            // An edge pulled past the opposite one turns the area over.
            MaskX = Math.Min(left, right);
            MaskY = Math.Min(top, bottom);
            MaskWidth = Math.Abs(right - left);
            MaskHeight = Math.Abs(bottom - top);
            CropAreaResized = true;
            AdjustCropMask();
        }

        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (GrabMouse(e, false, true))
            {
                e.Handled = true;
                return;
            }
            if (!(dragAction || resizeAction))
                return;
            dragAction = resizeAction = false;
            currentHitType = HitType.None;
            ReleaseMouseCapture();
            AdjustCropMask();
            e.Handled = true;
        }

        #endregion
    }
}
