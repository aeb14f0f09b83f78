using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Dalriria.UI
{
    /// <summary>
    /// The grab (pan) tool and the emoji tool.
    /// </summary>
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        private Point _grabScrollStart;
        private bool _grabbing;

        /// <summary>
        /// The grab button switches pan mode: while it is on, dragging moves the picture in its
        /// scroll view instead of drawing.
        /// </summary>
        private void Grab_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GrabMode = !GrabMode;
            scrollViewer.Cursor = GrabMode ? Cursors.Hand : null;
            e.Handled = true;
        }

        /// <summary>
        /// Pan mode's part of the window's mouse handlers; true when it took the event.
        /// </summary>
        private bool GrabMouse(MouseEventArgs e, bool down, bool up)
        {
            if (!GrabMode)
                return false;
            if (down)
            {
                var point = e.GetPosition(scrollViewer);
                if (point.X < 0 || point.Y < 0 || point.X > scrollViewer.ActualWidth || point.Y > scrollViewer.ActualHeight)
                    return false;
                GrabStart = point;
                _grabScrollStart = new Point(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
                _grabbing = true;
                CaptureMouse();
                return true;
            }
            if (!_grabbing)
                return false;
            if (up)
            {
                _grabbing = false;
                ReleaseMouseCapture();
                return true;
            }
            var moved = e.GetPosition(scrollViewer) - GrabStart;
            scrollViewer.ScrollToHorizontalOffset(_grabScrollStart.X - moved.X);
            scrollViewer.ScrollToVerticalOffset(_grabScrollStart.Y - moved.Y);
            return true;
        }

        /// <summary>
        /// Choosing the emoji tool leaves crop mode and puts the focus in the emoji box, where an
        /// emoji is typed or picked; each press on the picture then places it.
        /// </summary>
        private void RBEmoji_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            unSelectAllControls();
            if (CropMode)
                CropMode = false;
            GrabMode = false;
            scrollViewer.Cursor = null;
            drawCanvasAdorner?.ShapeChanged();
            txtEmoji.Focus();
        }

        /// <summary>
        /// The emoji box keeps only the last emoji typed, and typing one selects the tool.
        /// </summary>
        private void TxtEmoji_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Text))
                return;
            txtEmoji.Text = e.Text;
            txtEmoji.CaretIndex = txtEmoji.Text.Length;
            RBEmoji.IsChecked = true;
            e.Handled = true;
        }
    }
}
