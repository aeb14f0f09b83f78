/*
 * Preferences window that loads its five settings tabs at construction and registers recording and
 * annotation shortcuts on a worker thread. Each time it becomes visible it reloads the network tab
 * and refreshes the general tab. On close it saves a flag setting in the background and
 * unregisters both shortcut sets.
 */
using Dalriria.Core.Helpers;
using Dalriria.UI.Controls.Preferences;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Dalriria.UI
{
    public partial class PreferenceWindow : Window
    {
        public PreferenceWindow()
        {
            InitializeComponent();
            LoadSettings();
        }

        public void LoadSettings()
        {
            // Subscribed here rather than in the constructor, so each extra call to LoadSettings
            // adds another handler.
            IsVisibleChanged += PreferenceWindow_IsVisibleChanged;
            generalTab.LoadSettings();
            shortcutsTab.LoadSettings();
            moreTab.LoadSettings();
            networkTab.LoadSettings();
            accountTab.LoadSettings();
            // Not awaited, so LoadSettings returns before the shortcuts are registered.
            SetupShortcuts();
        }

        private async Task SetupShortcuts()
        {
            await Task.Run(() =>
            {
                JSHelperFuncs.RegisterRecordingScreenShortcuts();
                JSHelperFuncs.RegisterAnnotaionShortcuts();
            });
        }

        private void PreferenceWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible does anything; hiding is ignored.
            if ((bool)e.NewValue == true)
            {
                networkTab.LoadSettings();
                generalTab.VisibleChanged();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The save is not awaited, so closing and unregistering go ahead without waiting for
            // it.
            Task.Factory.StartNew(() => { UserData.SaveSettings(JSSettingsType.Flag, true); });
            JSHelperFuncs.UnRegisterRecordingScreenShortcuts();
            JSHelperFuncs.UnRegisterAnnotationShortcuts();
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tabItemShortcut.IsSelected)
            {
                // Focus is deferred to Input priority so it runs after the selection change
                // completes; Handled stops the event from bubbling further.
                Dispatcher.BeginInvoke(DispatcherPriority.Input,
                    new Action(() =>
                    {
                        tabItemShortcut.Focus();
                        Keyboard.Focus(tabItemShortcut);
                    }));
                e.Handled = true;
            }
            else if (tabItemGeneral.IsSelected)
            {
                generalTab.VisibleChanged();
            }
        }
    }
}
