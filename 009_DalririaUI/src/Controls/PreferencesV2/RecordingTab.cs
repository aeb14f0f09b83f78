/*
 * Binds the Recording preferences tab to Settings.Default. LoadSettings fills the check boxes, the
 * FPS slider and the save-folder label, and each handler reports one edit. Position, countdown,
 * mono, system audio and GIF optimization toggles are sent as JSMessage objects through
 * SYVAVOManager.Shared.UIMessageHandler. Save-recordings, FPS and the save folder are written to
 * Settings.Default and persisted with UserData.SaveSettings. The _settingsLoading flag is true
 * from construction until LoadSettings completes, so the handlers ignore LoadSettings' own control
 * updates.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.UI.Controls.PreferencesV2
{
    public partial class RecordingTab : UserControl
    {
        private bool _settingsLoading = true;

        public RecordingTab()
        {
            InitializeComponent();
        }

        internal void LoadSettings()
        {
            // Assigning the slider and the check boxes below can raise their change handlers,
            // which return early while this flag is set.
            _settingsLoading = true;
            try
            {
                chkPreserveRecordingPos.IsChecked = Settings.Default.PreserveRecordingPosition;
                chkCountdown.IsChecked = Settings.Default.ShowRecordingCountdown;
                chkSaveRecordings.IsChecked = Settings.Default.SaveRecordings;
                chkMonoRecording.IsChecked = Settings.Default.MonoRecording;
                chkSystemAudio.IsChecked = Settings.Default.UseSystemAudio;
                chkGifOptimization.IsChecked = Settings.Default.GifOptimization;

                int fps = Settings.Default.RecordingFPS;
                // The label is set here because the slider handler returns early during loading
                // and would not update it.
                FpsSlider.Value = fps;
                FpsValueText.Text = fps.ToString();

                string savePath = Settings.Default.SaveRecordingsLoc;
                // When no folder is stored, the label keeps its markup text. Only the last folder
                // name is shown, so D:\Media\Clips shows Clips, while a drive root such as D:\
                // gives an empty name.
                if (!string.IsNullOrEmpty(savePath))
                    RecordingSavePathText.Text = Path.GetFileName(savePath);
            }
            finally
            {
                _settingsLoading = false;
            }
        }

        private void PreserveRecordingPosition_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.TogglePreserveRecordingPosition, chkPreserveRecordingPos.IsChecked == true));
        }

        private void ShowRecordingCountdown_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.ToggleShowRecordingCountdown, chkCountdown.IsChecked == true));
        }

        private void SaveRecordings_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            bool isChecked = chkSaveRecordings.IsChecked == true;
            Settings.Default.SaveRecordings = isChecked;
            UserData.SaveSettings(JSSettingsType.All, false);
            // Turning the option on opens the folder picker at once; turning it off leaves the
            // stored folder unchanged.
            if (isChecked) BrowseRecordingLocation_Click(sender, e);
        }

        private void BrowseRecordingLocation_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                SelectedPath = Settings.Default.SaveRecordingsLoc
            };
            // The dialog result is not checked, so closing with Cancel still stores the
            // preselected path, as long as that path is not blank.
            dialog.ShowDialog();
            if (!string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                Settings.Default.SaveRecordingsLoc = dialog.SelectedPath;
                UserData.SaveSettings(JSSettingsType.All, false);
                RecordingSavePathText.Text = Path.GetFileName(dialog.SelectedPath);
            }
        }

        private void MonoRecording_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.ToggleMonoRecording, chkMonoRecording.IsChecked == true));
        }

        private void SystemAudio_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.ToggleUseSystemAudio, chkSystemAudio.IsChecked == true));
        }

        private void FpsSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null test covers the slider reporting a value during InitializeComponent, before
            // FpsValueText is assigned.
            if (_settingsLoading || FpsValueText == null) return;
            // The cast truncates toward zero, so a value of 29.7 becomes 29 in both the label and
            // the stored setting.
            int val = (int)FpsSlider.Value;
            FpsValueText.Text = val.ToString();
            Settings.Default.RecordingFPS = val;
            UserData.SaveSettings(JSSettingsType.All, false);
        }

        private void GifOptimization_Changed(object sender, RoutedEventArgs e)
        {
            if (_settingsLoading) return;
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.ToggleGifOptimization, chkGifOptimization.IsChecked == true));
        }
    }
}
