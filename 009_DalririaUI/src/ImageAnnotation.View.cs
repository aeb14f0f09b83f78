/*
 * Builds the whole window's visual tree in code instead of markup. InitializeComponent wires the
 * window-level events, creates a root grid with three rows and then calls the builders in a fixed
 * order. Each builder creates controls, stores them in the internal fields and hooks their events
 * to handlers kept in the other part of this partial class. Many controls share one handler and
 * are told apart by the Tag or Content that the small factory helpers set. Several bindings use
 * Source = this, so they follow the window's own properties through PropertyChanged. BuildHint
 * must run before BuildMainGrid, which inserts its grid in front of hintContainer.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dalriria.UI
{
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Points back at this window and is set first in InitializeComponent, so it is null until
        /// that call.
        /// </summary>
        internal ImageAnnotation window;
        /// <summary>
        /// The root Grid that becomes the window's Content. Its rows are 0 for the file bar, 1 for
        /// MainToolbar and CropToolbar together, and 2 for the hint and the main grid.
        /// </summary>
        internal Grid mainCanvas;
        /// <summary>
        /// Both toolbar rows are Auto height, so each row is as tall as the toolbar that is
        /// currently showing in it.
        /// </summary>
        internal RowDefinition toolbar1;
        internal RowDefinition toolbar2;
        internal TextBox txtFileName;
        internal Button btnEdit;
        internal Button GrabButton;
        internal Button btnCopy;
        internal Button btnSave;
        internal Button btnUpload;
        internal Button uploadOptionsPickerButton;
        internal Popup uploadOptionsPicker;
        internal Grid MainToolbar;
        internal Grid MainToolbarChild;
        internal StackPanel Tools;
        internal RadioButton RBArrow;
        internal RadioButton RBPencil;
        internal RadioButton RBLine;
        internal RadioButton RBRect;
        internal RadioButton RBSolidRect;
        internal RadioButton RBCircle;
        internal RadioButton RBText;
        internal RadioButton RBBlur;
        internal RadioButton RBMagnify;
        internal RadioButton RBHighlight;
        internal RadioButton RBHighlightCircle;
        internal RadioButton RBHighlightRect;
        internal RadioButton RBNumberBadge;
        internal TextBox txtEmoji;
        internal RadioButton RBEmoji;
        internal Separator toolOptionsSeparator;
        internal Button colorPickerButton;
        internal Popup colorPicker;
        internal Button strokePickerButton;
        internal Popup strokePicker;
        internal Button BlurStylePickerButton;
        internal Popup BlurStylePicker;
        internal Button ArrowStylePickerButton;
        internal Popup ArrowStylePicker;
        internal Button FontSizePickerButton;
        internal Popup FontSizePicker;
        internal TextBox txtCustomFontSize;
        internal Button FontStylePickerButton;
        internal Popup FontStylePicker;
        internal Button watermarkPickerButton;
        internal Popup watermarkPicker;
        internal CheckBox chkWatermarkPopup;
        internal Grid LogoSelectionAreaPopup;
        internal Button btnUploadLogoPopup;
        internal Button btnRemoveLogoPopup;
        internal TextBlock txtWatermarkLogoUploadError;
        internal TextBox txtWatermarkPopup;
        internal TextBlock txtWatermarkPlaceholderPopup;
        internal Border WatermarkOpacitySliderValue;
        internal Slider TextOpacitySliderPopup;
        internal Border WatermarkShadowSliderValue;
        internal Slider TextShadowSliderPopup;
        internal Button WatermarkFillNone;
        internal Button WatermarkFillCustom;
        internal Button redactPickerButton;
        internal Popup redactPicker;
        internal ToggleButton RedactEmail;
        internal ToggleButton RedactPassword;
        internal ToggleButton RedactCreditCard;
        internal ToggleButton RedactIPAddress;
        internal ToggleButton RedactAPIKey;
        internal Button btnRedact;
        internal Button zoomPickerButton;
        internal Popup zoomPicker;
        internal RadioButton RBCrop;
        internal Grid CropToolbar;
        internal Label lblCropWidth;
        internal Label lblCropHeight;
        internal Button btnCropCancel;
        internal Button btnCrop;
        internal Button zoomPickerButtonCrop;
        internal Popup zoomPickerCrop;
        internal Button btnResetCrop;
        internal Border hintContainer;
        internal TextBlock hint;
        /// <summary>
        /// RenderTransform of hintContainer. Moving it shifts the hint on screen without a new
        /// layout pass.
        /// </summary>
        internal TranslateTransform borderTransform;
        internal Grid MainGridContainer;
        internal Grid MainBackgroundToolsContainer;
        internal ScrollViewer scrollViewerBG;
        internal StackPanel BackgroundTools;
        internal ComboBox cmbPresets;
        internal Button btnDeletePreset;
        internal Button btnSavePreset;
        internal Button btnAddPreset;
        internal Button btnNoBackground;
        internal WrapPanel BackgroundsWrapPanel;
        internal Button btnAddCustomBackground;
        internal Popup ImportOptionsPicker;
        internal Button BGColorCustom;
        internal Border BGPaddingSliderValue;
        internal Slider BGPaddingSlider;
        internal Border BGInsetSliderValue;
        internal Slider BGInsetSlider;
        internal CheckBox chkAutoBalance;
        internal Border BGRadiusSliderValue;
        internal Slider BGRadiusSlider;
        internal Border BGShadowSliderValue;
        internal Slider BGShadowSlider;
        internal Grid alignmentGrid;
        internal ComboBox cmbRatio;
        internal CheckBox chkShowSidebarByDefault;
        internal ScrollViewer scrollViewer;
        internal Grid MainDrawCanvas;
        internal Canvas backgroundCanvas;
        internal Border BackgroundContainer;
        internal Border ShadowBorder;
        internal Grid InsetGrid;
        internal Border InsetBorder2;
        internal Border InsetBorder;
        internal Grid imageGrid;
        internal Image imageElement;
        internal Canvas canvas1;
        internal Path backgroundPath;
        /// <summary>
        /// Eight crop handles, one for each corner and edge midpoint of imageGrid. All start
        /// Collapsed.
        /// </summary>
        internal Image topLeftCorner;
        internal Image topCenterCorner;
        internal Image topRightCorner;
        internal Image leftCenterCorner;
        internal Image bottomLeftCorner;
        internal Image rightCenterCorner;
        internal Image bottomCenterCorner;
        internal Image bottomRightCorner;

        /// <summary>
        /// Must run before any field is used, because every control field stays null until its
        /// builder runs. The window events are subscribed here, before any builder runs, so the
        /// handlers are in place by the time the window loads.
        /// </summary>
        public void InitializeComponent()
        {
            window = this;
            Closing += Window_Closing;
            Loaded += window_Loaded;
            Deactivated += window_Deactivated;
            Activated += window_Activated;
            MouseMove += window_MouseMove;
            MouseUp += window_MouseUp;
            KeyDown += window_KeyDown;
            PreviewKeyDown += window_PreviewKeyDown;
            SizeChanged += window_SizeChanged;
            LocationChanged += window_LocationChanged;
            PreviewMouseDown += window_PreviewMouseDown;

            mainCanvas = new Grid();
            toolbar1 = new RowDefinition { Height = GridLength.Auto };
            toolbar2 = new RowDefinition { Height = GridLength.Auto };
            mainCanvas.RowDefinitions.Add(toolbar1);
            mainCanvas.RowDefinitions.Add(toolbar2);
            mainCanvas.RowDefinitions.Add(new RowDefinition());
            Content = mainCanvas;

            BuildFileBar();
            BuildToolbar();
            BuildCropToolbar();
            BuildHint();
            BuildMainGrid();
        }

        /// <summary>
        /// Builds the file-name bar in row 0: the name box, the edit and grab buttons, copy, save,
        /// upload and the upload-options popup.
        /// </summary>
        private void BuildFileBar()
        {
            var fileBar = new StackPanel { Orientation = Orientation.Horizontal };

            txtFileName = new TextBox { IsReadOnly = true };
            // One-way and read-only, so the box shows FileNameToAnnotate but never writes back to
            // it.
            txtFileName.SetBinding(TextBox.TextProperty, new Binding(nameof(FileNameToAnnotate)) { Source = this, Mode = BindingMode.OneWay });
            // A click on the name box goes to the same handler as btnEdit.
            txtFileName.MouseDown += EditFileName_Click;
            txtFileName.KeyDown += txtFileName_KeyDown;
            txtFileName.LostFocus += txtFileName_LostFocus;

            btnEdit = NewButton(EditFileName_Click);

            // GrabButton has no Click handler. It reacts to the tunnelling
            // PreviewMouseLeftButtonDown, which fires before the button handles the press itself.
            GrabButton = new Button();
            GrabButton.PreviewMouseLeftButtonDown += Grab_PreviewMouseLeftButtonDown;

            btnCopy = NewButton(Copy_Click);
            btnSave = NewButton(Save_Click);
            btnUpload = NewButton(Upload_Click);
            uploadOptionsPickerButton = NewButton(UploadOptions_Click);
            // Three options share UploadOptionsSelected, which reads the after-upload action
            // (JSPostUploadAction) from the Tag. The last three reuse the same handlers as the main
            // copy and save buttons.
            uploadOptionsPicker = NewPopup(uploadOptionsPickerButton,
                NewButton(UploadOptionsSelected, "GenShareableLink"),
                NewButton(UploadOptionsSelected, "GetRawFileLink"),
                NewButton(UploadOptionsSelected, "Open"),
                NewButton(CopySave_Click),
                NewButton(Copy_Click),
                NewButton(Save_Click));

            // The popup sits in the panel beside its button, but NewPopup set its PlacementTarget,
            // so it opens relative to that button and not where it sits in the panel.
            AddChildren(fileBar, txtFileName, btnEdit, GrabButton, btnCopy, btnSave, btnUpload, uploadOptionsPickerButton, uploadOptionsPicker);
            Grid.SetRow(fileBar, 0);
            mainCanvas.Children.Add(fileBar);
        }

        /// <summary>
        /// Builds the main toolbar in row 1. Tools is one horizontal strip holding the tool radio
        /// buttons, the option pickers with their popups, the watermark and redact pickers, zoom,
        /// and crop.
        /// </summary>
        private void BuildToolbar()
        {
            MainToolbar = new Grid();
            MainToolbarChild = new Grid();
            Tools = new StackPanel { Orientation = Orientation.Horizontal };
            MainToolbarChild.Children.Add(Tools);
            MainToolbar.Children.Add(MainToolbarChild);
            // CropToolbar is later added to the same row and cell, so the two overlap. Nothing
            // here hides either one.
            Grid.SetRow(MainToolbar, 1);
            mainCanvas.Children.Add(MainToolbar);

            // The background-options button comes first in the strip and has no Tag.
            Tools.Children.Add(NewButton(BackgroundOptions_Click));

            // None of these radio buttons sets a GroupName, so WPF groups them by their shared
            // parent Tools. Checking one tool unchecks the others, and that includes RBEmoji and
            // RBCrop, which sit in the same panel.
            RBArrow = NewTool("Arrow");
            RBPencil = NewTool("Pencil");
            RBLine = NewTool("Line");
            RBRect = NewTool("Rect");
            RBSolidRect = NewTool("SolidRect");
            RBCircle = NewTool("Circle");
            RBText = NewTool("Text");
            RBBlur = NewTool("Blur");
            RBMagnify = NewTool("Magnify");
            RBHighlight = NewTool("Highlight");
            RBHighlightCircle = NewTool("HighlightCircle");
            RBHighlightRect = NewTool("HighlightRect");
            RBNumberBadge = NewTool("NumberBadge");
            AddChildren(Tools, RBArrow, RBPencil, RBLine, RBRect, RBSolidRect, RBCircle, RBText, RBBlur, RBMagnify, RBHighlight, RBHighlightCircle, RBHighlightRect, RBNumberBadge);

            txtEmoji = new TextBox();
            txtEmoji.PreviewTextInput += TxtEmoji_PreviewTextInput;
            // RBEmoji is not built by NewTool, so RadioButton_Checked is never attached to it. It
            // reacts through PreviewMouseLeftButtonDown instead.
            RBEmoji = new RadioButton();
            RBEmoji.PreviewMouseLeftButtonDown += RBEmoji_PreviewMouseLeftButtonDown;
            toolOptionsSeparator = new Separator();
            AddChildren(Tools, txtEmoji, RBEmoji, toolOptionsSeparator);

            colorPickerButton = NewButton(Color_Click);
            // Eight fixed colour swatches followed by a button for a custom colour.
            colorPicker = NewPopup(colorPickerButton, NewColorButton(Colors.Red), NewColorButton(Colors.Orange), NewColorButton(Colors.Yellow),
                NewColorButton(Colors.LimeGreen), NewColorButton(Colors.DodgerBlue), NewColorButton(Colors.Purple), NewColorButton(Colors.Black),
                NewColorButton(Colors.White), NewButton(CustomColor_Click));

            strokePickerButton = NewButton(Stroke_Click);
            // The widths are strings in the Tag ("1" to "6"), not numbers, so StrokeSelected gets
            // text.
            strokePicker = NewPopup(strokePickerButton, NewButton(StrokeSelected, "1"), NewButton(StrokeSelected, "2"), NewButton(StrokeSelected, "3"),
                NewButton(StrokeSelected, "4"), NewButton(StrokeSelected, "5"), NewButton(StrokeSelected, "6"));

            BlurStylePickerButton = NewButton(BlurStyle_Click);
            BlurStylePicker = NewPopup(BlurStylePickerButton,
                NewButton(BlurStyleSelected, "pixelate"),
                NewButton(BlurStyleSelected, "blur"));

            ArrowStylePickerButton = NewButton(ArrowStyle_Click);
            ArrowStylePicker = NewPopup(ArrowStylePickerButton,
                NewButton(ArrowStyleSelected, "standard"),
                NewButton(ArrowStyleSelected, "fancy"),
                NewButton(ArrowStyleSelected, "curved"),
                NewButton(ArrowStyleSelected, "double-head"));

            AddChildren(Tools, colorPickerButton, colorPicker, strokePickerButton, strokePicker, BlurStylePickerButton, BlurStylePicker, ArrowStylePickerButton, ArrowStylePicker);

            // Custom font size: a filtered text box plus up and down RepeatButtons. These share
            // one handler and differ only by Tag.
            txtCustomFontSize = new TextBox();
            txtCustomFontSize.PreviewTextInput += CustomFontTextBox_PreviewTextInput;
            txtCustomFontSize.KeyDown += CustomFontTextBox_KeyDown;
            // A RepeatButton keeps raising Click while it is held down, so holding it repeats the
            // step.
            var increaseFontSize = new RepeatButton { Tag = "up" };
            increaseFontSize.Click += CustomFontSizeButton_Click;
            var decreaseFontSize = new RepeatButton { Tag = "down" };
            decreaseFontSize.Click += CustomFontSizeButton_Click;

            FontSizePickerButton = NewButton(FontSizePicker_Click);
            // Six preset sizes are passed as strings in the Tag. The custom-size controls come
            // after them in the same popup.
            FontSizePicker = NewPopup(FontSizePickerButton,
                NewButton(TextSizeSelected, "14"),
                NewButton(TextSizeSelected, "18"),
                NewButton(TextSizeSelected, "24"),
                NewButton(TextSizeSelected, "30"),
                NewButton(TextSizeSelected, "36"),
                NewButton(TextSizeSelected, "48"),
                txtCustomFontSize,
                increaseFontSize,
                decreaseFontSize);

            FontStylePickerButton = NewButton(FontStylePicker_Click);
            FontStylePicker = NewPopup(FontStylePickerButton,
                NewButton(TextStyleSelected, "standard"),
                NewButton(TextStyleSelected, "rounded"),
                NewButton(TextStyleSelected, "outlined"),
                NewButton(TextStyleSelected, "outlined-inverse"),
                NewButton(TextStyleSelected, "mono"),
                NewButton(TextStyleSelected, "box"),
                NewButton(TextStyleSelected, "mono-box"),
                NewButton(TextStyleSelected, "rounded-box"));

            AddChildren(Tools, FontSizePickerButton, FontSizePicker, FontStylePickerButton, FontStylePicker);

            // Called at this point so the watermark picker sits between the font-style picker and
            // the redact picker in Tools.
            BuildWatermarkPicker();

            redactPickerButton = NewButton(RedactPicker_Click);
            // Each NewToggle call registers the name "Redact" + info type, so the five info types
            // must stay distinct.
            RedactEmail = NewToggle("Email");
            RedactPassword = NewToggle("Password");
            RedactCreditCard = NewToggle("CreditCard");
            RedactIPAddress = NewToggle("IPAddress");
            RedactAPIKey = NewToggle("APIKey");
            btnRedact = NewButton(Redact_Click);
            // Redaction can be applied once OCR found something to hide.
            btnRedact.SetBinding(IsEnabledProperty, new Binding(nameof(RedactionAvailable)) { Source = this });
            redactPicker = NewPopup(redactPickerButton, RedactEmail, RedactPassword, RedactCreditCard, RedactIPAddress, RedactAPIKey, btnRedact);

            zoomPickerButton = NewButton(Zoom_Click);
            // The crop toolbar builds its own zoom popup with NewZoomPopup, so there are two
            // independent sets of zoom controls.
            zoomPicker = NewZoomPopup(zoomPickerButton);

            // Crop is created last and added at the end of Tools, after zoom. As a radio button in
            // Tools it still belongs to the same group as the other tools.
            RBCrop = NewTool("Crop");

            AddChildren(Tools, redactPickerButton, redactPicker, zoomPickerButton, zoomPicker, RBCrop);
        }

        /// <summary>
        /// Builds the watermark popup. A stack of settings lies under a transparent overlay in the
        /// same grid, and the popup is built by hand rather than by NewPopup because its child is
        /// that grid.
        /// </summary>
        private void BuildWatermarkPicker()
        {
            watermarkPickerButton = NewButton(WatermarkPicker_Click);

            chkWatermarkPopup = new CheckBox();
            // Checked and Unchecked share one handler, so the handler gets the same call for both
            // and must read IsChecked itself.
            chkWatermarkPopup.Checked += chkWatermark_Checked;
            chkWatermarkPopup.Unchecked += chkWatermark_Checked;

            // Both tabs share WatermarkTab_Click, which reads the WatermarkMode from the Tag.
            var logoTab = new RadioButton { Tag = "Logo" };
            logoTab.Click += WatermarkTab_Click;
            var textTab = new RadioButton { Tag = "Text" };
            textTab.Click += WatermarkTab_Click;

            LogoSelectionAreaPopup = new Grid();
            btnUploadLogoPopup = NewButton(UploadLogo_Click);
            btnRemoveLogoPopup = NewButton(RemoveLogo_Click);
            txtWatermarkLogoUploadError = new TextBlock();
            var logoPanel = new StackPanel();
            AddChildren(logoPanel, btnUploadLogoPopup, btnRemoveLogoPopup, txtWatermarkLogoUploadError);
            LogoSelectionAreaPopup.Children.Add(logoPanel);

            txtWatermarkPopup = new TextBox();
            // UpdateSourceTrigger.PropertyChanged writes WatermarkText on every keystroke, not
            // only when focus leaves. LostFocus and TextChanged still fire on top of that.
            txtWatermarkPopup.SetBinding(TextBox.TextProperty, new Binding(nameof(WatermarkText)) { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            txtWatermarkPopup.LostFocus += txtWatermark_LostFocus;
            txtWatermarkPopup.TextChanged += txtWatermark_TextChanged;
            // The placeholder shares the grid cell with the text box and is drawn above it.
            // Because it ignores hit testing, clicks pass through to the box.
            txtWatermarkPlaceholderPopup = new TextBlock { IsHitTestVisible = false };
            var watermarkTextGrid = new Grid();
            AddChildren(watermarkTextGrid, txtWatermarkPopup, txtWatermarkPlaceholderPopup);

            WatermarkOpacitySliderValue = new Border();
            // The null skips a ValueChanged handler, so opacity changes reach the window only
            // through the two-way binding to WatermarkOpacity.
            TextOpacitySliderPopup = NewSlider(null, WatermarkOpacitySlider_PreviewMouseLeftButtonDown, WatermarkOpacitySlider_PreviewMouseLeftButtonUp);
            // Minimum and Maximum are set before the binding, so the bound value is held to the
            // final range rather than the Slider default of 0 to 10.
            TextOpacitySliderPopup.Minimum = WatermarkOpacityMin;
            TextOpacitySliderPopup.Maximum = 100;
            TextOpacitySliderPopup.SetBinding(RangeBase.ValueProperty, new Binding(nameof(WatermarkOpacity)) { Source = this, Mode = BindingMode.TwoWay });

            WatermarkShadowSliderValue = new Border();
            TextShadowSliderPopup = NewSlider(WatermarkShadowSlider_ValueChanged, WatermarkShadowSlider_PreviewMouseLeftButtonDown, WatermarkShadowSlider_PreviewMouseLeftButtonUp);
            // With the default Minimum of 0, the default TickFrequency of 1 and snapping, the
            // shadow takes only 0, 1, 2 or 3. A drag to 1.6 lands on 2.
            TextShadowSliderPopup.Maximum = 3;
            TextShadowSliderPopup.IsSnapToTickEnabled = true;
            TextShadowSliderPopup.SetBinding(RangeBase.ValueProperty, new Binding(nameof(WatermarkShadow)) { Source = this, Mode = BindingMode.TwoWay });

            // This button has no Tag, so WatermarkFillColor_Click receives null from it, while the
            // preset fills below pass a colour string.
            WatermarkFillNone = NewButton(WatermarkFillColor_Click);
            WatermarkFillCustom = NewButton(WatermarkFillColorCustom_Click);

            var watermarkPanel = new StackPanel();
            AddChildren(watermarkPanel, chkWatermarkPopup, logoTab, textTab, LogoSelectionAreaPopup, watermarkTextGrid,
                WatermarkOpacitySliderValue, TextOpacitySliderPopup, WatermarkShadowSliderValue, TextShadowSliderPopup,
                WatermarkFillNone);
            // The preset fills name their colour in the Tag, as WatermarkFillColor_Click reads it.
            foreach (string fill in PresetWatermarkFillColors)
                watermarkPanel.Children.Add(NewButton(WatermarkFillColor_Click, fill));
            // Added after the loop so the custom-fill button always comes after every preset fill.
            watermarkPanel.Children.Add(WatermarkFillCustom);

            // Added after watermarkPanel in the same grid, so it covers the panel. Its tunnelling
            // PreviewMouseDown handler runs before any control inside gets the press.
            // It covers the panel only while the watermark's customization is locked (free plan);
            // a transparent background lets it take the presses.
            var watermarkLockedOverlay = new Border { Background = Brushes.Transparent };
            watermarkLockedOverlay.SetBinding(VisibilityProperty, new Binding(nameof(WatermarkCustomizationLocked)) { Source = this, Converter = new BooleanToVisibilityConverter() });
            watermarkLockedOverlay.PreviewMouseDown += WatermarkLockedOverlay_PreviewMouseDown;

            var watermarkGrid = new Grid();
            AddChildren(watermarkGrid, watermarkPanel, watermarkLockedOverlay);

            // Default placement puts the popup below watermarkPickerButton.
            watermarkPicker = new Popup { PlacementTarget = watermarkPickerButton, Child = watermarkGrid };

            AddChildren(Tools, watermarkPickerButton, watermarkPicker);
        }

        /// <summary>
        /// Builds the crop toolbar: size labels, cancel, crop, its own zoom picker and reset. It
        /// goes in row 1 after MainToolbar, so where they overlap it is drawn on top.
        /// </summary>
        private void BuildCropToolbar()
        {
            CropToolbar = new Grid();
            var cropPanel = new StackPanel { Orientation = Orientation.Horizontal };

            lblCropWidth = new Label();
            lblCropHeight = new Label();
            btnCropCancel = NewButton(CropCancel_Click);
            btnCrop = NewButton(Crop_Click);
            // Zoom_Click also serves the main zoom button, whose Tag is null. The Tag "crop" is
            // what tells the two apart.
            zoomPickerButtonCrop = NewButton(Zoom_Click, "crop");
            zoomPickerCrop = NewZoomPopup(zoomPickerButtonCrop);
            btnResetCrop = NewButton(ResetCrop_Click);

            AddChildren(cropPanel, lblCropWidth, lblCropHeight, btnCropCancel, btnCrop, zoomPickerButtonCrop, zoomPickerCrop, btnResetCrop);
            CropToolbar.Children.Add(cropPanel);
            Grid.SetRow(CropToolbar, 1);
            mainCanvas.Children.Add(CropToolbar);
        }

        /// <summary>
        /// The hint shares row 2 with MainGridContainer.
        /// </summary>
        private void BuildHint()
        {
            hint = new TextBlock();
            borderTransform = new TranslateTransform();
            hintContainer = new Border
            {
                Child = hint,
                RenderTransform = borderTransform
            };
            // It is added last for now. BuildMainGrid then inserts the main grid in front of it,
            // so the hint stays above the drawing area.
            Grid.SetRow(hintContainer, 2);
            mainCanvas.Children.Add(hintContainer);
        }

        /// <summary>
        /// Two columns: an Auto-width background sidebar in column 0 and the drawing area in the
        /// star column 1.
        /// </summary>
        private void BuildMainGrid()
        {
            MainGridContainer = new Grid();
            MainGridContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            MainGridContainer.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(MainGridContainer, 2);
            // At this point the children are fileBar, MainToolbar, CropToolbar and hintContainer,
            // so IndexOf returns 3. Inserting there pushes the hint to index 4, which draws it
            // over the main grid. If BuildHint had not run yet, IndexOf would return -1 and the
            // insert would fail.
            mainCanvas.Children.Insert(mainCanvas.Children.IndexOf(hintContainer), MainGridContainer);

            BuildBackgroundTools();
            BuildDrawArea();
        }

        /// <summary>
        /// Builds the scrolling sidebar in column 0: presets, backgrounds, sliders, alignment,
        /// ratio and the sidebar default.
        /// </summary>
        private void BuildBackgroundTools()
        {
            MainBackgroundToolsContainer = new Grid();
            scrollViewerBG = new ScrollViewer();
            scrollViewerBG.ScrollChanged += scrollViewerBG_ScrollChanged;
            BackgroundTools = new StackPanel();
            scrollViewerBG.Content = BackgroundTools;
            MainBackgroundToolsContainer.Children.Add(scrollViewerBG);
            Grid.SetColumn(MainBackgroundToolsContainer, 0);
            MainGridContainer.Children.Add(MainBackgroundToolsContainer);

            // Editable (but not typed into) so that PresetModified can show the name with "*".
            cmbPresets = new ComboBox { IsEditable = true, IsReadOnly = true };
            cmbPresets.SelectionChanged += Presets_SelectionChanged;
            btnDeletePreset = NewButton(DeletePreset_Click);
            btnSavePreset = NewButton(SavePreset_Click);
            btnAddPreset = NewButton(AddPreset_Click);
            btnNoBackground = NewButton(btnNoBackground_Click);
            BackgroundsWrapPanel = new WrapPanel();
            btnAddCustomBackground = NewButton(AddBackgroundButton_Click);
            // The import popup is anchored to btnAddCustomBackground, which also has its own Click
            // handler.
            ImportOptionsPicker = NewPopup(btnAddCustomBackground,
                NewButton(ImportFromComputer),
                NewButton(ImportStockImages));
            BGColorCustom = new Button();

            BGPaddingSliderValue = new Border();
            // Each background slider has a value border just before it. Each reports through
            // ValueChanged plus left-button down and up, so the handlers can tell a drag's start
            // and end from the steps in between.
            BGPaddingSlider = NewSlider(BGPaddingSlider_ValueChanged, BGPaddingSlider_PreviewMouseLeftButtonDown, BGPaddingSlider_PreviewMouseLeftButtonUp);
            // Only Maximum is set. Minimum keeps the default 0, so padding runs 0 to 200, inset 0
            // to 100, radius 0 to 50 and shadow 0 to 100.
            BGPaddingSlider.Maximum = 200;

            BGInsetSliderValue = new Border();
            BGInsetSlider = NewSlider(BGInsetSlider_ValueChanged, BGInsetSlider_PreviewMouseLeftButtonDown, BGInsetSlider_PreviewMouseLeftButtonUp);
            BGInsetSlider.Maximum = 100;

            chkAutoBalance = new CheckBox();
            // One handler for both states, so it has to read IsChecked.
            chkAutoBalance.Checked += chkAutoBalance_Checked;
            chkAutoBalance.Unchecked += chkAutoBalance_Checked;

            BGRadiusSliderValue = new Border();
            BGRadiusSlider = NewSlider(BGRadiusSlider_ValueChanged, BGRadiusSlider_PreviewMouseLeftButtonDown, BGRadiusSlider_PreviewMouseLeftButtonUp);
            BGRadiusSlider.Maximum = 50;

            BGShadowSliderValue = new Border();
            BGShadowSlider = NewSlider(BGShadowSlider_ValueChanged, BGShadowSlider_PreviewMouseLeftButtonDown, BGShadowSlider_PreviewMouseLeftButtonUp);
            BGShadowSlider.Maximum = 100;

            // Nine buttons in three rows and columns, each naming its alignment in the Tag.
            alignmentGrid = new Grid();
            // Row names are joined to column names with an underscore. Row 1 and column 2 give
            // "mid_right", and the nine Tags run from "top_left" to "bottom_right".
            string[] rows = { "top", "mid", "bottom" }, columns = { "left", "center", "right" };
            // Three rows and three columns are added in one loop, since both counts are three.
            for (int i = 0; i < 3; i++)
            {
                alignmentGrid.RowDefinitions.Add(new RowDefinition());
                alignmentGrid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    var alignment = NewButton(BackgroundAlignment_Click, rows[row] + "_" + columns[column]);
                    Grid.SetRow(alignment, row);
                    Grid.SetColumn(alignment, column);
                    alignmentGrid.Children.Add(alignment);
                }
            }

            // The ratios are plain strings, and nothing here selects one, so the box starts at
            // SelectedIndex -1.
            cmbRatio = new ComboBox { ItemsSource = new[] { "Auto", "16:9", "4:3", "3:2", "1:1", "9:16", "3:4" } };
            cmbRatio.SelectionChanged += cmbRatio_SelectionChanged;

            chkShowSidebarByDefault = new CheckBox();
            chkShowSidebarByDefault.Checked += ShowSidebarByDefault_Changed;
            chkShowSidebarByDefault.Unchecked += ShowSidebarByDefault_Changed;

            // Children stack top to bottom in this order.
            AddChildren(BackgroundTools, cmbPresets, btnDeletePreset, btnSavePreset, btnAddPreset, btnNoBackground,
                BackgroundsWrapPanel, btnAddCustomBackground, ImportOptionsPicker, BGColorCustom,
                BGPaddingSliderValue, BGPaddingSlider, BGInsetSliderValue, BGInsetSlider, chkAutoBalance,
                BGRadiusSliderValue, BGRadiusSlider, BGShadowSliderValue, BGShadowSlider,
                alignmentGrid, cmbRatio, chkShowSidebarByDefault);
        }

        /// <summary>
        /// Builds the nested drawing area. Going inward: scrollViewer, MainDrawCanvas, then
        /// BackgroundContainer, ShadowBorder, InsetGrid, InsetBorder and imageGrid, with the image,
        /// the annotation canvas, the path and the crop handles at the centre.
        /// </summary>
        private void BuildDrawArea()
        {
            scrollViewer = new ScrollViewer();
            scrollViewer.ScrollChanged += scrollViewer_ScrollChanged;
            Grid.SetColumn(scrollViewer, 1);
            MainGridContainer.Children.Add(scrollViewer);

            MainDrawCanvas = new Grid();
            scrollViewer.Content = MainDrawCanvas;

            backgroundCanvas = new Canvas();
            BackgroundContainer = new Border();
            // Both share MainDrawCanvas's single cell. backgroundCanvas is added first, so it is
            // drawn behind BackgroundContainer.
            AddChildren(MainDrawCanvas, backgroundCanvas, BackgroundContainer);

            ShadowBorder = new Border();
            BackgroundContainer.Child = ShadowBorder;

            InsetGrid = new Grid();
            ShadowBorder.Child = InsetGrid;

            // Its fill makes the opacity mask (InsetBorder2_SizeChanged) that rounds the picture.
            InsetBorder2 = new Border { Background = Brushes.White };
            InsetBorder2.SizeChanged += InsetBorder2_SizeChanged;
            InsetBorder = new Border();
            InsetBorder.SizeChanged += InsetBorder_SizeChanged;
            // InsetBorder2 comes first in the shared cell, so it lies behind InsetBorder.
            AddChildren(InsetGrid, InsetBorder2, InsetBorder);

            imageGrid = new Grid();
            InsetBorder.Child = imageGrid;

            imageElement = new Image();
            imageElement.SizeChanged += imageElement_SizeChanged;
            imageElement.LayoutUpdated += imageElement_LayoutUpdated;
            canvas1 = new Canvas();
            backgroundPath = new Path();

            // Each handle is aligned to an edge or corner of imageGrid. Because the grid wraps the
            // image, the handles sit at its four corners and four edge midpoints.
            topLeftCorner = NewCorner(HorizontalAlignment.Left, VerticalAlignment.Top);
            topCenterCorner = NewCorner(HorizontalAlignment.Center, VerticalAlignment.Top);
            topRightCorner = NewCorner(HorizontalAlignment.Right, VerticalAlignment.Top);
            leftCenterCorner = NewCorner(HorizontalAlignment.Left, VerticalAlignment.Center);
            bottomLeftCorner = NewCorner(HorizontalAlignment.Left, VerticalAlignment.Bottom);
            rightCenterCorner = NewCorner(HorizontalAlignment.Right, VerticalAlignment.Center);
            bottomCenterCorner = NewCorner(HorizontalAlignment.Center, VerticalAlignment.Bottom);
            bottomRightCorner = NewCorner(HorizontalAlignment.Right, VerticalAlignment.Bottom);

            // Order sets the stacking in imageGrid's cell. The image is at the bottom, canvas1 and
            // backgroundPath are above it, and the crop handles are last so they stay above
            // everything.
            AddChildren(imageGrid, imageElement, canvas1, backgroundPath,
                topLeftCorner, topCenterCorner, topRightCorner, leftCenterCorner,
                bottomLeftCorner, rightCenterCorner, bottomCenterCorner, bottomRightCorner);
        }

        /// <summary>
        /// Each call makes new controls, because an element can have only one parent and the two
        /// zoom popups cannot share children. Five preset Tags ("Fit", "50", "100", "150", "200")
        /// come first, then two separate zoom sliders.
        /// </summary>
        private Popup NewZoomPopup(UIElement placementTarget)
        {
            return NewPopup(placementTarget,
                NewButton(ZoomSelected, "Fit"),
                NewButton(ZoomSelected, "50"),
                NewButton(ZoomSelected, "100"),
                NewButton(ZoomSelected, "150"),
                NewButton(ZoomSelected, "200"),
                NewZoomSlider(),
                NewZoomSlider());
        }

        /// <summary>
        /// Only Click is hooked, and Tag defaults to null, which the shared handlers may receive
        /// from untagged buttons.
        /// </summary>
        private static Button NewButton(RoutedEventHandler click, object tag = null)
        {
            var button = new Button { Tag = tag };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// A colour swatch: ColorSelected takes the colour from its Background.
        /// </summary>
        private Button NewColorButton(Color color)
        {
            // A 20 by 20 square filled with the swatch colour.
            var button = NewButton(ColorSelected);
            button.Background = new SolidColorBrush(color);
            button.Width = button.Height = 20;
            return button;
        }

        /// <summary>
        /// A tool button: RadioButton_Checked reads the tool's name from its Content.
        /// </summary>
        private RadioButton NewTool(string name)
        {
            // Only Checked is hooked, so the handler runs when a tool is chosen but not when it is
            // left.
            var tool = new RadioButton { Content = name };
            tool.Checked += RadioButton_Checked;
            return tool;
        }

        /// <summary>
        /// The Tag names the InfoType that ToggleRedactionFeature switches; the name
        /// ("Redact" + Tag) lets the constructor find the toggle with FindName.
        /// </summary>
        private ToggleButton NewToggle(string infoType)
        {
            // Content repeats the info type, so the toggle shows its Tag as its text.
            var toggle = new ToggleButton { Tag = infoType, Content = infoType };
            toggle.Click += ToggleRedactionFeature;
            // A window built in code has no NameScope, and RegisterName would throw without one.
            // It is made on the first toggle and reused for the rest. Registering the same name
            // twice would throw too.
            if (NameScope.GetNameScope(this) == null)
                NameScope.SetNameScope(this, new NameScope());
            RegisterName("Redact" + infoType, toggle);
            return toggle;
        }

        private Slider NewZoomSlider()
        {
            // Value is set after Maximum in the initializer. Otherwise the default Maximum of 10
            // would coerce 100 down to 10. ValueChanged is hooked afterwards, so this initial
            // value raises no event.
            var slider = new Slider { Minimum = 10, Maximum = 200, Value = 100 };
            slider.ValueChanged += ZoomSlider_ValueChanged;
            return slider;
        }

        /// <summary>
        /// Each handler is optional, and a null one is simply not attached, as the watermark
        /// opacity slider does with valueChanged.
        /// </summary>
        private static Slider NewSlider(RoutedPropertyChangedEventHandler<double> valueChanged, MouseButtonEventHandler mouseDown, MouseButtonEventHandler mouseUp)
        {
            var slider = new Slider();
            if (valueChanged != null) slider.ValueChanged += valueChanged;
            if (mouseDown != null) slider.PreviewMouseLeftButtonDown += mouseDown;
            if (mouseUp != null) slider.PreviewMouseLeftButtonUp += mouseUp;
            return slider;
        }

        /// <summary>
        /// A crop handle: a white square with a dark edge.
        /// </summary>
        private static readonly ImageSource CropHandleImage = new DrawingImage(new GeometryDrawing(Brushes.White,
            new Pen(Brushes.DimGray, 1), new RectangleGeometry(new Rect(0, 0, 10, 10))));

        /// <summary>
        /// Returns a crop handle aligned by the given alignments, using the shared image and hidden
        /// until shown elsewhere.
        /// </summary>
        private static Image NewCorner(HorizontalAlignment horizontal, VerticalAlignment vertical)
        {
            return new Image
            {
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical,
                Source = CropHandleImage,
                Visibility = Visibility.Collapsed
            };
        }

        /// <summary>
        /// Lays the children out in a vertical StackPanel. The popup stays closed until IsOpen is
        /// set, and by default it opens below placementTarget.
        /// </summary>
        private static Popup NewPopup(UIElement placementTarget, params UIElement[] children)
        {
            var panel = new StackPanel();
            AddChildren(panel, children);
            return new Popup { PlacementTarget = placementTarget, Child = panel };
        }

        /// <summary>
        /// Adds in the given order, which sets the order in a stack panel and the drawing order
        /// within a grid cell. An element that already has a parent cannot be added again.
        /// </summary>
        private static void AddChildren(Panel panel, params UIElement[] children)
        {
            foreach (var child in children)
            {
                panel.Children.Add(child);
            }
        }
    }
}
