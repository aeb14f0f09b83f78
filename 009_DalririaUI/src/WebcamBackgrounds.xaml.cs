using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Forms = System.Windows.Forms;
using Path = System.IO.Path;

namespace Dalriria.UI
{
    /// <summary>
    /// The camera background panel beside the webcam overlay. It offers no background, blur, a colour,
    /// the cached camera background images (values "bg_N") and the user's own images (values
    /// "custom_image_NAME", added from a file or from ImageImport's stock search), and the lighting and
    /// beautify options. Each choice is saved in the settings the WebcamWindow builds its CamHelper from
    /// and raised as an event the WebcamWindow applies to the running CamHelper.
    /// </summary>
    public partial class WebcamBackgrounds : Window
    {
        private static readonly string[] _presetColors = { "#FFFFFF", "#000000", "#00B140", "#1E90FF", "#8A2BE2" };
        private static readonly Brush _selectedBrush = new SolidColorBrush(Color.FromRgb(138, 43, 226));

        private readonly WebcamWindow _webcamWindow;
        private readonly List<Button> _tiles = new List<Button>();
        private Button _addTile;
        private bool _closing;

        public event EventHandler<WebcamBackgroundChangedEventArgs> BackgroundChanged;
        public event EventHandler<WebcamLightingChangedEventArgs> LightingChanged;
        public event EventHandler<WebcamAutoLightingChangedEventArgs> AutoLightingChanged;
        public event EventHandler<WebcamBeautifyChangedEventArgs> BeautifyChanged;

        /// <summary>
        /// False while one of this window's own dialogs (file, colour, stock images) has the focus, so
        /// the WebcamWindow does not close the panel when it loses activation to them.
        /// </summary>
        public bool ShouldCloseOnDeactivation { get; private set; } = true;

        public WebcamBackgrounds(WebcamWindow webcamWindow)
        {
            InitializeComponent();
            _webcamWindow = webcamWindow;
            Owner = webcamWindow;

            // The saved values are shown before the handlers are joined, so showing them raises nothing.
            chkAutoLighting.IsChecked = sldLighting.IsEnabled = Settings.Default.CameraAutoLighting;
            chkBeautify.IsChecked = sldBeautify.IsEnabled = Settings.Default.CameraBeautify;
            sldBeautify.Value = Settings.Default.CameraBeautifyValue;
            chkAutoLighting.Checked += AutoLighting_Changed;
            chkAutoLighting.Unchecked += AutoLighting_Changed;
            sldLighting.ValueChanged += Lighting_ValueChanged;
            chkBeautify.Checked += Beautify_Changed;
            chkBeautify.Unchecked += Beautify_Changed;
            sldBeautify.ValueChanged += Beautify_Changed;

            LoadBackgrounds();
            Loaded += WebcamBackgrounds_Loaded;
        }

        /// <summary>
        /// Closes the panel once; the WebcamWindow's Closed handler then lets it go.
        /// </summary>
        public void CloseWindow()
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The slider values are kept once here rather than on every step of a drag.
            UserData.SaveSettings();
            base.OnClosed(e);
        }

