/*
 * Binds the Screenshot preferences tab to Settings.Default. LoadSettings shows the stored image
 * format, the save-screenshots flag and the save-folder name, and the handlers write edits
 * straight back and persist them with UserData.SaveSettings. The _settingsLoading flag keeps the
 * handlers quiet until LoadSettings has set the controls. Turning on screenshot saving opens the
 * folder picker right away, and the picker starts at the Desktop when no existing folder is
 * stored.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dalriria.Core;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.Controls.PreferencesV2
{
    public partial class ScreenshotTab : UserControl
    {
        private bool _settingsLoading = true;

        public ScreenshotTab()
        {
            InitializeComponent();
        }

        internal void LoadSettings()
        {
            _settingsLoading = true;
            try
            {
                // Only the exact string "JPG" selects index 1; anything else, including "jpg",
                // shows PNG at index 0.
                ScreenshotFormatCombo.SelectedIndex = Settings.Default.ScreenshotFormat.Equals("JPG") ? 1 : 0;
                chkSaveScreenshots.IsChecked = Settings.Default.SaveScreenShot;

                string annLoc = Settings.Default.SaveAnnotationsLoc;
                // A blank path or a folder that no longer exists is labeled Desktop, matching
                // where the browse dialog starts in that case.
                if (!string.IsNullOrEmpty(annLoc) && Directory.Exists(annLoc))
                    ScreenshotSavePathText.Text = Path.GetFileName(annLoc);
                else
                    ScreenshotSavePathText.Text = "Desktop";
            }
            finally
            {
                _settingsLoading = false;
            }
        }

        private void ScreenshotFormat_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_settingsLoading) return;
            // Writes one of the two strings LoadSettings checks for, so a changed format always
            // reads back to the same combo index.
            Settings.Default.ScreenshotFormat = ScreenshotFormatCombo.SelectedIndex == 1 ? "JPG" : "PNG";
            UserData.SaveSettings(JSSettingsType.All, false);
        }

        private void SaveScreenshots_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            bool isChecked = chkSaveScreenshots.IsChecked == true;
            Settings.Default.SaveScreenShot = isChecked;
            UserData.SaveSettings(JSSettingsType.All, false);
            if (isChecked) BrowseScreenshotLocation_Click(sender, e);
        }

        private void BrowseScreenshotLocation_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            string current = Settings.Default.SaveAnnotationsLoc;
            dialog.SelectedPath = string.IsNullOrEmpty(current) || !Directory.Exists(current)
                ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                : current;
            dialog.ShowDialog();
            // The dialog result is not checked; any non-blank selected path is stored and
            // persisted, including the preselected one after Cancel.
            if (!string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                Settings.Default.SaveAnnotationsLoc = dialog.SelectedPath;
                UserData.SaveSettings(JSSettingsType.All, false);
                ScreenshotSavePathText.Text = Path.GetFileName(dialog.SelectedPath);
            }
        }
    }
}
