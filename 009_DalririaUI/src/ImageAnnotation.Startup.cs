/*
 * Sets up the image annotation window and handles its core mouse, keyboard and watermark logic.
 * The constructor collects the picker popups and their buttons, restores drawing, text and
 * redaction settings from stored settings, and attaches mouse handlers. window_Loaded finishes
 * setup once the visual tree exists, including watermark state and a locked logo watermark for
 * free users. The mouse handlers share drawCanvasRemoved, isDragging and moveAbleObject: a canvas
 * press attaches the draw canvas adorner, a release detaches it, and a drag that ends somewhere
 * new is recorded in annotationActions as a Move action.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.UI.Annotations;
using Newtonsoft.Json;
using Point = System.Windows.Point;
using JSPaths = Dalriria.Core.Helpers.JSPaths;

namespace Dalriria.UI
{
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        #region "fields and props"
        private double WatermarkMargin = 20;
        private double LogoWatermarkSizeFactor = 10.3;
        private double LogoWatermarkMinPercent = 0.08d;
        private double LogoWatermarkMaxPercent = 0.15;

        /// <summary>
        /// Copied from UserSettings.Default.FreeActionsAvailable when the window loads.
        /// </summary>
        long _FreeActionsAvailable
        {
            get; set;
        }

        private AbstractAnnotation copiedAnnotation
        {
            get; set;
        }

        private Point copiedAnnotationInitialLocation
        {
            get; set;
        }

        private int copiedAnnotationPasteCount
        {
            get; set;
        }

        public double MaskY
        {
            get => (double)GetValue(MaskYProperty);
            set => SetValue(MaskYProperty, value);
        }

        public double MaskWidth
        {
            get => (double)GetValue(MaskWidthProperty);
            set => SetValue(MaskWidthProperty, value);
        }

        public double MaskHeight
        {
            get => (double)GetValue(MaskHeightProperty);
            set => SetValue(MaskHeightProperty, value);
        }

        List<AbstractAnnotation> annotations { get; set; } = new List<AbstractAnnotation>();
        /// <summary>
        /// Edit history: window_MouseUp appends a Move entry here after ClearRemovedStack and
        /// increments annotationActionsCounter with it.
        /// </summary>
        List<AnnotationAction> annotationActions { get; set; } = new List<AnnotationAction>();

        int annotationActionsCounter
        {
            get; set;
        }

        FrameworkElement controlToSetOverTheDrawCanvas
        {
            get; set;
        }

        FrameworkElement controlImage
        {
            get; set;
        }

        /// <summary>
        /// These are get-only, so they can be filled only in the constructor. They are built after
        /// InitializeComponent because their items are named XAML controls, which are still null
        /// before it runs.
        /// </summary>
        List<Popup> popups { get; } = null;
        List<Button> popupButtons { get; } = null;
        /// <summary>
        /// True while the draw canvas adorner is not in the adorner layer. It starts true so the
        /// first left press on the canvas adds the adorner, and both mouse-up handlers set it back
        /// after removing it.
        /// </summary>
        bool drawCanvasRemoved = true;
        List<RedactRectangles> RedactRects = new List<RedactRectangles>();
        string lastFileName = "";

        /// <summary>
        /// One flag per redaction category. Each key needs a toggle button named "Redact" plus the
        /// key name, because the constructor finds the buttons that way.
        /// </summary>
        Dictionary<InfoType, bool> RedactOptions { get; set; } = new Dictionary<InfoType, bool>();

        DateTime lastImageElementUpdate = DateTime.MinValue;

        double ScreenWidth { get; set; } = -1;
        double ScreenHeight { get; set; } = -1;

        int MaxCustomBackgrounds { get; set; } = 10;
        string DefaultBackgroundImage { get; set; } = "bg_1";
        int DefaultBackgroundPadding { get; set; } = 100;
        int DefaultBackgroundRadius { get; set; } = 10;
        int DefaultBackgroundShadow { get; set; } = 20;

        int DefaultBackgroundInset
        {
            get; set;
        }

        bool DefaultAutoBalanced
        {
            get; set;
        }

        bool HasUsedCrop
        {
            get; set;
        }

        /// <summary>
        /// Hides the add button once the count reaches MaxCustomBackgrounds: with the default of
        /// 10, a value of 10 collapses it and 9 shows it.
        /// </summary>
        int CustomBackgrounds
        {
            get => _customBackgrounds;
            set
            {
                _customBackgrounds = value;
                btnAddCustomBackground.Visibility = value >= MaxCustomBackgrounds ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        CustomScreen CurrentScreen
        {
            get; set;
        }

        /// <summary>
        /// Order matters here: InitializeComponent must run first so the named controls exist, and
        /// the canvas handlers are attached only after controlToSetOverTheDrawCanvas is set to
        /// MainDrawCanvas.
        /// </summary>
        public ImageAnnotation()
        {
            InitializeComponent();

            popups = new List<Popup>(){
                colorPicker,
                zoomPicker,
                zoomPickerCrop,
                redactPicker,
                watermarkPicker,
                strokePicker,
                uploadOptionsPicker,
                ImportOptionsPicker,
                FontSizePicker,
                ArrowStylePicker,
                FontStylePicker,
                BlurStylePicker
            };

            // Buttons that open pickers. window_PreviewMouseDown returns early for clicks on
            // these, before ClosePickersExcept runs, so the click that opens a picker does not
            // close it.
            popupButtons = new List<Button>(){
                colorPickerButton,
                zoomPickerButton,
                zoomPickerButtonCrop,
                redactPickerButton,
                watermarkPickerButton,
                strokePickerButton,
                uploadOptionsPickerButton,
                btnAddCustomBackground,
                FontSizePickerButton,
                ArrowStylePickerButton,
                FontStylePickerButton,
                BlurStylePickerButton
            };

            // The sidebar state and its checkbox start from the same stored setting.
            BackgroundOptions = Dalriria.Core.Settings.Default.AnnotationShowBackgroundSidebar;
            chkShowSidebarByDefault.IsChecked = Dalriria.Core.Settings.Default.AnnotationShowBackgroundSidebar;

            CurrentZoom = 100;

            controlToSetOverTheDrawCanvas = MainDrawCanvas;
            controlImage = BackgroundContainer;

            // BrushConverter parses the stored string (a color name or a hex value such as
            // #RRGGBB), and the result is cast to SolidColorBrush.
            CurrentColor = (SolidColorBrush)new BrushConverter().ConvertFromString(Dalriria.Core.Settings.Default.AnnotationColor);
            CustomColors = ColorsStringToArray(Dalriria.Core.Settings.Default.AnnotationCustomColors);
            // The stroke thickness is kept as a string, so the number is converted with ToString.
            CurrentStrokeThickness = Dalriria.Core.Settings.Default.AnnotationStrokeThickness.ToString();
            CurrentArrowStyle = Dalriria.Core.Settings.Default.AnnotationArrowStyle;
            CurrentBlurStyle = Dalriria.Core.Settings.Default.AnnotationBlurStyle;

            //text ---------------
            CurrentTextSize = Dalriria.Core.Settings.Default.AnnotationTextSizeNew;
            txtCustomFontSize.Text = CurrentTextSize.ToString();
            CurrentTextStyle = Dalriria.Core.Settings.Default.AnnotationTextStyle;

            // If deserialization throws, RedactOptions keeps its empty initial dictionary, and the
            // loop below then sets no toggle buttons.
            try
            {
                var _RedactOptions = JsonConvert.DeserializeObject<Dictionary<InfoType, bool>>(Dalriria.Core.Settings.Default.RedactionOptions);
                // A category is on unless the stored map explicitly says false. A null map or a
                // missing key means enabled: for example, stored {"Email":false} turns Email off
                // and leaves the other four categories on.
                RedactOptions = new Dictionary<InfoType, bool>()
                {
                    { InfoType.Email, _RedactOptions == null || !_RedactOptions.ContainsKey(InfoType.Email) || _RedactOptions[InfoType.Email] },
                    { InfoType.Password, _RedactOptions == null || !_RedactOptions.ContainsKey(InfoType.Password) || _RedactOptions[InfoType.Password] },
                    { InfoType.CreditCard, _RedactOptions == null || !_RedactOptions.ContainsKey(InfoType.CreditCard) || _RedactOptions[InfoType.CreditCard] },
                    { InfoType.IPAddress, _RedactOptions == null || !_RedactOptions.ContainsKey(InfoType.IPAddress) || _RedactOptions[InfoType.IPAddress] },
                    { InfoType.APIKey, _RedactOptions == null || !_RedactOptions.ContainsKey(InfoType.APIKey) || _RedactOptions[InfoType.APIKey] },
                };
            }
            catch { }

            // Syncs each toggle by name: InfoType.Email maps to the control named RedactEmail.
            foreach (var option in RedactOptions)
            {
                var buttonName = "Redact" + option.Key;
                var button = this.FindName(buttonName);
                (button as ToggleButton).IsChecked = option.Value;
            }

            //event handlers-------
            controlToSetOverTheDrawCanvas.MouseDown += new MouseButtonEventHandler(DrawCanvas_MouseDown);
            controlToSetOverTheDrawCanvas.MouseUp += new MouseButtonEventHandler(DrawCanvas_MouseUp);

            // Preview handlers on the window tunnel before the canvas's own MouseDown and MouseUp,
            // so they see every press, move and release first.
            this.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(Window_PreviewMouseLeftButtonUp);
            this.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(Window_PreviewMouseLeftButtonDown);
            this.PreviewMouseMove += new MouseEventHandler(Window_PreviewMouseMove);

            //don't select 1st text box when it opens
            txtFileName.Focusable = false;

            reselectRBTool();

            Screens = new ScreensHelper().GetScreens();
        }

        #endregion

        bool WindowLoaded
        {
            get; set;
        }

        bool BGPanelLoaded
        {
            get; set;
        }

        #region "methods"

        /// <summary>
        /// This is an async void event handler, but the body has no await, so it runs synchronously
        /// to the end. BGPanelLoaded becomes true only after SetupBackgroundsPanel returns, while
        /// WindowLoaded is already true during that call.
        /// </summary>
        private async void window_Loaded(object sender, RoutedEventArgs e)
        {

            // += appends to the tooltip already set in markup: a tooltip "Save" with shortcut S
            // becomes "Save (S)".
            btnCopy.ToolTip += " (" + Dalriria.Core.Settings.Default.CopyScreenshotShortcut + ")";
            btnSave.ToolTip += " (" + Dalriria.Core.Settings.Default.SaveScreenshotShortcut + ")";
            btnUpload.ToolTip += " (" + Dalriria.Core.Settings.Default.UploadScreenshotShortcut + ")";

            _FreeActionsAvailable = UserSettings.Default.FreeActionsAvailable;

            WindowLoaded = true;
            SetupBackgroundsPanel("", false);
            BGPanelLoaded = true;

            // Background priority runs image loading after pending layout and render work, so the
            // window appears before the background thumbnails are filled in.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                LoadDefaultBackgroundImages();
                LoadCustomBackgroundImages();
            }));

            // InitializeWatermark restores the saved watermark first. For free users, the
            // forced-watermark step below then overrides the mode and logo path.
            InitializeWatermark();
            AutoAddForcedWatermarkIfNeeded();
        }

        /// <summary>
        /// Restores mode, opacity, shadow, fill and logo path. An out-of-range stored value leaves
        /// the current property value as it is.
        /// </summary>
        private void InitializeWatermark()
        {
            if (string.IsNullOrEmpty(Dalriria.Core.Settings.Default.WatermarkMode))
            {
                WatermarkMode = WatermarkMode.Text;
            }
            else
            {
                try
                {
                    // Enum.Parse is case-sensitive here, so a stored "logo" throws and falls back
                    // to Text, while "Logo" parses.
                    WatermarkMode = (WatermarkMode)Enum.Parse(typeof(WatermarkMode), Dalriria.Core.Settings.Default.WatermarkMode);
                }
                catch
                {
                    WatermarkMode = WatermarkMode.Text;
                }
            }

            double wmOpacity = Dalriria.Core.Settings.Default.WatermarkOpacity;
            // Accepts values from WatermarkOpacityMin to 100 inclusive; a stored 150 is ignored.
            if (wmOpacity >= WatermarkOpacityMin && wmOpacity <= 100)
            {
                this.WatermarkOpacity = wmOpacity;
            }

            //load watermark shadow setting (0–3) only if it is within the valid range
            double wmShadow = Dalriria.Core.Settings.Default.WatermarkShadow;
            if (wmShadow >= 0 && wmShadow <= 3)
            {
                this.WatermarkShadow = wmShadow;
            }

            //restore saved custom fill if present
            string savedFill = Dalriria.Core.Settings.Default.WatermarkFillColor;
            // Any non-empty stored fill is applied. Only a hex value that is not one of the
            // presets, compared ignoring case, is also kept on the custom swatch's Tag, so
            // "#FFAA00" matches a preset "#ffaa00" and is not treated as custom.
            if (!string.IsNullOrEmpty(savedFill))
            {
                this.WatermarkFillColor = savedFill;
                if (savedFill.StartsWith("#", StringComparison.Ordinal) &&
                    !Array.Exists(PresetWatermarkFillColors, c => string.Equals(c, savedFill, StringComparison.OrdinalIgnoreCase)) &&
                    WatermarkFillCustom != null)
                {
                    WatermarkFillCustom.Tag = savedFill;
                }
            }

            SelectedLogoPath = ResolveWatermarkLogoPath();
        }

        /// <summary>
        /// Only writes values onto the settings object and does not call UserData.SaveSettings. A
        /// null fill is stored as "none", which InitializeWatermark then applies as a non-empty
        /// fill.
        /// </summary>
        private void SaveWatermarkSettings()
        {
            Dalriria.Core.Settings.Default.WatermarkMode = this.WatermarkMode.ToString();
            Dalriria.Core.Settings.Default.WatermarkOpacity = this.WatermarkOpacity;
            Dalriria.Core.Settings.Default.WatermarkShadow = this.WatermarkShadow;
            Dalriria.Core.Settings.Default.WatermarkFillColor = this.WatermarkFillColor ?? "none";
            if (!UserData.IsFreeUser())
            {
                // Only the uploaded local file path is kept. Any other logo path, such as the
                // default or the custom path, is saved as empty, while free users leave the stored
                // value untouched.
                Dalriria.Core.Settings.Default.WatermarkLogoUrl = IsUserUploadedWatermarkLogo(SelectedLogoPath) ? SelectedLogoPath : "";
            }
        }

        //uses any saved custom logo; otherwise the standard Dalriria asset
        private string ResolveWatermarkLogoPath()
        {
            // Lookup order: free users always get the default logo. Otherwise it tries the saved
            // path, then JSPaths.GetWatermarkCustomPath, then the default. Each file must exist
            // and have a nonzero length.
            if (UserData.IsFreeUser())
            {
                return DefaultDalririaLogo;
            }

            string localPath = Dalriria.Core.Settings.Default.WatermarkLogoUrl;
            if (WatermarkLogoFileExists(localPath))
            {
                return localPath;
            }

            string watermarkCustomPath = JSPaths.GetWatermarkCustomPath();
            if (WatermarkLogoFileExists(watermarkCustomPath))
            {
                return watermarkCustomPath;
            }

            return DefaultDalririaLogo;
        }

        /// <summary>
        /// An empty (zero-byte) file counts as missing, so it falls through to the next candidate.
        /// </summary>
        private static bool WatermarkLogoFileExists(string path) => !string.IsNullOrEmpty(path) && File.Exists(path) && new FileInfo(path).Length > 0;

        private static bool IsPackUriLogo(string path) => !string.IsNullOrEmpty(path) && path.StartsWith("pack://", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only the exact path returned by GetWatermarkLocalPath, ignoring case, counts as an
        /// uploaded logo; pack URIs never do.
        /// </summary>
        private static bool IsUserUploadedWatermarkLogo(string path) => !string.IsNullOrEmpty(path) && !IsPackUriLogo(path) && string.Equals(path, JSPaths.GetWatermarkLocalPath(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Acts only when AutoAddWatermarkForFreeUsers is on and the user is free. Customization is
        /// locked first, and an existing live logo watermark is only re-shadowed and re-locked, so
        /// a second call adds no duplicate.
        /// </summary>
        private void AutoAddForcedWatermarkIfNeeded()
        {
            if (!AutoAddWatermarkForFreeUsers || !UserData.IsFreeUser())
            {
                return;
            }

            WatermarkCustomizationLocked = true;

            //avoid duplicate forced watermarks
            if (_logoWatermarkAnnotation != null && !_logoWatermarkAnnotation.IsDeleted)
            {
                ApplyWatermarkShadow();
                LockForcedWatermark();
                return;
            }

            //defer until the canvas has its final size
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                // Checked again because another queued call may have created the watermark before
                // this deferred work runs.
                if (_logoWatermarkAnnotation != null && !_logoWatermarkAnnotation.IsDeleted)
                {
                    LockForcedWatermark();
                    return;
                }

                // Forces Logo mode and the default logo, whatever InitializeWatermark restored.
                // _watermarkManuallyMoved is reset so the watermark is placed automatically.
                WatermarkMode = WatermarkMode.Logo;
                SelectedLogoPath = DefaultDalririaLogo;
                _watermarkManuallyMoved = false;

                _logoWatermarkAnnotation = AddWatermarkLogoAnnotation(GetWatermarkInitialLocation(), SelectedLogoPath);
                WatermarkVisible = true;
                // Queued again so scaling, shadow and bottom-right placement run after the newly
                // added annotation has gone through layout.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    ApplyScaledLogoWatermarkSize(_logoWatermarkAnnotation);
                    ApplyWatermarkShadow();
                    RepositionWatermarkToBottomRight();
                    LockForcedWatermark();
                }));
            }));
        }

        //prevents drag/move of the forced watermark and clears its selection
        private void LockForcedWatermark()
        {
            // A text watermark takes precedence, so only one of the two is locked per call.
            Annotations.TextAnnotation wmAnnotation = _watermarkAnnotation ?? _logoWatermarkAnnotation;
            if (wmAnnotation == null || wmAnnotation.IsDeleted)
            {
                return;
            }

            // If the annotation has no adorner or the control is another type, nothing is locked.
            AbstractAnnotationControl wmControl = wmAnnotation.GetVisualAdorner?.GetControl as AbstractAnnotationControl;
            if (wmControl == null)
            {
                return;
            }

            wmControl.IsLocked = true;
            wmControl.IsSelected = false;
            // Also clears the current selection if it pointed at the watermark, so later
            // selection-based actions do not target it.
            if (currentSelectedControl == wmControl)
            {
                currentSelectedControl = null;
            }
        }

        /// <summary>
        /// Returns when the error text control does not exist. A null or empty message clears and
        /// collapses the text.
        /// </summary>
        private void SetWatermarkLogoUploadError(string message)
        {
            if (txtWatermarkLogoUploadError == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(message))
            {
                txtWatermarkLogoUploadError.Text = "";
                txtWatermarkLogoUploadError.Visibility = Visibility.Collapsed;
            }
            else
            {
                txtWatermarkLogoUploadError.Text = message;
                txtWatermarkLogoUploadError.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Works only for non-free users. The file dialog also offers "All files", so the extension
        /// is checked afterwards; ToLowerInvariant lets ".PNG" pass while ".gif" is rejected.
        /// </summary>
        private void UploadLogo_Click(object sender, RoutedEventArgs e)
        {
            if (UserData.IsFreeUser())
            {
                return;
            }

            SetWatermarkLogoUploadError(null);
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "Image files (*.png;*.jpeg;*.jpg)|*.png;*.jpeg;*.jpg|All files (*.*)|*.*";

            if (dialog.ShowDialog() == true)
            {
                string selectedFilePath = dialog.FileName;
                string ext = System.IO.Path.GetExtension(selectedFilePath)?.ToLowerInvariant();

                if (ext != ".jpg" && ext != ".jpeg" && ext != ".png")
                {
                    SetWatermarkLogoUploadError("Only JPEG or PNG files are supported.");
                    return;
                }

                // A file exactly WatermarkLogoMaxFileBytes long is accepted; only a larger one is
                // rejected.
                if (new FileInfo(selectedFilePath).Length > WatermarkLogoMaxFileBytes)
                {
                    SetWatermarkLogoUploadError("Logo file must be 2 MB or smaller.");
                    return;
                }

                try
                {
                    string destinationPath = Dalriria.Core.Helpers.JSPaths.GetWatermarkLocalPath();

                    // Always copies to the same destination with overwrite, so a new upload
                    // replaces the previous one.
                    File.Copy(selectedFilePath, destinationPath, overwrite: true);

                    //reset first to force the image to reload the file
                    SelectedLogoPath = "";
                    SelectedLogoPath = destinationPath;
                    // Saved to settings and persisted right away, so ResolveWatermarkLogoPath
                    // finds this file next time.
                    Dalriria.Core.Settings.Default.WatermarkLogoUrl = destinationPath;
                    Dalriria.Core.Helpers.UserData.SaveSettings(Dalriria.Core.Helpers.JSSettingsType.All);

                    SetWatermarkLogoUploadError(null);

                    if (_logoWatermarkAnnotation != null && !_logoWatermarkAnnotation.IsDeleted)
                    {
                        // The logo annotation's Text holds the image path, so assigning it
                        // switches the displayed logo.
                        _logoWatermarkAnnotation.Text = SelectedLogoPath;
                        //keep the existing watermark size unchanged when replacing the logo
                    }

                    PresetModified(true);
                }
                catch (Exception ex)
                {
                    // Any failure in the copy or the settings save is logged, and the user sees a
                    // generic message.
                    Dalriria.Core.Helpers.JSLog.Log("UploadLogo_Click Exception: " + ex.ToString(), Dalriria.Core.Helpers.JSLog.LogType.System, Dalriria.Core.Helpers.JSLog.LogLevel.Error);
                    SetWatermarkLogoUploadError("Failed to upload logo. Please try again.");
                }
            }
        }

        /// <summary>
        /// Does nothing while the forced watermark is active. It clears the stored path and deletes
        /// both the local and custom logo files, so ResolveWatermarkLogoPath falls back to the
        /// default next time.
        /// </summary>
        private void RemoveLogo_Click(object sender, RoutedEventArgs e)
        {
            if (IsForcedWatermarkActive)
            {
                return;
            }

            SetWatermarkLogoUploadError(null);
            Dalriria.Core.Settings.Default.WatermarkLogoUrl = "";
            Dalriria.Core.Helpers.UserData.SaveSettings(Dalriria.Core.Helpers.JSSettingsType.All);

            //delete watermark-specific logo files from local storage
            TryDeleteWatermarkLogoFile(Dalriria.Core.Helpers.JSPaths.GetWatermarkLocalPath());
            TryDeleteWatermarkLogoFile(Dalriria.Core.Helpers.JSPaths.GetWatermarkCustomPath());

            SelectedLogoPath = "";
            if (_logoWatermarkAnnotation != null && !_logoWatermarkAnnotation.IsDeleted)
            {
                _logoWatermarkAnnotation.Text = DefaultDalririaLogo;
                // Unlike upload, which keeps the current size, switching to the default logo
                // rescales the live annotation.
                ApplyScaledLogoWatermarkSize(_logoWatermarkAnnotation);
            }

            PresetModified(true);
        }

        /// <summary>
        /// Missing files are skipped, and delete errors are ignored so that removing the logo
        /// continues even if a file cannot be deleted.
        /// </summary>
        private static void TryDeleteWatermarkLogoFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                File.Delete(path);
            }
            catch { }
        }

        /* Selection and on focus
        */

        AbstractAnnotationControl moveAbleObject { get; set; }
        AbstractAnnotationControl currentSelectedControl { get; set; }
        /// <summary>
        /// Records where the control was when the drag began in dragStartOffset; window_MouseUp
        /// compares against it to decide whether a move happened. _offset is the grab point that
        /// window_MouseMove subtracts from the pointer position.
        /// </summary>
        public void startDrag(object sender, Point _offset)
        {
            isDragging = true;
            moveAbleObject = sender as AbstractAnnotationControl;
            dragStartOffset = moveAbleObject.GetLocation();

            offset = _offset;
        }

        Collection<CustomScreen> Screens { get; set; } = new Collection<CustomScreen>();

        /// <summary>
        /// A press counts as "focused" when the selected control is a text box or txtInput has
        /// keyboard focus. Controls are always unselected first, but in the focused case nothing
        /// new is drawn, so the first click away from a text box only ends editing.
        /// </summary>
        void DrawCanvas_MouseDown(object sender, MouseEventArgs e)
        {
            var focused = currentSelectedControl != null && currentSelectedControl.ShapeData.shapeType == ShapeType.TextBox
                    ? true
                    : false;

            if (focused == false && Keyboard.FocusedElement is TextBox &&
                (Keyboard.FocusedElement as TextBox).Name.Equals("txtInput"))
            {
                focused = true;
            }

            unSelectAllControls();

            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                if (focused)
                {
                    return; // User is focused
                }
                else
                {
                    // The guard keeps the adorner from being added twice while it is already
                    // attached.
                    if (drawCanvasRemoved)
                    {
                        try
                        {
                            _adornerLayer.Add(drawCanvasAdorner);
                            if (activeShapeType == ShapeType.Redact || activeShapeType == ShapeType.Zoom)
                            {
                                // Redact and zoom drawing is raised to z-index 10.
                                SetControlZIndex(drawCanvasAdorner, 10);
                            }
                            // The flag is cleared before the press is forwarded, so the draw
                            // canvas receives the same event that started the drawing.
                            drawCanvasRemoved = false;
                            (drawCanvasAdorner.GetControl as DrawCanvas).Trigger_MouseDown(sender, e);
                        }
                        catch (Exception ex)
                        {
                            JSLog.Log("DrawCanvas MouseDown Exception: " + ex.ToString(), JSLog.LogType.System, JSLog.LogLevel.Error);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Detaches the draw canvas on release so the next press attaches it again.
        /// </summary>
        public void DrawCanvas_MouseUp(object sender, MouseEventArgs e)
        {
            _adornerLayer.Remove(drawCanvasAdorner);
            drawCanvasRemoved = true;
        }

        /// <summary>
        /// Converts the pointer position to canvas coordinates for the dragged control. Example:
        /// the pointer at (200,150) on the image, minus a grab offset of (20,10), plus the image
        /// origin (50,40) inside MainDrawCanvas, gives (230,180). The canvas size is passed along
        /// with it.
        /// </summary>
        void window_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {

                Point p = e.GetPosition(imageElement);

                p.X -= offset.X;
                p.Y -= offset.Y;

                var offsetImage = imageElement.TransformToAncestor(MainDrawCanvas).Transform(
                  new Point(0, 0));

                p.X += offsetImage.X;
                p.Y += offsetImage.Y;

                //move object to current mouse location
                UpdateAnnotationLocation(moveAbleObject, p, controlToSetOverTheDrawCanvas.ActualWidth, controlToSetOverTheDrawCanvas.ActualHeight);
            }
        }

        void window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (moveAbleObject != null)
            {
                moveAbleObject.Moving = false;

                //if actual move
                if (dragStartOffset != moveAbleObject.GetLocation())
                {
                    ClearRemovedStack();

                    var ann = moveAbleObject.getAbstractAnnotation();
                    annotationActions.Add(new AnnotationAction()
                    {
                        Action = AnnotationActions.Move,
                        Annotation = ann,
                        OldLocation = dragStartOffset,
                        NewLocation = moveAbleObject.GetLocation()
                    });

                    annotationActionsCounter++;

                    //watermark moved manually
                    if (ann == _watermarkAnnotation || ann == _logoWatermarkAnnotation)
                    {
                        // This is the same flag that AutoAddForcedWatermarkIfNeeded resets before
                        // it places the watermark automatically.
                        _watermarkManuallyMoved = true;
                    }
                }

                moveAbleObject = null;
            }
            // Dragging state and the draw canvas adorner are reset on every release, even when
            // nothing was dragged.
            isDragging = false;
            _adornerLayer.Remove(drawCanvasAdorner);
            drawCanvasRemoved = true;
        }

        List<AnnotationPreset> Presets
        {
            get; set;
        }

        AnnotationPreset CurrentPreset
        {
            get; set;
        }

        bool IsPresetModified
        {
            get => (bool)GetValue(IsPresetModifiedProperty);
            set => SetValue(IsPresetModifiedProperty, value);
        }

        string LastPresetSettingsTag
        {
            get; set;
        } = "last_preset";
        string PresetDefaultText
        {
            get; set;
        } = "None";

        /// <summary>
        /// Clicks inside a popup, on a picker button or on any text box leave the pickers open; any
        /// other click closes them all.
        /// </summary>
        void window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (HasParentOfType(e.Source as DependencyObject, typeof(Popup))
                || (e.Source is Button && popupButtons.Contains(e.Source as Button))
                || e.Source is TextBox)
                {
                    return;
                }

                ClosePickersExcept(null);


                //close text box
                if (txtFileName.Focusable && !(e.OriginalSource is TextBox))
                {
                    txtFileName.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                }
            }
            catch { }

        }

        /// <summary>
        /// Reads the live key state rather than e.Key, so it reacts whenever any arrow key is held,
        /// even if this event is for another key. It only acts when an annotation is selected.
        /// </summary>
        void window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // arrow keys held down
            if (Keyboard.IsKeyDown(Key.Up) || Keyboard.IsKeyDown(Key.Down) ||
                Keyboard.IsKeyDown(Key.Right) || Keyboard.IsKeyDown(Key.Left))
            {
                if (getSelectedAnnotation() != null)
                {
                    MoveAnnotation(); // Trigger move annotation
                }
            }
        }
    }
}
