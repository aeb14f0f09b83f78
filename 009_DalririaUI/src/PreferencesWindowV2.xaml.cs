/*
 * Hosts the settings window, where a navigation list picks which one of seven content panels is
 * shown. Panels load their settings when the window loads, the account panel reloads each time the
 * window becomes visible, and recording settings are saved in the background when it closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dalriria.UI
{
    public partial class PreferencesWindowV2 : Window
    {
        /// <summary>
        /// Ordered to match the items of NavList: the selected index picks the panel to show.
        /// </summary>
        private readonly FrameworkElement[] _contentPanels;

        public PreferencesWindowV2()
        {
            InitializeComponent();

            _contentPanels = new FrameworkElement[]
            {
                GeneralContent,
                RecordingContent,
                ScreenshotContent,
                ShortcutsContent,
                NotificationsContent,
                AccountContent,
                UpgradeContent
            };

            // Set after the array is filled so the handler can show General and collapse the rest.
            NavList.SelectedIndex = 0;

            Loaded += OnLoaded;
            Closing += OnClosing;
            IsVisibleChanged += OnVisibilityChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UIHelper.MicaHelper.ApplyMica(this);
            LoadSettings();
        }

        public void LoadSettings()
        {
            GeneralContent.LoadSettings();
            RecordingContent.LoadSettings();
            ScreenshotContent.LoadSettings();
            ShortcutsContent.LoadSettings();
            AccountContent.LoadSettings();
        }

        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Account details are read again on every show, not only when the window first
                // loads.
                AccountContent.LoadSettings();
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Runs on the thread pool so closing does not wait for the save.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                Core.Helpers.UserData.SaveSettings(Core.Helpers.JSSettingsType.Recording, true);
            });
        }

        private void OpenOldPreferences_Click(object sender, MouseButtonEventArgs e)
        {
            var oldPrefs = new PreferenceWindow();
            oldPrefs.Show();
        }

        private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes raised before the constructor has filled the array.
            if (_contentPanels == null) return;

            for (int i = 0; i < _contentPanels.Length; i++)
                _contentPanels[i].Visibility = (i == NavList.SelectedIndex) ? Visibility.Visible : Visibility.Collapsed;
        }

        public void NavigateToTab(int tabIndex)
        {
            // Out-of-range indexes are ignored; with seven items, 7 or -1 leaves the current tab.
            if (tabIndex >= 0 && tabIndex < NavList.Items.Count)
            {
                NavList.SelectedIndex = tabIndex;
            }
        }
    }
}
