/*
 * Handles the annotation window's keyboard shortcuts, its close-and-hide sequence, its size and
 * position on screen, image loading, and which tool-option buttons are shown. Escape goes through
 * TryCloseAnnotationWindow and the title-bar close goes through Window_Closing. Both ask
 * ConfirmDiscardChanges, then run CleanUpAndHide, which saves settings, resets state and ends in
 * ReleaseWindowAfterCleanup. The _isClosingAfterCleanup and _closingFromSystemChrome flags stop
 * the close path from running twice and stop a second Close call. SetMaxWindowSize sets
 * MaxWidth/MaxHeight from the current screen and taskbar, and PrepareForShow and SetWindowSize
 * clamp the window size against those limits before CenterWindowOnScreen places it.
 */
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.UI.Annotations;
using Dalriria.UI.Helpers;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dalriria.UI
{
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Reads live key state through Keyboard.IsKeyDown rather than e.Key, so held combinations
        /// are tested directly. Branch order matters: crop-confirm with Enter comes first, and
        /// Ctrl+C and Ctrl+V are tested before plain C and V. Keys pressed while a TextBox has
        /// focus are ignored entirely, so typing text never triggers a tool shortcut.
        /// </summary>
        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.IsDown && (e.OriginalSource is TextBox) == false)
            {
                // When a crop area is set up, Enter applies the crop and returns at once, so no
                // other shortcut runs for that key press.
                if (CropMode && CropInitialized && Keyboard.IsKeyDown(Key.Return))
                {
                    Crop_Click(null, null);
                    return;
                }

                if (Keyboard.IsKeyDown(Key.Escape))
                {
                    if (e.OriginalSource is TextBox) return;
                    // Pickers close before the discard prompt, so no open popup stays behind if
                    // the window is cleaned up.
                    ClosePickersExcept(null);
                    TryCloseAnnotationWindow();
                }
                else if (Keyboard.IsKeyDown(Key.Delete) || Keyboard.IsKeyDown(Key.Back))
                {
                    DeleteAnnotation(getSelectedAnnotation(), false);
                }
                else if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && Keyboard.IsKeyDown(Key.C))
                {
                    var upgradeAnnotation = getSelectedAnnotation();
                    // Watermark annotations cannot be copied. Only the reference and its starting
                    // location are stored, and the paste counter restarts at zero for each new
                    // copy.
                    if (upgradeAnnotation == null || IsDedicatedWatermarkAnnotation(upgradeAnnotation))
                        return;
                    copiedAnnotation = upgradeAnnotation;
                    copiedAnnotationInitialLocation = copiedAnnotation.GetLocation();
                    copiedAnnotationPasteCount = 0;
                }
                else if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && Keyboard.IsKeyDown(Key.V))
                {
                    PasteAnnotation();
                }
                else if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.Return))
                {
                    // Ctrl+Enter, Ctrl+Z, Ctrl+Y and Alt+B test only the left modifier key, unlike
                    // copy and paste, which accept either Ctrl key.
                    UploadAnnotation();
                }
                else if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.Z))
                {
                    Undo_Click(null, null);
                }
                else if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.Y))
                {
                    Redo_Click(null, null);
                }
                else if (Keyboard.IsKeyDown(Key.LeftAlt) && Keyboard.IsKeyDown(Key.B))
                {
                    ClearBackground(true);
                }
                else if (Keyboard.IsKeyDown(Key.LeftCtrl) == false && Keyboard.IsKeyDown(Key.LeftAlt) == false && Keyboard.IsKeyDown(Key.RightCtrl) == false && Keyboard.IsKeyDown(Key.RightAlt) == false)
                {
                    if (Keyboard.IsKeyDown(Key.A))
                    {
                        RBArrow.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.P))
                    {
                        RBPencil.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.L))
                    {
                        RBLine.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.S))
                    {
                        RBRect.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.Q))
                    {
                        RBSolidRect.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.E))
                    {
                        RBCircle.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.T))
                    {
                        RBText.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.X))
                    {
                        RBBlur.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.M))
                    {
                        RBMagnify.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.H))
                    {
                        RBHighlight.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.O))
                    {
                        RBHighlightCircle.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.F))
                    {
                        RBHighlightRect.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.C))
                    {
                        RBCrop.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.N))
                    {
                        RBNumberBadge.IsChecked = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.D))
                    {
                        // Marks the key as handled so the D keystroke is not routed any further
                        // once file-name editing starts.
                        e.Handled = true;
                        EditFileName_Click(null, null);
                    }
                    else if (Keyboard.IsKeyDown(Key.OemPlus) || Keyboard.IsKeyDown(Key.Add))
                    {
                        // Zoom is kept between 25 and 100 percent. With an example step of 10,
                        // zoom 95 goes up to 105 and is capped at 100. The value is passed as a
                        // string because SetZoom also accepts "Fit".
                        var val = CurrentZoom + ZoomStep;
                        if (val > 100) val = 100;
                        SetZoom(Convert.ToString(val));

                    }
                    else if (Keyboard.IsKeyDown(Key.OemMinus) || Keyboard.IsKeyDown(Key.Subtract))
                    {
                        var val = CurrentZoom - ZoomStep;
                        if (val < 25) val = 25;
                        SetZoom(Convert.ToString(val));
                    }
                    else if (Keyboard.IsKeyDown(Key.Oem2))
                    {
                        // Oem2 is the slash / question-mark key on a US layout; it fits the image
                        // to the view.
                        SetZoom("Fit");
                    }
                    else if (Keyboard.IsKeyDown(Key.R))
                    {
                        // Redaction runs only when its toolbar button is enabled, so the shortcut
                        // follows the same rule as the button.
                        if (btnRedact.IsEnabled)
                            Redact_Click(null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true without asking when nothing would be lost, meaning no annotations, no
        /// background colour and no background image. Otherwise only a Yes answer to the dialog
        /// allows the close.
        /// </summary>
        private bool ConfirmDiscardChanges()
        {
            if (annotations.Count == 0 && BackgroundColor == "" && BackgroundImage == "")
                return true;

            MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show("Your changes will be lost if you close this window. Are you sure you want to continue?", "Discard Changes?", System.Windows.MessageBoxButton.YesNo);
            return messageBoxResult == System.Windows.MessageBoxResult.Yes;
        }

        private void TryCloseAnnotationWindow()
        {
            // Once cleanup has released the window, further Escape presses do nothing.
            if (_isClosingAfterCleanup)
                return;

            if (!ConfirmDiscardChanges())
                return;

            CleanUpAndHide();
        }

        /// <summary>
        /// Handles the title-bar or system close. Declining the prompt cancels the close. Otherwise
        /// _closingFromSystemChrome is set during cleanup so ReleaseWindowAfterCleanup does not
        /// call Close again while WPF is already closing. The finally block clears the flag even if
        /// cleanup throws.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_isClosingAfterCleanup)
                return;

            if (!ConfirmDiscardChanges())
            {
                e.Cancel = true;
                return;
            }

            _closingFromSystemChrome = true;
            try
            {
                CleanUpAndHide();
            }
            finally
            {
                _closingFromSystemChrome = false;
            }
        }

        private string ColorsArrayToString(int[] colors)
        {
            return string.Join(",", colors);
        }

        /// <summary>
        /// Any parse failure returns an empty array, including null input, an empty string or a
        /// non-integer entry. For example, "1,2,3" gives [1,2,3], while "" splits to a single empty
        /// entry, int.Parse throws, and the result is an empty array.
        /// </summary>
        private int[] ColorsStringToArray(string colors)
        {
            var colorsArray = new int[0];
            try
            {
                colorsArray = Array.ConvertAll(colors.Split(','), int.Parse);
                return colorsArray;
            }
            catch
            {

            }
            return colorsArray;

        }

        /// <summary>
        /// Saves user choices to settings, resets editor state, deletes the working image files,
        /// and then releases the window. Setting failures are logged and do not stop the hide. When
        /// ExportActionTaken is true, FileToAnnotate is kept on disk; OriginalFileToAnnotate is
        /// always deleted when it is set.
        /// </summary>
        private void CleanUpAndHide(bool ExportActionTaken = false)
        {

            try
            {
                // The preset is saved only when a background image or colour is active.
                if (BackgroundImage != "" || BackgroundColor != "")
                    SavePreset(LastPresetSettingsTag);

                Settings.Default.AnnotationPresetSelected = CurrentPreset.PresetName;
                // Crop is never saved as the last tool; Arrow is stored instead, so the next
                // session does not open in crop mode.
                Settings.Default.AnnotationToolSelected = SelectedAnnotation == "Crop" ? "Arrow" : SelectedAnnotation;
                Settings.Default.AnnotationColor = CurrentColor.ToString();

                Settings.Default.AnnotationCustomColors = ColorsArrayToString(CustomColors);

                Settings.Default.AnnotationTextSizeNew = CurrentTextSize;
                Settings.Default.AnnotationTextStyle = CurrentTextStyle;
                Settings.Default.AnnotationArrowStyle = CurrentArrowStyle;
                Settings.Default.AnnotationBlurStyle = CurrentBlurStyle;

                try
                {
                    // If serialization throws, the earlier RedactionOptions value stays in
                    // settings.
                    var redactParamString = JsonConvert.SerializeObject(RedactOptions);
                    Settings.Default.RedactionOptions = redactParamString;
                }
                catch { }

                Settings.Default.AnnotationStrokeThickness = Convert.ToDouble(CurrentStrokeThickness);
                SaveWatermarkSettings();



                UserData.SaveSettings(JSSettingsType.User, true);
            }
            catch (Exception Ex)
            {
                Console.WriteLine("Settings backup on Image annotation window closing " + Ex.Message);
            }

            reselectRBTool();

            Visibility = Visibility.Collapsed;
            PixelatedImage = null;
            highlightPath = highlightPathGrey = null;
            copiedAnnotation = null;
            CurrentZoom = 100;

            lastFileName = "";
            drawCanvasRemoved = true;

            // While annotations are cleared, the flag stops watermark toggle handling from
            // reacting to the watermark's removal. The finally block restores it even if clearing
            // throws.
            _suppressWatermarkToggle = true;
            try
            {
                ClearAnnotations();
                ClearRemovedStack();
            }
            finally
            {
                _suppressWatermarkToggle = false;
            }
            ClosePickersExcept(null);
            TrackFreeAction(true);

            // Unregister Annotation shortcuts
            JSHelperFuncs.UnRegisterAnnotationShortcuts();

            try
            {
                // Detaches the image handlers so layout and size events do not run against the
                // cleared state.
                imageElement.SizeChanged -= imageElement_SizeChanged;
                imageElement.LayoutUpdated -= imageElement_LayoutUpdated;
                
                try
                {
                    if (!ExportActionTaken)
                        File.Delete(FileToAnnotate);
                    if (OriginalFileToAnnotate != null)
                        File.Delete(OriginalFileToAnnotate);
                }
                catch { }

                FileToAnnotate = null;
                OriginalFileToAnnotate = null;

                OriginalImage = null;
                OriginalImageBitmap = null;
                OriginalImageAutoBalanced = null;
                OriginalImageAutoBalancedBitmap = null;

                // Image references were set to null just above, so a forced collection and
                // finalizer pass frees the bitmap memory promptly.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Image annotation window closing " + ex.Message);
            }

            try
            {
                // The background is cleared through ClearBackground only when the background panel
                // has loaded; otherwise only the two strings are reset.
                if (BGPanelLoaded)
                    ClearBackground(false);
                else
                    BackgroundImage = BackgroundColor = "";
            }
            catch { }

            ReleaseWindowAfterCleanup();
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.DestroyImageAnnotation));
        }

        /// <summary>
        /// Runs once because of the flag. Removing the Closing handler first means the Close call
        /// below cannot re-enter Window_Closing and prompt again. The shared window reference is
        /// cleared, and Close is skipped when the close came from the window chrome, since WPF is
        /// already closing the window.
        /// </summary>
        private void ReleaseWindowAfterCleanup()
        {
            if (_isClosingAfterCleanup)
                return;

            _isClosingAfterCleanup = true;
            Closing -= Window_Closing;
            SYVAVOManager.Shared.ImageAnnotation = null;

            if (!_closingFromSystemChrome)
                Close();
        }

        /// <summary>
        /// Calls Delete on each annotation, last to first, before the list is emptied. The undo
        /// action history, its counter and the undo/redo state are reset so undo cannot reach
        /// removed annotations. The file-name box is made non-focusable and the edit button is
        /// shown again.
        /// </summary>
        public void ClearAnnotations()
        {
            for (int i = annotations.Count - 1; i >= 0; i--)
            {
                annotations[i].Delete();
            }
            annotations.Clear();
            annotationActions.Clear();
            annotationActionsCounter = 0;
            ResetUndoRedo();
            txtFileName.Focusable = false;
            btnEdit.Visibility = Visibility.Visible;
        }


        private void window_LocationChanged(object sender, EventArgs e)
        {
            SetMaxWindowSize();
            AdjustPickerPosition();
        }

        /// <summary>
        /// Annotation hotkeys are registered only while the window is active; they are removed on
        /// deactivation and registered again in window_Activated.
        /// </summary>
        private void window_Deactivated(object sender, EventArgs e)
        {
            ClosePickersExcept(null);
            JSHelperFuncs.UnRegisterAnnotationShortcuts();
        }

        private void window_Activated(object sender, EventArgs e)
        {
            JSHelperFuncs.RegisterAnnotaionShortcuts();
        }

        private void window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetMaxWindowSize();
            AdjustPickerPosition();
            ScaleAnnotatons();
            AdjustCropMask();
            // The drawing canvas is sized to the viewport plus the scrollable extent, which covers
            // the full scrolled content and not just the visible part.
            if (drawCanvasAdorner != null)
                (drawCanvasAdorner.GetControl as Annotations.DrawCanvas).ResizeCanvas(scrollViewer.ActualWidth + scrollViewer.ScrollableWidth, scrollViewer.ActualHeight + scrollViewer.ScrollableHeight);
            AutoFitImage();
        }

        /// <summary>
        /// InitialScreenId is used only once and then reset to -1; later calls look up the screen
        /// from the window's current position. Both taskbar offsets are divided by ScaleX. For
        /// example, a 2560 px wide screen at ScaleX 1.25 gives 2048, and a 60 px left taskbar
        /// becomes 48, so MaxWidth is 2000. A maximized window adds 50 to each limit. If the
        /// taskbar lookup fails, the offsets stay 0.
        /// </summary>
        private void SetMaxWindowSize()
        {
            if (InitialScreenId != -1 && Screens.Count > InitialScreenId)
            {
                CurrentScreen = Screens[InitialScreenId];
                InitialScreenId = -1;
            }
            else
                CurrentScreen = new ScreensHelper().CurrentCustomScreen(this, Screens);

            double widthTaskBarOffsetReal = 0, heightTaskBarOffsetReal = 0;
            var taskBar = WindowPositioning.GetTaskBarInfo();
            try
            {
                switch (taskBar.Alignment)
                {
                    case WindowPositioning.TaskBarAlignment.Top:
                    case WindowPositioning.TaskBarAlignment.Bottom:
                        heightTaskBarOffsetReal = taskBar.Position.Height / CurrentScreen.ScaleX;
                        break;
                    case WindowPositioning.TaskBarAlignment.Left:
                    case WindowPositioning.TaskBarAlignment.Right:
                        widthTaskBarOffsetReal = taskBar.Position.Width / CurrentScreen.ScaleX;
                        break;
                    default:
                        break;
                }
            }
            catch { }

            if (WindowState == WindowState.Maximized)
            {
                this.MaxWidth = ((int)(CurrentScreen.BoundsReal.Width / CurrentScreen.ScaleX) - widthTaskBarOffsetReal) + 50;
                this.MaxHeight = ((int)(CurrentScreen.BoundsReal.Height / CurrentScreen.ScaleY) - heightTaskBarOffsetReal) + 50;
            }
            else
            {
                this.MaxWidth = (int)(CurrentScreen.BoundsReal.Width / CurrentScreen.ScaleX) - widthTaskBarOffsetReal;
                this.MaxHeight = (int)(CurrentScreen.BoundsReal.Height / CurrentScreen.ScaleY) - heightTaskBarOffsetReal;
            }

        }

        /// <summary>
        /// Starts with target itself and walks up the logical tree. It matches the exact type only,
        /// not subclasses.
        /// </summary>
        private bool HasParentOfType(DependencyObject target, Type targetType)
        {
            DependencyObject parent = target;
            while (parent != null)
            {
                if (parent.GetType() == targetType) return true;
                parent = LogicalTreeHelper.GetParent(parent);
            }

            return false;
        }



        private void imageElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Throttles by wall-clock time. Events less than 100 ms after the last handled one are
            // dropped, not deferred, so a final resize inside that window is not processed here.
            if ((DateTime.Now - lastImageElementUpdate).TotalMilliseconds < 100) return;
            lastImageElementUpdate = DateTime.Now;
            if (e.PreviousSize.Width != e.NewSize.Width || e.PreviousSize.Height != e.NewSize.Height)
            {
                imageElementUpdate();
                if (!_watermarkManuallyMoved && WatermarkVisible)
                    Dispatcher.BeginInvoke(() => RepositionWatermarkToBottomRight(), DispatcherPriority.ContextIdle);
            }
        }

        private void imageElement_LayoutUpdated(object sender, EventArgs e)
        {

            Console.WriteLine("imageElement_LayoutUpdated");
            AdjustAnnotationsLocation();
        }

        /// <summary>
        /// Gets the image's top-left point in MainDrawCanvas coordinates and moves every annotation
        /// by the same amount, so annotations stay on the image when it shifts. Shifts under 2
        /// units on both axes are ignored without updating lastImagePoisiton, so small drifts add
        /// up until they cross the threshold. For example, moving from (10,20) to (13,20) gives an
        /// offset of (-3,0), and each annotation moves by (3,0).
        /// </summary>
        private void AdjustAnnotationsLocation()
        {
            var point = imageElement.TransformToAncestor(MainDrawCanvas).Transform(new Point(0, 0));
            if (lastImagePoisiton != point)
            {

                if (Math.Abs((lastImagePoisiton.X - point.X)) >= 2.0 || Math.Abs((lastImagePoisiton.Y - point.Y)) >= 2.0)
                {
                    var offSet = lastImagePoisiton - point;
                    Console.WriteLine($"Image Offset: {point.X}, Top: {point.Y}");
                    Console.WriteLine($"Last Image Offset: {lastImagePoisiton.X}, Top: {lastImagePoisiton.Y}");
                    lastImagePoisiton = point;
                    foreach (var annotation in annotations)
                    {
                        annotation.UpdateLocationBy(new Point(-offSet.X, -offSet.Y));
                    }
                }

            }
        }

        /// <summary>
        /// Skipped while the window is hidden, so a collapsed window is not laid out again.
        /// </summary>
        private void imageElementUpdate()
        {
            if (Visibility == Visibility.Visible)
            {
                scrollViewer.UpdateLayout();
                ReLayout(false);
                ConvertBackgroundPaddingFinal(-1);
            }
        }

        private bool _AutoBalancedImageGenerated { get; set; }

        /// <summary>
        /// Does nothing for a null or empty path. A new image gets its source switched directly;
        /// otherwise the auto-balanced variant is built, which opens the file a second time.
        /// </summary>
        void LoadFileToAnnotate()
        {
            if (FileToAnnotate != "" && FileToAnnotate != null)
            {


                using (JSBitmapHelper helper = new JSBitmapHelper(FileToAnnotate))
                {
                    OriginalImage = helper.GetImageSource() as System.Windows.Media.Imaging.BitmapSource;
                    OriginalImageBitmap = helper.GetBitmap();

                    if (IsNewImage)
                    { SwitchImageSource(); }
                    else
                    { LoadAutoBalanceImage(); }

                }

            }

        }

        void LoadAutoBalanceImage()
        {
            if (!string.IsNullOrEmpty(FileToAnnotate))
            {
                // The balanced image is generated only while _AutoBalancedImageGenerated is false.
                // The inset border takes the border colour that the helper detected.
                if (!_AutoBalancedImageGenerated)
                    using (JSBitmapHelper helper = new JSBitmapHelper(FileToAnnotate))
                    {
                        OriginalImage = helper.GetImageSource() as System.Windows.Media.Imaging.BitmapSource;
                        OriginalImageBitmap = helper.GetBitmap();
                        OriginalImageAutoBalanced = helper.BalanceBorders();
                        OriginalImageAutoBalancedBitmap = helper.GetBalancedBitmap();
                        _AutoBalancedImageGenerated = true;
                        InsetBorder.Background = new SolidColorBrush(helper.BorderColor);
                        SwitchImageSource(false);
                    }
            }
        }

        /// <summary>
        /// Tool reset and centring happen only on first open or with a new image. Sizing to the
        /// image is also skipped in crop mode. IsNewImage is cleared at the end, so later calls
        /// only reinstall the adorner and the crop mask.
        /// </summary>
        public void ReLayout(bool firstOpen = true)
        {
            InstallAdorner();
            if (firstOpen || IsNewImage)
                reselectRBTool();
            AdjustCropMask();
            if (!CropMode && IsNewImage) SetWindowSize(controlImage);
            if (firstOpen || IsNewImage) CenterWindowOnScreen();
            IsNewImage = false;
        }

        /// <summary>
        /// Adds the inset on both sides, then the padding, then widens or heightens the padding to
        /// reach the preset ratio. For example, an 800x600 image with inset 10, padding 20, ratio
        /// "16:9" and mid_center alignment gives a base of 820x620. 660 times 1.778 is 1173.3,
        /// which is more than 860, so each side gets 156.7 more, and the final size is 1173.3x660.
        /// Edge alignments move one side's padding onto the opposite side, which leaves the total
        /// unchanged. A null preset returns the input size, and an invalid ratio string is ignored.
        /// </summary>
        private Size CalculateFinalPaddedSize(double imageWidth, double imageHeight, AnnotationPreset preset)
        {
            if (preset == null) return new Size(imageWidth, imageHeight);

            int padding = preset.Padding;
            int inset = preset.Inset;
            string aspectRatioStr = preset.Ratio ?? "Auto";
            string alignment = preset.Alignment ?? "mid_center";

            double baseConvasWidth = imageWidth + inset * 2;
            double baseCanvasHeight = imageHeight + inset * 2;
            double t = padding, b = padding, l = padding, r = padding;

            if (!aspectRatioStr.Equals("Auto", StringComparison.OrdinalIgnoreCase) && aspectRatioStr.Contains(":"))
            {
                var parts = aspectRatioStr.Split(':');
                if (parts.Length == 2 && double.TryParse(parts[0], out double arX) && double.TryParse(parts[1], out double arY))
                {
                    double targetRatio = arX / arY;
                    double currentH = baseCanvasHeight + padding * 2;
                    double currentW = baseConvasWidth + padding * 2;

                    if ((currentH * targetRatio) > currentW)
                    {
                        double deficit = ((currentH * targetRatio) - currentW) / 2.0;
                        l += deficit; r += deficit;
                    }
                    else
                    {
                        double deficit = ((currentW / targetRatio) - currentH) / 2.0;
                        t += deficit; b += deficit;
                    }
                }
            }

            if (alignment == "top_left" || alignment == "mid_left" || alignment == "bottom_left") { l = 0; r *= 2; }
            if (alignment == "top_left" || alignment == "top_center" || alignment == "top_right") { t = 0; b *= 2; }
            if (alignment == "top_right" || alignment == "mid_right" || alignment == "bottom_right") { r = 0; l *= 2; }
            if (alignment == "bottom_left" || alignment == "bottom_center" || alignment == "bottom_right") { b = 0; t *= 2; }

            double finalW = baseConvasWidth + l + r;
            double finalH = baseCanvasHeight + t + b;

            return new Size(finalW, finalH);

        }

        public void PrepareForShow()
        {
            // An editor already open takes the new image after ClearAnnotations, which took the
            // forced watermark away with the rest; it is added again.
            AutoAddForcedWatermarkIfNeeded();
            // The watermark is added before this early return, so it is restored even when sizing
            // is skipped while downloading or cropping.
            if (OriginalImage == null || Downloading || CropMode) return;

            SetMaxWindowSize();
            ScreenWidth = this.MaxWidth;
            ScreenHeight = this.MaxHeight;

            int baseHorizontalMargin = BackgroundOptions ? 210 : 0;
            const int EXTRA_EDGE_PADDING = 50;

            // Get native dimensions
            double previewImgWidth = OriginalImage.Width;
            double previewImgHeight = OriginalImage.Height;

            // Falls back to pixel dimensions when the DIP size is missing or not positive.
            if (double.IsNaN(previewImgWidth) || previewImgWidth <= 0) previewImgWidth = OriginalImage.PixelWidth;
            if (double.IsNaN(previewImgHeight) || previewImgHeight <= 0) previewImgHeight = OriginalImage.PixelHeight;

            var finalSize = CalculateFinalPaddedSize(previewImgWidth, previewImgHeight, null);
            double controlImageWidth = finalSize.Width;
            double controlImageHeight = finalSize.Height;

            int DefaultVerticalMargin = Convert.ToInt32(SystemParameters.CaptionHeight) + 90;
            int horizontalMargin = baseHorizontalMargin;
            double desiredMinWidth = 500 + baseHorizontalMargin + EXTRA_EDGE_PADDING;

            if (desiredMinWidth < this.MinWidth) desiredMinWidth = this.MinWidth;
            MinWidth = desiredMinWidth;

            double desiredWidth = controlImageWidth + horizontalMargin + EXTRA_EDGE_PADDING;
            double desiredHeight = controlImageHeight + DefaultVerticalMargin + EXTRA_EDGE_PADDING;

            // The window size is clamped between the minimum and the screen maximum. For example,
            // with no background panel and ScreenWidth 2000, a 2400-wide image wants 2450, gets
            // 2000, and the 450 overflow later triggers AutoFitImage.
            double winWidth = desiredWidth < this.MinWidth ? this.MinWidth : desiredWidth <= ScreenWidth ? desiredWidth : ScreenWidth;
            double winHeight = desiredHeight < this.MinHeight ? this.MinHeight : desiredHeight <= ScreenHeight ? desiredHeight : ScreenHeight;

            this.Width = winWidth;
            this.Height = winHeight;

            WindowStartupLocation = WindowStartupLocation.Manual;
            CenterWindowOnScreen();

            // Left and Top are rescaled by the screen's DPI scale divided by its real-to-logical
            // bounds ratio. This corrects positions on mixed-DPI multi-monitor setups, and the
            // window is centred again once it has loaded.
            var multipleScreenScaleX = ((double)CurrentScreen.BoundsReal.Width / CurrentScreen.Bounds.Width);
            var multipleScreenScaleY = ((double)CurrentScreen.BoundsReal.Height / CurrentScreen.Bounds.Height);

            var targetScaleX = CurrentScreen.ScaleX / multipleScreenScaleX;
            var targetScaleY = CurrentScreen.ScaleY / multipleScreenScaleY;

            Left = Left * targetScaleX;
            Top = Top * targetScaleY;

            this.Dispatcher.BeginInvoke(() =>
             {
                 CenterWindowOnScreen();

             }, DispatcherPriority.Loaded);

            IsNewImage = false;

            // If more than 100 units were cut off in either dimension, the image is fitted after
            // load; otherwise zoom resets to 100.
            if ((desiredWidth - winWidth) > 100 || (desiredHeight - winHeight) > 100)
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    AutoFitImage(false);
                }, DispatcherPriority.Loaded);
            }
            else
            {
                CurrentZoom = 100;
            }
        }

        /// <summary>
        /// Sizes the window from the measured image control plus toolbar and caption heights,
        /// rather than from the bitmap. Edges are 80 when background padding is set, otherwise 100.
        /// </summary>
        private void SetWindowSize(FrameworkElement image)
        {
            SetMaxWindowSize();
            ScreenWidth = this.MaxWidth;
            ScreenHeight = this.MaxHeight;

            int baseMargin = BackgroundOptions ? 210 : 0;
            int extraEdges = BackgroundPadding > 0 ? 80 : 100;

            // Distinct orthogonal spacing
            int verticalMargin = extraEdges + Convert.ToInt32(SystemParameters.CaptionHeight + toolbar1.ActualHeight + toolbar2.ActualHeight);
            int horizontalMargin = extraEdges + baseMargin;

            double desiredMinWidth = 500 + baseMargin + extraEdges;
            if (desiredMinWidth < this.MinWidth) desiredMinWidth = this.MinWidth;
            MinWidth = desiredMinWidth;

            // If the image has not been measured yet or is still downloading, the window falls
            // back to its minimum size.
            if (image.ActualWidth < 1 || image.ActualHeight < 1 || Downloading)
            {
                this.Width = desiredMinWidth;
                this.Height = this.MinHeight;
                return;
            }

            double desiredWidth = image.ActualWidth + horizontalMargin;
            double desiredHeight = image.ActualHeight + verticalMargin;
            bool resized = false;

            if (desiredWidth < desiredMinWidth) { this.Width = desiredMinWidth; }
            else if (desiredWidth <= ScreenWidth) { this.Width = desiredWidth; }
            else { this.Width = ScreenWidth; resized = true; }

            if (desiredHeight < this.MinHeight) { this.Height = this.MinHeight; }
            else if (desiredHeight <= ScreenHeight) { this.Height = desiredHeight; }
            else { this.Height = ScreenHeight; resized = true; }

            // The image is fitted only when a screen limit forced the window smaller than desired.
            if (resized)
                this.Dispatcher.BeginInvoke(() => { AutoFitImage(false); }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Centres within the screen bounds minus the taskbar, and shifts right or down when the
        /// taskbar is on the left or top. The clamp after the try block keeps the top-left corner
        /// inside the screen even if the taskbar lookup throws.
        /// </summary>
        public void CenterWindowOnScreen()
        {
            try
            {
                var taskBar = WindowPositioning.GetTaskBarInfo();
                double popheight = this.Height, popwidth = this.Width;
                double heightTaskBarOffsetReal = taskBar.Alignment == WindowPositioning.TaskBarAlignment.Top || taskBar.Alignment == WindowPositioning.TaskBarAlignment.Bottom ? taskBar.Position.Height : 0;
                double widthTaskBarOffsetReal = taskBar.Alignment == WindowPositioning.TaskBarAlignment.Left || taskBar.Alignment == WindowPositioning.TaskBarAlignment.Right ? taskBar.Position.Width : 0;

                Left = (CurrentScreen.BoundsScaled.Left + ((CurrentScreen.BoundsScaled.Width - (widthTaskBarOffsetReal)) / 2)) - (popwidth / 2) + (taskBar.Alignment == WindowPositioning.TaskBarAlignment.Left ? widthTaskBarOffsetReal : 0);
                Top = (CurrentScreen.BoundsScaled.Top + (CurrentScreen.BoundsScaled.Height - heightTaskBarOffsetReal / 2) / 2) - popheight / 2 + (taskBar.Alignment == WindowPositioning.TaskBarAlignment.Top ? heightTaskBarOffsetReal : 0);
            }
            catch { }
            Top = Top >= CurrentScreen.BoundsScaled.Top ? Top : CurrentScreen.BoundsScaled.Top;
            Left = Left >= CurrentScreen.BoundsScaled.Left ? Left : CurrentScreen.BoundsScaled.Left;
        }

        /// <summary>
        /// Switching Topmost off and then on brings the window to the front. After 100 ms it is
        /// turned off again on the UI dispatcher so the window does not stay always-on-top.
        /// </summary>
        private void BrintToTop()
        {
            Topmost = false;
            Topmost = true;
            Task.Delay(100).ContinueWith((_) =>
            {
                Application.Current.Dispatcher.BeginInvoke(() => { Topmost = false; });
            });
        }

        /// <summary>
        /// The saved tool name goes into SelectedAnnotation, while the checked radio button and the
        /// visible tool options are always those of Arrow.
        /// </summary>
        private void reselectRBTool()
        {
            SelectedAnnotation = Settings.Default.AnnotationToolSelected;
            activeShapeType = ShapeType.Arrow;
            checkShapeRB(activeShapeType);
            ShowHideTools(activeShapeType);
        }

        /// <summary>
        /// Each option button is visible only for the tools that use it, and the font size and font
        /// style buttons always share one visibility. The separator is hidden only when all five
        /// checked buttons are collapsed, so it never separates an empty group.
        /// </summary>
        private void ShowHideTools(ShapeType activeShapeType)
        {
            ArrowStylePickerButton.Visibility = activeShapeType != ShapeType.Arrow ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            FontSizePickerButton.Visibility = FontStylePickerButton.Visibility = activeShapeType != ShapeType.Text ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            strokePickerButton.Visibility = activeShapeType == ShapeType.Highlight || activeShapeType == ShapeType.Blur || activeShapeType == ShapeType.Magnify || activeShapeType == ShapeType.Text || activeShapeType == ShapeType.NumberBadge ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            colorPickerButton.Visibility = activeShapeType == ShapeType.Highlight || activeShapeType == ShapeType.Blur ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            BlurStylePickerButton.Visibility = activeShapeType == ShapeType.Highlight || activeShapeType == ShapeType.Blur ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            toolOptionsSeparator.Visibility = ArrowStylePickerButton.Visibility == System.Windows.Visibility.Collapsed && FontSizePickerButton.Visibility == System.Windows.Visibility.Collapsed && strokePickerButton.Visibility == System.Windows.Visibility.Collapsed && colorPickerButton.Visibility == System.Windows.Visibility.Collapsed && BlurStylePickerButton.Visibility == System.Windows.Visibility.Collapsed
                ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }
    }
}
