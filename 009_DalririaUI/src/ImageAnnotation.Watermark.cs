using Dalriria.Core.Helpers;
using Dalriria.UI.Annotations;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dalriria.UI
{
    /// <summary>
    /// The watermark: a text or a logo annotation kept at the bottom right of the picture, above
    /// the other annotations, with its opacity, shadow and fill. On the free plan it is added by
    /// itself and cannot be changed or removed.
    /// </summary>
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        private const string DefaultWatermarkText = "Captured with Dalriria";

        /// <summary>
        /// Free users' pictures always carry the Dalriria logo watermark.
        /// </summary>
        private bool AutoAddWatermarkForFreeUsers { get; } = true;

        /// <summary>
        /// The fills offered beside "none" and the custom colour.
        /// </summary>
        private static readonly string[] PresetWatermarkFillColors = { "#FFFFFFFF", "#FF000000", "#FFFFD60A" };

        /// <summary>
        /// The rectangle of the whole picture (background included) on the draw canvas.
        /// </summary>
        private Rect WatermarkArea()
        {
            if (controlImage == null || controlImage.ActualWidth <= 0)
                return new Rect(0, 0, imageElement.ActualWidth, imageElement.ActualHeight);
            return controlImage.TransformToAncestor(controlToSetOverTheDrawCanvas).TransformBounds(new Rect(0, 0, controlImage.ActualWidth, controlImage.ActualHeight));
        }

        /// <summary>
        /// Where a new watermark goes before its size is known; RepositionWatermarkToBottomRight
        /// then puts it into the corner.
        /// </summary>
        private Point GetWatermarkInitialLocation()
        {
            var area = WatermarkArea();
            return new Point(Math.Max(area.Left, area.Right - WatermarkMargin - 160), Math.Max(area.Top, area.Bottom - WatermarkMargin - 40));
        }

        /// <summary>
        /// Puts the shown watermarks WatermarkMargin away from the picture's bottom right corner.
        /// </summary>
        private void RepositionWatermarkToBottomRight()
        {
            var area = WatermarkArea();
            foreach (var annotation in new[] { _watermarkAnnotation, _logoWatermarkAnnotation })
            {
                var control = annotation?.GetVisualAdorner?.GetControl;
                if (control == null || annotation.IsDeleted || annotation.IsHidden())
                    continue;
                control.UpdateLayout();
                double width = control.ActualWidth > 0 ? control.ActualWidth : control.DesiredSize.Width;
                double height = control.ActualHeight > 0 ? control.ActualHeight : control.DesiredSize.Height;
                annotation.UpdateLocation(new Point(Math.Max(area.Left, area.Right - WatermarkMargin - width), Math.Max(area.Top, area.Bottom - WatermarkMargin - height)));
            }
        }

        /// <summary>
        /// A logo watermark (its text is the logo's path) with the watermark's fill and opacity,
        /// outside the undo history.
        /// </summary>
        private TextAnnotation AddWatermarkLogoAnnotation(Point location, string logoPath)
        {
            var annotation = TextAnnotation.Create(this, controlToSetOverTheDrawCanvas, imageElement, location, TextShapeType.LogoWatermark, new EventHandler(DeleteAnnotation));
            annotation.Text = logoPath;
            AddAnnotation(annotation, false, true);
            SetAnnotationBackground(annotation, ParseWatermarkFillBrush());
            SetAnnotationWatermarkContentOpacity(annotation, WatermarkOpacity / 100.0);
            return annotation;
        }

        /// <summary>
        /// A text watermark, sized to the picture, outside the undo history.
        /// </summary>
        private TextAnnotation AddWatermarkTextAnnotation(Point location, string text)
        {
            var annotation = TextAnnotation.Create(this, controlToSetOverTheDrawCanvas, imageElement, location, TextShapeType.watermark, new EventHandler(DeleteAnnotation));
            annotation.Text = text;
            AddAnnotation(annotation, false, true);
            if (annotation.GetVisualAdorner.GetControl is TextAnnotationControl control)
            {
                control.IsWatermarkText = true;
                control.IsInEditMode = false;
                control.CurrentTextColor = Brushes.Black;
                control.CurrentFontSize = control.WatermarkTextFontSize = Math.Max(WatermarkTextFontSizeMin,
                    Math.Min(WatermarkTextFontSizeMax, WatermarkArea().Width / WatermarkTextFontSizeFactor));
            }
            SetControlZIndex(annotation, WatermarkZIndex);
            SetAnnotationBackground(annotation, ParseWatermarkFillBrush());
            SetAnnotationWatermarkContentOpacity(annotation, WatermarkOpacity / 100.0);
            return annotation;
        }

        /// <summary>
        /// Sizes the logo to the picture: its width about a tenth of the picture's
        /// (LogoWatermarkSizeFactor), its height kept between LogoWatermarkMinPercent and
        /// LogoWatermarkMaxPercent of the picture's height.
        /// </summary>
        private void ApplyScaledLogoWatermarkSize(TextAnnotation annotation)
        {
            if (annotation == null || annotation.IsDeleted || !(annotation.GetVisualAdorner?.GetControl is AbstractAnnotationControl control))
                return;
            var area = WatermarkArea();
            double aspect = 4;
            var logo = IsPackUriLogo(annotation.Text) ? null : JSBitmapHelper.BitmapFromPath(annotation.Text) as BitmapSource;
            if (logo != null && logo.PixelHeight > 0)
                aspect = (double)logo.PixelWidth / logo.PixelHeight;
            double height = area.Width / LogoWatermarkSizeFactor / aspect;
            control.CurrentFontSize = Math.Max(area.Height * LogoWatermarkMinPercent, Math.Min(area.Height * LogoWatermarkMaxPercent, height));
        }

        /// <summary>
        /// Shows the watermark of the current mode (made when there is none) and hides the other,
        /// or hides both; the popup's check box follows.
        /// </summary>
        private void ShowWatermark(bool visible)
        {
            WatermarkVisible = visible;
            bool logo = WatermarkMode == WatermarkMode.Logo;
            var shown = logo ? _logoWatermarkAnnotation : _watermarkAnnotation;
            var other = logo ? _watermarkAnnotation : _logoWatermarkAnnotation;
            other?.Hide();
            if (!visible)
            {
                shown?.Hide();
            }
            else if (shown != null && !shown.IsDeleted)
            {
                shown.UnHide();
                if (!logo)
                    shown.Text = WatermarkText;
            }
            else if (logo)
            {
                _logoWatermarkAnnotation = AddWatermarkLogoAnnotation(GetWatermarkInitialLocation(), string.IsNullOrEmpty(SelectedLogoPath) ? DefaultDalririaLogo : SelectedLogoPath);
                Dispatcher.BeginInvoke(new Action(() => ApplyScaledLogoWatermarkSize(_logoWatermarkAnnotation)), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            else
            {
                _watermarkAnnotation = AddWatermarkTextAnnotation(GetWatermarkInitialLocation(), string.IsNullOrEmpty(WatermarkText) ? DefaultWatermarkText : WatermarkText);
            }
            ApplyWatermarkShadow();
            _watermarkManuallyMoved = false;
            Dispatcher.BeginInvoke(new Action(RepositionWatermarkToBottomRight), System.Windows.Threading.DispatcherPriority.ContextIdle);

            _suppressWatermarkToggle = true;
            try
            {
                chkWatermarkPopup.IsChecked = visible;
            }
            finally
            {
                _suppressWatermarkToggle = false;
            }
        }

        private void chkWatermark_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressWatermarkToggle)
                return;
            bool visible = chkWatermarkPopup.IsChecked == true;
            if (IsForcedWatermarkActive && !visible)
            {
                ShowWatermarkUpgradePopup();
                _suppressWatermarkToggle = true;
                chkWatermarkPopup.IsChecked = true;
                _suppressWatermarkToggle = false;
                return;
            }
            ShowWatermark(visible);
            PresetModified(true);
        }

        /// <summary>
        /// The logo and text tabs name their WatermarkMode in their Tag.
        /// </summary>
        private void WatermarkTab_Click(object sender, RoutedEventArgs e)
        {
            if (IsForcedWatermarkActive)
            {
                ShowWatermarkUpgradePopup();
                return;
            }
            if (!Enum.TryParse((sender as FrameworkElement)?.Tag?.ToString(), out WatermarkMode mode) || mode == WatermarkMode)
                return;
            WatermarkMode = mode;
            LogoSelectionAreaPopup.Visibility = mode == WatermarkMode.Logo ? Visibility.Visible : Visibility.Collapsed;
            if (WatermarkVisible)
                ShowWatermark(true);
            PresetModified(true);
        }

        /// <summary>
        /// The text box holds WatermarkText (bound); the text watermark follows it as it is typed.
        /// </summary>
        private void txtWatermark_TextChanged(object sender, TextChangedEventArgs e)
        {
            txtWatermarkPlaceholderPopup.Visibility = txtWatermarkPopup.Text == "" ? Visibility.Visible : Visibility.Collapsed;
            if (_watermarkAnnotation != null && !_watermarkAnnotation.IsDeleted && txtWatermarkPopup.Text != "")
                _watermarkAnnotation.Text = txtWatermarkPopup.Text;
        }

        private void txtWatermark_LostFocus(object sender, RoutedEventArgs e)
        {
            if (WatermarkText == "")
                WatermarkText = DefaultWatermarkText;
            if (!_watermarkManuallyMoved)
                Dispatcher.BeginInvoke(new Action(RepositionWatermarkToBottomRight), System.Windows.Threading.DispatcherPriority.ContextIdle);
            PresetModified(true);
        }

        /// <summary>
        /// The opacity slider is bound to WatermarkOpacity; its bubble shows the value while it is
        /// dragged.
        /// </summary>
        private void WatermarkOpacitySlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowSliderValue(WatermarkOpacitySliderValue, TextOpacitySliderPopup.Value);
        }

        private void WatermarkOpacitySlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            WatermarkOpacitySliderValue.Visibility = Visibility.Collapsed;
            PresetModified(true);
        }

        /// <summary>
        /// The shadow slider is bound to WatermarkShadow (0 to 3).
        /// </summary>
        private void WatermarkShadowSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (WatermarkShadowSliderValue.Visibility == Visibility.Visible)
                ShowSliderValue(WatermarkShadowSliderValue, e.NewValue);
        }

        private void WatermarkShadowSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowSliderValue(WatermarkShadowSliderValue, TextShadowSliderPopup.Value);
        }

        private void WatermarkShadowSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            WatermarkShadowSliderValue.Visibility = Visibility.Collapsed;
            PresetModified(true);
        }
    }
}
