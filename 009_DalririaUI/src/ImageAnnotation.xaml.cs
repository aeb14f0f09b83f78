/*
 * Holds the state and watermark logic of the image annotation window, exposing settings such as
 * zoom, colours, crop mode, redaction and background layout as CLR wrappers over WPF dependency
 * properties. Watermark settings flow from property-change callbacks into ApplyWatermarkFillColor,
 * ApplyWatermarkOpacity and ApplyWatermarkShadow, which push the values onto the controls of the
 * text and logo watermark annotations and skip any that are null or deleted. The annotation
 * callbacks for font changes, resizes, rotations and text edits record undo entries in one order:
 * ClearRemovedStack, append an AnnotationAction to annotationActions, then increment
 * annotationActionsCounter. Several setters do more than store a value: FileToAnnotate resets
 * image, OCR and redaction state before loading, CropMode swaps toolbars and hides annotations,
 * and the background setters recompute the final padding.
 */
using Dalriria.UI.Annotations;
using HitType = Dalriria.UI.ScreencastWindowContainer.HitType;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Dalriria.Core.Utils;
using Dalriria.Core.Helpers;
using System.Windows.Resources;
using Newtonsoft.Json;
using Dalriria.Core.Messenger;

namespace Dalriria.UI
{
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        private const double ZoomStep = 10;
        private const double MinFitZoom = 10;

        // -------------------- Watermark controls (image area) --------------------
        private const double WatermarkOpacityMin = 10;

        /// <summary>
        /// Raised only while SyncWatermarkToggleIfNeeded writes chkWatermarkPopup.IsChecked, and
        /// reset in a finally block so an exception during that write cannot leave it set.
        /// </summary>
        private bool _suppressWatermarkToggle;

        private bool _isClosingAfterCleanup;

        private bool _closingFromSystemChrome;

        /// <summary>
        /// The two watermark annotations that the Apply methods, IsForcedWatermark and
        /// SyncWatermarkToggleIfNeeded compare against by reference; either may be null, and every
        /// method that uses them checks for null or deletion first.
        /// </summary>
        private Annotations.TextAnnotation _watermarkAnnotation;
        private Annotations.TextAnnotation _logoWatermarkAnnotation;

        /// <summary>
        /// Evaluates to 2,097,152 bytes (2 MiB); the 2L literal makes the multiplication run in
        /// long arithmetic.
        /// </summary>
        private const long WatermarkLogoMaxFileBytes = 2L * 1024 * 1024;

        private const double WatermarkTextFontSizeFactor = 63;

        private const double WatermarkTextFontSizeMin = 14;

        private const double WatermarkTextFontSizeMax = 22;

        private bool _watermarkManuallyMoved;
        /// <summary>
        /// At 110 this sits above SelectedAnnotationZIndex (101), so an element given this index
        /// still draws over a selected annotation raised to 101.
        /// </summary>
        private const int WatermarkZIndex = 110;
        private const int SelectedAnnotationZIndex = 101;

        /// <summary>
        /// The loaded image and its auto-balanced variant; the FileToAnnotate setter nulls both
        /// before loading a new file, and IsAutoBalanced chooses between them through
        /// SwitchImageSource.
        /// </summary>
        private BitmapSource OriginalImage,OriginalImageAutoBalanced;

        /// <summary>
        /// System.Drawing bitmaps kept alongside the WPF BitmapSource pair above.
        /// </summary>
        private System.Drawing.Bitmap OriginalImageBitmap, OriginalImageAutoBalancedBitmap;

        private int _customBackgrounds = 0;

        /// <summary>
        /// Pack URI into the Dalriria.UI assembly; the image must be built into that assembly as a
        /// resource for this to resolve.
        /// </summary>
        private const string DefaultDalririaLogo = "pack://application:,,,/Dalriria.UI;component/Resources/Icons/Dalriria-logo-blue@2x.png";

