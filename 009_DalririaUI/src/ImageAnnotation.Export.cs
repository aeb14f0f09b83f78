using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dalriria.UI
{
    /// <summary>
    /// The editor's results: the picture with its background, padding, annotations and watermark
    /// saved to a file, put on the clipboard or uploaded; and the file name they go out under.
    /// </summary>
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by an export that used a background on the free plan; the use is counted when the
        /// editor closes.
        /// </summary>
        private bool _freeActionUsed;

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ClosePickersExcept(null);
            SaveAnnotation();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            ClosePickersExcept(null);
            CopyAnnotation();
        }

        private void Upload_Click(object sender, RoutedEventArgs e)
        {
            ClosePickersExcept(null);
            UploadAnnotation();
        }

        private void CopySave_Click(object sender, RoutedEventArgs e)
        {
            ClosePickersExcept(null);
            string saved = ExportTo(SaveFolder(), Settings.Default.ScreenshotFormat, true);
            string copied = saved == null ? null : ExportTo(JSPaths.GetTempFolder(), "PNG", false);
            if (copied == null)
                return;
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.CopyImage, copied));
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.OpenSavedPopup));
            FinishExport(copied);
        }

        private void UploadOptions_Click(object sender, RoutedEventArgs e)
        {
            var isOpen = uploadOptionsPicker.IsOpen;
            ClosePickersExcept(isOpen ? null : uploadOptionsPicker);
            uploadOptionsPicker.IsOpen = !isOpen;
        }

        /// <summary>
        /// An upload option names what happens after the upload (a JSPostUploadAction) in its Tag.
        /// </summary>
        private void UploadOptionsSelected(object sender, RoutedEventArgs e)
        {
            ClosePickersExcept(null);
            var action = JSPostUploadAction.Default;
            Enum.TryParse((sender as Button)?.Tag?.ToString(), out action);
            UploadAnnotation(action);
        }

        /// <summary>
        /// Saves the picture in the screenshots' format to the annotations folder of the settings
        /// (the desktop when none is set), then closes the editor.
        /// </summary>
        public void SaveAnnotation()
        {
            string file = ExportTo(SaveFolder(), Settings.Default.ScreenshotFormat, true);
            if (file == null)
                return;
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.OpenSavedPopup));
            FinishExport(file);
        }

        /// <summary>
        /// Puts the picture on the clipboard (through a PNG in the temp folder), then closes the
        /// editor.
        /// </summary>
        public void CopyAnnotation()
        {
            string file = ExportTo(JSPaths.GetTempFolder(), "PNG", false);
            if (file == null)
                return;
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.CopyImage, file));
            FinishExport(file);
        }

        /// <summary>
        /// The picture goes to the upload queue as a temp file that is deleted once uploaded; an
        /// item opened from the list goes with it (ItemDetails). Then the editor closes.
        /// </summary>
        public void UploadAnnotation(JSPostUploadAction postUpload = JSPostUploadAction.Default)
        {
            string file = ExportTo(JSPaths.GetTempFolder(), Settings.Default.ScreenshotFormat, false);
            if (file == null)
                return;
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.TryUploadFiles, new Dictionary<string, object>()
            {
                { "File", file },
                { "Delete", true },
                { "JSItem", ItemDetails },
                { "UploadSource", UploadSource.Screenshot },
                { "PostUpload", postUpload }
            }));
            FinishExport(file);
        }

        /// <summary>
        /// Counts a free-plan use of a background and closes the editor. The working copy of the
        /// image stays when the export was written over it.
        /// </summary>
        private void FinishExport(string file)
        {
            TrackFreeAction(false);
            CleanUpAndHide(string.Equals(file, FileToAnnotate, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Free plan: a background is a paid option that a free workspace may use a few times (its
        /// free actions). An export with a background marks one use (onClose false); when the
        /// editor closes (onClose true) a marked use is sent to be counted (UpdateFreeActions).
        /// </summary>
        private void TrackFreeAction(bool onClose)
        {
            if (!onClose)
            {
                _freeActionUsed = UserData.IsFreeUser() && (BackgroundImage != "" || BackgroundColor != "");
                return;
            }
            if (_freeActionUsed)
            {
                _freeActionUsed = false;
                _FreeActionsAvailable = Math.Max(0, _FreeActionsAvailable - 1);
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UpdateFreeActions));
            }
        }

        /// <summary>
        /// Free plan: a background can be chosen while free actions are left; otherwise the upgrade
        /// prompt shows.
        /// </summary>
        private bool CanUseBackground()
        {
            if (!UserData.IsFreeUser() || _FreeActionsAvailable > 0)
                return true;
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.FreeActionsUsedUp));
            return false;
        }

        private static string SaveFolder()
        {
            string folder = Settings.Default.SaveAnnotationsLoc;
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        /// <summary>
        /// Writes the picture as PNG or JPG into the folder under the editor's file name (with
        /// " (2)", " (3)" ... when keepOthers and the name is taken). Null when it failed.
        /// </summary>
        private string ExportTo(string folder, string format, bool keepOthers)
        {
            try
            {
                string extension = "JPG".Equals(format, StringComparison.OrdinalIgnoreCase) ? ".jpg" : ".png";
                string name = JSPaths.ValidateFileName(Path.GetFileNameWithoutExtension(FileNameToAnnotate ?? ""));
                if (string.IsNullOrEmpty(name))
                    name = "Annotation";
                string file = Path.Combine(folder, name + extension);
                for (int i = 2; keepOthers && File.Exists(file); i++)
                    file = Path.Combine(folder, name + " (" + i + ")" + extension);

                BitmapSource picture = RenderAnnotatedImage();
                BitmapEncoder encoder = extension == ".jpg" ? new JpegBitmapEncoder { QualityLevel = 95 } : (BitmapEncoder)new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(picture));
                using (var stream = new FileStream(file, FileMode.Create))
                    encoder.Save(stream);
                return file;
            }
            catch (Exception ex)
            {
                JSLog.Log("ImageAnnotation export: " + ex, JSLog.LogType.Exception, JSLog.LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// The picture as shown at 100%: the background container (background, padding, inset,
        /// corners, shadow and the image) with the shown annotations over it, in their order.
        /// </summary>
        private BitmapSource RenderAnnotatedImage()
        {
            // Crop mode hides the annotations (the watermark with them) and the background; an
            // export leaves it, as Cancel does.
            if (CropMode)
                CropMode = false;
            unSelectAllControls();
            _adornerLayer?.Remove(drawCanvasAdorner);
            drawCanvasRemoved = true;
            // The zoom is left out, so the picture keeps the image's own size.
            var zoom = controlToSetOverTheDrawCanvas.RenderTransform;
            controlToSetOverTheDrawCanvas.RenderTransform = Transform.Identity;
            try
            {
                UpdateLayout();
                double width = controlImage.ActualWidth, height = controlImage.ActualHeight;
                Rect area = controlImage.TransformToAncestor(controlToSetOverTheDrawCanvas).TransformBounds(new Rect(0, 0, width, height));
                var drawing = new DrawingVisual();
                using (DrawingContext context = drawing.RenderOpen())
                {
                    context.DrawRectangle(new VisualBrush(controlImage) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, width, height), Stretch = Stretch.Fill },
                        null, new Rect(0, 0, width, height));
                    foreach (var annotation in annotations.Where(a => !a.IsDeleted && !a.IsHidden() && a.GetVisualAdorner != null).OrderBy(a => a.ZIndex).ToList())
                    {
                        var brush = new VisualBrush(annotation.GetVisualAdorner) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = area, Stretch = Stretch.Fill };
                        context.DrawRectangle(brush, null, new Rect(0, 0, width, height));
                    }
                }
                var picture = new RenderTargetBitmap((int)Math.Round(width), (int)Math.Round(height), 96, 96, PixelFormats.Pbgra32);
                picture.Render(drawing);
                picture.Freeze();
                return picture;
            }
            finally
            {
                controlToSetOverTheDrawCanvas.RenderTransform = zoom;
            }
        }

        #region File name

        /// <summary>
        /// Opens the file name for editing (the edit button, a click on the name, or the D key).
        /// </summary>
        private void EditFileName_Click(object sender, RoutedEventArgs e)
        {
            txtFileName.Focusable = true;
            txtFileName.IsReadOnly = false;
            btnEdit.Visibility = Visibility.Collapsed;
            // The shown name follows FileNameToAnnotate through a binding, which SetCurrentValue keeps.
            txtFileName.SetCurrentValue(TextBox.TextProperty, Path.GetFileNameWithoutExtension(FileNameToAnnotate ?? ""));
            txtFileName.Focus();
            txtFileName.SelectAll();
        }

        private void txtFileName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                txtFileName.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                txtFileName.SetCurrentValue(TextBox.TextProperty, Path.GetFileNameWithoutExtension(FileNameToAnnotate ?? ""));
                txtFileName.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Takes the edited name (characters a file name cannot hold become '_'); an empty name
        /// keeps the old one. The extension stays.
        /// </summary>
        private void txtFileName_LostFocus(object sender, RoutedEventArgs e)
        {
            string name = JSPaths.ValidateFileName(txtFileName.Text);
            FileNameToAnnotate = string.IsNullOrEmpty(name) ? FileNameToAnnotate : name + Path.GetExtension(FileNameToAnnotate ?? "");
            txtFileName.IsReadOnly = true;
            txtFileName.Focusable = false;
            btnEdit.Visibility = Visibility.Visible;
        }

        #endregion
    }
}
