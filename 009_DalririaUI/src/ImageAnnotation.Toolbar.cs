/*
 * Runs the annotation window's toolbar. Each tool radio button and picker popup drives the current
 * tool settings: shape type, arrow and blur style, stroke level, text size and style, color and
 * zoom. Each picker button closes the other pickers and then toggles its own popup. Each selection
 * handler stores the new value, applies it to currentSelectedControl when there is one, and
 * records an AnnotationAction. Before recording, it calls ClearRemovedStack and afterwards
 * increments annotationActionsCounter. Zoom changes re-attach the draw-canvas adorner and rescale
 * it. Added annotations go into the annotations list and get a z-order in the shared _adornerLayer
 * that keeps watermarks above other content.
 */
using Emoji.Wpf;
using Dalriria.Core.Helpers;
using Dalriria.UI.Annotations;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Dalriria.UI
{
	/// <summary>
	/// Interaction logic for ImageAnnotation.xaml
	/// </summary>
	public partial class ImageAnnotation : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Checks the toolbar radio button for the given shape type, with ShapeType.Mark mapping to
		/// the arrow button; any type not listed here, such as GBlur, RoundRect or NumberBadge,
		/// also checks RBArrow.
		/// </summary>
		private void checkShapeRB(ShapeType activeShapeType)
		{
			if (activeShapeType == ShapeType.Pencil)
				RBPencil.IsChecked = true;
			else if (activeShapeType == ShapeType.Mark)
				RBArrow.IsChecked = true;
			else if (activeShapeType == ShapeType.Blur)
				RBBlur.IsChecked = true;
			else if (activeShapeType == ShapeType.Circle)
				RBCircle.IsChecked = true;
			else if (activeShapeType == ShapeType.Magnify)
				RBMagnify.IsChecked = true;
			else if (activeShapeType == ShapeType.Line)
				RBLine.IsChecked = true;
			else if (activeShapeType == ShapeType.Rect)
				RBRect.IsChecked = true;
			else if (activeShapeType == ShapeType.SolidRect)
				RBSolidRect.IsChecked = true;
			else if (activeShapeType == ShapeType.Text)
				RBText.IsChecked = true;
			else if (activeShapeType == ShapeType.Highlight)
				RBHighlight.IsChecked = true;
			else if (activeShapeType == ShapeType.HighlightCircle)
				RBHighlightCircle.IsChecked = true;
			else if (activeShapeType == ShapeType.HighlightRect)
				RBHighlightRect.IsChecked = true;
			else
				RBArrow.IsChecked = true;
		}

		/// <summary>
		/// Reports the rendered size of the control under the draw canvas, so it is zero in both
		/// dimensions until that control has been laid out.
		/// </summary>
		public Size GetContainerSize()
		{
			return new Size(controlToSetOverTheDrawCanvas.ActualWidth, controlToSetOverTheDrawCanvas.ActualHeight);
		}

		private void InstallAdorner()
		{
			// The old adorner is removed from the previously fetched layer before the layer is
			// looked up again; if no layer is found, the method returns without creating a new
			// adorner.
			if (drawCanvasAdorner != null)
				_adornerLayer.Remove(drawCanvasAdorner);
			_adornerLayer = AdornerLayer.GetAdornerLayer(controlToSetOverTheDrawCanvas);
			if (_adornerLayer == null)
				return;
			drawCanvasAdorner = new DrawCanvasAdorner(this, controlToSetOverTheDrawCanvas, new Point(0, 0), Downloading);
		}

		public Shape Trigger_RedrawArrow(Point p1, Point p2, Point? p3 = null)
		{
			// Forwards to the DrawCanvas hosted by the adorner, so InstallAdorner must have
			// created drawCanvasAdorner before this is called.
			var dc = drawCanvasAdorner.GetControl as DrawCanvas;
			return dc.Trigger_RedrawArrow(p1, p2, p3);
		}

		private void EnsureWatermarksOnTop()
		{
			// Text and logo watermarks are re-raised to WatermarkZIndex after other annotations
			// change order; deleted ones are skipped.
			if (_watermarkAnnotation != null && !_watermarkAnnotation.IsDeleted)
				SetControlZIndex(_watermarkAnnotation, WatermarkZIndex);
			if (_logoWatermarkAnnotation != null && !_logoWatermarkAnnotation.IsDeleted)
				SetControlZIndex(_logoWatermarkAnnotation, WatermarkZIndex);
		}

		internal void ResetControlZIndexes()
		{
			// First every annotation gets its default z-index back (null means computed from its
			// type), then only the selected one is lifted.
			foreach (var annotation in annotations)
				SetControlZIndex(annotation, null);

			var selectedAnnotation = getSelectedAnnotation();
			if (selectedAnnotation != null)
			{
				// Watermarks are lifted to 111 and blurs only to 2, one above the other blurs at 1
				// but still below images at 11 and shapes at 100; everything else goes to
				// SelectedAnnotationZIndex.
				if (IsDedicatedWatermarkAnnotation(selectedAnnotation))
					SetControlZIndex(selectedAnnotation, 111);
				else if (selectedAnnotation.ShapeType == ShapeType.Blur || selectedAnnotation.ShapeType == ShapeType.GBlur)
					SetControlZIndex(selectedAnnotation, 2);
				else
					SetControlZIndex(selectedAnnotation, SelectedAnnotationZIndex);
			}
		}

		internal void SetControlZIndex(AbstractAnnotation annotation, int? desiredZIndex = null)
		{
			// Default order by type: dedicated watermarks WatermarkZIndex, Background 0, Blur and
			// GBlur 1, Image 11, all others 100. For example, a Rect passed with null gets 100.
			var zIndex = desiredZIndex ?? (
				IsDedicatedWatermarkAnnotation(annotation) ? WatermarkZIndex : (
				annotation.ShapeType == ShapeType.Background ? 0 : (
				annotation.ShapeType == ShapeType.Blur || annotation.ShapeType == ShapeType.GBlur ? 1 : (
				annotation.ShapeType == ShapeType.Image ? 11 : 100))));

			// The value is kept on the annotation as well as applied to its adorner.
			annotation.ZIndex = zIndex;
			SetControlZIndex(annotation.GetVisualAdorner, zIndex);
		}

		internal void SetControlZIndex(AbstractAnnotationAdorner adorner, int desiredZIndex)
		{
			// Sets the adorner's order by invoking the adorner layer's non-public SetAdornerZOrder
			// method through reflection; _adornerLayer must already be set.
			_adornerLayer
				.GetType()
				.GetMethod("SetAdornerZOrder", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(_adornerLayer, new object[] { adorner, desiredZIndex });
		}

		private void ArrowStyle_Click(object sender, RoutedEventArgs e)
		{
			// Other pickers close first, so at most this popup stays open after the toggle.
			ClosePickersExcept(ArrowStylePicker);
			ArrowStylePicker.IsOpen = !ArrowStylePicker.IsOpen;
		}

		private void ArrowStyleSelected(object sender, RoutedEventArgs e)
		{
			string val = "";
			if (sender is Button)
			{
				// The button Tag carries the style name. A sender that is not a Button leaves the
				// style unchanged, but the event is still handled and the pickers close.
				val = (sender as Button).Tag.ToString();
				try
				{
					CurrentArrowStyle = val;
				}
				catch
				{
					CurrentArrowStyle = "standard";
				}
			}
			e.Handled = true;
			ClosePickersExcept(null);
		}

		public ArrowShapeType GetCurrentArrowShape()
		{
			// Unknown names, including "standard", map to ArrowShapeType.Default.
			switch (CurrentArrowStyle)
			{
				case "fancy":
					return ArrowShapeType.Fancy;
				case "curved":
					return ArrowShapeType.Curved;
				case "double-head":
					return ArrowShapeType.DoubleHead;
				default:
					return ArrowShapeType.Default;
			}
		}

		private void BlurStyle_Click(object sender, RoutedEventArgs e)
		{
			ClosePickersExcept(BlurStylePicker);
			BlurStylePicker.IsOpen = !BlurStylePicker.IsOpen;
		}

		private void BlurStyleSelected(object sender, RoutedEventArgs e)
		{
			string val = "";
			if (sender is Button)
			{
				val = (sender as Button).Tag.ToString();
				try
				{
					CurrentBlurStyle = val;
				}
				catch
				{
					CurrentBlurStyle = "pixelate";
				}
			}
			// Runs for any sender: "pixelate" makes the active tool Blur and any other blur style
			// makes it GBlur.
			activeShapeType = getShapeTypeFromString(CurrentBlurStyle == "pixelate" ? "Blur" : "GBlur");
			e.Handled = true;
			ClosePickersExcept(null);
		}

		private void Stroke_Click(object sender, RoutedEventArgs e)
		{
			ClosePickersExcept(strokePicker);
			strokePicker.IsOpen = !strokePicker.IsOpen;
		}

		private void StrokeSelected(object sender, RoutedEventArgs e)
		{
			// Tag is the stroke level, "1" to "6", and it is stored as a string.
			string val = (sender as FrameworkElement).Tag.ToString();
			CurrentStrokeThickness = val;
			if (currentSelectedControl != null
				&& currentSelectedControl is ShapeAnnotationControl
				&& currentSelectedControl.ShapeData.shapeType != ShapeType.Blur
				&& currentSelectedControl.ShapeData.shapeType != ShapeType.GBlur)
			{
				// Thickness is computed for the selected control's own shape type, so a selected
				// Highlight gets the wider highlight scale. Blur controls are excluded by the
				// condition above.
				var newStrokeThickness = GetCurrentStrokeThickness((currentSelectedControl as ShapeAnnotationControl).ShapeData.shapeType);
				ClearRemovedStack();
				// Old and new thickness are recorded before the control changes, so the action
				// holds both values for undo and redo.
				annotationActions.Add(new AnnotationAction()
				{
					Action = AnnotationActions.ThicknessChange,
					Annotation = currentSelectedControl.getAbstractAnnotation(),
					OldThickness = (currentSelectedControl as ShapeAnnotationControl).GetStrokeThickness(),
					NewThickness = newStrokeThickness
				});
				annotationActionsCounter++;
				(currentSelectedControl as ShapeAnnotationControl).SetStrokeThickness(newStrokeThickness);
			}
			e.Handled = true;
			ClosePickersExcept(null);
		}

		private void RadioStroke_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Runs the selection handler when the already-checked level is pressed again, so that
			// level is reapplied to the selected control and the picker closes.
			if ((sender as RadioButton).IsChecked.Value)
				StrokeSelected(sender, e);
		}

		public double GetCurrentStrokeThickness(ShapeType shape = ShapeType.Mark)
		{
			// Maps the stored level to pixels, with Highlight using a wider table; for example,
			// "4" gives 48 for Highlight and 9 otherwise. Any unknown level is treated like "3".
			switch (CurrentStrokeThickness)
			{
				case "6":
					return shape == ShapeType.Highlight ? 72 : 15;
				case "5":
					return shape == ShapeType.Highlight ? 60 : 12;
				case "4":
					return shape == ShapeType.Highlight ? 48 : 9;
				case "3":
					return shape == ShapeType.Highlight ? 32 : 6;
				case "2":
					return shape == ShapeType.Highlight ? 24 : 3;
				case "1":
					return shape == ShapeType.Highlight ? 18 : 2;
				default:
					return shape == ShapeType.Highlight ? 32 : 6;
			}
		}

		private void FontSizePicker_Click(object sender, RoutedEventArgs e)
		{
			// The open state is read before closing: when the popup is already open, null is
			// passed so that every picker closes; otherwise all pickers but this one close.
			var isOpen = FontSizePicker.IsOpen;
			ClosePickersExcept(isOpen ? null : FontSizePicker);
			FontSizePicker.IsOpen = !isOpen;
		}

		private void CustomFontSizeButton_Click(object sender, RoutedEventArgs e)
		{
			// A RepeatButton tagged "up" adds 1 and any other tag subtracts 1.
			var change = (sender as RepeatButton).Tag.Equals("up") ? 1 : -1;
			int num;
			// Text that cannot be parsed, or a value below 1, counts as 1, and the result is
			// clamped to 1..999. For example, "999" plus up gives 999, and "abc" minus down gives
			// 1.
			if (!int.TryParse(txtCustomFontSize.Text, out num) || num < 1)
				num = 1;
			num = Math.Max(1, Math.Min(999, num + change));
			txtCustomFontSize.Text = num.ToString();
			CurrentTextSize = num;
			SetSelectedFontSize(currentSelectedControl, CurrentTextSize, true);
		}

		private void CustomFontTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			int res;
			// Rejects typed input that is not an integer, so letters and a lone "-" never reach
			// the box.
			e.Handled = !int.TryParse(e.Text, out res);
		}

		private void CustomFontTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Enter commits the typed size: it is clamped to 1..999 (unparsable text becomes
				// 1), written back in normalized form and applied with an undo record, and the
				// caret moves to the end.
				int num = 1;
				if (int.TryParse(txtCustomFontSize.Text, out num))
					num = Math.Max(1, Math.Min(999, num));
				else
					num = 1;
				txtCustomFontSize.Text = num.ToString();
				CurrentTextSize = num;
				SetSelectedFontSize(currentSelectedControl, CurrentTextSize, true);
				txtCustomFontSize.CaretIndex = txtCustomFontSize.Text.Length;
				e.Handled = true;
			}
		}

		private void FontStylePicker_Click(object sender, RoutedEventArgs e)
		{
			var isOpen = FontStylePicker.IsOpen;
			ClosePickersExcept(isOpen ? null : FontStylePicker);
			FontStylePicker.IsOpen = !isOpen;
		}

		private void TextSizeSelected(object sender, RoutedEventArgs e)
		{
			string val = "";
			if (sender is Button)
			{
				val = (sender as Button).Tag.ToString();
				try
				{
					// A Button Tag is parsed as a number; if parsing fails, the size falls back to
					// 24.
					CurrentTextSize = Convert.ToDouble(val);
				}
				catch
				{
					CurrentTextSize = 24;
				}
			}
			else if (sender is RadioButton)
			{
				// A RadioButton's Content names the size: Large 30, Medium 24, Small 18, and
				// anything else 24.
				val = (sender as RadioButton).Content.ToString();
				switch (val)
				{
					case ("TextSizeLarge"):
						CurrentTextSize = 30;
						break;
					case ("TextSizeMedium"):
						CurrentTextSize = 24;
						break;
					case ("TextSizeSmall"):
						CurrentTextSize = 18;
						break;
					default:
						CurrentTextSize = 24;
						break;
				}
			}
			// Runs for either sender type and records a font-size undo action when a text control
			// is selected.
			SetSelectedFontSize(currentSelectedControl, CurrentTextSize, true);
			e.Handled = true;
			ClosePickersExcept(null);
		}

		private void TextStyleSelected(object sender, RoutedEventArgs e)
		{
			string val = "";
			if (sender is Button)
			{
				val = (sender as Button).Tag.ToString();
				try
				{
					// Only the style name is stored here; the value passed on below is whatever
					// CurrentTextShapeType returns.
					CurrentTextStyle = val;
				}
				catch
				{
					CurrentTextStyle = "standard";
				}
			}
			SetSelectedTextStyle(currentSelectedControl, CurrentTextShapeType, true);
			e.Handled = true;
			ClosePickersExcept(null);
		}

		private TextShapeType GetTextShapeType(string value)
		{
			// Unknown names fall back to TextShapeType.Standard.
			switch (value)
			{
				case ("standard"):
					return TextShapeType.Standard;
				case ("rounded"):
					return TextShapeType.Rounded;
				case ("outlined"):
					return TextShapeType.Outlined;
				case ("outlined-inverse"):
					return TextShapeType.OutlinedInverse;
				case ("mono"):
					return TextShapeType.Mono;
				case ("box"):
					return TextShapeType.Box;
				case ("mono-box"):
					return TextShapeType.MonoBox;
				case ("rounded-box"):
					return TextShapeType.RoundedBox;
				default:
					return TextShapeType.Standard;
			}
		}

		private void SetSelectedTextStyle(AbstractAnnotationControl control, TextShapeType textType, bool isMouseEvent = false)
		{
			// Passes the text type and the mouse flag on to NotifyTextTypeChange.
			NotifyTextTypeChange(textType, isMouseEvent);
		}

		private void SetSelectedFontSize(AbstractAnnotationControl control, double fontSize, bool isMouseEvent = false)
		{
			// Watermark controls, FileNumbering and FileCreationDate texts keep their size;
			// non-text controls are left as they are.
			if (IsDedicatedWatermarkControl(control))
				return;
			if (control != null && control is TextAnnotationControl)
			{
				var textType = (control as TextAnnotationControl).TextType;
				if (textType == TextShapeType.FileNumbering || textType == TextShapeType.FileCreationDate)
					return;
				// Only user-driven changes create an undo entry, and the old size is read before
				// SetFontSize overwrites it.
				if (isMouseEvent)
				{
					double oldFontSize = (control as TextAnnotationControl).GetFontSize();
					ClearRemovedStack();
					annotationActions.Add(new AnnotationAction()
					{
						Action = AnnotationActions.TextFontSizeChange,
						Annotation = control.getAbstractAnnotation(),
						OldFontSize = oldFontSize,
						NewFontSize = fontSize
					});
					annotationActionsCounter++;
				}
				(control as TextAnnotationControl).SetFontSize(fontSize);
			}
		}

		private void RadioTextSize_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Same as the stroke radios: reapplies the size when the already-checked button is
			// pressed.
			if ((sender as RadioButton).IsChecked.Value)
				TextSizeSelected(sender, e);
		}

		private void Zoom_Click(object sender, RoutedEventArgs e)
		{
			// A zoom button without a Tag opens zoomPicker; one with any Tag opens zoomPickerCrop.
			var control = (sender as Button).Tag == null ? zoomPicker : zoomPickerCrop;
			var isOpen = control.IsOpen;
			ClosePickersExcept(isOpen ? null : control);
			control.IsOpen = !isOpen;
		}

		private void ZoomSelected(object sender, RoutedEventArgs e)
		{
			string val = (sender as Button).Tag.ToString();
			SetZoom(val);
		}

		public void SetZoom(string zoom)
		{
			try
			{
				// Nothing happens until the image control exists; any exception in the method is
				// swallowed, so a failed zoom leaves the previous state.
				if (controlImage == null)
					return;

				double val;
				// Numeric strings become the zoom percentage directly; strings other than a number
				// or "Fit" leave CurrentZoom unchanged but still recenter and rescale.
				if (double.TryParse(zoom, out val))
					CurrentZoom = val;
				else if (zoom.Equals("Fit"))
				{
					var height = scrollViewer.ActualHeight;
					var width = scrollViewer.ActualWidth;
					var imageHeight = controlImage.ActualHeight;
					var imageWidth = controlImage.ActualWidth;
					// A 5-pixel tolerance counts a nearly fitting image as fitting: an 803x603
					// image in an 800x600 viewport stays at 100.
					if (imageWidth <= width + 5 && imageHeight <= height + 5)
						CurrentZoom = 100;
					else
					{
						// Fit uses the smaller ratio. For an 800x600 viewport and a 1600x900
						// image, width gives 50 and height gives about 66.7, so the zoom is 50.
						var zoomByWidth = (width/imageWidth) * 100;
						var zoomByHeight = (height/imageHeight) * 100;
						var val2 = Math.Min(zoomByWidth, zoomByHeight);
						// Fit zoom is capped at 100 and floored at MinFitZoom, so fitting
						// never enlarges a small image.
						CurrentZoom = val2 > 100 ? 100 : (val2 < MinFitZoom ? MinFitZoom : val2);
					}
				}

				// Scrolls to the middle of the scrollable extent so the view stays centered after
				// the size changes.
				scrollViewer.ScrollToHorizontalOffset(scrollViewer.ScrollableWidth / 2);
				scrollViewer.ScrollToVerticalOffset(scrollViewer.ScrollableHeight / 2);
				ClosePickersExcept(null);
				ScaleAnnotatons();
			}
			catch
			{ }
		}

		private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			CurrentZoom = e.NewValue;
			// scrollViewer may not exist yet when the slider raises this event, so recentering is
			// skipped then, but scaling still runs.
			if (scrollViewer != null)
			{
				scrollViewer.ScrollToHorizontalOffset(scrollViewer.ScrollableWidth / 2);
				scrollViewer.ScrollToVerticalOffset(scrollViewer.ScrollableHeight / 2);
			}
			ScaleAnnotatons();
		}

		private void ScaleAnnotatons()
		{
			if (_adornerLayer != null && imageElement != null)
			{
				// The adorner is removed and added again before the transform is set, so it is
				// attached to the layer whenever scaling happens.
				_adornerLayer.Remove(drawCanvasAdorner);
				_adornerLayer.Add(drawCanvasAdorner);
				// Scales around the control's center by CurrentZoom/100; for example, 150 gives a
				// factor of 1.5.
				ScaleTransform scaleTransform = new ScaleTransform(CurrentZoom / 100, CurrentZoom / 100,
					controlToSetOverTheDrawCanvas.ActualWidth / 2, controlToSetOverTheDrawCanvas.ActualHeight / 2);
				controlToSetOverTheDrawCanvas.RenderTransform = scaleTransform;
				// In crop mode the draw canvas must stay off, so it is removed again after about
				// 100 ms; the removal is sent to the UI dispatcher because the delay continuation
				// runs off the UI thread.
				if (drawCanvasRemoved)
				{
					Task.Delay(100).ContinueWith(_ =>
					{
						Application.Current.Dispatcher.BeginInvoke(new Action(() =>
						{
							_adornerLayer.Remove(drawCanvasAdorner);
						}), null);
					});
				}
			}
		}

		private void Color_Click(object sender, RoutedEventArgs e)
		{
			ClosePickersExcept(colorPicker);
			colorPicker.IsOpen = !colorPicker.IsOpen;
		}

		private void CustomColor_Click(object sender, RoutedEventArgs e)
		{
			// Logs the custom-color action before the dialog opens, so it is logged even if the
			// dialog is cancelled.
			SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.UserAdded, SentryHelper.EventState.Start, new Dictionary<string, string>() { { "Action", "Screenshot Custom Color" } });
			using (System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog())
			{
				// The custom palette is passed in and saved back after OK, so colors the user
				// defined are offered again next time.
				colorDialog.CustomColors = CustomColors;
				if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					CurrentColor = new SolidColorBrush(Color.FromArgb(colorDialog.Color.A, colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B));
					CustomColors = colorDialog.CustomColors;
					SetSelectedColor(currentSelectedControl, CurrentColor, true);
					ClosePickersExcept(null);
				}
			}
		}

		private void ColorSelected(object sender, RoutedEventArgs e)
		{
			// The chosen color is the clicked swatch's Background brush.
			CurrentColor = (sender as Button).Background;
			SetSelectedColor(currentSelectedControl, CurrentColor, true);
			ClosePickersExcept(null);
		}

		private void SetSelectedColor(AbstractAnnotationControl control, Brush color, bool isMouseEvent = false)
		{
			// Dedicated watermark controls never take toolbar colors.
			if (IsDedicatedWatermarkControl(control))
				return;

			if (control != null)
			{
				var oldColor = control.GetColor();
				// An undo entry is made only for user-driven changes to non-blur controls whose
				// solid color actually differs.
				if (isMouseEvent
					&& control.ShapeData.shapeType != ShapeType.Blur
					&& control.ShapeData.shapeType != ShapeType.GBlur
					&& (oldColor as SolidColorBrush).Color != (color as SolidColorBrush).Color)
				{
					ClearRemovedStack();
					annotationActions.Add(new AnnotationAction()
					{
						Action = AnnotationActions.ColorChange,
						Annotation = control.getAbstractAnnotation(),
						OldColor = oldColor,
						NewColor = color,
					});
					annotationActionsCounter++;
				}

				if (control is ShapeAnnotationControl)
				{
					(control as ShapeAnnotationControl).SetColor(color);
				}
				else if (control is TextAnnotationControl)
				{
					(control as TextAnnotationControl).SetColor(color);

					// After recoloring text, user-driven changes also send a text type
					// notification for the control's current type, with the mouse flag false.
					if (isMouseEvent)
						NotifyTextTypeChange((control as TextAnnotationControl).TextType, false);

				}
			}
		}

		private void RadioButton_Checked(object sender, RoutedEventArgs e)
		{
			// Every tool switch clears the current selection; without a loaded image, nothing else
			// happens.
			unSelectAllControls();
			if (imageElement == null) return;

			// The radio button's Content string is the tool name that getShapeTypeFromString maps.
			SelectedAnnotation = (sender as RadioButton).Content as string;
			if (CropMode)
			{
				// Crop state is reset first, so switching to any tool leaves crop mode, and
				// choosing Crop starts it fresh.
				CropMode = false;
			}
			CropInitialized = false;

			if (SelectedAnnotation == "Crop")
			{
				// Crop takes the draw canvas adorner off the layer and sets drawCanvasRemoved,
				// which ScaleAnnotatons checks to keep it off while zooming.
				_adornerLayer.Remove(drawCanvasAdorner);
				drawCanvasRemoved = true;
				activeShapeType = getShapeTypeFromString(SelectedAnnotation);
				AdjustCropMask();
				CropMode = true;
				CropInitialized = true;
				return;
			}

			if (drawCanvasAdorner != null)
				drawCanvasAdorner.ShapeChanged();
			activeShapeType = getShapeTypeFromString(SelectedAnnotation);
			// The tool panels are chosen from the plain type; only after that is Blur swapped for
			// GBlur when the stored blur style is not "pixelate".
			ShowHideTools(activeShapeType);
			if (activeShapeType == ShapeType.Blur || activeShapeType == ShapeType.GBlur)
				activeShapeType = getShapeTypeFromString(CurrentBlurStyle == "pixelate" ? "Blur" : "GBlur");
		}

		private void ShowHint(string hintText = "")
		{
			// The hint border slides down 10 units while the container fades in over 0.2 s.
			DoubleAnimation moveUpAnimation = new DoubleAnimation
			{
				From = 0,
				To = 10,
				Duration = TimeSpan.FromSeconds(0.2)
			};
			borderTransform.BeginAnimation(TranslateTransform.YProperty, moveUpAnimation);

			hintContainer.Visibility = Visibility.Visible;
			DoubleAnimation animation1 = new DoubleAnimation
			{
				From = 0,
				To = 1,
				Duration = TimeSpan.FromSeconds(0.2)
			};
			hintContainer.BeginAnimation(OpacityProperty, animation1);

			// After 5 s the hint fades out only if the flag is still set; the flag is cleared
			// first, so each set produces one close.
			playHintCloseAnimation = true;
			Task.Delay(5000).ContinueWith(_ =>
			{
				if (playHintCloseAnimation)
				{
					playHintCloseAnimation = false;
					// The delay continuation runs off the UI thread, so the fade-out is sent
					// through the dispatcher.
					Application.Current.Dispatcher.BeginInvoke(new Action(() =>
					{
						DoubleAnimation animation2 = new DoubleAnimation
						{
							From = 1,
							To = 0,
							Duration = TimeSpan.FromSeconds(0.2)
						};
						// Completed is attached before BeginAnimation starts, so the container
						// collapses only when the fade ends.
						animation2.Completed += delegate
						{
							hintContainer.Visibility = Visibility.Collapsed;
						};
						hintContainer.BeginAnimation(OpacityProperty, animation2);
					}), null);
				}
			});
		}
		
		private ShapeType getShapeTypeFromString(string SelectedAnnotation)
		{
			// Maps tool names to shape types, with "Arrow" giving ShapeType.Mark; any unknown
			// name, including null, gives Pencil.
			if (SelectedAnnotation == "Pencil")
				return ShapeType.Pencil;
			if (SelectedAnnotation == "Highlight")
				return ShapeType.Highlight;
			if (SelectedAnnotation == "HighlightCircle")
				return ShapeType.HighlightCircle;
			if (SelectedAnnotation == "HighlightRect")
				return ShapeType.HighlightRect;
			if (SelectedAnnotation == "Line")
				return ShapeType.Line;
			if (SelectedAnnotation == "Arrow")
				return ShapeType.Mark;
			if (SelectedAnnotation == "Rect")
				return ShapeType.Rect;
			if (SelectedAnnotation == "SolidRect")
				return ShapeType.SolidRect;
			if (SelectedAnnotation == "RoundRect")
				return ShapeType.RoundRect;
			if (SelectedAnnotation == "Circle")
				return ShapeType.Circle;
			if (SelectedAnnotation == "Blur")
				return ShapeType.Blur;
			if (SelectedAnnotation == "GBlur")
				return ShapeType.GBlur;
			if (SelectedAnnotation == "Magnify")
				return ShapeType.Magnify;
			if (SelectedAnnotation == "Text")
				return ShapeType.Text;
			if (SelectedAnnotation == "Crop")
				return ShapeType.Crop;
			if (SelectedAnnotation == "NumberBadge")
				return ShapeType.NumberBadge;
			return ShapeType.Pencil;
		}

		private void AddAnnotation(AbstractAnnotation annotation, bool makeSelected = false, bool skipUndoHistory = false)
		{
			// Image and Background annotations are inserted at the front of the list and never get
			// an undo entry; all others are appended.
			if (annotation.ShapeType == ShapeType.Image || annotation.ShapeType == ShapeType.Background)
				annotations.Insert(0, annotation);
			else
			{
				annotations.Add(annotation);
				// Callers that restore annotations pass skipUndoHistory to avoid recording the
				// addition again.
				if (!skipUndoHistory)
				{
					ClearRemovedStack();
					annotationActions.Add(new AnnotationAction()
					{
						Action = AnnotationActions.Add,
						Annotation = annotation,
					});
					annotationActionsCounter++;
				}
				// Adding a magnifier re-renders blur and magnify annotations.
				if (annotation.ShapeType == ShapeType.Magnify)
					ReRenderBlurMagnifyAnnotations();
			}
			ResetUndoRedo();

			// set z-index
			SetControlZIndex(annotation);
			// Watermarks are re-raised after a non-watermark annotation gets its z-index, so they
			// stay on top.
			if (!IsDedicatedWatermarkAnnotation(annotation))
				EnsureWatermarksOnTop();

			if (makeSelected)
			{
				// Others are unselected first, so only the new annotation ends up selected.
				unSelectAllControls();
				SelectAnnotation(annotation);
				setSelectedControl(
					(annotation.GetVisualAdorner.GetControl as AbstractAnnotationControl));
			}
		}

		internal AbstractAnnotation AddShapeAnnotation(ShapeData shapeData, Shape[] children, bool makeSelected = false)
		{
			// DeleteAnnotation is passed in as the callback that removes the annotation from the
			// list.
			var annotation = ShapeAnnotation.Create(this, controlToSetOverTheDrawCanvas, imageElement,
				shapeData, children, DeleteAnnotation);
			AddAnnotation(annotation, makeSelected);
			// DrawCanvas_MouseUp is called with null sender and args, so that handler has to cope
			// with nulls.
			DrawCanvas_MouseUp(null, null);
			return annotation;
		}

		public void DeleteAnnotation(object sender, EventArgs e)
		{
			// Removes the annotation from the list without recording an undo action; other senders
			// are ignored, but the undo/redo state is still reset.
			if (sender is AbstractAnnotation)
			{
				annotations.Remove(sender as AbstractAnnotation);
			}
			ResetUndoRedo();
		}
	}
}