        /// <summary>
        /// Used for FileNameToAnnotate, which is backed by a plain field rather than a dependency
        /// property and so needs explicit change notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String info)
        {
            // The null-conditional call makes raising the event a no-op when nothing has
            // subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        // -------------------- Properties --------------------
        public bool UndoAvailable
        {
            get { return (bool)GetValue(UndoAvailableProperty); }
            set { SetValue(UndoAvailableProperty, value); }
        }

        public bool RedoAvailable
        {
            get { return (bool)GetValue(RedoAvailableProperty); }
            set { SetValue(RedoAvailableProperty, value); }
        }

        public double CurrentZoom
        {
            get { return (double)GetValue(CurrentZoomPropety); }
            // The value is truncated toward zero before storing, so 57.9 becomes 57 and -3.7
            // becomes -3; a binding that writes CurrentZoomPropety directly goes through SetValue
            // and skips this wrapper, so truncation applies only to code that uses this setter.
            set { SetValue(CurrentZoomPropety, Math.Truncate(value)); }
        }

        public System.Windows.Media.Brush CurrentColor
        {
            get { return (System.Windows.Media.Brush)GetValue(CurrentColorPropety); }
            set { SetValue(CurrentColorPropety, value); }
        }

        /// <summary>
        /// A plain auto-property with no change notification, unlike the dependency-property-backed
        /// settings around it.
        /// </summary>
        public int[] CustomColors { get; set; }


        public double CurrentTextSize
        {
            get { return (double)GetValue(CurrentTextSizePropety); }
            set { SetValue(CurrentTextSizePropety, value); }
        }

        /// <summary>
        /// Kept in step with CurrentTextStyle only by that property's CLR setter, and raises no
        /// change notification of its own.
        /// </summary>
        public TextShapeType CurrentTextShapeType { get; set; }

        public string CurrentTextStyle
        {
            get { return (string)GetValue(CurrentTextStylePropety); }
            // CurrentTextShapeType is derived from the new style through GetTextShapeType right
            // after the store; a binding writing CurrentTextStylePropety directly would leave
            // CurrentTextShapeType stale.
            set { SetValue(CurrentTextStylePropety, value); CurrentTextShapeType = GetTextShapeType(value); }
        }

        public string CurrentStrokeThickness
        {
            get { return (string)GetValue(CurrentStrokeThicknessPropety); }
            set { SetValue(CurrentStrokeThicknessPropety, value); }
        }

        public string CurrentArrowStyle
        {
            get { return (string)GetValue(CurrentArrowStylePropety); }
            set { SetValue(CurrentArrowStylePropety, value); }
        }

        public string CurrentBlurStyle
        {
            get { return (string)GetValue(CurrentBlurStylePropety); }
            set { SetValue(CurrentBlurStylePropety, value); }
        }

        public bool BackgroundOptions
        {
            get { return (bool)GetValue(BackgroundOptionsProperty); }
            set
            {
                // True opens the first column of MainGridContainer to 210 units and false
                // collapses it to 0, and this happens before the dependency property is stored.
                MainGridContainer.ColumnDefinitions[0].Width = new GridLength(value ? 210 : 0);  // Width is already adjusted here
                SetValue(BackgroundOptionsProperty, value);
            }
        }


        public bool RedactEnabled
        {
            get { return (bool)GetValue(RedactEnabledProperty); }
            set { SetValue(RedactEnabledProperty, value); }
        }

        public bool RedactionAvailable
        {
            get { return (bool)GetValue(RedactionAvailableProperty); }
            set { SetValue(RedactionAvailableProperty, value); }
        }

        public bool WatermarkVisible
        {
            get { return (bool)GetValue(WatermarkVisibleProperty); }
            set { SetValue(WatermarkVisibleProperty, value); }
        }

        public string WatermarkText
        {
            get { return (string)GetValue(WatermarkTextProperty); }
            set { SetValue(WatermarkTextProperty, value); }
        }

        public string WatermarkFillColor
        {
            get { return (string)GetValue(WatermarkFillColorProperty); }
            set { SetValue(WatermarkFillColorProperty, value); }
        }

        public double WatermarkOpacity
        {
            get { return (double)GetValue(WatermarkOpacityProperty); }
            set { SetValue(WatermarkOpacityProperty, value); }
        }

        public double WatermarkShadow
        {
            get { return (double)GetValue(WatermarkShadowProperty); }
            set { SetValue(WatermarkShadowProperty, value); }
        }

        // -------------------- Watermark (image logic) --------------------

        private static void OnWatermarkFillColorChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e) =>
            ((ImageAnnotation)d).ApplyWatermarkFillColor();

