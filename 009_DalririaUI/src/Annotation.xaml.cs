/*
 * Gives the image annotation window its editing commands: arrow-key nudging, delete, paste,
 * selection, number badges, text creation, watermark and redaction pickers, OCR-driven redaction
 * boxes, the background panel and undo. Nearly every command starts from the selected annotation,
 * found through currentSelectedControl or the IsSelected flags on each annotation's control.
 * Delete and Undo share the annotationActions list and annotationActionsCounter: a change is
 * appended at the counter position, and undo reads and reverts the entry just below it. Pen and
 * highlighter edits are followed by a highlight-mask refresh, and blur edits by a blur re-render,
 * so composited layers follow the moved or resized shape. Redaction calls StartOCR to fill the
 * active OCR list, then DrawRedactRects to turn each enabled hit into a solid rectangle
 * annotation.
 */
using Emoji.Wpf;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.UI.Annotations;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using System.Windows.Media.TextFormatting;
using System.Linq.Expressions;
using System.Windows.Media.Effects;
using System.Windows.Forms.VisualStyles;
using System.Windows.Media.Media3D;
using System.Security.Policy;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Uri = System.Uri;

namespace Dalriria.UI {
    public partial class ImageAnnotation : Window, INotifyPropertyChanged {
        /// <summary>
        /// Keeps two separately cached OCR result lists and exposes the one matching
        /// _IsAutoBalanced. Reads and writes therefore reach the normal list or the auto-balanced
        /// list depending on that flag at the moment of the call, so toggling the flag switches
        /// lists without discarding either.
        /// </summary>
        private List<OCRInfo> OCRInfo {
            get => _IsAutoBalanced == false ? OCRInfoNormal : OCRInfoBalanced;
            set { if (_IsAutoBalanced) OCRInfoBalanced = value; else OCRInfoNormal = value; }
        }
        /// <summary>
        /// Backed by a dependency property, so bindings see a new count whenever a different value
        /// is assigned.
        /// </summary>
        public int OCRInfoCount {
            get => (int)GetValue(OCRInfoCountProperty);
            set => SetValue(OCRInfoCountProperty, value);
        }

        /// <summary>
        /// Also a dependency property, so change notification fires only when a different
        /// dictionary instance is assigned; adding or changing entries in the current dictionary
        /// raises nothing.
        /// </summary>
        public Dictionary<string, int> OCRInfoCountDictionary {
            get => (Dictionary<string, int>)GetValue(OCRInfoCountDictionaryProperty);
            set => SetValue(OCRInfoCountDictionaryProperty, value);
        }


