using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Dalriria.UI
{
    /// <summary>
    /// Background presets: named sets of the background settings kept by AnnotationPresets. The
    /// settings last used without a named preset are kept as LastPresetSettingsTag, listed as
    /// PresetDefaultText ("None": no background).
    /// </summary>
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The background settings put aside while cropping.
        /// </summary>
        private AnnotationPreset _preservedBackground;

        /// <summary>
        /// The current background settings under a preset name.
        /// </summary>
        private AnnotationPreset GetNewPreset(string presetName)
        {
            return new AnnotationPreset
            {
                PresetName = presetName,
                BackgroundImage = BackgroundImage ?? "",
                BackgroundColor = BackgroundColor ?? "",
                Padding = (int)Math.Round(BackgroundPadding),
                Inset = (int)Math.Round(BackgroundInset),
                AutoBalance = IsAutoBalanced,
                CornerRadius = (int)Math.Round(BackgroundRadius),
                Shadow = (int)Math.Round(BackgroundShadow),
                Alignment = BackgroundAlignment,
                Ratio = _ratio,
                Watermark = WatermarkVisible,
                WatermarkText = WatermarkText
            };
        }

        /// <summary>
        /// Stores the current settings under the name, replacing a preset of that name.
        /// </summary>
        private void SavePreset(string presetName)
        {
            var preset = GetNewPreset(presetName);
            if (AnnotationPresets.GetPreset(presetName) != null)
                AnnotationPresets.UpdatePreset(presetName, preset);
            else
                AnnotationPresets.InsertPreset(preset);
        }

        /// <summary>
        /// Fills the preset list and selects the named preset (none given: "None").
        /// </summary>
        private void LoadPresets(string presetName)
        {
            PresetLoading = true;
            try
            {
                Presets = AnnotationPresets.ReadPresets();
                cmbPresets.Items.Clear();
                cmbPresets.Items.Add(PresetDefaultText);
                foreach (var preset in Presets)
                {
                    if (preset.PresetName != LastPresetSettingsTag)
                        cmbPresets.Items.Add(preset.PresetName);
                }
                cmbPresets.SelectedItem = string.IsNullOrEmpty(presetName) || presetName == LastPresetSettingsTag || !cmbPresets.Items.Contains(presetName)
                    ? PresetDefaultText : presetName;
            }
            finally
            {
                PresetLoading = false;
            }
        }

        /// <summary>
        /// A preset chosen in the list is applied (on the free plan while free actions are left);
        /// "None" takes the background away.
        /// </summary>
        private void Presets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string name = cmbPresets.SelectedItem as string;
            if (PresetLoading || !BGPanelLoaded || name == null)
                return;
            if (name == PresetDefaultText)
            {
                CurrentPreset = AnnotationPresets.GetPreset(LastPresetSettingsTag) ?? GetNewPreset(LastPresetSettingsTag);
                ClearBackground(false);
                btnDeletePreset.Visibility = btnSavePreset.Visibility = Visibility.Collapsed;
                IsPresetModified = false;
            }
            else if (CanUseBackground())
            {
                SetupBackgroundsPanel(name);
                if (!IsForcedWatermarkActive)
                    ShowWatermark(WatermarkVisible);
            }
            else
            {
                LoadPresets(CurrentPreset?.PresetName);
                return;
            }
            AutoFitImage(true);
        }

        private void SavePreset_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPreset == null)
                return;
            SavePreset(CurrentPreset.PresetName);
            CurrentPreset = AnnotationPresets.GetPreset(CurrentPreset.PresetName);
            PresetModified(false);
            LoadPresets(CurrentPreset?.PresetName);
        }

        /// <summary>
        /// Asks for the new preset's name; the answer comes back as SaveNewPreset.
        /// </summary>
        private void AddPreset_Click(object sender, RoutedEventArgs e)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.AddPresetPopup, JSNotifyMessageNames.AddPreset));
        }

        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPreset == null || CurrentPreset.PresetName == LastPresetSettingsTag)
                return;
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DeletePresetConfirmation, JSNotifyMessageNames.DeletePreset));
        }

        /// <summary>
        /// Keeps the current settings as a new preset (or over one of that name) and selects it.
        /// An empty name, or one of the list's own entries, is refused.
        /// </summary>
        public void CreateNewPreset(string name)
        {
            name = name?.Trim();
            if (string.IsNullOrEmpty(name) || name == LastPresetSettingsTag || name == PresetDefaultText)
                return;
            SavePreset(name);
            CurrentPreset = AnnotationPresets.GetPreset(name);
            LoadPresets(name);
            btnDeletePreset.Visibility = Visibility.Visible;
            PresetModified(false);
        }

        /// <summary>
        /// Deletes the current preset; the settings stay as they are, kept as the last used ones.
        /// </summary>
        public void DeletePresetConfirmed()
        {
            if (CurrentPreset == null || CurrentPreset.PresetName == LastPresetSettingsTag)
                return;
            AnnotationPresets.DeletePreset(CurrentPreset.PresetName);
            SavePreset(LastPresetSettingsTag);
            CurrentPreset = AnnotationPresets.GetPreset(LastPresetSettingsTag);
            LoadPresets("");
            btnDeletePreset.Visibility = Visibility.Collapsed;
            PresetModified(false);
        }

        /// <summary>
        /// Puts the background settings and the side panel's state aside (entering crop mode).
        /// </summary>
        private void PreserveBackgroundOptions()
        {
            _preservedBackground = GetNewPreset(CurrentPreset?.PresetName);
            TempBackgroundOptions = BackgroundOptions;
        }

        /// <summary>
        /// Brings back what PreserveBackgroundOptions put aside (leaving crop mode).
        /// </summary>
        private void RestoreBackgroundOptions()
        {
            var preset = _preservedBackground;
            if (preset == null)
                return;
            _preservedBackground = null;
            PresetLoading = true;
            try
            {
                BackgroundPadding = preset.Padding;
                BackgroundInset = preset.Inset;
                BackgroundRadius = preset.CornerRadius;
                BackgroundShadow = preset.Shadow;
                BackgroundAlignment = preset.Alignment;
                BackgroundImage = preset.BackgroundImage;
                BackgroundColor = preset.BackgroundColor;
                if (preset.BackgroundImage != "")
                    SetBackgroundImage(preset.BackgroundImage);
                else if (preset.BackgroundColor != "")
                    SetBackgroundColor(preset.BackgroundColor);
                IsAutoBalanced = preset.AutoBalance;
                SelectRatio(preset.Ratio);
            }
            finally
            {
                PresetLoading = false;
            }
            BackgroundOptions = TempBackgroundOptions;
        }
    }
}
