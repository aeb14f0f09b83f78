/*
 * Drives the background-and-preset side panel of the ImageAnnotation window and counts OCR matches
 * for redaction. SetupBackgroundsPanel either loads the background image lists and resets the
 * panel (empty preset name) or copies a named preset's padding, inset, radius, shadow, alignment,
 * image, colour, ratio and watermark into window properties. While a named preset is applied,
 * PresetLoading stays true so that PresetModified ignores the property changes this causes.
 * UpdateRedactCounter asks GetRedactCountForOption for each RedactOptions key and publishes the
 * per-key counts and the total for enabled keys.
 */
using Dalriria.CamHelper;
using Dalriria.Core.Helpers;
using Dalriria.UI.Controls;
using Microsoft.Win32;
using NAudio.Wave;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using static Dalriria.Core.Helpers.RedactHelper;
using static Dalriria.Core.Helpers.UserData;
using Application = System.Windows.Application;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using ResizeMode = System.Windows.ResizeMode;
using Size = System.Windows.Size;
using TextDataFormat = System.Windows.TextDataFormat;
using WinForms = System.Windows.Forms;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for ImageAnnotation.xaml
    /// </summary>
    public partial class ImageAnnotation : Window, INotifyPropertyChanged
    {
        #region Background Methods

        /// <summary>
        /// Returns early while the panel is not loaded or a preset is loading, so values pushed by
        /// SetupBackgroundsPanel do not mark the preset dirty. Otherwise it shows the save button
        /// only when value is true and the current preset is not the LastPresetSettingsTag one, and
        /// hides it in every other case.
        /// </summary>
        private void PresetModified(bool value = true)
        {
            if (!BGPanelLoaded || PresetLoading)
            return;

            IsPresetModified = value;

            if (CurrentPreset != null && value)
            {
                // The asterisk appended to the combo text marks unsaved changes, and the early
                // return skips the collapse below.
                if (!CurrentPreset.PresetName.Equals(LastPresetSettingsTag))
                {
                    btnSavePreset.Visibility = Visibility.Visible;
                    cmbPresets.Text = $"{CurrentPreset.PresetName}*";
                    return;
                }
            }

            btnSavePreset.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// With an empty name it reloads the image lists when loadImages is set, selects the
        /// LastPresetSettingsTag preset and clears the background. With a name it applies that
        /// preset, falling back to the first stored preset if the name is not found.
        /// </summary>
        private void SetupBackgroundsPanel(string presetName = "", bool loadImages = true)
        {
            if (!string.IsNullOrEmpty(presetName))
            {
                PresetLoading = true;
            }

            try
            {
                if (presetName == "")
                {
                    if (loadImages)
                    {
                        LoadDefaultBackgroundImages();
                        LoadCustomBackgroundImages();
                    }
                }
                else
                {
                    // LoadAutoBalanceImage is skipped once _AutoBalancedImageGenerated is set.
                    if (!_AutoBalancedImageGenerated)
                    {
                        LoadAutoBalanceImage();
                    }
                }

                Presets = AnnotationPresets.ReadPresets();
                // An empty store gets a new LastPresetSettingsTag preset, and the re-read makes
                // Presets contain it.
                if (Presets.Count == 0)
                {
                    CurrentPreset = GetNewPreset(LastPresetSettingsTag);
                    AnnotationPresets.InsertPreset(CurrentPreset);
                    Presets = AnnotationPresets.ReadPresets();
                }
                else
                {
                    CurrentPreset = AnnotationPresets.GetPreset(presetName != "" ? presetName : LastPresetSettingsTag);
                    if (CurrentPreset == null)
                    {
                        CurrentPreset = Presets.FirstOrDefault();
                    }
                }

                // Value labels are hidden before any slider value is applied.
                BGPaddingSliderValue.Visibility = BGInsetSliderValue.Visibility = BGRadiusSliderValue.Visibility = BGShadowSliderValue.Visibility = Visibility.Collapsed;

                if (presetName == "")
                {
                    LoadPresets("");
                    ClearBackground(true);
                    WatermarkText = DefaultWatermarkText;

                    if (IsFreeUser())
                    {
                        txtWatermarkPlaceholderPopup.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    BackgroundPadding = CurrentPreset.Padding;
                    BackgroundInset = CurrentPreset.Inset;
                    BackgroundRadius = CurrentPreset.CornerRadius;
                    BackgroundShadow = CurrentPreset.Shadow;
                    BackgroundAlignment = CurrentPreset.Alignment;

                    SetBackgroundAlignmentImage(BackgroundAlignment);

                    BackgroundImage = CurrentPreset.BackgroundImage;
                    if (BackgroundImage != "")
                    {
                        SetBackgroundImage(BackgroundImage);
                    }

                    BackgroundColor = CurrentPreset.BackgroundColor;
                    if (BackgroundColor != "")
                    {
                        SetBackgroundColor(BackgroundColor);
                    }

                    IsAutoBalanced = CurrentPreset.AutoBalance;

                    SelectRatio(CurrentPreset.Ratio);

                    // Free users always get the watermark and the default text. Other users get
                    // the preset's text, or the default when that text is null or empty.
                    WatermarkVisible = IsFreeUser() || CurrentPreset.Watermark;
                    WatermarkText = IsFreeUser() ? DefaultWatermarkText : CurrentPreset.WatermarkText == null || CurrentPreset.WatermarkText.Equals("") ? DefaultWatermarkText : CurrentPreset.WatermarkText;
                    
                    // These controls only work on a background, so they are enabled only when the
                    // preset sets an image or a colour. For example, when both are "" all seven
                    // are disabled.
                    BGPaddingSlider.IsEnabled = BGInsetSlider.IsEnabled = BGRadiusSlider.IsEnabled = BGShadowSlider.IsEnabled = cmbRatio.IsEnabled = alignmentGrid.IsEnabled = chkAutoBalance.IsEnabled = (BackgroundImage != "" || BackgroundColor != "");

                    WatermarkCustomizationLocked = IsFreeUser();
                }

                // The LastPresetSettingsTag preset cannot be deleted from the panel, so its delete
                // button is hidden.
                if (CurrentPreset.PresetName.Equals(LastPresetSettingsTag))
                {
                    btnDeletePreset.Visibility = Visibility.Collapsed;
                }
                else
                {
                    btnDeletePreset.Visibility = Visibility.Visible;
                }

                // A preset that has just loaded matches the panel, so there is nothing to save
                // yet.
                btnSavePreset.Visibility = Visibility.Collapsed;

                AutoAddForcedWatermarkIfNeeded();
            }
            finally
            {
                // This uses the same test that set the flag, so a call with an empty name leaves
                // PresetLoading as the caller had it.
                if (!string.IsNullOrEmpty(presetName))
                {
                    PresetLoading = false;
                }
            }
        }

        private void InsetBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ;
        }

        /// <summary>
        /// Rebuilds a VisualBrush from InsetBorder2 at its new size and uses it as InsetGrid's
        /// opacity mask, so the grid is clipped to the border's shape. It also attaches a
        /// LayoutUpdated handler that removes itself on its first call.
        /// </summary>
        private void InsetBorder2_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Console.WriteLine("InsetBorder2_SizeChanged");
            InsetBorder2.LayoutUpdated += InsetBorder2_InsetLayoutUpdated;
            ChangeVisualBrush = true;
            VisualBrush borderVisualBrush2 = new VisualBrush(InsetBorder2);
            InsetGrid.OpacityMask = borderVisualBrush2;
            InsetGrid.InvalidateVisual();
        }

        private void InsetBorder2_InsetLayoutUpdated(object sender, EventArgs e)
        {
            Console.WriteLine("InsetBorder2_InsetLayoutUpdated");
            // Detaching here keeps the handler from running on every later layout pass.
            InsetBorder2.LayoutUpdated -= InsetBorder2_InsetLayoutUpdated;
        }

        #endregion

        #region Redactor Methods

        /// <summary>
        /// With a scrollbar showing and background options open, the first column is 218 wide
        /// instead of 210. With no scrollbar it is 210 when options are open and 0 when they are
        /// closed. With a scrollbar and options closed, the width is left unchanged.
        /// </summary>
        private void scrollViewerBG_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (scrollViewerBG.ComputedVerticalScrollBarVisibility == Visibility.Visible || scrollViewerBG.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
            {
                Console.WriteLine("Scrollbar Visible");
                if (BackgroundOptions)
                {
                    MainGridContainer.ColumnDefinitions[0].Width = new GridLength(218);
                }
            }
            else
            {
                Console.WriteLine("Scrollbar Hidden");
                MainGridContainer.ColumnDefinitions[0].Width = BackgroundOptions ? new GridLength(210) : new GridLength(0);
            }
        }

        /// <summary>
        /// Every option's count goes into the dictionary, but only options whose value is true add
        /// to the total. For example, option A is enabled with 3 matches and option B is disabled
        /// with 2, giving the dictionary {A:3, B:2} and OCRInfoCount 3.
        /// </summary>
        private void UpdateRedactCounter()
        {
            int val = 0;
            Dictionary<string, int> dic = new Dictionary<string, int>();
            foreach (var item in RedactOptions)
            {
                int curTypeRedactions = GetRedactCountForOption(item.Key);

                dic[item.Key.ToString()] = curTypeRedactions;

                if (item.Value)
                    val += curTypeRedactions;

            }
            OCRInfoCountDictionary = dic;
            OCRInfoCount = val;
            // RedactionAvailable is only ever set to true here. A total of 0 leaves it at its
            // earlier value.
            if (OCRInfoCount > 0)
            {
                RedactionAvailable = true;
            }
        }

        /// <summary>
        /// Walks OCRInfo once and counts entries whose Type equals the given option. If the
        /// enumeration throws, the empty catch makes the method return 0.
        /// </summary>
        private int GetRedactCountForOption(InfoType type)
        {
            try
            {
                int count = 0;
                foreach (var ocrInfo2 in OCRInfo)
                {
                    if (ocrInfo2.Type == type)
                    {
                        count++;
                    }
                }

                return count;
            }
            catch { }

            return 0;
        }

        #endregion
    }
}
