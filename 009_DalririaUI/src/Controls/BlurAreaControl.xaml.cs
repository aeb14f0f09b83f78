using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.Controls
{
    /// <summary>
    /// Interaction logic for BlurAreaControl.xaml
    /// </summary>
    public partial class BlurAreaControl : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Flags for SetWindowPos when only the Z-order changes: keep size and position, and do not
        /// activate the window.
        /// </summary>
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;

        /// <summary>
        /// Both points are in parent-canvas coordinates and are captured at mouse-down. Each move
        /// recomputes the position from them instead of adding up deltas.
        /// </summary>
        private Point _dragStartPoint;
        private Point _controlStartPosition;
        private bool _isDragging;

        /// <summary>
        /// Gets or sets the associated BlurWindow for this control
        /// </summary>
        public BlurWindow AssociatedBlurWindow { get; set; }
        /// <summary>
        /// Event raised when delete is requested
        /// </summary>
        public event EventHandler DeleteRequested;
        /// <summary>
        /// Event raised when this control is selected
        /// </summary>
        public event EventHandler Selected;

        /// <summary>
        /// Dependency property for selection state
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(BlurAreaControl),
                new PropertyMetadata(false, OnIsSelectedChanged));

        /// <summary>
        /// Gets or sets whether this blur area is selected
        /// </summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Also raises PropertyChanged, so bindings that listen through INotifyPropertyChanged see
        /// the dependency property change.
        /// </summary>
        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BlurAreaControl control)
            {
                control.OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// Dependency property for recording state
        /// </summary>
        public static readonly DependencyProperty IsRecordingProperty =
            DependencyProperty.Register(nameof(IsRecording), typeof(bool), typeof(BlurAreaControl),
                new PropertyMetadata(false, OnIsRecordingChanged));

        /// <summary>
        /// Gets or sets whether recording is in progress
        /// </summary>
        public bool IsRecording
        {
            get { return (bool)GetValue(IsRecordingProperty); }
            set { SetValue(IsRecordingProperty, value); }
        }

        private static void OnIsRecordingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BlurAreaControl control)
            {
                control.OnPropertyChanged(nameof(IsRecording));
                // Propagate recording state to BlurWindow
                if (control.AssociatedBlurWindow != null)
                {
                    // Only the window assigned at the moment of the change is updated. Assigning
                    // AssociatedBlurWindow later does not copy the current value.
                    control.AssociatedBlurWindow.IsRecording = (bool)e.NewValue;
                }
            }
        }

        /// <summary>
        /// Dependency property for blur effect state
        /// </summary>
        public static readonly DependencyProperty ShowBlurEffectProperty =
            DependencyProperty.Register(nameof(ShowBlurEffect), typeof(bool), typeof(BlurAreaControl),
                new PropertyMetadata(true, OnShowBlurEffectChanged));

        /// <summary>
        /// Gets or sets whether to show blur effect
        /// </summary>
        public bool ShowBlurEffect
        {
            get { return (bool)GetValue(ShowBlurEffectProperty); }
            set { SetValue(ShowBlurEffectProperty, value); }
        }

        /// <summary>
        /// Called only on a change, so this callback never pushes the default true to the window.
        /// </summary>
        private static void OnShowBlurEffectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BlurAreaControl control)
            {
                control.UpdateBlurWindow();
            }
        }

        /// <summary>
        /// Dependency property for resize state
        /// </summary>
        public static readonly DependencyProperty IsResizingProperty =
            DependencyProperty.Register(nameof(IsResizing), typeof(bool), typeof(BlurAreaControl),
                new PropertyMetadata(false));

        /// <summary>
        /// Gets or sets whether this blur area is being resized
        /// </summary>
        public bool IsResizing
        {
            get { return (bool)GetValue(IsResizingProperty); }
            set { SetValue(IsResizingProperty, value); }
        }

        /// <summary>
        /// INotifyPropertyChanged implementation
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public BlurAreaControl()
        {
            InitializeComponent();
            // Subscribe to Loaded event for initial sync
            Loaded += BlurAreaControl_Loaded;
        }

        private void BlurAreaControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Initial sync after control is loaded and has parent canvas
            SyncBlurWindowPosition();
        }

        /// <summary>
        /// Places the blur window inside a 2-pixel inset on every side. Example at 150% scaling
        /// (M11 = 1.5): screen point (300, 150) gives Left 202 and Top 102, and a 200 x 100 control
        /// gives a 196 x 96 window.
        /// </summary>
        public void SyncBlurWindowPosition()
        {
            if (AssociatedBlurWindow == null) return;

            try
            {
                var parentWindow = System.Windows.Window.GetWindow(this);
                if (parentWindow == null) return;

                // Convert position to screen coordinates with DPI awareness
                var point = PointToScreen(new Point(0, 0));
                var source = PresentationSource.FromVisual(this);
                // PointToScreen returns device pixels. Dividing by the device transform gives the
                // device-independent units that Window.Left and Top use. The scale falls back to
                // 1.0 when there is no presentation source.
                double dpiX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                double dpiY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

                AssociatedBlurWindow.Left = (point.X / dpiX) + 2; // Adjust for borders, convert to device independent
                AssociatedBlurWindow.Top = (point.Y / dpiY) + 2;  // Adjust for borders, convert to device independent
                // Math.Max keeps the size non-negative when the control is smaller than 4 on an
                // axis.
                AssociatedBlurWindow.Width = Math.Max(0, ActualWidth - 4); // Account for borders
                AssociatedBlurWindow.Height = Math.Max(0, ActualHeight - 4); // Account for borders
            }
            catch (Exception)
            {
                // Ignore positioning errors during initialization
            }
        }

        /// <summary>
        /// ShowBlurEffect true maps to IsCounterRunning false on the window, and false maps to
        /// true.
        /// </summary>
        private void UpdateBlurWindow()
        {
            if (AssociatedBlurWindow == null) return;

            if (ShowBlurEffect)
            {
                AssociatedBlurWindow.ShowBackgroundOnly();
            }
            else
            {
                AssociatedBlurWindow.HideBackgroundOnly();
            }
        }

        private void MoveArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Prevent editing during recording
            if (IsRecording) return;

            // Mark the event as handled to prevent bubbling up to parent container
            e.Handled = true;

            // Raise Selected event to ensure this control is selected
            Selected?.Invoke(this, EventArgs.Empty);

            _isDragging = true;
            // Measured against the canvas rather than this control, because the control itself
            // moves during the drag.
            _dragStartPoint = e.GetPosition(Parent as Canvas);
            _controlStartPosition = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));

            // Handle NaN values from Canvas.GetLeft/GetTop
            if (double.IsNaN(_controlStartPosition.X)) _controlStartPosition.X = 0;
            if (double.IsNaN(_controlStartPosition.Y)) _controlStartPosition.Y = 0;

            // Capture keeps moves and the release arriving when the pointer leaves the control.
            // The preview handlers are attached only for one drag and are removed on release.
            CaptureMouse();
            PreviewMouseMove += BlurAreaControl_PreviewMouseMove;
            PreviewMouseLeftButtonUp += BlurAreaControl_PreviewMouseLeftButtonUp;
        }

        private void BlurAreaControl_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || IsRecording) return;

            var parent = Parent as Canvas;
            if (parent == null) return;

            var currentPoint = e.GetPosition(parent);
            var deltaX = currentPoint.X - _dragStartPoint.X;
            var deltaY = currentPoint.Y - _dragStartPoint.Y;

            // Example for the clamp below: with a parent 800 wide and a control 200 wide, Left
            // stays within 0..600. If the control is wider than the parent, Max wins and Left
            // becomes 0.
            var newLeft = _controlStartPosition.X + deltaX;
            var newTop = _controlStartPosition.Y + deltaY;

            // Keep within bounds
            newLeft = Math.Max(0, Math.Min(newLeft, parent.ActualWidth - ActualWidth));
            newTop = Math.Max(0, Math.Min(newTop, parent.ActualHeight - ActualHeight));

            Canvas.SetLeft(this, newLeft);
            Canvas.SetTop(this, newTop);

            // Synchronize BlurWindow position immediately
            SyncBlurWindowPosition();
        }

        private void BlurAreaControl_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                // Detached here so the next mouse-down subscribes each handler exactly once.
                _isDragging = false;
                ReleaseMouseCapture();
                PreviewMouseMove -= BlurAreaControl_PreviewMouseMove;
                PreviewMouseLeftButtonUp -= BlurAreaControl_PreviewMouseLeftButtonUp;
                
                // Ensure final synchronization
                SyncBlurWindowPosition();
                
                // Marked handled only when this control was dragging; other releases pass through.
                e.Handled = true;
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Prevent editing during recording
            if (IsRecording) return;

            DeleteRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Resize_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            // Prevent editing during recording
            if (IsRecording) return;

            // Resizing selects the area just as moving does.
            Selected?.Invoke(this, EventArgs.Empty);
            // Mark resizing in progress
            IsResizing = true;

            // Show placeholder during resize
            ResizePlaceholder.Visibility = System.Windows.Visibility.Visible;

            // Instantly disappear the blur window for performance
            AssociatedBlurWindow?.HideBlurWindow();
        }

        /// <summary>
        /// Runs for every thumb. The blur window stays hidden during the resize, so it is synced
        /// once on completion instead of on every delta. Each axis keeps a minimum of 50.
        /// </summary>
        private void Resize_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Prevent editing during recording
            if (IsRecording) return;
            if (!(sender is System.Windows.Controls.Primitives.Thumb thumb)) return;

            var parent = Parent as Canvas;
            if (parent == null) return;

            // Corner tags such as "TopLeft" match two of the checks below, so both axes change in
            // one delta.
            var tag = thumb.Tag as string;
            var currentLeft = Canvas.GetLeft(this);
            var currentTop = Canvas.GetTop(this);

            // Handle NaN values
            if (double.IsNaN(currentLeft)) currentLeft = 0;
            if (double.IsNaN(currentTop)) currentTop = 0;

            // Calculate new dimensions and position
            var newWidth = Width;
            var newHeight = Height;
            var newLeft = currentLeft;
            var newTop = currentTop;

            // Apply changes based on resize handle
            if (tag.Contains("Right"))
            {
                // The parent edge overrides the 50 minimum: with 30 left to the edge, the width
                // becomes 30.
                newWidth = Math.Max(50, Width + e.HorizontalChange);
                if (currentLeft + newWidth > parent.ActualWidth)
                    newWidth = parent.ActualWidth - currentLeft;
            }

            if (tag.Contains("Left"))
            {
                // Capped so the width stays at least 50. Example: Width 120 and a change of +100
                // give deltaX 70, so Left moves right by 70 and Width becomes 50. A change that
                // would put Left below 0 is dropped for the whole delta, not clamped.
                var deltaX = Math.Min(e.HorizontalChange, Width - 50);
                if (currentLeft + deltaX >= 0)
                {
                    newLeft = currentLeft + deltaX;
                    newWidth = Width - deltaX;
                }
            }

            if (tag.Contains("Bottom"))
            {
                newHeight = Math.Max(50, Height + e.VerticalChange);
                if (currentTop + newHeight > parent.ActualHeight)
                    newHeight = parent.ActualHeight - currentTop;
            }

            if (tag.Contains("Top"))
            {
                // Same rule as the left edge, applied to the vertical axis.
                var deltaY = Math.Min(e.VerticalChange, Height - 50);
                if (currentTop + deltaY >= 0)
                {
                    newTop = currentTop + deltaY;
                    newHeight = Height - deltaY;
                }
            }

            // Apply changes immediately for responsiveness
            Width = newWidth;
            Height = newHeight;
            Canvas.SetLeft(this, newLeft);
            Canvas.SetTop(this, newTop);
        }

        private void Resize_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Resizing finished
            IsResizing = false;

            // Hide placeholder after resize
            ResizePlaceholder.Visibility = System.Windows.Visibility.Collapsed;

            // Update window position to match final size
            SyncBlurWindowPosition();

            // Show blur window again after resize
            AssociatedBlurWindow?.ShowBlurWindow();

            // Restore Z-order by placing the blur window directly behind the main window
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued at Loaded priority, which is below Render, so it runs after pending
                // layout and render work for the re-shown window.
                try
                {
                    var mainWindow = System.Windows.Window.GetWindow(this);
                    if (mainWindow != null && AssociatedBlurWindow != null)
                    {
                        var mainWindowHandle = new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle;
                        NativeMethods.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(AssociatedBlurWindow).Handle, mainWindowHandle, 0, 0, 0, 0,
                        SwpNoMove | SwpNoSize | SwpNoActivate);
                    }
                }
                catch
                {
                    // Ignore Z-order errors
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Uses the explicit Width and Height, not ActualWidth and ActualHeight. An unset Canvas
        /// position is reported as 0.
        /// </summary>
        public Rect GetBounds()
        {
            var left = Canvas.GetLeft(this);
            var top = Canvas.GetTop(this);
            
            if (double.IsNaN(left)) left = 0;
            if (double.IsNaN(top)) top = 0;

            return new Rect(left, top, Width, Height);
        }
    }
}
