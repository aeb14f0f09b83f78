/*
 * Shows a topmost window whose backdrop is blurred through the Windows composition accent policy
 * and which lets mouse input pass through to windows beneath. On Loaded it pins itself on top,
 * applies the acrylic accent and then adds the transparent extended style. If the accent call
 * throws, it uses a gray half-transparent brush instead and still makes the window click-through.
 * Callers hide or show the whole window, or flip only IsCounterRunning through the background
 * methods.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.Controls
{
    /// <summary>
    /// Interaction logic for BlurWindow.xaml
    /// </summary>
    public partial class BlurWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Set only after the accent call returns without throwing, and EnableBlur returns early
        /// once it is true, so a repeat call does not apply the accent again.
        /// </summary>
        private bool _blurEnabled;

        /// <summary>
        /// Dependency property, so changes do not go through OnPropertyChanged. Its default of
        /// false matches the state that ShowBackgroundOnly sets.
        /// </summary>
        public static readonly DependencyProperty IsCounterRunningProperty =
            DependencyProperty.Register(nameof(IsCounterRunning), typeof(bool), typeof(BlurWindow),
                new PropertyMetadata(false));

        public bool IsCounterRunning
        {
            get { return (bool)GetValue(IsCounterRunningProperty); }
            set { SetValue(IsCounterRunningProperty, value); }
        }

        // Track whether this is the active blur window
        private bool _isActiveBlur;
        public bool IsActiveBlur
        {
            get { return _isActiveBlur; }
            set
            {
                // The equality guard means PropertyChanged fires only on a real change, not when
                // the same value is assigned again.
                if (_isActiveBlur != value)
                {
                    _isActiveBlur = value;
                    OnPropertyChanged(nameof(IsActiveBlur));
                }
            }
        }

        // Track whether recording is in progress
        private bool _isRecording;
        public bool IsRecording
        {
            get { return _isRecording; }
            set
            {
                // BlurAreaControl copies every new IsRecording value here, and this guard turns a
                // repeated value into a no-op.
                if (_isRecording != value)
                {
                    _isRecording = value;
                    OnPropertyChanged(nameof(IsRecording));
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public BlurWindow()
        {
            InitializeComponent();
            Loaded += BlurWindow_Loaded;
        }

        private void BlurWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Done in Loaded rather than in the constructor, because EnableBlur needs the native
            // window handle, and that handle exists by the time Loaded fires.
            Topmost = true;

            // Start blur effect immediately for instant visibility
            EnableBlur();
        }

        public void HideBlurWindow()
        {
            Visibility = Visibility.Collapsed;
        }

        public void ShowBlurWindow()
        {
            Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Unlike HideBlurWindow, this leaves Visibility untouched and changes only
        /// IsCounterRunning. ShowBackgroundOnly sets it back to false.
        /// </summary>
        public void HideBackgroundOnly()
        {
            // Hide the blur background but keep the window visible
            IsCounterRunning = true;
        }

        public void ShowBackgroundOnly()
        {
            // Show the blur background
            IsCounterRunning = false;
        }

        private void EnableBlur()
        {
            if (_blurEnabled) return;

            try
            {
                var windowHelper = new System.Windows.Interop.WindowInteropHelper(this);
                
                // Try Windows 10 Acrylic blur effect first
                var accent = new NativeMethods.AccentPolicy
                {
                    AccentState = NativeMethods.AccentState.ACCENT_ENABLE_ACRYLICBLURBEHIND,
                    GradientColor = 0x01FFFFFF // Nearly transparent white tint
                };

                // The accent struct is copied into unmanaged memory because the composition data
                // passes it as a raw pointer plus a byte size. The buffer is freed once the call
                // returns.
                var accentStructSize = Marshal.SizeOf(accent);
                var accentPtr = Marshal.AllocHGlobal(accentStructSize);
                Marshal.StructureToPtr(accent, accentPtr, false);

                var data = new NativeMethods.WindowCompositionAttributeData
                {
                    Attribute = NativeMethods.WindowCompositionAttribute.WCA_ACCENT_POLICY,
                    SizeOfData = accentStructSize,
                    Data = accentPtr
                };

                NativeMethods.SetWindowCompositionAttribute(windowHelper.Handle, ref data);
                Marshal.FreeHGlobal(accentPtr);

                _blurEnabled = true;
                MakeClickThrough();
            }
            catch (Exception)
            {
                // Fallback: use a simple semi-transparent background if blur fails
                BlurBackground.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(128, 128, 128, 128));
                
                // The fallback still makes the window click-through but leaves _blurEnabled false.
                MakeClickThrough();
            }
        }

        private void MakeClickThrough()
        {
            try
            {
                // Reads the current extended style and ORs in WS_EX_TRANSPARENT, so style bits
                // that are already set stay in place.
                var windowHelper = new System.Windows.Interop.WindowInteropHelper(this);
                
                // Get current window style
                int extendedStyle = (int)NativeMethods.GetWindowLongPtr(windowHelper.Handle, NativeMethods.GWL_EXSTYLE);
                
                // Add transparent style (WS_EX_TRANSPARENT) to make it click-through
                NativeMethods.SetWindowLongPtr(windowHelper.Handle, NativeMethods.GWL_EXSTYLE, 
                    new IntPtr(extendedStyle | NativeMethods.WS_EX_TRANSPARENT));
            }
            catch
            {
                // Ignore errors - fallback to regular window behavior
            }
        }
    }
}
