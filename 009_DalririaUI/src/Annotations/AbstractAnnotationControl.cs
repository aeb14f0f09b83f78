/*
 * Provides a WPF base control for one image annotation. It holds the annotation's look, such as
 * colour, stroke, font, outline, blur flags, thumb layout and watermark settings, as dependency
 * properties so templates can bind to them. The constructor copies these from the parent
 * ImageAnnotation and the given ShapeData, mirrors the shape flags onto the AbstractAnnotation
 * model and hooks mouse handlers. Afterwards the control forwards edits such as moves, resizes,
 * rotations, font and text changes to the parent, and keeps the model's location in step with the
 * visual. Subclasses plug in through empty virtual hooks that this class calls at fixed points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dalriria.Core.Helpers;
using AnnotationShapeType = Dalriria.Core.Helpers.ShapeType;

namespace Dalriria.UI.Annotations
{
    public class AbstractAnnotationControl: ContentControl
    {
        /// <summary>
        /// Model object behind this control; it is the source of GetLocation and is moved before
        /// any re-render. It stays null when the parameterless constructor is used.
        /// </summary>
        protected readonly AbstractAnnotation _abstractAnnotation;
        /// <summary>
        /// Host that owns this control; every forwarding method, drag start and re-render goes
        /// through it, so it must be set before any of them run.
        /// </summary>
        protected ImageAnnotation _parent;

        // current properties
        public static readonly DependencyProperty MovingProperty = DependencyProperty.Register("Moving", typeof(bool),
            typeof(AbstractAnnotationControl), new PropertyMetadata(false));

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool),
            typeof(AbstractAnnotationControl), new PropertyMetadata(false));

        public static readonly DependencyProperty BlurProperty = DependencyProperty.Register("Blur", typeof(bool),
            typeof(AbstractAnnotationControl), new PropertyMetadata(false));

        public static readonly DependencyProperty GBlurProperty = DependencyProperty.Register("GBlur", typeof(bool),
            typeof(AbstractAnnotationControl), new PropertyMetadata(false));

        public static readonly DependencyProperty IsCurvedProperty = DependencyProperty.Register("IsCurved", typeof(bool),
            typeof(AbstractAnnotationControl), new PropertyMetadata(false));

        /// <summary>
        /// Holds the shape type enum value, set from ShapeData in the constructor.
        /// </summary>
        public static readonly DependencyProperty ShapeTypeProperty = DependencyProperty.Register("ShapeType", typeof(AnnotationShapeType),
            typeof(AbstractAnnotationControl), new PropertyMetadata(AnnotationShapeType.none));

        /// <summary>
        /// Top thumb layout defaults to no margin, aligned top-left; the bottom thumb defaults to
        /// bottom-right, so by default the two thumbs sit on opposite corners.
        /// </summary>
        public static readonly DependencyProperty TopThumbMarginProperty = DependencyProperty.Register("TopThumbMargin", typeof(Thickness),
            typeof(AbstractAnnotationControl), new PropertyMetadata(new Thickness()));

        public static readonly DependencyProperty TopThumbVAProperty = DependencyProperty.Register("TopThumbVA", typeof(VerticalAlignment),
            typeof(AbstractAnnotationControl), new PropertyMetadata(VerticalAlignment.Top));

        public static readonly DependencyProperty TopThumbHAProperty = DependencyProperty.Register("TopThumbHA", typeof(HorizontalAlignment),
            typeof(AbstractAnnotationControl), new PropertyMetadata(HorizontalAlignment.Left));

        /// <summary>
        /// Middle point coordinates, both 0.0 until a subclass sets them.
        /// </summary>
        public static readonly DependencyProperty MiddleXProperty = DependencyProperty.Register("MiddleX", typeof(double),
            typeof(AbstractAnnotationControl), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MiddleYProperty = DependencyProperty.Register("MiddleY", typeof(double),
            typeof(AbstractAnnotationControl), new PropertyMetadata(0.0));

        public static readonly DependencyProperty BottomThumbMarginProperty = DependencyProperty.Register("BottomThumbMargin", typeof(Thickness),
            typeof(AbstractAnnotationControl), new PropertyMetadata(new Thickness()));

        public static readonly DependencyProperty BottomThumbVAProperty = DependencyProperty.Register("BottomThumbVA", typeof(VerticalAlignment),
            typeof(AbstractAnnotationControl), new PropertyMetadata(VerticalAlignment.Bottom));

        public static readonly DependencyProperty BottomThumbHAProperty = DependencyProperty.Register("BottomThumbHA", typeof(HorizontalAlignment),
            typeof(AbstractAnnotationControl), new PropertyMetadata(HorizontalAlignment.Right));

        /// <summary>
        /// Registered without metadata, so the brush defaults to null until the constructor assigns
        /// it.
        /// </summary>
        public static readonly DependencyProperty CurrentColorPropety = DependencyProperty.Register("CurrentColor", typeof(Brush),
            typeof(AbstractAnnotationControl));

        public static readonly DependencyProperty CurrentBackgroundColorPropety = DependencyProperty.Register("CurrentBackgroundColor", typeof(Brush),
            typeof(AbstractAnnotationControl));

        /// <summary>
        /// A change to this or to WatermarkShadowOpacity goes through the same
        /// OnWatermarkShadowVisualChanged hook.
        /// </summary>
        public static readonly DependencyProperty LogoHasBackgroundProperty = DependencyProperty.Register("LogoHasBackground", typeof(bool),
            typeof(AbstractAnnotationControl), new PropertyMetadata(false, OnLogoHasBackgroundChanged));

        public static readonly DependencyProperty WatermarkShadowOpacityProperty = DependencyProperty.Register("WatermarkShadowOpacity", typeof(double),
            typeof(AbstractAnnotationControl), new PropertyMetadata(0.0, OnWatermarkShadowOpacityChanged));

        /// <summary>
        /// Content is fully opaque by default, and the watermark text defaults to size 17.
        /// </summary>
        public static readonly DependencyProperty WatermarkContentOpacityProperty = DependencyProperty.Register("WatermarkContentOpacity", typeof(double),
            typeof(AbstractAnnotationControl), new PropertyMetadata(1.0));

        public static readonly DependencyProperty WatermarkTextFontSizeProperty = DependencyProperty.Register("WatermarkTextFontSize", typeof(double),
            typeof(AbstractAnnotationControl), new PropertyMetadata(17.0));

        public static readonly DependencyProperty CurrentTextColorPropety = DependencyProperty.Register("CurrentTextColor", typeof(Brush),
            typeof(AbstractAnnotationControl));

        /// <summary>
        /// No metadata, so the default is 0.0 until the constructor copies the parent's text size.
        /// </summary>
        public static readonly DependencyProperty CurrentFontSizePropety = DependencyProperty.Register("CurrentFontSize", typeof(double),
            typeof(AbstractAnnotationControl));

        /// <summary>
        /// The registered name is "CurrentTextStroke", while the CLR wrapper is
        /// CurrentOutlineTextColorSetting; bindings must use the registered name.
        /// </summary>
        public static readonly DependencyProperty CurrentOutlineTextColorPropety = DependencyProperty.Register("CurrentTextStroke", typeof(Brush),
            typeof(AbstractAnnotationControl));

        public static readonly DependencyProperty CurrentTextStrokeThicknessPropety = DependencyProperty.Register("CurrentTextStrokeThickness", typeof(double),
            typeof(AbstractAnnotationControl));

        public static readonly DependencyProperty CurrentStrokeThicknessPropety = DependencyProperty.Register("CurrentStrokeThickness", typeof(double),
            typeof(AbstractAnnotationControl));

        public static readonly DependencyProperty CurrentOutlineTextSettingPropety = DependencyProperty.Register("CurrentOutlineTextSetting", typeof(bool),
            typeof(AbstractAnnotationControl), new PropertyMetadata(false));

        /// <summary>
        /// The setter also derives CurrentBackgroundColor through ColorHelper.GetLighterBackground.
        /// That only happens through this wrapper: a binding or SetValue on the property skips it.
        /// </summary>
        public Brush CurrentColor
        {
            get => (Brush) GetValue(CurrentColorPropety);
            set
            {
                SetValue(CurrentColorPropety, value);
                CurrentBackgroundColor = ColorHelper.GetLighterBackground(value);
            }
        }

        public Brush CurrentBackgroundColor
        {
            get => (Brush) GetValue(CurrentBackgroundColorPropety);
            set { SetValue(CurrentBackgroundColorPropety, value); }
        }

        public bool LogoHasBackground
        {
            get => (bool) GetValue(LogoHasBackgroundProperty);
            set { SetValue(LogoHasBackgroundProperty, value); }
        }

        public double WatermarkShadowOpacity
        {
            get => (double) GetValue(WatermarkShadowOpacityProperty);
            set { SetValue(WatermarkShadowOpacityProperty, value); }
        }

        public double WatermarkContentOpacity
        {
            get => (double) GetValue(WatermarkContentOpacityProperty);
            set { SetValue(WatermarkContentOpacityProperty, value); }
        }

        public double WatermarkTextFontSize
        {
            get => (double) GetValue(WatermarkTextFontSizeProperty);
            set { SetValue(WatermarkTextFontSizeProperty, value); }
        }

        /// <summary>
        /// Static change callback: it hands off to the instance hook, and does nothing if the
        /// object is not this control type.
        /// </summary>
        private static void OnLogoHasBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as AbstractAnnotationControl)?.OnWatermarkShadowVisualChanged();
        }

        private static void OnWatermarkShadowOpacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as AbstractAnnotationControl)?.OnWatermarkShadowVisualChanged();
        }

        /// <summary>
        /// Empty in the base; subclasses override it to redraw the watermark shadow when the
        /// background flag or shadow opacity changes.
        /// </summary>
        protected virtual void OnWatermarkShadowVisualChanged()
        {
        }
        
        public Brush CurrentTextColor
        {
            get => (Brush) GetValue(CurrentTextColorPropety);
            set { SetValue(CurrentTextColorPropety, value); }
        }

        /// <summary>
        /// The setter also sets the text stroke to a quarter of the absolute size. For example, 20
        /// gives 5 and -8 gives 2. As with CurrentColor, only this wrapper does so.
        /// </summary>
        public double CurrentFontSize
        {
            get => (double) GetValue(CurrentFontSizePropety);
            set
            {
                SetValue(CurrentFontSizePropety, value);
                CurrentTextStrokeThickness = Math.Abs(value / 4.0);
            }
        }

        public double CurrentStrokeThickness
        {
            get => (double) GetValue(CurrentStrokeThicknessPropety);
            set { SetValue(CurrentStrokeThicknessPropety, value); }
        }

        public double CurrentTextStrokeThickness
        {
            get => (double) GetValue(CurrentTextStrokeThicknessPropety);
            set { SetValue(CurrentTextStrokeThicknessPropety, value); }
        }
        
        public bool CurrentOutlineTextSetting 
        {
            get => (bool)GetValue(CurrentOutlineTextSettingPropety);
            set { SetValue(CurrentOutlineTextSettingPropety, value); }
        }

        public Brush CurrentOutlineTextColorSetting 
        {
            get => (Brush) GetValue(CurrentOutlineTextColorPropety);
            set { SetValue(CurrentOutlineTextColorPropety, value); }
        }

        public Thickness TopThumbMargin 
        {
            get => (Thickness) GetValue(TopThumbMarginProperty);
            set { SetValue(TopThumbMarginProperty, value); }
        }

        public VerticalAlignment TopThumbVA 
        {
            get => (VerticalAlignment) GetValue(TopThumbVAProperty);
            set { SetValue(TopThumbVAProperty, value); }
        }

        public HorizontalAlignment TopThumbHA 
        {
            get => (HorizontalAlignment) GetValue(TopThumbHAProperty);
            set { SetValue(TopThumbHAProperty, value); }
        }

        public double MiddleX 
        {
            get => (double) GetValue(MiddleXProperty);
            set { SetValue(MiddleXProperty, value); }
        }

        public double MiddleY 
        {
            get => (double) GetValue(MiddleYProperty);
            set { SetValue(MiddleYProperty, value); }
        }

        public Thickness BottomThumbMargin 
        {
            get => (Thickness) GetValue(BottomThumbMarginProperty);
            set { SetValue(BottomThumbMarginProperty, value); }
        }

        public VerticalAlignment BottomThumbVA 
        {
            get => (VerticalAlignment) GetValue(BottomThumbVAProperty);
            set { SetValue(BottomThumbVAProperty, value); }
        }

        public HorizontalAlignment BottomThumbHA 
        {
            get => (HorizontalAlignment) GetValue(BottomThumbHAProperty);
            set { SetValue(BottomThumbHAProperty, value); }
        }

        public bool Moving 
        {
            get => (bool) GetValue(MovingProperty);
            set { SetValue(MovingProperty, value); }
        }

        /// <summary>
        /// Setting this through the wrapper calls SelectionChangeTrigger after the value is stored,
        /// so overrides see the new value.
        /// </summary>
        public bool IsSelected 
        {
            get => (bool) GetValue(IsSelectedProperty);
            set
            {
                SetValue(IsSelectedProperty, value);
                SelectionChangeTrigger();
            }
        }

        public bool Blur 
        {
            get => (bool) GetValue(BlurProperty);
            set { SetValue(BlurProperty, value); }
        }

        public bool GBlur
        {
            get => (bool) GetValue(GBlurProperty);
            set { SetValue(GBlurProperty, value); }
        }

        public bool IsCurved
        {
            get => (bool) GetValue(IsCurvedProperty);
            set { SetValue(IsCurvedProperty, value); }
        }

        /// <summary>
        /// A plain CLR property, not bindable; while true, mouseDown returns before any drag or
        /// selection.
        /// </summary>
        public bool IsLocked { get; set; }

        public AnnotationShapeType ShapeType 
        {
            get => (AnnotationShapeType) GetValue(ShapeTypeProperty);
            set { SetValue(ShapeTypeProperty, value); }
        }

        /// <summary>
        /// Geometry and subtype data for the shape; UpdateDrawPointsForced writes the new end
        /// points and the middle point back into it.
        /// </summary>
        public ShapeData ShapeData {
            get;
            set;
        }
        
        /// <summary>
        /// Leaves the parent, model and ShapeData null, so members that use them cannot be called
        /// on such an instance.
        /// </summary>
        public AbstractAnnotationControl()
        {
        }

        /// <summary>
        /// Only abstractAnnotation is checked for null. Parent and shapeData are used at once, so
        /// passing null for either throws a NullReferenceException.
        /// </summary>
        public AbstractAnnotationControl(ImageAnnotation parent, AbstractAnnotation abstractAnnotation, ShapeData shapeData)
        {
            if (abstractAnnotation == null)
            {
                throw new ArgumentNullException(nameof(abstractAnnotation));
            }
            _parent = parent;
            
            ShapeType = shapeData.shapeType;
            ShapeData = shapeData;

            // CurrentColor must be set before GetOutlineTextColor runs below, because the outline
            // colour depends on its brightness. Its setter also fills in the background brush.
            CurrentColor = _parent.CurrentColor;
            CurrentStrokeThickness = _parent.GetCurrentStrokeThickness(shapeData.shapeType);
            
            // This setter also sets CurrentTextStrokeThickness to a quarter of the size.
            CurrentFontSize = _parent.CurrentTextSize;
            // Both outline subtypes, normal and inverted, count as outlined text.
            CurrentOutlineTextSetting = shapeData.textSubType == TextShapeType.TextOutline || shapeData.textSubType == TextShapeType.TextOutlineInvert;
            CurrentOutlineTextColorSetting = GetOutlineTextColor(shapeData.textSubType, CurrentColor);
            
            // The flags are worked out once from the shape type and then copied onto the model, so
            // the control and the model agree from the start.
            Blur = shapeData.shapeType == AnnotationShapeType.Blur;
            GBlur = shapeData.shapeType == AnnotationShapeType.GBlur;
            IsCurved = shapeData.arrowSubType == ArrowShapeType.Arc;
            abstractAnnotation.IsBlur = Blur;
            abstractAnnotation.IsGBlur = GBlur;
            abstractAnnotation.IsCurved = IsCurved;
            abstractAnnotation.ShapeType = shapeData.shapeType;
            //mouse related events
            MouseDown+=new MouseButtonEventHandler(mouseDown);
            MouseMove+=new MouseEventHandler(mouseMove);
            MouseUp+=new MouseButtonEventHandler(mouseUp); 
            // The brush has an alpha of 0x01, which is almost invisible but not null, so WPF
            // hit-tests the whole control area and clicks anywhere inside reach mouseDown.
            Background = (Brush)new BrushConverter().ConvertFromString("#01777777");
            _abstractAnnotation = abstractAnnotation;
            // Removes the dashed focus rectangle that the Focus() call in mouseDown would
            // otherwise draw.
            FocusVisualStyle = null;
        }
        
        /// <summary>
        /// Starts with white for TextOutline and black for any other subtype, then lets brightness
        /// override it. Above 0.8, or any yellow, gives black, and below 0.2 gives white. For
        /// example, TextOutline with brightness 0.9 gives black, and brightness 0.5 keeps white. A
        /// null colour skips the check.
        /// </summary>
        internal Brush GetOutlineTextColor(TextShapeType textShapeType, Brush currentColor = null)
        {
            Brush outlineTextColor = textShapeType == TextShapeType.TextOutline ? Brushes.White : Brushes.Black;

            if (currentColor != null)
            {
                var currentColorBrightness = ColorHelper.GetColorBrightness(currentColor);
                if (currentColorBrightness > 0.8 || ColorHelper.IsYellowOrVariation(currentColor))
                {
                    outlineTextColor = Brushes.Black;
                }
                else if (currentColorBrightness < 0.2)
                {
                    outlineTextColor = Brushes.White;
                }
            }

            return outlineTextColor;
        }

        /// <summary>
        /// The parent builds the arrow visual; UpdateDrawPointsForced puts the result on the
        /// canvas.
        /// </summary>
        internal UIElement RedrawArrow(Point from, Point to, Point? middle = null) {
            return _parent.Trigger_RedrawArrow(from, to, middle);
        }

        /// <summary>
        /// This method and the next three pass this control along with the before and after values,
        /// so the parent knows which annotation changed.
        /// </summary>
        internal void AnnotationFontUpdated(Point startingLocation, Size startingSize, Point endingLocation, Size endingSize, double startingFontSize, double endingFontSize) {
            _parent.AnnotationFontUpdated(this, startingLocation, startingSize, endingLocation, endingSize, startingFontSize, endingFontSize);
        }

        internal void AnnotationResized(Point startingLocation, Size startingSize, Point endingLocation, Size endingSize)
        {
            _parent.AnnotationResized(this, startingLocation, startingSize, endingLocation, endingSize);
        }

        internal void AnnotationRotated(Point startingLocation, Size startingSize, Point endingLocation, Size endingSize, ShapePosition startingLinePoints, ShapePosition endingLinePoints) {
            _parent.AnnotationRotated(this, startingLocation, startingSize, endingLocation, endingSize, startingLinePoints, endingLinePoints);
        }

        internal void AnnotationTextChanged(string oldText, string newText) {
            _parent.AnnotationTextChanged(this, oldText, newText);
        }

        internal Size GetContainerSize()
        {
            return _parent.GetContainerSize();
        }

        internal AbstractAnnotation getAbstractAnnotation()
        {
            return _abstractAnnotation;
        }

        /// <summary>
        /// The sender is cast to this type without a check, so the handler expects to be attached
        /// only to annotation controls, as the constructor does.
        /// </summary>
        private void mouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsLocked)
            {
                return;
            }
            
            // Line and OL shapes return here, so clicking them neither drags nor selects them.
            if ((sender as AbstractAnnotationControl).ShapeData.shapeType == AnnotationShapeType.Line ||
                (sender as AbstractAnnotationControl).ShapeData.shapeType == AnnotationShapeType.OL)
            {
                // don't allow the user to drag lines
                return;
            }
            
            // The drag starts from the press position relative to this control. All controls are
            // then unselected before this one is set, so it ends up the only selection.
            _parent.startDrag(sender, e.GetPosition(this));
            _parent.unSelectAllControls();
            _parent.setSelectedControl(this);

            // Going through the wrapper fires SelectionChangeTrigger before Moving is set.
            IsSelected = true;
            Moving = true;

            Focus();

            // Called last, so overrides see the control selected, moving and focused.
            MouseDownTrigger();
        }

        /// <summary>
        /// Empty hook for subclasses; it runs at the end of mouseDown.
        /// </summary>
        public virtual void MouseDownTrigger()
        {
        }

        /// <summary>
        /// Empty hook for subclasses; the IsSelected setter calls it after each assignment.
        /// </summary>
        public virtual void SelectionChangeTrigger()
        {
        }

        /// <summary>
        /// Empty hook for subclasses to react to a colour change.
        /// </summary>
        public virtual void ColorChangeTrigger()
        {
        }

        /// <summary>
        /// Returns CurrentColor unless a subclass overrides it.
        /// </summary>
        public virtual Brush GetColor()
        {
            return CurrentColor;
        }

        public virtual double GetFontSize()
        {
            return CurrentFontSize;
        }

        /// <summary>
        /// Empty in the base; UpdateDrawPointsForced calls it after the end points change so
        /// subclasses can re-place their thumbs.
        /// </summary>
        public virtual void InitializeThumbs()
        {
        }

        /// <summary>
        /// Passes null with this shape's type, so the parent rebuilds the mask from its own state.
        /// </summary>
        public void UpdateHighlightMask()
        {
            _parent.UpdateHighlightMask(null, ShapeData.shapeType);
        }
        
        public void UpdateMagnifyImage()
        {
            
            _parent.UpdateMagnifyImage(null);
        }

        public Point GetLocation()
        {
            return _abstractAnnotation.GetLocation();
        }

        /// <summary>
        /// Uses the parent's container size as the bounds.
        /// </summary>
        public void UpdateLocation(Point currentPoint)
        {
            var containerSize = _parent.GetContainerSize();
            UpdateLocation(currentPoint, containerSize.Width, containerSize.Height);
        }

        /// <summary>
        /// Each axis is checked on its own: if the control's far edge would pass the container,
        /// that coordinate keeps its previous value. For example, width 100, container 500 and
        /// target X 450 give 550 &gt; 500, so X stays while Y may still move.
        /// </summary>
        public void UpdateLocation(Point currentPoint, double actualWidth, double actualHeight)
        {
            var previousLocation = _abstractAnnotation.GetLocation();
            var newLocation = currentPoint;
            if (ActualWidth + currentPoint.X > actualWidth)
            {
                newLocation.X = previousLocation.X;
            }
            if (ActualHeight + currentPoint.Y > actualHeight)
            {
                newLocation.Y = previousLocation.Y;
            }

            UpdateLocationForced(newLocation);
        }

        /// <summary>
        /// Skips the bounds check. Blur, GBlur and Magnify show the image beneath them, so moving
        /// one makes the parent re-render those annotations.
        /// </summary>
        public void UpdateLocationForced(Point position)
        {
            //update abstract object first since its visible properties rely on that
            _abstractAnnotation.UpdateLocation(position);

            if (ShapeData.shapeType == AnnotationShapeType.Blur || ShapeData.shapeType == AnnotationShapeType.GBlur || ShapeData.shapeType == AnnotationShapeType.Magnify)
            {
                _parent.ReRenderBlurMagnifyAnnotations();
            }
        }

        /// <summary>
        /// Expects a ShapeAnnotationControl with a canvas and at least one child, otherwise it
        /// throws. Only a Rectangle or Ellipse first child is resized with the canvas.
        /// </summary>
        public void UpdateSizeForced(Size size)
        {
            var shapeAnnotationControl = this as ShapeAnnotationControl;
            var imageCanvas = shapeAnnotationControl?.canvas;
            imageCanvas.Height = size.Height;
            imageCanvas.Width = size.Width;
            
            if (imageCanvas.Children[0] is Rectangle || imageCanvas.Children[0] is Ellipse)
            {
                var rect = (Shape) imageCanvas.Children[0];
                rect.Height = size.Height;
                rect.Width = size.Width;
            }
            
            // Re-renders on every resize, whatever the shape type.
            _parent.ReRenderBlurMagnifyAnnotations();
        }

        /// <summary>
        /// Like UpdateSizeForced, this expects a ShapeAnnotationControl whose canvas has a first
        /// child.
        /// </summary>
        public void UpdateDrawPointsForced(ShapePosition points)
        {
            var shapeAnnotationControl = this as ShapeAnnotationControl;
            var imageCanvas = shapeAnnotationControl?.canvas;
            
            var newFrom = new Point(points.from.X, points.from.Y);
            var newTo = new Point(points.to.X, points.to.Y);
            // The end points are stored in ShapeData before the visual changes, so later redraws
            // read the new values.
            ShapeData.from = newFrom;
            ShapeData.to = newTo;
            
            // A plain Line is updated in place because its end points are simple properties.
            if (imageCanvas.Children[0] is Line line)
            {
                //plain lines don't redraw so this works
                line.X1 = newFrom.X;
                line.Y1 = newFrom.Y;
                line.X2 = newTo.X;
                line.Y2 = newTo.Y;
            }
            else if (ShapeData.shapeType == AnnotationShapeType.Arrow || ShapeData.shapeType == AnnotationShapeType.connectedarrow) //need to redraw
            {
                //otherwise redraw the arrow, a connected arrow through its middle point
                ShapeData.middle = points.middle;
                var newArrow = RedrawArrow(newFrom, newTo, points.middle);
                imageCanvas.Children.Remove(imageCanvas.Children[0]);
                imageCanvas.Children.Add(newArrow);
            }
            
            // Runs for every shape type, including ones whose visual was not touched above.
            InitializeThumbs();
        }

        /// <summary>
        /// Asks the model to recompute its location; the control's own properties are left as they
        /// are.
        /// </summary>
        public void RefreshLocation() {
            _abstractAnnotation.RefreshLocation();
        }

        /// <summary>
        /// Attached in the constructor but empty; dragging is handled by the parent after
        /// startDrag.
        /// </summary>
        private void mouseMove(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Also attached but empty; this class never clears Moving here.
        /// </summary>
        private void mouseUp(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
