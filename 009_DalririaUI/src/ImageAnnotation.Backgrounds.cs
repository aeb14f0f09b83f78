using Dalriria.Core.Helpers;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Dalriria.UI
{
    /// <summary>
    /// The background behind the picture: a cached or custom image ("bg_N", "custom_image_X") or
    /// a colour, with padding, inset, corner radius, shadow, aspect ratio, alignment and the
    /// auto-balanced image; and the picture shown (SwitchImageSource).
    /// </summary>
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        private const string CachedBackgroundPrefix = "bg_";
        private const string CustomBackgroundPrefix = "custom_image_";

        /// <summary>
        /// The plain colours offered beside the background images.
        /// </summary>
        private static readonly string[] BackgroundColors = { "#FFFFFFFF", "#FF1F2937", "#FF2563EB", "#FF7C3AED", "#FFDB2777", "#FFF59E0B", "#FF10B981" };

        private static readonly Brush SelectedAlignmentBrush = Brushes.DodgerBlue;

        /// <summary>
        /// The aspect ratio of the whole picture ("Auto" or "W:H").
        /// </summary>
        private string _ratio = "Auto";

        /// <summary>
        /// While the panel's controls are set from the values, their handlers do nothing.
        /// </summary>
        private bool _syncingBackgroundControls;

        /// <summary>
        /// Set while a preset's values are applied, so the changes do not mark it as edited.
        /// </summary>
        bool PresetLoading { get; set; }

        /// <summary>
        /// Shows the auto-balanced image while IsAutoBalanced (unless the image was cropped), else
        /// the original one. OCR for redaction runs on the shown one in the background, once per
        /// image; when redaction is on, its boxes are drawn again for it.
        /// </summary>
        private void SwitchImageSource(bool newImage = true)
        {
            var source = _IsAutoBalanced && OriginalImageAutoBalanced != null && !HasUsedCrop ? OriginalImageAutoBalanced : OriginalImage;
            if (source == null || imageElement == null)
                return;
            if (imageElement.Source != source)
            {
                imageElement.Source = source;
                if (!newImage)
                    AfterImageChanged();
            }
            bool drawRects = RedactEnabled;
            bool balanced = source == OriginalImageAutoBalanced;
            Task.Run(() => StartOCR(drawRects, balanced));
        }

        /// <summary>
        /// Works out the space around the picture from the padding (padding; -1 keeps
        /// BackgroundPadding), the ratio and the alignment, and lays the background out with it,
        /// its inset, corners and shadow. Without a background the picture has none of these.
        /// </summary>
        private void ConvertBackgroundPaddingFinal(double padding)
        {
            if (padding >= 0)
                BackgroundPadding = padding;
            if (BackgroundContainer == null || imageElement == null)
                return;

            bool hasBackground = BackgroundImage != "" || BackgroundColor != "";
            var source = imageElement.Source as BitmapSource;
            double width = imageElement.ActualWidth > 0 ? imageElement.ActualWidth : source?.Width ?? 0;
            double height = imageElement.ActualHeight > 0 ? imageElement.ActualHeight : source?.Height ?? 0;
            var final = new Thickness();
            if (hasBackground && width > 0 && height > 0)
            {
                double inset = BackgroundInset;
                var size = CalculateFinalPaddedSize(width, height, new AnnotationPreset
                {
                    Padding = (int)Math.Round(BackgroundPadding),
                    Inset = (int)Math.Round(inset),
                    Ratio = _ratio,
                    Alignment = BackgroundAlignment
                });
                // The room the padding and the ratio add, put on the sides the alignment leaves
                // open.
                double extraWidth = size.Width - width - 2 * Math.Round(inset), extraHeight = size.Height - height - 2 * Math.Round(inset);
                string alignment = BackgroundAlignment ?? "mid_center";
                double left = alignment.EndsWith("_left") ? 0 : alignment.EndsWith("_right") ? extraWidth : extraWidth / 2;
                double top = alignment.StartsWith("top_") ? 0 : alignment.StartsWith("bottom_") ? extraHeight : extraHeight / 2;
                final = new Thickness(left, top, extraWidth - left, extraHeight - top);
            }

            BackgroundPaddingFinal = final;
            BackgroundRadius2 = new CornerRadius(hasBackground ? BackgroundRadius : 0);
            BackgroundContainer.Padding = final;
            InsetBorder.Padding = new Thickness(hasBackground ? BackgroundInset : 0);
            InsetBorder.CornerRadius = InsetBorder2.CornerRadius = ShadowBorder.CornerRadius = BackgroundRadius2;
            // InsetBorder2 gives the rounded shape that clips the picture (so it is never left
            // without a fill), and the inset's colour where the picture has none.
            InsetBorder2.Background = InsetBorder.Background ?? Brushes.White;
            InsetGrid.OpacityMask = hasBackground && BackgroundRadius > 0 && !CropMode ? new VisualBrush(InsetBorder2) : null;
            ShadowBorder.Effect = hasBackground && BackgroundShadow > 0
                ? new DropShadowEffect { BlurRadius = BackgroundShadow, ShadowDepth = BackgroundShadow / 4, Direction = 270, Opacity = 0.45, Color = Colors.Black }
                : null;

            _syncingBackgroundControls = true;
            try
            {
                BGPaddingSlider.Value = BackgroundPadding;
                BGInsetSlider.Value = BackgroundInset;
                BGRadiusSlider.Value = BackgroundRadius;
                BGShadowSlider.Value = BackgroundShadow;
                chkAutoBalance.IsChecked = IsAutoBalanced;
                if (cmbRatio.Items.Contains(_ratio))
                    cmbRatio.SelectedItem = _ratio;
                BGPaddingSlider.IsEnabled = BGInsetSlider.IsEnabled = BGRadiusSlider.IsEnabled = BGShadowSlider.IsEnabled = cmbRatio.IsEnabled = alignmentGrid.IsEnabled = chkAutoBalance.IsEnabled = hasBackground;
            }
            finally
            {
                _syncingBackgroundControls = false;
            }
        }

        /// <summary>
        /// Takes the background away (and the padding, inset, corners, shadow and auto-balance
        /// with it). userAction marks the preset as changed.
        /// </summary>
        private void ClearBackground(bool userAction)
        {
            BackgroundImage = "";
            BackgroundColor = "";
            BackgroundContainer.Background = null;
            BackgroundPadding = 0;
            BackgroundShadow = 0;
            BackgroundInset = 0;
            BackgroundRadius = 0;
            if (IsAutoBalanced)
                IsAutoBalanced = false;
            ConvertBackgroundPaddingFinal(-1);
            if (userAction)
                PresetModified(true);
        }

        /// <summary>
        /// Puts a cached ("bg_N") or custom ("custom_image_X") image behind the picture.
        /// </summary>
        private void SetBackgroundImage(string name)
        {
            var image = JSBitmapHelper.BitmapFromPath(GetBackgroundImagePath(name));
            if (image == null)
            {
                JSLog.Log("ImageAnnotation: background image " + name + " is missing", JSLog.LogType.Info, JSLog.LogLevel.General);
                return;
            }
            bool hadBackground = BackgroundImage != "" || BackgroundColor != "";
            BackgroundImage = name;
            BackgroundColor = "";
            BackgroundContainer.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            ShowBackground(hadBackground);
        }

        /// <summary>
        /// Puts a plain colour ("#AARRGGBB") behind the picture.
        /// </summary>
        private void SetBackgroundColor(string color)
        {
            Color value;
            try
            {
                value = (Color)ColorConverter.ConvertFromString(color);
            }
            catch (Exception)
            {
                return;
            }
            bool hadBackground = BackgroundImage != "" || BackgroundColor != "";
            BackgroundColor = color;
            BackgroundImage = "";
            BackgroundContainer.Background = new SolidColorBrush(value);
            ShowBackground(hadBackground);
        }

        /// <summary>
        /// A first background (not one a preset brings) starts from the default layout. The inset
        /// takes the colour of the picture's edge, found with the auto-balanced image (made from
        /// the file, so not after a crop).
        /// </summary>
        private void ShowBackground(bool hadBackground)
        {
            if (!_AutoBalancedImageGenerated && !HasUsedCrop)
                LoadAutoBalanceImage();
            if (!hadBackground && !PresetLoading)
            {
                BackgroundPadding = DefaultBackgroundPadding;
                BackgroundShadow = DefaultBackgroundShadow;
                BackgroundInset = DefaultBackgroundInset;
                BackgroundRadius = DefaultBackgroundRadius;
                IsAutoBalanced = DefaultAutoBalanced;
            }
            ConvertBackgroundPaddingFinal(-1);
        }

        /// <summary>
        /// Marks the chosen alignment among the nine of the alignment grid.
        /// </summary>
        private void SetBackgroundAlignmentImage(string alignment)
        {
            foreach (var button in alignmentGrid.Children.OfType<Button>())
                button.Background = Equals(button.Tag, alignment) ? SelectedAlignmentBrush : Brushes.Transparent;
        }

        private void SelectRatio(string ratio)
        {
            _ratio = string.IsNullOrEmpty(ratio) ? "Auto" : ratio;
            ConvertBackgroundPaddingFinal(-1);
        }

        /// <summary>
        /// Where a background image is: "bg_N" in the background image cache, "custom_image_X" in
        /// the custom backgrounds folder.
        /// </summary>
        private static string GetBackgroundImagePath(string name)
        {
            if (name.StartsWith(CustomBackgroundPrefix))
                return Path.Combine(JSPaths.GetCustomBackgroundImagesFolder(), name.Substring(CustomBackgroundPrefix.Length));
            if (name.StartsWith(CachedBackgroundPrefix) && int.TryParse(name.Substring(CachedBackgroundPrefix.Length), out int number))
                return JSBackgroundImagesCache.GetBackgroundImagesLocalPath(number);
            return "";
        }

        #region Background choices

        /// <summary>
        /// The plain colours and the cached background images (those downloaded so far), before
        /// the custom ones.
        /// </summary>
        private void LoadDefaultBackgroundImages()
        {
            RemoveBackgroundChoices(tag => !tag.StartsWith(CustomBackgroundPrefix));
            int index = 0;
            foreach (string color in BackgroundColors)
                BackgroundsWrapPanel.Children.Insert(index++, NewBackgroundChoice(color, null));
            for (int number = 1; number <= JSBackgroundImagesCache.Content.Count; number++)
            {
                string path = JSBackgroundImagesCache.GetBackgroundImagesLocalPath(number);
                if (File.Exists(path))
                    BackgroundsWrapPanel.Children.Insert(index++, NewBackgroundChoice(CachedBackgroundPrefix + number, File.Exists(path + "_thumb") ? path + "_thumb" : path));
            }
        }

        private void LoadCustomBackgroundImages()
        {
            RemoveBackgroundChoices(tag => tag.StartsWith(CustomBackgroundPrefix));
            var files = Directory.GetFiles(JSPaths.GetCustomBackgroundImagesFolder())
                .Where(f => f.EndsWith(".png") || f.EndsWith(".jpg") || f.EndsWith(".jpeg")).OrderBy(f => f).ToList();
            foreach (string file in files)
                BackgroundsWrapPanel.Children.Add(NewBackgroundChoice(CustomBackgroundPrefix + Path.GetFileName(file), File.Exists(file + "_thumb") ? file + "_thumb" : file));
            CustomBackgrounds = files.Count;
        }

        private void RemoveBackgroundChoices(Func<string, bool> which)
        {
            foreach (var choice in BackgroundsWrapPanel.Children.OfType<Button>().Where(b => b.Tag is string tag && which(tag)).ToList())
                BackgroundsWrapPanel.Children.Remove(choice);
        }

        /// <summary>
        /// A button that chooses a background: a colour swatch (thumbnail null) or a thumbnail.
        /// </summary>
        private Button NewBackgroundChoice(string tag, string thumbnail)
        {
            var choice = new Button { Tag = tag, Width = 56, Height = 40, Margin = new Thickness(2) };
            if (thumbnail == null)
                choice.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(tag));
            else
                choice.Content = new Image { Source = JSBitmapHelper.BitmapFromPath(thumbnail), Stretch = Stretch.UniformToFill };
            choice.Click += BackgroundChoice_Click;
            return choice;
        }

        private void BackgroundChoice_Click(object sender, RoutedEventArgs e)
        {
            string tag = (sender as Button)?.Tag as string;
            if (tag == null || !CanUseBackground())
                return;
            if (tag.StartsWith("#"))
                SetBackgroundColor(tag);
            else
                SetBackgroundImage(tag);
            PresetModified(true);
            AutoFitImage(true);
        }

        private void btnNoBackground_Click(object sender, RoutedEventArgs e)
        {
            ClearBackground(true);
            AutoFitImage(true);
        }

        private void AddBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            var isOpen = ImportOptionsPicker.IsOpen;
            ClosePickersExcept(isOpen ? null : ImportOptionsPicker);
            ImportOptionsPicker.IsOpen = !isOpen;
        }

        private async void ImportFromComputer(object sender, RoutedEventArgs e)
        {
            ClosePickersExcept(null);
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Image files (*.png;*.jpeg;*.jpg)|*.png;*.jpeg;*.jpg" };
            if (dialog.ShowDialog(this) == true)
                await AddCustomBackgroundImage(dialog.FileName, true);
        }

        /// <summary>
        /// The stock image search; the image picked comes back through AddCustomBackgroundImage.
        /// </summary>
        private void ImportStockImages(object sender, RoutedEventArgs e)
        {
            ClosePickersExcept(null);
            new ImageImport { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Adds a custom background from a file or a web address (downloaded), with its thumbnail,
        /// up to MaxCustomBackgrounds; select puts it behind the picture.
        /// </summary>
        public async Task AddCustomBackgroundImage(string address, bool select)
        {
            if (string.IsNullOrEmpty(address) || CustomBackgrounds >= MaxCustomBackgrounds)
                return;
            bool web = Uri.TryCreate(address, UriKind.Absolute, out Uri uri) && uri.Scheme.StartsWith("http");
            string extension = Path.GetExtension(web ? uri.AbsolutePath : address).ToLowerInvariant();
            if (extension != ".png" && extension != ".jpg" && extension != ".jpeg")
                extension = ".jpg";
            string name = DateTime.Now.Ticks + extension;
            string file = Path.Combine(JSPaths.GetCustomBackgroundImagesFolder(), name);

            bool added = await Task.Run(() =>
            {
                try
                {
                    if (web)
                    {
                        if (!WebAPI.DownloadFile(address, file))
                            return false;
                    }
                    else
                    {
                        File.Copy(address, file, true);
                    }
                    JSBitmapHelper.CreateThumbnail(file, file + "_thumb", 112, 80);
                    return true;
                }
                catch (Exception ex)
                {
                    JSLog.Log("AddCustomBackgroundImage: " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
                    return false;
                }
            });
            if (!added)
                return;

            BackgroundsWrapPanel.Children.Add(NewBackgroundChoice(CustomBackgroundPrefix + name, file + "_thumb"));
            CustomBackgrounds++;
            if (select && CanUseBackground())
            {
                SetBackgroundImage(CustomBackgroundPrefix + name);
                PresetModified(true);
                AutoFitImage(true);
            }
        }

        #endregion

        #region Layout controls

        private void chkAutoBalance_Checked(object sender, RoutedEventArgs e)
        {
            bool on = chkAutoBalance.IsChecked == true;
            if (_syncingBackgroundControls || on == IsAutoBalanced)
                return;
            if (on && !_AutoBalancedImageGenerated && !HasUsedCrop)
                LoadAutoBalanceImage();
            IsAutoBalanced = on;
            PresetModified(true);
        }

        private void cmbRatio_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string ratio = cmbRatio.SelectedItem as string;
            if (_syncingBackgroundControls || ratio == null || ratio == _ratio)
                return;
            SelectRatio(ratio);
            PresetModified(true);
            AutoFitImage(true);
        }

        /// <summary>
        /// The nine buttons of the alignment grid name their alignment ("top_left" ...
        /// "bottom_right") in their Tag.
        /// </summary>
        private void BackgroundAlignment_Click(object sender, RoutedEventArgs e)
        {
            string alignment = (sender as Button)?.Tag as string;
            if (alignment == null)
                return;
            BackgroundAlignment = alignment;
            SetBackgroundAlignmentImage(alignment);
            PresetModified(true);
        }

        private void BGPaddingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingBackgroundControls)
                return;
            ShowSliderValue(BGPaddingSliderValue, e.NewValue);
            ConvertBackgroundPaddingFinal(Math.Round(e.NewValue));
            PresetModified(true);
        }

        private void BGInsetSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingBackgroundControls)
                return;
            ShowSliderValue(BGInsetSliderValue, e.NewValue);
            BackgroundInset = Math.Round(e.NewValue);
            PresetModified(true);
        }

        private void BGRadiusSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingBackgroundControls)
                return;
            ShowSliderValue(BGRadiusSliderValue, e.NewValue);
            BackgroundRadius = Math.Round(e.NewValue);
            PresetModified(true);
        }

        private void BGShadowSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncingBackgroundControls)
                return;
            ShowSliderValue(BGShadowSliderValue, e.NewValue);
            BackgroundShadow = Math.Round(e.NewValue);
            ConvertBackgroundPaddingFinal(-1);
            PresetModified(true);
        }

        private void BGPaddingSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => ShowSliderValue(BGPaddingSliderValue, BGPaddingSlider.Value);

        private void BGPaddingSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => BGPaddingSliderValue.Visibility = Visibility.Collapsed;

        private void BGInsetSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => ShowSliderValue(BGInsetSliderValue, BGInsetSlider.Value);

        private void BGInsetSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => BGInsetSliderValue.Visibility = Visibility.Collapsed;

        private void BGRadiusSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => ShowSliderValue(BGRadiusSliderValue, BGRadiusSlider.Value);

        private void BGRadiusSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => BGRadiusSliderValue.Visibility = Visibility.Collapsed;

        private void BGShadowSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => ShowSliderValue(BGShadowSliderValue, BGShadowSlider.Value);

        private void BGShadowSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => BGShadowSliderValue.Visibility = Visibility.Collapsed;

        /// <summary>
        /// The bubble above a slider that shows its value while it is dragged.
        /// </summary>
        private static void ShowSliderValue(Border bubble, double value)
        {
            if (!(bubble.Child is TextBlock text))
                bubble.Child = text = new TextBlock();
            text.Text = Math.Round(value).ToString();
            bubble.Visibility = Visibility.Visible;
        }

        #endregion
    }
}