        /// <summary>
        /// Coercion runs on every SetValue, bindings included, clamping the opacity to the range
        /// WatermarkOpacityMin..100: 5 becomes 10, 150 becomes 100, and 40 stays 40.
        /// </summary>
        private static object CoerceWatermarkOpacity(DependencyObject d, object value)
        {
            double o = (double)value;
            return Math.Max(WatermarkOpacityMin, Math.Min(100, o));
        }

        private static void OnWatermarkOpacityChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e) =>
            ((ImageAnnotation)d).ApplyWatermarkOpacity();

        private static void OnWatermarkShadowChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e) =>
            ((ImageAnnotation)d).ApplyWatermarkShadow();

        /// <summary>
        /// Maps the shadow level linearly to an effect opacity: any level of 0 or below gives 0,
        /// level 2 gives 0.3, and level 4 gives 0.6.
        /// </summary>
        private static double WatermarkShadowLevelToOpacity(double level)
        {
            if (level <= 0)
                return 0;
            return level * 0.15;
        }

        /// <summary>
        /// Empty, null or "none" gives a transparent brush; otherwise ColorConverter parses names
        /// or hex strings such as "Red" or "#FF0000", and a string it cannot parse is caught and
        /// also yields transparent, so a bad value never throws out of the property callback.
        /// </summary>
        private Brush ParseWatermarkFillBrush()
        {
            if (string.IsNullOrEmpty(WatermarkFillColor) || WatermarkFillColor == "none")
                return Brushes.Transparent;

            try
            {
                Color c = (Color)ColorConverter.ConvertFromString(WatermarkFillColor);
                return new SolidColorBrush(c);
            }
            catch
            {
                return Brushes.Transparent;
            }
        }

        /// <summary>
        /// Brushes.Transparent is matched by reference, and a solid brush built with alpha 0 also
        /// counts as invisible; any other brush type, such as a gradient, is treated as visible.
        /// </summary>
        private static bool BrushIsVisible(Brush brush)
        {
            if (brush == null) return false;
            if (brush == Brushes.Transparent) return false;
            if (brush is SolidColorBrush sc) return sc.Color.A != 0;
            return true;
        }

        /// <summary>
        /// Returns quietly when the annotation is null, deleted, has no adorner, or its adorner
        /// control is not an AbstractAnnotationControl; otherwise LogoHasBackground is set from
        /// whether the fill can actually be seen.
        /// </summary>
        private void SetAnnotationBackground(Annotations.TextAnnotation annotation, Brush brush)
        {
            if (annotation == null || annotation.IsDeleted)
                return;
            if (!(annotation.GetVisualAdorner?.GetControl is Annotations.AbstractAnnotationControl control))
                return;
            control.CurrentBackgroundColor = brush;
            control.LogoHasBackground = BrushIsVisible(brush);
        }

        /// <summary>
        /// Sets only the content fade and pins the control's own Opacity to 1.0, so through this
        /// path the watermark is dimmed by WatermarkContentOpacity alone rather than by both values
        /// multiplied together.
        /// </summary>
        private void SetAnnotationWatermarkContentOpacity(Annotations.TextAnnotation annotation, double opacity)
        {
            if (annotation == null || annotation.IsDeleted)
                return;
            if (!(annotation.GetVisualAdorner?.GetControl is Annotations.AbstractAnnotationControl control))
                return;
            control.WatermarkContentOpacity = opacity;
            control.Opacity = 1.0;
        }

        private void ApplyWatermarkFillColor()
        {
            Brush fill = ParseWatermarkFillBrush();
            SetAnnotationBackground(_watermarkAnnotation, fill);
            SetAnnotationBackground(_logoWatermarkAnnotation, fill);
        }

        /// <summary>
        /// The percentage is scaled to a 0..1 factor, so 40 gives 0.4; because coercion keeps the
        /// percentage at 10 or more, the factor here is never below 0.1.
        /// </summary>
        private void ApplyWatermarkOpacity()
        {
            double opacity = WatermarkOpacity / 100.0;
            SetAnnotationWatermarkContentOpacity(_watermarkAnnotation, opacity);
            SetAnnotationWatermarkContentOpacity(_logoWatermarkAnnotation, opacity);
        }

        /// <summary>
        /// Unlike fill and opacity, the shadow needs a TextAnnotationControl, so other control
        /// types are skipped; UpdateWatermarkShadowEffect is called after the opacity is stored so
        /// that the effect is rebuilt from the new value.
        /// </summary>
        private void SetAnnotationWatermarkShadow(Annotations.TextAnnotation annotation)
        {
            if (annotation == null || annotation.IsDeleted)
                return;
            if (!(annotation.GetVisualAdorner?.GetControl is TextAnnotationControl control))
                return;
            control.WatermarkShadowOpacity = WatermarkShadowLevelToOpacity(WatermarkShadow);
            control.UpdateWatermarkShadowEffect();
        }

        private void ApplyWatermarkShadow()
        {
            SetAnnotationWatermarkShadow(_watermarkAnnotation);
            SetAnnotationWatermarkShadow(_logoWatermarkAnnotation);
        }

        /// <summary>True when a free user is seeing this watermark and it cannot be disabled.</summary>
        private bool IsForcedWatermark(Annotations.AbstractAnnotation ann)
        {
            // All of the checks must hold: the auto-add flag, a free user, a non-null annotation,
            // and a reference match against one of the two tracked watermark annotations.
            return AutoAddWatermarkForFreeUsers &&
                   UserData.IsFreeUser() &&
                   ann != null &&
                   (ann == (_watermarkAnnotation ?? null) || ann == (_logoWatermarkAnnotation ?? null));
        }

        /// <summary>
        /// The same user and flag test as IsForcedWatermark but without an annotation, used to skip
        /// toggle syncing whenever the forced watermark applies.
        /// </summary>
        private bool IsForcedWatermarkActive =>
            AutoAddWatermarkForFreeUsers && UserData.IsFreeUser();

        private static bool IsDedicatedWatermarkControl(AbstractAnnotationControl control)
        {
            // Pattern matching returns false for null and for any control that is not a
            // TextAnnotationControl.
            return control is TextAnnotationControl tac && (tac.IsWatermarkText || tac.IsLogoWatermark);
        }

        /// <summary>
        /// Reference identity with the tracked watermark fields is tried first; failing that, the
        /// annotation still counts when its adorner control carries the watermark text or logo
        /// flag.
        /// </summary>
        private bool IsDedicatedWatermarkAnnotation(AbstractAnnotation annotation)
        {
            if (annotation == null) return false;
            if (annotation == (_watermarkAnnotation ?? null) || annotation == (_logoWatermarkAnnotation ?? null))
                return true;
            return IsDedicatedWatermarkControl(annotation.GetVisualAdorner?.GetControl as Annotations.AbstractAnnotationControl);
        }

        /// <summary>
        /// Mirrors the visibility of a tracked watermark into chkWatermarkPopup, stopping early
        /// when the watermark is forced, when the annotation is not one of the two tracked ones,
        /// when the checkbox does not exist, or when the checkbox already matches; for example, a
        /// visible watermark with an unchecked box sets the box to checked.
        /// </summary>
        private void SyncWatermarkToggleIfNeeded(AbstractAnnotation annotation)
        {
            if (IsForcedWatermarkActive)
                return;
            if (annotation == null)
                return;
            if (annotation != (_watermarkAnnotation ?? null) && annotation != (_logoWatermarkAnnotation ?? null))
                return;

            bool wasOn = !annotation.IsHidden();
            if (chkWatermarkPopup == null)
                return;
            if (chkWatermarkPopup.IsChecked == wasOn)
                return;

            _suppressWatermarkToggle = true;
            try
            {
                chkWatermarkPopup.IsChecked = wasOn;
            }
            finally
            {
                _suppressWatermarkToggle = false;
            }
        }

        private void ShowWatermarkUpgradePopup()
        {
            // Sends a UIShowConfirmationWindow message through the shared MessageManager, carrying
            // the UnsupportedWatermarkCustomization notification name.
            MessageManager.Shared.SendMessage(new JSMessage(
                JSMessageNames.UIShowConfirmationWindow,
                JSNotifyMessageNames.UnsupportedWatermarkCustomization));
        }

        public WatermarkMode WatermarkMode
        {
            get { return (WatermarkMode)GetValue(WatermarkModeProperty); }
            set { SetValue(WatermarkModeProperty, value); }
        }

        public bool WatermarkCustomizationLocked
        {
            get { return (bool)GetValue(WatermarkCustomizationLockedProperty); }
            set { SetValue(WatermarkCustomizationLockedProperty, value); }
        }

        public string SelectedLogoPath
        {
            get { return (string)GetValue(SelectedLogoPathProperty); }
            set { SetValue(SelectedLogoPathProperty, value); }
        }

        // -------------------- End Watermark --------------------

        public double BackgroundPadding
        {
            get { return (double)GetValue(BackgroundPaddingProperty); }
            set { SetValue(BackgroundPaddingProperty, value); }
        }

        public Thickness BackgroundPaddingFinal
        {
            get { return (Thickness)GetValue(BackgroundPaddingFinalProperty); }
            set { SetValue(BackgroundPaddingFinalProperty, value); }
        }

        public double BackgroundShadow
        {
            get { return (double)GetValue(BackgroundShadowProperty); }
            set { SetValue(BackgroundShadowProperty, value); }
        }

        public double BackgroundInset
        {
            get { return (double)GetValue(BackgroundInsetProperty); }
            // Stores the inset first, then calls ConvertBackgroundPaddingFinal(-1) so
            // BackgroundPaddingFinal is recomputed from the new value; BackgroundRadius and
            // BackgroundAlignment follow the same order.
            set { SetValue(BackgroundInsetProperty, value); ConvertBackgroundPaddingFinal(-1); }
        }

        public double BackgroundRadius
        {
            get { return (double)GetValue(BackgroundRadiusProperty); }
            set { SetValue(BackgroundRadiusProperty, value); ConvertBackgroundPaddingFinal(-1); }
        }

        public CornerRadius BackgroundRadius2
        {
            get { return (CornerRadius)GetValue(BackgroundRadius2Property); }
            set { SetValue(BackgroundRadius2Property, value); }
        }

        public System.Windows.Media.VisualBrush BackgroundVB
        {
            get { return (System.Windows.Media.VisualBrush)GetValue(BackgroundVBProperty); }
            set { SetValue(BackgroundVBProperty, value); }
        }

        public string BackgroundImage
        {
            get { return (string)GetValue(BackgroundImageProperty); }
            set { SetValue(BackgroundImageProperty, value); }
        }

        public string BackgroundColor
        {
            get { return (string)GetValue(BackgroundColorProperty); }
            set { SetValue(BackgroundColorProperty, value); }
        }

        public string BackgroundAlignment
        {
            get { return (string)GetValue(BackgroundAlignmentProperty); }
            set { SetValue(BackgroundAlignmentProperty, value); ConvertBackgroundPaddingFinal(-1); }
        }

        private bool _IsAutoBalanced { get; set; } = false;

        /// <summary>
        /// Writes both the private copy and the dependency property, swaps the displayed image with
        /// SwitchImageSource(false) only after BGPanelLoaded is true, and recomputes the final
        /// padding in every case.
        /// </summary>
        public bool IsAutoBalanced
        {
            get { return (bool)GetValue(IsAutoBalancedProperty); }
            set
            {
                _IsAutoBalanced = value;
                SetValue(IsAutoBalancedProperty, value);
                if (BGPanelLoaded)
                {
                    SwitchImageSource(false);
                }
                ConvertBackgroundPaddingFinal(-1);
            }
        }

        public string SelectedAnnotation
        {
            get { return (string)GetValue(SelectedAnnotationProperty); }
            set { SetValue(SelectedAnnotationProperty, value); }
        }

        /// <summary>
        /// Records a TextResized entry holding the old and new font size, size and location; when
        /// the control is watermark text, it also stores the ending font size in
        /// WatermarkTextFontSize on the control.
        /// </summary>
        public void AnnotationFontUpdated(Annotations.AbstractAnnotationControl annotation, Point startingLocation, Size startingSize, Point endingLocation, Size endingSize, double startingFontSize, double endingFontSize)
        {
            ClearRemovedStack();
            this.annotationActions.Add(new Annotations.AnnotationAction() { Action = Annotations.AnnotationActions.TextResized, Annotation = annotation.getAbstractAnnotation(), OldFontSize = startingFontSize, NewFontSize = endingFontSize, OldSize = startingSize, NewSize = endingSize, OldLocation = startingLocation, NewLocation = endingLocation });
            this.annotationActionsCounter++;
            if (annotation is TextAnnotationControl tAnn && tAnn.IsWatermarkText)
                tAnn.WatermarkTextFontSize = endingFontSize;
        }

        /// <summary>
        /// Records a Resize entry with the old and new size and location.
        /// </summary>
        public void AnnotationResized(Annotations.AbstractAnnotationControl annotation, Point startingLocation, Size startingSize, Point endingLocation, Size endingSize)
        {
            ClearRemovedStack();
            this.annotationActions.Add(new Annotations.AnnotationAction() { Action = Annotations.AnnotationActions.Resize, Annotation = annotation.getAbstractAnnotation(), OldSize = startingSize, NewSize = endingSize, OldLocation = startingLocation, NewLocation = endingLocation });
            this.annotationActionsCounter++;
        }


        /// <summary>
        /// Records a Rotate entry that also carries the start and end line points as well as the
        /// size and location.
        /// </summary>
        public void AnnotationRotated(Annotations.AbstractAnnotationControl annotation, Point startingLocation, Size startingSize, Point endingLocation, Size endingSize, ShapePosition startingLinePoints, ShapePosition endingLinePoints)
        {
            ClearRemovedStack();
            Annotations.AnnotationAction action = new Annotations.AnnotationAction() { Action = Annotations.AnnotationActions.Rotate, Annotation = annotation.getAbstractAnnotation(), OldSize = startingSize, NewSize = endingSize, OldLocation = startingLocation, NewLocation = endingLocation, OldLinePoints = startingLinePoints, NewLinePoints = endingLinePoints };
            this.annotationActions.Add(action);
            this.annotationActionsCounter++;
        }


        /// <summary>
        /// Records a TextChanged entry holding the text before and after the edit.
        /// </summary>
        public void AnnotationTextChanged(Annotations.AbstractAnnotationControl annotation, string oldText, string newText)
        {
            ClearRemovedStack();
            this.annotationActions.Add(new Annotations.AnnotationAction() { Action = Annotations.AnnotationActions.TextChanged, Annotation = annotation.getAbstractAnnotation(), OldText = oldText, NewText = newText });
            this.annotationActionsCounter++;
        }

        public bool Downloading
        {
            get { return (bool)GetValue(DownloadingProperty); }
            set { SetValue(DownloadingProperty, value); }
        }

        public int InitialScreenId { get; set; }

        public bool IsNewImage
        {
            get { return (bool)GetValue(IsNewImageProperty); }
            // BrintToTop runs on every assignment, after the value is stored, whether the value is
            // true or false.
            set { SetValue(IsNewImageProperty, value); BrintToTop(); }
        }

        public JSItem ItemDetails { get; set; }

        private string _file { get; set; }

        private string _fileName { get; set; }

        /// <summary>
        /// The setter resets state in a fixed order: it derives the display name, or "" for null or
        /// empty input, clears the auto-balance flag, both images, redaction, OCR data and
        /// redaction rectangles, and calls LoadFileToAnnotate last so loading starts with no state
        /// left from the previous file.
        /// </summary>
        public string FileToAnnotate
        {
            get { return _file; }
            set
            {
                _file = value;
                if (value != null && value != String.Empty)
                    FileNameToAnnotate = FileManager.getFileFolderName(value);
                else
                    FileNameToAnnotate = "";
                _AutoBalancedImageGenerated = false;
                OriginalImageAutoBalanced = OriginalImage = null;
                RedactEnabled = false;
                OCRInfo = OCRInfoBalanced = null;
                ClearRedactRects(false);
                LoadFileToAnnotate();
            }
        }

        public string OriginalFileToAnnotate { get; set; }

        public string FileNameToAnnotate
        {
            get { return _fileName; }
            // Raises PropertyChanged by hand because this value lives in a plain field, not in a
            // dependency property.
            set { _fileName = value; NotifyPropertyChanged("FileNameToAnnotate"); }
        }

        #region var

        private bool isDragging = false;
        private Point offset;
        private Point dragStartOffset;
        private Point lastImagePoisiton;

        /// <summary>
        /// Turning crop mode on shows the crop toolbar, hides the highlight layer and every visible
        /// annotation, removes the InsetGrid opacity mask, saves and then clears the background
        /// options, and auto-fits the image; turning it off reverses these steps. The dependency
        /// property is stored only after all of these side effects.
        /// </summary>
        public bool CropMode
        {
            get { return (bool)GetValue(CropModeProperty); }
            set
            {
                if (value == false)
                {
                    CropToolbar.Visibility = System.Windows.Visibility.Collapsed;
                    this.MainToolbar.Visibility = System.Windows.Visibility.Visible;
                    this.playHintCloseAnimation = false;
                    hintContainer.Visibility = Visibility.Collapsed;
                    Annotations.AbstractAnnotation HighLightLayer = FindHighlightLayer(true);
                    if (HighLightLayer != null)
                    {
                        // Only the highlight layer's adorner visibility is changed here, and only
                        // when FindHighlightLayer(true) finds a layer.
                        HighLightLayer.GetVisualAdorner.Visibility = System.Windows.Visibility.Visible;
                    }
                    foreach (Annotations.AbstractAnnotation ann in annotations)
                    {
                        // A temporary unhide: annotations hidden before crop mode began stay hidden.
                        ann.UnHide(true);
                    }
                    RestoreBackgroundOptions();
                }
                else
                {
                    CropToolbar.Visibility = System.Windows.Visibility.Visible;
                    MainToolbar.Visibility = System.Windows.Visibility.Collapsed;
                    Annotations.AbstractAnnotation HighLightLayer = FindHighlightLayer(true);
                    if (HighLightLayer != null)
                    {
                        HighLightLayer.GetVisualAdorner.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    foreach (Annotations.AbstractAnnotation ann in annotations)
                    {
                        // Annotations that are already hidden are not passed to Hide(true).
                        if (!ann.IsHidden())
                            ann.Hide(true);
                    }
                    InsetGrid.OpacityMask = null;
                    // The background options are saved before ClearBackground and the collapse of
                    // the options column, so that RestoreBackgroundOptions on leaving crop mode
                    // gets the settings as they were before.
                    PreserveBackgroundOptions();
                    ClearBackground(false);
                    BackgroundOptions = false;
                    // The image is refitted after the background is cleared and the options column
                    // is collapsed, so the fit uses the space freed by those two steps.
                    AutoFitImage(true);
                }
                SetValue(CropModeProperty, value);
            }
        }

        public bool CropInitialized
        {
            get { return (bool)GetValue(CropInitializedProperty); }
            set { SetValue(CropInitializedProperty, value); }
        }

        public bool CropAreaResized
        {
            get { return (bool)GetValue(CropAreaResizedProperty); }
            set { SetValue(CropAreaResizedProperty, value); }
        }

        public double MaskX
        {
            get { return (double)GetValue(MaskXProperty); }
            set { SetValue(MaskXProperty, value); }
        }

        private Annotations.DrawCanvasAdorner drawCanvasAdorner;
        private AdornerLayer _adornerLayer;
        public ShapeType activeShapeType;
        public ArrowShapeType activeSubShapeType;

        private bool playHintCloseAnimation = false;

        /// <summary>
        /// Separate OCR results for the plain and auto-balanced images; the FileToAnnotate setter
        /// clears the balanced list when a new file is set.
        /// </summary>
        private List<OCRInfo> OCRInfoNormal;
        private List<OCRInfo> OCRInfoBalanced;

        private Shape[] highlightLayerShape = null;
        private Path highlightPath = null;
        private Path highlightPathGrey = null;
        private System.Drawing.Bitmap PixelatedImage = null;
        private System.Drawing.Bitmap GBlurImage = null;
        private bool dragAction = false, resizeAction = false;
        Point LastPoint = new Point();
        /// <summary>
        /// This member is used to cache the initial position of the mouse
        /// when a drag/resize operation is started
        /// </summary>
        private Point _startPos;

        /// <summary>
        /// This member holds the type of operation performed by the
        /// mouse, when sizing or dragging
        /// </summary>
        private HitType currentHitType;

        #endregion

        #region Cropping

        #region Event Handlers

        private System.Windows.Point GrabStart;

        private bool GrabMode;

        private bool TempBackgroundOptions, ChangeVisualBrush = false;

        #endregion

        #endregion
    }
}
