/*
 * Registers the window's dependency properties, each under the same name string as its wrapper, so
 * bindings and the code behind reach the same value. Most only carry a type and a default. Four
 * have callbacks: the watermark's fill, opacity (also coerced) and shadow, and crop mode, whose
 * change runs AdjustCropMask. The background values here are what GetNewPreset copies into a
 * preset and RestoreBackgroundOptions writes back after cropping.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Dalriria.UI
{
    /// <summary>
    /// The dependency properties behind ImageAnnotation's wrappers.
    /// </summary>
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        public static readonly DependencyProperty UndoAvailableProperty = DependencyProperty.Register("UndoAvailable", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        public static readonly DependencyProperty RedoAvailableProperty = DependencyProperty.Register("RedoAvailable", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        public static readonly DependencyProperty CurrentZoomPropety = DependencyProperty.Register("CurrentZoom", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(100.0));

        /// <summary>
        /// The default brush is one instance shared by every window that has not set its own
        /// colour.
        /// </summary>
        public static readonly DependencyProperty CurrentColorPropety = DependencyProperty.Register("CurrentColor", typeof(Brush),
            typeof(ImageAnnotation), new PropertyMetadata(Brushes.Red));

        public static readonly DependencyProperty CurrentTextSizePropety = DependencyProperty.Register("CurrentTextSize", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(24.0));

        public static readonly DependencyProperty CurrentTextStylePropety = DependencyProperty.Register("CurrentTextStyle", typeof(string),
            typeof(ImageAnnotation), new PropertyMetadata("standard"));

        /// <summary>
        /// The stroke thickness is kept as a string, so its default is the text "3" and not a
        /// number.
        /// </summary>
        public static readonly DependencyProperty CurrentStrokeThicknessPropety = DependencyProperty.Register("CurrentStrokeThickness", typeof(string),
            typeof(ImageAnnotation), new PropertyMetadata("3"));

        public static readonly DependencyProperty CurrentArrowStylePropety = DependencyProperty.Register("CurrentArrowStyle", typeof(string),
            typeof(ImageAnnotation), new PropertyMetadata("standard"));

        public static readonly DependencyProperty CurrentBlurStylePropety = DependencyProperty.Register("CurrentBlurStyle", typeof(string),
            typeof(ImageAnnotation), new PropertyMetadata("pixelate"));

        /// <summary>
        /// PreserveBackgroundOptions copies this flag to TempBackgroundOptions, and
        /// RestoreBackgroundOptions writes it back only after the settings are restored.
        /// </summary>
        public static readonly DependencyProperty BackgroundOptionsProperty = DependencyProperty.Register("BackgroundOptions", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        public static readonly DependencyProperty RedactEnabledProperty = DependencyProperty.Register("RedactEnabled", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        public static readonly DependencyProperty RedactionAvailableProperty = DependencyProperty.Register("RedactionAvailable", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        public static readonly DependencyProperty OCRInfoCountProperty = DependencyProperty.Register("OCRInfoCount", typeof(int),
            typeof(ImageAnnotation), new PropertyMetadata(0));

        /// <summary>
        /// With a null default, code reading this dictionary must allow for none being set.
        /// </summary>
        public static readonly DependencyProperty OCRInfoCountDictionaryProperty = DependencyProperty.Register("OCRInfoCountDictionary", typeof(Dictionary<string, int>),
            typeof(ImageAnnotation), new PropertyMetadata(null));

        /// <summary>
        /// ShowWatermark sets this before it shows or hides an annotation. GetNewPreset saves it as
        /// the preset's Watermark, and choosing a preset shows the watermark again from it unless
        /// the forced watermark is active.
        /// </summary>
        public static readonly DependencyProperty WatermarkVisibleProperty = DependencyProperty.Register("WatermarkVisible", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        /// <summary>
        /// An empty text makes ShowWatermark create the text watermark with DefaultWatermarkText,
        /// and the text box puts that default back when it loses focus empty.
        /// </summary>
        public static readonly DependencyProperty WatermarkTextProperty = DependencyProperty.Register("WatermarkText", typeof(string),
            typeof(ImageAnnotation), new PropertyMetadata(""));

        /// <summary>
        /// Besides "none", the offered fills are PresetWatermarkFillColors and a custom colour. New
        /// watermarks take their background from ParseWatermarkFillBrush.
        /// </summary>
        public static readonly DependencyProperty WatermarkFillColorProperty = DependencyProperty.Register("WatermarkFillColor", typeof(string),
            typeof(ImageAnnotation), new PropertyMetadata("none", OnWatermarkFillColorChanged));

        /// <summary>
        /// The value is on a 0 to 100 scale that watermarks receive divided by 100. The default 100
        /// gives 1.0, and 50 would give 0.5.
        /// </summary>
        public static readonly DependencyProperty WatermarkOpacityProperty = DependencyProperty.Register("WatermarkOpacity", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(100.0, OnWatermarkOpacityChanged, CoerceWatermarkOpacity));

        public static readonly DependencyProperty WatermarkShadowProperty = DependencyProperty.Register("WatermarkShadow", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(0.0, OnWatermarkShadowChanged));

        /// <summary>
        /// With the default Text mode, ShowWatermark shows the text watermark and hides the logo.
        /// </summary>
        public static readonly DependencyProperty WatermarkModeProperty = DependencyProperty.Register("WatermarkMode", typeof(WatermarkMode),
            typeof(ImageAnnotation), new PropertyMetadata(WatermarkMode.Text));

        public static readonly DependencyProperty WatermarkCustomizationLockedProperty = DependencyProperty.Register("WatermarkCustomizationLocked", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        /// <summary>
        /// While this is empty, ShowWatermark makes the logo watermark from DefaultDalririaLogo.
        /// </summary>
        public static readonly DependencyProperty SelectedLogoPathProperty = DependencyProperty.Register("SelectedLogoPath", typeof(string),
            typeof(ImageAnnotation), new PropertyMetadata(""));

        /// <summary>
        /// GetNewPreset rounds this to a whole number with Math.Round, which rounds halves to even:
        /// 12.5 is saved as 12 and 13.5 as 14. The restored value is then that whole number.
        /// </summary>
        public static readonly DependencyProperty BackgroundPaddingProperty = DependencyProperty.Register("BackgroundPadding", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(0.0));

        public static readonly DependencyProperty BackgroundPaddingFinalProperty = DependencyProperty.Register("BackgroundPaddingFinal", typeof(Thickness),
            typeof(ImageAnnotation), new PropertyMetadata(new Thickness()));

        /// <summary>
        /// Saved rounded, as the padding is, into the preset's Shadow.
        /// </summary>
        public static readonly DependencyProperty BackgroundShadowProperty = DependencyProperty.Register("BackgroundShadow", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(0.0));

        /// <summary>
        /// Saved rounded into the preset's Inset.
        /// </summary>
        public static readonly DependencyProperty BackgroundInsetProperty = DependencyProperty.Register("BackgroundInset", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(0.0));

        /// <summary>
        /// Saved rounded into the preset's CornerRadius.
        /// </summary>
        public static readonly DependencyProperty BackgroundRadiusProperty = DependencyProperty.Register("BackgroundRadius", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(0.0));

        public static readonly DependencyProperty BackgroundRadius2Property = DependencyProperty.Register("BackgroundRadius2", typeof(CornerRadius),
            typeof(ImageAnnotation), new PropertyMetadata(new CornerRadius()));

        public static readonly DependencyProperty BackgroundVBProperty = DependencyProperty.Register("BackgroundVB", typeof(VisualBrush),
            typeof(ImageAnnotation), new PropertyMetadata(null));

        /// <summary>
        /// GetNewPreset stores null as an empty string, and on restore a non-empty image is applied
        /// in preference to the colour.
        /// </summary>
        public static readonly DependencyProperty BackgroundImageProperty = DependencyProperty.Register("BackgroundImage", typeof(string),
            typeof(ImageAnnotation), new PropertyMetadata(""));

        /// <summary>
        /// The colour is applied on restore only when the image is empty. When both are empty,
        /// neither setter is called.
        /// </summary>
        public static readonly DependencyProperty BackgroundColorProperty = DependencyProperty.Register("BackgroundColor", typeof(string),
            typeof(ImageAnnotation), new PropertyMetadata(""));

        /// <summary>
        /// Saved and restored as the preset's Alignment string unchanged.
        /// </summary>
        public static readonly DependencyProperty BackgroundAlignmentProperty = DependencyProperty.Register("BackgroundAlignment", typeof(string),
            typeof(ImageAnnotation), new PropertyMetadata("mid_center"));

        /// <summary>
        /// Saved as the preset's AutoBalance and set back before the ratio when settings are
        /// restored.
        /// </summary>
        public static readonly DependencyProperty IsAutoBalancedProperty = DependencyProperty.Register("IsAutoBalanced", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        /// <summary>
        /// Choosing "None" in the preset list clears this, since no named preset is then being
        /// edited.
        /// </summary>
        public static readonly DependencyProperty IsPresetModifiedProperty = DependencyProperty.Register("IsPresetModified", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        /// <summary>
        /// The default tool name is the string "Arrow".
        /// </summary>
        public static readonly DependencyProperty SelectedAnnotationProperty = DependencyProperty.Register("SelectedAnnotation", typeof(string),
            typeof(ImageAnnotation), new PropertyMetadata("Arrow"));

        public static readonly DependencyProperty DownloadingProperty = DependencyProperty.Register("Downloading", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        public static readonly DependencyProperty IsNewImageProperty = DependencyProperty.Register("IsNewImage", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        /// <summary>
        /// The crop shade and its handles follow every change of crop mode.
        /// </summary>
        public static readonly DependencyProperty CropModeProperty = DependencyProperty.Register("CropMode", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false, (d, e) => ((ImageAnnotation)d).AdjustCropMask()));

        /// <summary>
        /// Defaults to false, so a new window starts with cropping not yet set up.
        /// </summary>
        public static readonly DependencyProperty CropInitializedProperty = DependencyProperty.Register("CropInitialized", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        public static readonly DependencyProperty CropAreaResizedProperty = DependencyProperty.Register("CropAreaResized", typeof(bool),
            typeof(ImageAnnotation), new PropertyMetadata(false));

        /// <summary>
        /// The mask's X, Y, width and height all start at zero until crop mode sets them.
        /// </summary>
        public static readonly DependencyProperty MaskXProperty = DependencyProperty.Register("MaskX", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaskYProperty = DependencyProperty.Register("MaskY", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaskWidthProperty = DependencyProperty.Register("MaskWidth", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaskHeightProperty = DependencyProperty.Register("MaskHeight", typeof(double),
            typeof(ImageAnnotation), new PropertyMetadata(0.0));
    }
}