        /// <summary>
        /// Nudges the selected annotation by the arrow keys held at that moment. Nothing happens
        /// when there is no selection or the selection is a forced watermark. Errors are written to
        /// the console and not rethrown.
        /// </summary>
        private void MoveAnnotation()
        {
            AbstractAnnotation annotation = getSelectedAnnotation();
            if (annotation == null || IsForcedWatermark(annotation)) { return; }
            try
            {
                // The base step is 5 units per axis. With Up and Down both held, Down wins because
                // it is assigned later; with Left and Right both held, Right wins.
                double x_d = 5;
                double x_m = 0;
                double y_d = 5;
                double y_m = 0;

                if (Keyboard.IsKeyDown(Key.Up)) { y_m = (y_d) * -1; }
                if (Keyboard.IsKeyDown(Key.Down)) { y_m = (y_d); }

                if (Keyboard.IsKeyDown(Key.Left)) { x_m = (x_d) * -1; }
                if (Keyboard.IsKeyDown(Key.Right)) { x_m = (x_d); }

                // Shift triples the step. Example: Right plus Shift gives x_m = 5 × 3 = 15 and y_m
                // = 0, so the annotation moves 15 units right.
                if (Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift)) { x_m = x_m * 3; y_m = y_m * 3; }

                Point NewLocation = annotation.GetLocation();
                NewLocation.Offset(x_m, y_m);

                AbstractAnnotationControl resultControl = (annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl);

                // Goes through UpdateAnnotationLocation rather than the control directly, so pen
                // and highlighter moves also refresh the highlight mask; the overlay's current
                // size is passed along as the container bounds.
                UpdateAnnotationLocation(resultControl, NewLocation, controlToSetOverTheDrawCanvas.ActualWidth, controlToSetOverTheDrawCanvas.ActualHeight);
            }
            catch (Exception e)
            {
                Console.WriteLine("!!! MoveAnnotation: " + e.ToString());
            }
        }
        /// <summary>
        /// Deletes by hiding rather than removing, which is what lets Undo_Click bring the
        /// annotation back with UnHide. Passing force skips the forced-watermark guard, the
        /// watermark toggle sync and, while a forced watermark is active, the undo entry.
        /// </summary>
        private void DeleteAnnotation(AbstractAnnotation annotation, bool force = false)
        {
            if (annotation == null) { return; }
            if (!force && IsForcedWatermark(annotation)) { return; }

            annotation.Hide();
            unSelectAnnotation(annotation);

            // Drops the selection reference when it points at the hidden control, so later
            // selection-based commands do not act on an invisible annotation.
            if (annotation.GetVisualAdorner?.GetControl == currentSelectedControl) { currentSelectedControl = null; }

            bool isHighlight = annotation.ShapeType == ShapeType.Highlighter || annotation.ShapeType == ShapeType.Pen;

            // A forced delete while the forced watermark is active is not recorded, so it cannot
            // be undone.
            if (!(force && IsForcedWatermarkActive))
            {
                // The Delete entry is appended only when the counter is already above zero.
                // Undo_Click reads the entry at annotationActionsCounter - 1, so the Add and the
                // increment must stay together to keep that index aligned.
                if (annotationActionsCounter > 0)
                {
                    ClearRemovedStack();
                    annotationActions.Add(new AnnotationAction { Action = AnnotationActions.Delete, Annotation = annotation });
                    annotationActionsCounter++;
                }
            }

            // Pen and highlighter strokes feed the composition mask, so it is rebuilt once one of
            // them disappears.
            if (isHighlight) { UpdateHighlightMask(null, ShapeType.CompositionMask); }
            if (!force)
            {
                SyncWatermarkToggleIfNeeded(annotation);
            }
            ResetUndoRedo();
        }
        /// <summary>
        /// Pastes a copy of copiedAnnotation, offset diagonally from the source. Nothing is pasted
        /// when there is no copy, when the source is hidden, or when the source is the dedicated
        /// watermark.
        /// </summary>
        private void PasteAnnotation()
        {
            if (copiedAnnotation == null || !copiedAnnotation.GetVisualAdorner.IsVisible) { return; }
            if (IsDedicatedWatermarkAnnotation(copiedAnnotation)) { return; }
            try
            {
                AbstractAnnotationAdorner drawnShape = copiedAnnotation.GetVisualAdorner;
                AbstractAnnotationControl currentAnnotationControl = (drawnShape.GetControl as AbstractAnnotationControl);
                int X = 20;
                Point NewLocation = copiedAnnotation.GetLocation();

                // The paste count restarts whenever the source has moved since the last paste, so
                // the cascade starts again next to the source's new position.
                if (this.copiedAnnotationInitialLocation.X != NewLocation.X || copiedAnnotationInitialLocation.Y != NewLocation.Y) { copiedAnnotationInitialLocation = NewLocation; copiedAnnotationPasteCount = 0; }

                // Each repeated paste from an unmoved source steps a further 20 units. The first
                // paste lands at +20,+20, the second at +40,+40, and the third at +60,+60.
                X = X * (++copiedAnnotationPasteCount);
                NewLocation = new Point(NewLocation.X + X, NewLocation.Y + X);

                // The constructor receives placeholder Arrow and Default subtypes; the source's
                // real subtypes and original location are copied over them on the next lines.
                ShapeData sd = new ShapeData(copiedAnnotation.ShapeType, currentAnnotationControl.ShapeData.from, currentAnnotationControl.ShapeData.to, currentAnnotationControl.ShapeData.middle, TextShapeType.Arrow, ArrowShapeType.Default);

                sd.originalLocation = currentAnnotationControl.ShapeData.originalLocation;
                sd.arrowSubType = currentAnnotationControl.ShapeData.arrowSubType;
                sd.textSubType = currentAnnotationControl.ShapeData.textSubType;

                // Text is recreated through AddTextAnnotation with the source's text type and
                // content. Its font size, color and outline settings are then copied over, and the
                // new control starts out of edit mode.
                if (copiedAnnotation.ShapeType == ShapeType.Text)
                {
                    TextAnnotationControl currentTextControl = (drawnShape.GetControl as TextAnnotationControl);
                    TextAnnotation a = AddTextAnnotation(NewLocation, currentTextControl.TextType, currentTextControl.Content.ToString());
                    TextAnnotationControl newlyPastedControl = (a.GetVisualAdorner.GetControl as TextAnnotationControl);
                    newlyPastedControl.SetFontSize(currentTextControl.GetFontSize());
                    newlyPastedControl.SetColor(currentTextControl.GetColor());
                    newlyPastedControl.IsOutlinedText = currentTextControl.IsOutlinedText;
                    newlyPastedControl.CurrentOutlineTextColorSetting = currentTextControl.CurrentOutlineTextColorSetting;
                    newlyPastedControl.IsInEditMode = false;
                    // A fixed text box width is copied only when the source has one greater than
                    // zero; otherwise the new box keeps its default width.
                    if (currentTextControl.TextBoxWidth > 0)
                    {
                        newlyPastedControl.SetTextBoxWidth(currentTextControl.TextBoxWidth);
                    }
                }
                else 
                {
                    // Non-text annotations are rebuilt by cloning each child of the source's
                    // canvas into a fresh shape of the same class. Only Rectangle, Ellipse, Line,
                    // Polyline and Path children are copied; any other child type is left out of
                    // the paste.
                    UIElementCollection uIElement = (drawnShape.GetControl as ShapeAnnotationControl).canvas.Children;
                    List<Shape> drawnShapes = new List<Shape>();
                    foreach (System.Object child in uIElement)
                    {
                        if (child is System.Windows.Shapes.Rectangle)
                        {
                            System.Windows.Shapes.Rectangle newShape = new System.Windows.Shapes.Rectangle();
                            JSHelperFuncs.CopyPropertiesTo(child as System.Windows.Shapes.Rectangle, newShape);
                            drawnShapes.Add(newShape);
                        }
                        else if (child is System.Windows.Shapes.Ellipse)
                        {
                            System.Windows.Shapes.Ellipse newShape = new System.Windows.Shapes.Ellipse();
                            JSHelperFuncs.CopyPropertiesTo(child as System.Windows.Shapes.Ellipse, newShape);
                            drawnShapes.Add(newShape);
                        }
                        else if (child is System.Windows.Shapes.Line)
                        {
                            System.Windows.Shapes.Line newShape = new System.Windows.Shapes.Line();
                            JSHelperFuncs.CopyPropertiesTo(child as System.Windows.Shapes.Line, newShape);
                            drawnShapes.Add(newShape);
                        }
                        else if (child is System.Windows.Shapes.Polyline)
                        {
                            System.Windows.Shapes.Polyline newShape = new System.Windows.Shapes.Polyline();
                            JSHelperFuncs.CopyPropertiesTo(child as System.Windows.Shapes.Polyline, newShape);
                            drawnShapes.Add(newShape);
                        }
                        else if (child is System.Windows.Shapes.Path)
                        {
                            System.Windows.Shapes.Path newShape = new System.Windows.Shapes.Path();
                            JSHelperFuncs.CopyPropertiesTo(child as System.Windows.Shapes.Path, newShape);
                            drawnShapes.Add(newShape);
                        }
                    }

                    // The new shape annotation is created from the cloned shapes and then moved to
                    // the offset location.
                    AddShapeAnnotation(sd, drawnShapes.ToArray(), true).UpdateLocation(NewLocation);
                    // Blur annotations show a processed region of the image, so they are
                    // re-rendered after the paste. Pen and highlighter pastes instead add a
                    // highlight layer for the mask.
                    if (copiedAnnotation.IsBlur || copiedAnnotation.IsGBlur)
                    {
                        ReRenderBlurMagnifyAnnotations();
                    }
                    else if (copiedAnnotation.ShapeType == ShapeType.Highlighter || copiedAnnotation.ShapeType == ShapeType.Pen) { AddHighlightLayer(null, ShapeType.CompositionMask); }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("!!! PasteCopiedAnnotation: " + e.ToString());
            }
        }
        /// <summary>
        /// Moves an annotation's control within the given container size, then rebuilds the
        /// highlight mask when the annotation is a pen or highlighter stroke. Nudging and undo both
        /// route through here for that reason.
        /// </summary>
        private void UpdateAnnotationLocation(AbstractAnnotationControl annotation, Point newLocation, double containerWidth, double containerHeight)
        {
            annotation.UpdateLocation(newLocation, containerWidth, containerHeight);
            if (annotation.ShapeData.shapeType == ShapeType.Highlighter || annotation.ShapeData.shapeType == ShapeType.Pen) { UpdateHighlightMask(null, ShapeType.CompositionMask); }
        }

        /// <summary>
        /// Forces a size onto the control and then refreshes whatever depends on its area: the
        /// highlight mask for pen and highlighter, or the blurred or magnified rendering for Blur,
        /// GBlur and Magnify. UpdateLayout makes the refreshed visuals take effect at once.
        /// </summary>
        private void UpdateAnnotationSize(AbstractAnnotationControl annotation, Size size)
        {
            annotation.UpdateSizeForced(size);
            if (annotation.ShapeData.shapeType == ShapeType.Highlighter || annotation.ShapeData.shapeType == ShapeType.Pen) { UpdateHighlightMask(null, ShapeType.CompositionMask); UpdateLayout(); }
            if (annotation.ShapeData.shapeType == ShapeType.Blur || annotation.ShapeData.shapeType == ShapeType.Magnify || annotation.ShapeData.shapeType == ShapeType.GBlur) { ReRenderBlurMagnifyAnnotation(annotation.getAbstractAnnotation()); UpdateLayout(); }
        }

        private void UpdateAnnotationDrawPoints(AbstractAnnotationControl annotation, ShapePosition points)
        {
            annotation.UpdateDrawPointsForced(points);
        }

        /// <summary>
        /// Prefers the cached currentSelectedControl. When that is null, it falls back to the first
        /// annotation whose control reports IsSelected, and returns null when none does.
        /// </summary>
        internal AbstractAnnotation getSelectedAnnotation()
        {
            if (currentSelectedControl != null)
            {
                return currentSelectedControl.getAbstractAnnotation();
            }
            foreach (AbstractAnnotation obj in annotations)
            {
                if ((obj.GetVisualAdorner.GetControl as AbstractAnnotationControl).IsSelected) { return obj; }
            }
            return null;
        }

        /// <summary>
        /// Finds the lowest badge number from 1 to 9 that is not shown by any visible NumberBadge
        /// annotation. Hidden badges, text that does not parse as an integer, and values of 10 or
        /// more are ignored. Example: visible badges 1, 2 and 4 give 3.
        /// </summary>
        private int GetNextNumberBadge()
        {
            bool[] presentNumbers = new bool[10];
            foreach (AbstractAnnotation obj in annotations)
            {
                AbstractAnnotationControl annotationControl = (obj.GetVisualAdorner.GetControl as AbstractAnnotationControl);
                if (annotationControl.ShapeData.textSubType == TextShapeType.NumberBadge && !obj.IsHidden())
                {
                    int num = 0;
                    if (int.TryParse((annotationControl as TextAnnotationControl).Content.ToString(), out num) && num < presentNumbers.Count())
                    {
                        presentNumbers[num] = true;
                    }
                }
            }

            // Index 0 can be marked but is never returned, because the scan starts at 1. When 1 to
            // 9 are all taken, the result is 10, which the mouse-driven AddTextAnnotation treats
            // as "no badge to add".
            for (int i = 1; i < presentNumbers.Count(); i++)
            {
                if (!presentNumbers[i])
                {
                    return i;
                }
            }
            return presentNumbers.Count();
        }

        /// <summary>
        /// Clears the selected flag on one annotation's control. Missing annotations or adorners
        /// are skipped, and any exception is swallowed, so callers can use it on half-torn-down
        /// annotations.
        /// </summary>
        internal void unSelectAnnotation(AbstractAnnotation annotation)
        {
            try
            {
                if (annotation != null && annotation.GetVisualAdorner != null)
                {
                    (annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl).IsSelected = false;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Sets the selected flag with the same null checks and exception swallowing as
        /// unSelectAnnotation.
        /// </summary>
        internal void SelectAnnotation(AbstractAnnotation annotation)
        {
            try
            {
                if (annotation != null && annotation.GetVisualAdorner != null)
                {
                    (annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl).IsSelected = true;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Deselects every annotation and forgets the cached control, so getSelectedAnnotation then
        /// returns null until something is selected again.
        /// </summary>
        internal void unSelectAllControls()
        {
            foreach (AbstractAnnotation anno in annotations)
            {
                unSelectAnnotation(anno);
            }
            currentSelectedControl = null;
            UpdateLayout();
        }

        /// <summary>
        /// Caches the control as the selection and switches the toolbar to match its shape type.
        /// NumberBadge and Checkpoint text annotations show the Numbers tools instead of the Text
        /// tools, and z-order is then reset.
        /// </summary>
        internal void setSelectedControl(AbstractAnnotationControl control)
        {
            currentSelectedControl = control;
            ShapeType st = control.ShapeData.shapeType;
            if (st == ShapeType.Text)
            {
                if (control.ShapeData.textSubType == TextShapeType.NumberBadge || control.ShapeData.textSubType == TextShapeType.Checkpoint)
                {
                    st = ShapeType.Numbers;
                }
            }
            ShowHideTools(st);
            ResetControlZIndexes();
        }
        /// <summary>
        /// Creates a text annotation where the mouse is, or at (10,10) when no event is given. The
        /// point is shifted up-left by 4, and badges by a further 25. Example: a click at (100,100)
        /// gives (96,96) for text and (71,71) for a number badge.
        /// </summary>
        internal void AddTextAnnotation(object sender, MouseEventArgs e)
        {
            Point NewLocation = e == null ? new Point(10, 10) : e.GetPosition(controlToSetOverTheDrawCanvas);
            NewLocation.Offset(-4, -4);
            if (activeShapeType == ShapeType.Numbers)
            {
                NewLocation.Offset(-25, -25);
                int next = GetNextNumberBadge();
                // When all badges 1 to 9 are in use, nothing is added.
                if (next <= 9) { AddTextAnnotation(NewLocation, TextShapeType.NumberBadge, next.ToString()); }
            }
            else
            {
                AddTextAnnotation(NewLocation, CurrentTextShapeType);
            }
        }
        /// <summary>
        /// Creates a text annotation of the given type, fills in its starting text and registers
        /// it, optionally selected. A Checkpoint needs non-empty text, and is not created and
        /// returns null without it.
        /// </summary>
        internal TextAnnotation AddTextAnnotation(Point location, TextShapeType textType, string defaultVaule = "", bool makeSelected = false)
        {
            if (textType == TextShapeType.Checkpoint && defaultVaule.Equals("")) { return null; }

            TextAnnotation TextAnn = TextAnnotation.Create(this, controlToSetOverTheDrawCanvas, imageElement, location, textType, new EventHandler(DeleteAnnotation));
            TextAnn.Text = defaultVaule;
            AddAnnotation(TextAnn, makeSelected);
            // After a Checkpoint is added, the drawing-canvas adorner is removed from the adorner
            // layer and drawCanvasRemoved records that.
            if (textType == TextShapeType.Checkpoint) { _adornerLayer.Remove(drawCanvasAdorner); drawCanvasRemoved = true; }
            return TextAnn;
        }
        /// <summary>
        /// Toggles the redaction picker. Opening it closes every other picker; closing it passes
        /// null, which closes them all.
        /// </summary>
        private void RedactPicker_Click(object sender, RoutedEventArgs e)
        {
            var isOpen = redactPicker.IsOpen;
            ClosePickersExcept(isOpen ? null : redactPicker);
            redactPicker.IsOpen = !isOpen;
        }
        /// <summary>
        /// Toggles the watermark picker, with the same close-others behaviour as the redaction
        /// picker.
        /// </summary>
        private void WatermarkPicker_Click(object sender, RoutedEventArgs e)
        {
            var isOpen = watermarkPicker.IsOpen;
            ClosePickersExcept(isOpen ? null : watermarkPicker);
            watermarkPicker.IsOpen = !isOpen;
        }
        /// <summary>
        /// While the forced watermark is active, a press on a restricted control shows the upgrade
        /// popup, and marking the event handled keeps it from reaching the control. Otherwise the
        /// press passes through.
        /// </summary>
        private void WatermarkRestrictedControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsForcedWatermarkActive) { return; }
            ShowWatermarkUpgradePopup();
            e.Handled = true;
        }
        /// <summary>
        /// The locked overlay always shows the upgrade popup and swallows the press.
        /// </summary>
        private void WatermarkLockedOverlay_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowWatermarkUpgradePopup();
            e.Handled = true;
        }
        /// <summary>
        /// Takes the fill color from the clicked button's Tag, using "none" when there is no Tag,
        /// and marks the preset modified. The forced watermark blocks this.
        /// </summary>
        private void WatermarkFillColor_Click(object sender, RoutedEventArgs e)
        {
            if (IsForcedWatermarkActive)
            {
                ShowWatermarkUpgradePopup();
                return;
            }
            WatermarkFillColor = (sender as System.Windows.Controls.Button)?.Tag?.ToString() ?? "none";
            PresetModified(true);
        }
        /// <summary>
        /// Picks a watermark fill color with the WinForms color dialog and converts it to a WPF
        /// brush string with BrushConverter. The palette's custom colors are kept in CustomColors
        /// for the next dialog, and the chosen value is stored on the custom button's Tag.
        /// </summary>
        private void WatermarkFillColorCustom_Click(object sender, RoutedEventArgs e)
        {
            if (IsForcedWatermarkActive)
            {
                ShowWatermarkUpgradePopup();
                return;
            }
            System.Windows.Forms.ColorDialog cd = new System.Windows.Forms.ColorDialog() { CustomColors = CustomColors };
            if (cd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SolidColorBrush scb = new SolidColorBrush(Color.FromArgb(cd.Color.A, cd.Color.R, cd.Color.G, cd.Color.B));
                string colorHex = new BrushConverter().ConvertToString(scb);
                CustomColors = cd.CustomColors;
                WatermarkFillColor = colorHex;
                WatermarkFillCustom.Tag = colorHex;
                PresetModified(true);
            }
        }
        /// <summary>
        /// Each toggle's Tag must hold an InfoType name; Enum.Parse throws for any other text. Only
        /// types already present in RedactOptions are updated. Redaction is then offered again
        /// whenever the active OCR list holds any results.
        /// </summary>
        private void ToggleRedactionFeature(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.ToggleButton senderButton = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (senderButton != null)
            {
                InfoType type = (InfoType)System.Enum.Parse(typeof(InfoType), senderButton.Tag.ToString());

                if (RedactOptions.ContainsKey(type))
                {
                    RedactOptions[type] = (bool)senderButton.IsChecked;
                    UpdateRedactCounter();
                    RedactionAvailable = OCRInfo.Count > 0;
                }
            }
        }
        /// <summary>
        /// Free users only get the unsupported-feature confirmation message. Everyone else has
        /// redaction switched on, the Redact button disabled through RedactionAvailable, and a box
        /// drawn for each enabled OCR hit.
        /// </summary>
        private void Redact_Click(object sender, RoutedEventArgs e)
        {
            ClosePickersExcept(null);
            InvalidateVisual();
            if (UserData.IsFreeUser()) { MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.UnsupportedRedactSensitiveInfo)); return; }
            RedactEnabled = true;
            RedactionAvailable = false;
            DrawRedactRects();
        }
        /// <summary>
        /// Runs OCR only when the active list is still null, so results are computed once per list
        /// and reused. The source is the file on disk or a copy of the auto-balanced bitmap, and
        /// the helper is disposed afterwards. The result is stored in whichever list
        /// _IsAutoBalanced selects at that moment.
        /// </summary>
        private void StartOCR(bool DrawRects = false, bool IsAutobalanced = false)
        {
            if (OCRInfo == null)
            {
                using (OCRHelper oCRHelper = IsAutobalanced == false ? new OCRHelper(FileToAnnotate) : new OCRHelper(new Bitmap(OriginalImageAutoBalancedBitmap)))
                {
                    OCRInfo = oCRHelper.ExtractData();
                }
            }
            // The counter update and any box drawing are posted to the application dispatcher, so
            // they run on the UI thread whichever thread calls StartOCR.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (OCRInfo != null)
                {
                    UpdateRedactCounter();
                    if (DrawRects) { DrawRedactRects(); }
                }
            }));
        }
        /// <summary>
        /// Deletes every drawn redaction box, walking from the end of the list, and then empties
        /// the tracking list. With ClearData the active OCR list is emptied in place rather than
        /// set to null, so StartOCR will not run OCR again for it.
        /// </summary>
        private void ClearRedactRects(bool ClearData = false)
        {
            for (int i = RedactRects.Count - 1; i >= 0; i--)
            {
                RedactRects[i].AbstractAnnotation.Delete();
            }
            RedactRects.Clear();
            if (ClearData) { OCRInfo.Clear(); }
        }
        /// <summary>
        /// Replaces all redaction boxes with new ones for the OCR hits whose type is enabled in
        /// RedactOptions. OCR coordinates are image pixels, so they are divided by the image's DPI
        /// scale and offset by the image's origin within the overlay.
        /// </summary>
        private void DrawRedactRects()
        {
            ClearRedactRects();
            if (OCRInfo == null) { return; }

            Point cPoint = imageElement.TranslatePoint(new Point(0, 0), controlToSetOverTheDrawCanvas);
            DpiScale dpi = VisualTreeHelper.GetDpi(imageElement);
            foreach (OCRInfo info in OCRInfo)
            {
                if (RedactOptions[info.Type])
                {
                    // The -2/+2 padding here and the further -1/+2 in the call below give a net
                    // shift of 3 up-left and 4 extra width and height. Example: DPI scale 1.5,
                    // image origin (10,20), hit X=300, W=60 gives rectx 208 and width 42, drawn at
                    // x 207 with width 44.
                    double rectx = (cPoint.X + ((float)info.Coordinates.X / dpi.DpiScaleX)) - 2;
                    double recty = (cPoint.Y + ((float)info.Coordinates.Y / dpi.DpiScaleY)) - 2;
                    double rectwidth = ((float)info.Coordinates.Width / dpi.DpiScaleX) + 2;
                    double rectHeight = ((float)info.Coordinates.Height / dpi.DpiScaleY) + 2;
                    AbstractAnnotation anno = DrawRedactRect(rectx - 1, recty - 1, rectwidth + 2, rectHeight + 2);
                    // Each box is recorded with its info type, and left unselected.
                    if (anno != null) { RedactRects.Add(new RedactRectangles { Type = info.Type, AbstractAnnotation = anno }); }
                    unSelectAnnotation(anno);
                }
            }
        }

        /// <summary>
        /// Adds a solid, strokeless rectangle annotation filled with the current color, spanning
        /// from (x,y) to (x+width, y+height). On failure the error is logged and null is returned,
        /// which DrawRedactRects skips.
        /// </summary>
        private AbstractAnnotation DrawRedactRect(double x, double y, double width, double height)
        {
            try
            {
                ShapeData sd = new ShapeData(ShapeType.SolidRectangle, new Point(x, y), new Point(x + width, y + height), null, TextShapeType.Arrow, ArrowShapeType.Default);
                sd.originalLocation = new Point(x, y);
                List<Shape> s = new List<Shape>(){
                    new  System.Windows.Shapes.Rectangle
                    {
                        Fill = CurrentColor,
                        Opacity = 1,
                        Width = width,
                        Height = height,
                        StrokeThickness = 0
                    }
                };
                AbstractAnnotation annotation = AddShapeAnnotation(sd, s.ToArray(), false);
                annotation.UpdateLocation(new Point(x, y));
                return annotation;
            }
            catch (Exception e)
            {
                Console.WriteLine("!!! DrawRedactRect: " + e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Toggling the background panel also leaves crop mode and reselects the active tool. The
        /// image is re-fitted after a delay, once the panel change has laid out.
        /// </summary>
        private void BackgroundOptions_Click(object sender, RoutedEventArgs e)
        {
            BackgroundOptions = !BackgroundOptions;
            if (CropMode) { CropMode = false; reselectRBTool(); }
            AutoFitImage(true);
        }

        /// <summary>
        /// Saves the "show sidebar by default" checkbox to the settings immediately; an unset
        /// checkbox counts as false.
        /// </summary>
        private void ShowSidebarByDefault_Changed(object sender, RoutedEventArgs e)
        {
            Dalriria.Core.Settings.Default.AnnotationShowBackgroundSidebar = chkShowSidebarByDefault.IsChecked.GetValueOrDefault();
            UserData.SaveSettings();
        }
        /// <summary>
        /// With useDelay, the Fit zoom is posted at ContextIdle priority, which runs after pending
        /// layout work, so the fit uses the new available size.
        /// </summary>
        private void AutoFitImage(bool useDelay = false)
        {
            if (useDelay) { System.Windows.Application.Current.Dispatcher.BeginInvoke((System.Action)(() => { SetZoom("Fit"); }), System.Windows.Threading.DispatcherPriority.ContextIdle); }
            else { SetZoom("Fit"); }
        }
        /// <summary>
        /// Reverts the entry at annotationActionsCounter - 1 and lowers the counter. Entries stay
        /// in the list above the counter. Action kinds not handled below leave the counter
        /// unchanged, and exceptions are swallowed.
        /// </summary>
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (annotationActionsCounter > 0)
                {
                    int action = annotationActionsCounter - 1;
                    // ShowHide and Delete are undone in opposite ways: a shown annotation is
                    // hidden again, and a deleted one is unhidden. Either way it is deselected
                    // first, and the watermark toggle is synced.
                    if (annotationActions[action].Action == AnnotationActions.ShowHide || annotationActions[action].Action == AnnotationActions.Delete)
                    {
                        bool isHighlight = false;
                        if (annotationActions[action].Annotation.ShapeType == ShapeType.Highlighter || annotationActions[action].Annotation.ShapeType == ShapeType.Pen) { isHighlight = true; }
                        unSelectAnnotation(annotationActions[action].Annotation);


                        if (annotationActions[action].Action == AnnotationActions.ShowHide) { annotationActions[action].Annotation.Hide(); }
                        if (annotationActions[action].Action == AnnotationActions.Delete) { annotationActions[action].Annotation.UnHide(); }
                        SyncWatermarkToggleIfNeeded(annotationActions[action].Annotation);

                        // The selection reference is dropped when it points at the reverted
                        // control, matching what DeleteAnnotation does.
                        if (annotationActions[action].Annotation.GetVisualAdorner != null && annotationActions[action].Annotation.GetVisualAdorner.GetControl == currentSelectedControl) { currentSelectedControl = null; }
                        annotationActionsCounter--;
                        // The mask is refreshed after the counter change, and only for pen and
                        // highlighter annotations.
                        if (isHighlight) { UpdateHighlightMask(null, ShapeType.CompositionMask); }
                    }
                    else if (annotationActions[action].Action == AnnotationActions.ThicknessChange)
                    {
                        (annotationActions[action].Annotation.GetVisualAdorner.GetControl as ShapeAnnotationControl).SetStrokeThickness(annotationActions[action].OldThickness);
                        annotationActionsCounter--;
                    }
                    else if (annotationActions[action].Action == AnnotationActions.ColorChange)
                    {
                        // Color, font-size and text-type undos restore the old value through the
                        // same setters used for edits, passing false as the final argument.
                        SetSelectedColor((annotationActions[action].Annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl), annotationActions[action].OldColor, false);
                        annotationActionsCounter--;

                    }
                    else if (annotationActions[action].Action == AnnotationActions.TextFontSizeChange)
                    {
                        SetSelectedFontSize((annotationActions[action].Annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl), annotationActions[action].OldFontSize, false);
                        annotationActionsCounter--;
                    }
                    else if (annotationActions[action].Action == AnnotationActions.TextTypeChange)
                    {
                        SetTextTypeValues((annotationActions[action].Annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl), annotationActions[action].OldTextType, false);
                        annotationActionsCounter--;
                    }
                    else if (annotationActions[action].Action == AnnotationActions.Move)
                    {
                        // Move undo restores OldLocation through UpdateAnnotationLocation, which
                        // keeps the highlight mask in step.
                        UpdateAnnotationLocation((annotationActions[action].Annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl), annotationActions[action].OldLocation, controlToSetOverTheDrawCanvas.ActualWidth, controlToSetOverTheDrawCanvas.ActualHeight);
                        annotationActionsCounter--;
                    }
                    else if (annotationActions[action].Action == AnnotationActions.Resize)
                    {
                        // Resize undo restores the size before the location. Rotate also restores
                        // the draw points between the two.
                        UpdateAnnotationSize((annotationActions[action].Annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl), annotationActions[action].OldSize);
                        UpdateAnnotationLocation((annotationActions[action].Annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl), annotationActions[action].OldLocation, controlToSetOverTheDrawCanvas.ActualWidth, controlToSetOverTheDrawCanvas.ActualHeight);
                        annotationActionsCounter--;
                    }
                    else if (annotationActions[action].Action == AnnotationActions.Rotate)
                    {
                        UpdateAnnotationSize((annotationActions[action].Annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl), annotationActions[action].OldSize);
                        UpdateAnnotationDrawPoints((annotationActions[action].Annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl), annotationActions[action].OldLinePoints);
                        UpdateAnnotationLocation((annotationActions[action].Annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl), annotationActions[action].OldLocation, controlToSetOverTheDrawCanvas.ActualWidth, controlToSetOverTheDrawCanvas.ActualHeight);
                        annotationActionsCounter--;
                    }
                    else if (annotationActions[action].Action == AnnotationActions.TextResized)
                    {
                        // TextResized undo restores the location first and then the old font size.
                        UpdateAnnotationLocation((annotationActions[action].Annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl), annotationActions[action].OldLocation, controlToSetOverTheDrawCanvas.ActualWidth, controlToSetOverTheDrawCanvas.ActualHeight);
                        SetSelectedFontSize((annotationActions[action].Annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl), annotationActions[action].OldFontSize, false);
                        annotationActionsCounter--;
                    }
                    else if (annotationActions[action].Action == AnnotationActions.TextChanged)
                    {
                        (annotationActions[action].Annotation as TextAnnotation).Text = annotationActions[action].OldText;
                        annotationActionsCounter--;
                    }
                    else if (annotationActions[action].Action == AnnotationActions.Crop)
                    {
                        // Crop undo resets the crop through the same handler the reset button
                        // uses.
                        ResetCrop_Click(null, null);
                        annotationActionsCounter--;
                    }
                }
                // Runs after every undo attempt, including when nothing was undone.
                ResetUndoRedo();
            }
            catch { }
        }
    }
}
