/*
 * Binds the General preferences tab to stored settings. LoadSettings copies values from
 * Settings.Default and UserSettings.Default into the combos, radio buttons and check box, and each
 * change handler passes a user's edit back. Some handlers write the setting directly and persist
 * it with UserData.SaveSettings. Link shortening, theme and open-browser are sent instead as
 * JSMessage objects through SYVAVOManager.Shared.UIMessageHandler. All handlers share the
 * _settingsLoading flag, so control changes made by LoadSettings itself are not treated as edits.
 */
using System.Windows;
using System.Windows.Controls;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.UI.Controls.PreferencesV2
{
    public partial class GeneralTab : UserControl
    {
        /// <summary>
        /// Starts true, so change events raised while InitializeComponent applies the markup values
        /// are ignored until the first LoadSettings finishes.
        /// </summary>
        private bool _settingsLoading = true;

        public GeneralTab()
        {
            InitializeComponent();
        }

        internal void LoadSettings()
        {
            // Set again on each reload; the finally block clears it even if a control throws, so
            // the handlers are never left muted.
            _settingsLoading = true;
            try
            {
                // Link handling — index 0 = short, index 1 = full
                ShareLinkCombo.SelectedIndex = UserSettings.Default.ShortUrl ? 0 : 1;

                // File exists behavior — index matches Settings.FileExists
                FileExistsCombo.SelectedIndex = Settings.Default.FileExists;

                // Theme — unhook event while setting
                ThemeCombo.SelectionChanged -= Theme_Changed;
                // The comparison is exact and case-sensitive, so only "dark" selects index 1; any
                // other stored value, such as "Dark", shows index 0.
                ThemeCombo.SelectedIndex = UserSettings.Default.Theme.Equals("dark") ? 1 : 0;
                ThemeCombo.SelectionChanged += Theme_Changed;

                // Upload action
                switch (Settings.Default.UploadAction)
                {
                    // Stored codes are 1 for copy link, 16 for copy direct and 2 for share; an
                    // unknown code such as 5 checks the copy-link button and leaves the stored
                    // value as it is.
                    case 1:
                        rbRecCopyLink.IsChecked = true;
                        break;
                    case 16:
                        rbRecCopyDirect.IsChecked = true;
                        break;
                    case 2:
                        rbRecShare.IsChecked = true;
                        break;
                    default:
                        rbRecCopyLink.IsChecked = true;
                        break;
                }

                // Uses the same three codes for the secondary action, again falling back to the
                // copy-link button for an unknown code.
                switch (Settings.Default.SecondaryUploadAction)
                {
                    case 1:
                        rbScrCopyLink.IsChecked = true;
                        break;
                    case 16:
                        rbScrCopyDirect.IsChecked = true;
                        break;
                    case 2:
                        rbScrShare.IsChecked = true;
                        break;
                    default:
                        rbScrCopyLink.IsChecked = true;
                        break;
                }

                chkOpenBrowser.IsChecked = Settings.Default.OpenBrowserAfterUpload;
            }
            finally
            {
                _settingsLoading = false;
            }
        }

        /// <summary>
        /// The old preferences window shows this tab too and calls this each time the tab or the
        /// window is shown: the link and theme may have changed on the server meanwhile. A pick in
        /// one of the tab's own lists reaches the window as a selection change too; it is not undone.
        /// </summary>
        internal void VisibleChanged()
        {
            // The reload is skipped while keyboard focus is inside the tab, so a control the user
            // is operating keeps its state instead of being reset from settings.
            if (!IsKeyboardFocusWithin)
                LoadSettings();
        }

        private void ShareLink_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_settingsLoading) return;
            // Index 0 means shortened links, so it maps to true. The next check sends nothing when
            // the pick already matches the stored flag, for example when the current entry is
            // chosen again.
            bool enableBitly = ShareLinkCombo.SelectedIndex == 0;
            if (UserSettings.Default.ShortUrl == enableBitly) return;

            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.SetUrlShortener, enableBitly));
        }

        private void FileExists_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_settingsLoading) return;
            // The raw combo index becomes the stored number, so reordering the combo's items would
            // change what each saved number means.
            Settings.Default.FileExists = FileExistsCombo.SelectedIndex;
            UserData.SaveSettings(JSSettingsType.All, false);
        }

        private void Theme_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_settingsLoading) return;
            // Sends the selected item's string form rather than its index; a null selection sends
            // nothing.
            if (!(sender is ComboBox combo) || combo.SelectedItem == null) return;
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.UpdateViewerTheme, combo.SelectedItem.ToString()));
        }

        private void UploadAction_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            // The code is derived from the whole radio group rather than the sender, so any button
            // that raises the event gives the same result. With rbRecShare checked the code is 2,
            // and when neither of the other two buttons is checked it stays 1.
            int action = 1; // Copy Link (default)
            if (rbRecCopyDirect.IsChecked == true) action = 16;
            else if (rbRecShare.IsChecked == true) action = 2;
            Settings.Default.UploadAction = action;
            UserData.SaveSettings(JSSettingsType.All, false);
        }

        private void SecondaryAction_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            // Unlike the primary action, the fallback here is 2: when neither rbScrCopyLink nor
            // rbScrCopyDirect is checked, the saved code is share.
            int action = 2; // Share (default)
            if (rbScrCopyLink.IsChecked == true) action = 1;
            else if (rbScrCopyDirect.IsChecked == true) action = 16;
            Settings.Default.SecondaryUploadAction = action;
            UserData.SaveSettings(JSSettingsType.All, false);
        }

        private void OpenBrowser_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            // A null check state counts as false.
            bool isChecked = chkOpenBrowser.IsChecked == true;
            SYVAVOManager.Shared.UIMessageHandler(
                new JSMessage(JSMessageNames.ToggleOpenBrowserAfterUpload, isChecked));
        }
    }
}
