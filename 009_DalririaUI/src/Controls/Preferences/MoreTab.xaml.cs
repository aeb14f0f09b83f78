using System.Windows;
using System.Windows.Controls;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Microsoft.Win32;

namespace Dalriria.UI.Controls.Preferences
{
    /// <summary>
    /// The settings the newer preferences window does not show: start with Windows, the
    /// PrintScreen key, screenshot names, the upload folder and the recorder's options.
    /// </summary>
    public partial class MoreTab : UserControl
    {
        /// <summary>
        /// True while the controls are filled, so their handlers change nothing.
        /// </summary>
        private bool _settingsLoading = true;

        public MoreTab()
        {
            InitializeComponent();
        }

        internal void LoadSettings()
        {
            _settingsLoading = true;
            try
            {
                // Starting with Windows is the Run entry the controller writes, not a setting.
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                {
                    chkLaunchAtStartup.IsChecked = run?.GetValue("Dalriria") != null;
                }
                chkPrintScreen.IsChecked = Settings.Default.CaptureScreenShot;
                chkAutoname.IsChecked = Settings.Default.AutonameScreenshot;
                chkDesktopUploads.IsChecked = Settings.Default.DesktopUploads;
                chkNoiseCancellation.IsChecked = Settings.Default.NoiseCancellation;
                chkHideControls.IsChecked = Settings.Default.ControlsVisibility != "Show";
                chkHardwareEncoding.IsChecked = Settings.Default.HardwareEncoding;
            }
            finally
            {
                _settingsLoading = false;
            }
        }

        private void Send(string name, object data)
        {
            MessageManager.Shared.SendMessage(new JSMessage(name, data));
        }

        private void LaunchAtStartup_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            Send(JSMessageNames.SetLaunchAtStartup, chkLaunchAtStartup.IsChecked == true);
        }

        /// <summary>
        /// TogglePrintScreen turns the setting over (and registers or frees the key), so it is sent
        /// only when the box differs from the setting.
        /// </summary>
        private void PrintScreen_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading || Settings.Default.CaptureScreenShot == (chkPrintScreen.IsChecked == true)) return;
            Send(JSMessageNames.TogglePrintScreen, null);
        }

        private void Autoname_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            Settings.Default.AutonameScreenshot = chkAutoname.IsChecked == true;
            UserData.SaveSettings(JSSettingsType.All, false);
        }

        private void DesktopUploads_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            Settings.Default.DesktopUploads = chkDesktopUploads.IsChecked == true;
            UserData.SaveSettings(JSSettingsType.All, false);
        }

        private void NoiseCancellation_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            Send(JSMessageNames.ToggleNoiseCancellation, chkNoiseCancellation.IsChecked == true);
        }

        private void HideControls_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            Send(JSMessageNames.ToggleHideFullScreenRecordingControls, chkHideControls.IsChecked == true);
        }

        private void HardwareEncoding_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            Settings.Default.HardwareEncoding = chkHardwareEncoding.IsChecked == true;
            UserData.SaveSettings(JSSettingsType.All, false);
        }
    }
}