        /// <summary>
        /// Puts the panel right of the camera, or left of it where the screen ends, level with its top.
        /// </summary>
        private void WebcamBackgrounds_Loaded(object sender, RoutedEventArgs e)
        {
            double right = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth;
            double bottom = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
            Left = _webcamWindow.Left + _webcamWindow.ActualWidth;
            if (Left + ActualWidth > right)
            {
                Left = Math.Max(SystemParameters.VirtualScreenLeft, _webcamWindow.Left - ActualWidth);
            }
            Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(_webcamWindow.Top, bottom - ActualHeight));
        }

        #region Backgrounds

        /// <summary>
        /// Builds the tiles: none, blur, the colours (the presets and a saved colour that is none of
        /// them), a custom colour, the cached images in their numbered order, the user's images oldest
        /// first, and the add button.
        /// </summary>
        private void LoadBackgrounds()
        {
            AddTile("none", "", new TextBlock { Text = "None" });
            AddTile("blur", "", new TextBlock { Text = "Blur" });

            List<string> colors = _presetColors.ToList();
            if (Settings.Default.CameraBackgroundType == "color" && !colors.Contains(Settings.Default.CameraBackgroundValue, StringComparer.OrdinalIgnoreCase))
            {
                colors.Add(Settings.Default.CameraBackgroundValue);
            }
            foreach (string color in colors)
            {
                AddColorTile(color);
            }
            Button customColor = NewTile(new TextBlock { Text = "…", FontSize = 16 });
            customColor.ToolTip = "Custom colour";
            customColor.Click += CustomColor_Click;
            BackgroundsPanel.Children.Add(customColor);

            try
            {
                string cacheFolder = JSPaths.GetCameraBackgroundImagesCacheFolder();
                var cached = Directory.GetFiles(cacheFolder)
                    .Select(Path.GetFileName)
                    .Where(name => int.TryParse(name, out _))
                    .OrderBy(int.Parse);
                foreach (string name in cached)
                {
                    string path = Path.Combine(cacheFolder, name);
                    AddImageTile("bg_" + name, File.Exists(path + "_thumb") ? path + "_thumb" : path);
                }

                string customFolder = JSPaths.GetCustomCameraBackgroundImagesFolder();
                var custom = new DirectoryInfo(customFolder).GetFiles()
                    .Where(file => file.Extension != ".part")
                    .OrderBy(file => file.CreationTimeUtc);
                foreach (FileInfo file in custom)
                {
                    AddImageTile("custom_image_" + file.Name, file.FullName);
                }
            }
            catch (Exception ex)
            {
                JSLog.Log("WebcamBackgrounds > listing the background images failed: " + ex.Message, JSLog.LogType.System, JSLog.LogLevel.Minimal);
            }

            _addTile = NewTile(new TextBlock { Text = "+", FontSize = 20 });
            _addTile.ToolTip = "Add an image";
            _addTile.ContextMenu = new ContextMenu();
            _addTile.ContextMenu.Items.Add(NewMenuItem("Image from file…", AddFromFile_Click));
            _addTile.ContextMenu.Items.Add(NewMenuItem("Stock images…", AddFromStock_Click));
            _addTile.Click += (s, e) =>
            {
                _addTile.ContextMenu.PlacementTarget = _addTile;
                _addTile.ContextMenu.IsOpen = true;
            };
            BackgroundsPanel.Children.Add(_addTile);

            MarkSelected();
        }

        private static MenuItem NewMenuItem(string header, RoutedEventHandler click)
        {
            var item = new MenuItem { Header = header };
            item.Click += click;
            return item;
        }

        private Button NewTile(object content)
        {
            return new Button { Style = (Style)FindResource("BackgroundTile"), Content = content };
        }

        /// <summary>
        /// A tile for one choice; its Tag is the background type and value it selects.
        /// </summary>
        private Button AddTile(string type, string value, object content, int index = -1)
        {
            Button tile = NewTile(content);
            tile.Tag = new[] { type, value };
            tile.Click += Tile_Click;
            _tiles.Add(tile);
            if (index < 0)
            {
                BackgroundsPanel.Children.Add(tile);
            }
            else
            {
                BackgroundsPanel.Children.Insert(index, tile);
            }
            return tile;
        }

        private void AddColorTile(string color, int index = -1)
        {
            try
            {
                var brush = (Brush)new BrushConverter().ConvertFromString(color);
                Button tile = AddTile("color", color, new Rectangle { Width = 44, Height = 44, Fill = brush }, index);
                tile.ToolTip = color;
            }
            catch (Exception ex)
            {
                JSLog.Log("WebcamBackgrounds > colour " + color + " skipped: " + ex.Message, JSLog.LogType.Verbose, JSLog.LogLevel.Verbose);
            }
        }

        /// <summary>
        /// An image tile goes before the add button once that exists.
        /// </summary>
        private void AddImageTile(string value, string imagePath)
        {
            var image = new Image { Width = 44, Height = 44, Stretch = Stretch.UniformToFill, Source = JSBitmapHelper.BitmapFromPath(imagePath) };
            AddTile("image", value, image, _addTile == null ? -1 : BackgroundsPanel.Children.IndexOf(_addTile));
        }

        private void Tile_Click(object sender, RoutedEventArgs e)
        {
            string[] choice = (string[])((Button)sender).Tag;
            SelectBackground(choice[0], choice[1]);
        }

        /// <summary>
        /// Saves the choice and raises BackgroundChanged: an image choice carries its value ("bg_N" or
        /// "custom_image_NAME"), a colour choice its "#RRGGBB".
        /// </summary>
        private void SelectBackground(string type, string value)
        {
            Settings.Default.CameraBackgroundType = type;
            Settings.Default.CameraBackgroundValue = value;
            UserData.SaveSettings();
            MarkSelected();

            JSLog.Log("WebcamBackgrounds > background " + type + " " + value, JSLog.LogType.Verbose, JSLog.LogLevel.Verbose);
            BackgroundChanged?.Invoke(this, new WebcamBackgroundChangedEventArgs(type,
                type == "image" ? value : "",
                type == "color" ? value : ""));
        }

        private void MarkSelected()
        {
            foreach (Button tile in _tiles)
            {
                string[] choice = (string[])tile.Tag;
                bool selected = choice[0] == Settings.Default.CameraBackgroundType
                    && (choice[1] == "" || string.Equals(choice[1], Settings.Default.CameraBackgroundValue, StringComparison.OrdinalIgnoreCase));
                tile.BorderBrush = selected ? _selectedBrush : Brushes.Transparent;
            }
        }

        private void CustomColor_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new Forms.ColorDialog { FullOpen = true })
            {
                ShouldCloseOnDeactivation = false;
                Forms.DialogResult result = dialog.ShowDialog();
                ShouldCloseOnDeactivation = true;
                Activate();
                if (result != Forms.DialogResult.OK)
                {
                    return;
                }
                string color = string.Format("#{0:X2}{1:X2}{2:X2}", dialog.Color.R, dialog.Color.G, dialog.Color.B);
                if (!_tiles.Any(t => ((string[])t.Tag)[0] == "color" && string.Equals(((string[])t.Tag)[1], color, StringComparison.OrdinalIgnoreCase)))
                {
                    AddColorTile(color, BackgroundsPanel.Children.IndexOf((UIElement)sender));
                }
                SelectBackground("color", color);
            }
        }

        private async void AddFromFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
            ShouldCloseOnDeactivation = false;
            bool? picked = dialog.ShowDialog(this);
            ShouldCloseOnDeactivation = true;
            Activate();
            if (picked == true)
            {
                await AddCustomBackgroundImage(dialog.FileName, true);
            }
        }

        /// <summary>
        /// ImageImport finds its owner here: it opens on office photos and hands the picked one to
        /// AddCustomBackgroundImage.
        /// </summary>
        private void AddFromStock_Click(object sender, RoutedEventArgs e)
        {
            var import = new ImageImport { Owner = this };
            ShouldCloseOnDeactivation = false;
            import.ShowDialog();
            ShouldCloseOnDeactivation = true;
            Activate();
        }

        /// <summary>
        /// Copies a local image, or downloads one from a URL, into the custom camera backgrounds folder
        /// under a new name, adds its tile and, when select is set, makes it the background. A file
        /// that is no image is dropped.
        /// </summary>
        public async Task AddCustomBackgroundImage(string address, bool select)
        {
            bool isUrl = Uri.TryCreate(address, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            string name = DateTime.Now.Ticks + Path.GetExtension(isUrl ? uri.AbsolutePath : address);
            string localPath = Path.Combine(JSPaths.GetCustomCameraBackgroundImagesFolder(), name);

            bool added = await Task.Run(() =>
            {
                try
                {
                    if (isUrl)
                    {
                        if (!WebAPI.DownloadFile(address, localPath))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        File.Copy(address, localPath);
                    }
                    if (!JSBitmapHelper.IsImageFile(localPath))
                    {
                        File.Delete(localPath);
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    JSLog.Log("WebcamBackgrounds > adding " + address + " failed: " + ex.Message, JSLog.LogType.System, JSLog.LogLevel.Minimal);
                    return false;
                }
            });
            if (!added)
            {
                JSLog.Log("WebcamBackgrounds > " + address + " gave no image", JSLog.LogType.System, JSLog.LogLevel.Minimal);
                return;
            }

            AddImageTile("custom_image_" + name, localPath);
            if (select)
            {
                SelectBackground("image", "custom_image_" + name);
            }
        }

        #endregion

        #region Lighting and beautify

        private void AutoLighting_Changed(object sender, RoutedEventArgs e)
        {
            bool enabled = chkAutoLighting.IsChecked == true;
            sldLighting.IsEnabled = enabled;
            Settings.Default.CameraAutoLighting = enabled;
            UserData.SaveSettings();
            AutoLightingChanged?.Invoke(this, new WebcamAutoLightingChangedEventArgs(enabled));
        }

        /// <summary>
        /// The slider's 0–100 becomes the CamHelper's 0.0–1.0 lighting intensity.
        /// </summary>
        private void Lighting_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            LightingChanged?.Invoke(this, new WebcamLightingChangedEventArgs(chkAutoLighting.IsChecked == true, (float)(sldLighting.Value / 100)));
        }

        /// <summary>
        /// The beautify value is saved on the settings' 0–100 scale and raised as 0.0–1.0, as the
        /// WebcamWindow turns the saved value into the CamHelper's intensity.
        /// </summary>
        private void Beautify_Changed(object sender, RoutedEventArgs e)
        {
            bool enabled = chkBeautify.IsChecked == true;
            sldBeautify.IsEnabled = enabled;
            Settings.Default.CameraBeautify = enabled;
            Settings.Default.CameraBeautifyValue = (float)sldBeautify.Value;
            if (!(e is RoutedPropertyChangedEventArgs<double>))
            {
                UserData.SaveSettings();
            }
            BeautifyChanged?.Invoke(this, new WebcamBeautifyChangedEventArgs(enabled, (float)(sldBeautify.Value / 100)));
        }

        #endregion
    }
}
