/*
 * A preferences tab for editing global keyboard shortcuts for capture, recording, note and
 * screenshot actions. The constructor wires each recorder control's ShortcutChanged event to one
 * shared handler, passing that action's settings key and shortcut type. LoadSettings fills every
 * control's Text from Core.Settings.Default. The handler registers or unregisters the shortcut
 * through SYVAVOManager.Shared, then writes the raw string back to settings on a background task.
 * Controls, settings keys and shortcut types are paired by hand in both the constructor and
 * LoadSettings, so adding an action means editing both places to match.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.UI.UIHelper;

namespace Dalriria.UI.Controls.PreferencesV2
{
    /// <summary>
    /// Interaction logic for ShortcutsTab.xaml
    /// </summary>
    public partial class ShortcutsTab : UserControl
    {
        /// <summary>
        /// Builds the tab and subscribes all 21 recorder controls; settings are not read here, so
        /// LoadSettings must be called separately to show the stored values.
        /// </summary>
        public ShortcutsTab()
        {
            // Creates the named sr controls from the XAML; the subscriptions below would
            // dereference null if they ran before this.
            InitializeComponent();

            // Each lambda fixes the settings key string and shortcut type for its control, so the
            // shared handler needs no lookup; the key string is used with the settings indexer and
            // must name an existing setting exactly.
            this.srCaptureAndUploadArea.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "CaptureAreaAndUpload", Core.Utils.ShortcutType.CaptureAreaAndUpload);
            };

            this.srCaptureArea.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "CaptureArea", Core.Utils.ShortcutType.CaptureArea);
            };

            this.srCaptureScrollingArea.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "CaptureScrollingArea", Core.Utils.ShortcutType.CaptureScrollingArea);
            };

            this.srRecordScreen.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordScreen", Core.Utils.ShortcutType.RecordScreen);
            };

            this.srRecordGifScreen.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordGifScreen", Core.Utils.ShortcutType.RecordGifScreen);
            };

            this.srRecordVoice.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordVoice", Core.Utils.ShortcutType.RecordVoice);
            };

            this.srComposeNote.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "ComposeNote", Core.Utils.ShortcutType.ComposeNote);
            };

            this.srUploadClipboard.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "UploadClipboard", Core.Utils.ShortcutType.UploadClipboard);
            };

            this.srDalririaHotkey.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "DalririaHotkey", Core.Utils.ShortcutType.DalririaHotkey);
            };

            this.srRecordingStartStop.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordingStartStop", Core.Utils.ShortcutType.RecordingStartStop);
            };

            this.srRecordingPauseResume.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordingPauseResume", Core.Utils.ShortcutType.RecordingPauseResume);
            };

            this.srRecordingDraw.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordingDraw", Core.Utils.ShortcutType.RecordingDraw);
            };

            this.srRecordingBlurMode.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordingBlurMode", Core.Utils.ShortcutType.RecordingBlurMode);
            };

            this.srRecordingConfetti.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordingConfetti", Core.Utils.ShortcutType.RecordingConfetti);
            };

            this.srRecordingRestart.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordingRestart", Core.Utils.ShortcutType.RecordingRestart);
            };

            this.srRecordingCancel.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordingCancel", Core.Utils.ShortcutType.RecordingCancel);
            };

            // The control name differs from the key here, so pairings cannot be derived from
            // control names.
            this.srToggleSpeakerNotes.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordingToggleSpeakerNotes", Core.Utils.ShortcutType.RecordingToggleSpeakerNotes);
            };

            this.srPauseResumeSpeakerNotes.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "RecordingPlayPauseSpeakerNotes", Core.Utils.ShortcutType.RecordingPlayPauseSpeakerNotes);
            };

            // The key carries a "Shortcut" suffix that the enum member lacks, unlike the next
            // handler, so the key string and the enum name do not always match.
            this.srSaveScreenshot.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "SaveScreenshotShortcut", Core.Utils.ShortcutType.SaveScreenshot);
            };

            this.srCopyScreenshot.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "CopyScreenshotShortcut", Core.Utils.ShortcutType.CopyScreenshot);
            };

            this.srUploadScreenshot.ShortcutChanged += (s, e) => {
                ShortcutChanged(e.Shortcut, "UploadScreenshotShortcut", Core.Utils.ShortcutType.UploadScreenshotShortcut);
            };
        }

        /// <summary>
        /// Copies each stored shortcut string into its control, using the same key-to-control
        /// pairing the constructor uses.
        /// </summary>
        internal void LoadSettings()
        {
            this.srCaptureAndUploadArea.Text = Core.Settings.Default.CaptureAreaAndUpload;
            this.srCaptureArea.Text = Core.Settings.Default.CaptureArea;
            this.srCaptureScrollingArea.Text = Core.Settings.Default.CaptureScrollingArea;
            this.srRecordScreen.Text = Core.Settings.Default.RecordScreen;
            this.srRecordGifScreen.Text = Core.Settings.Default.RecordGifScreen;
            this.srRecordVoice.Text = Core.Settings.Default.RecordVoice;
            this.srComposeNote.Text = Core.Settings.Default.ComposeNote;
            this.srUploadClipboard.Text = Core.Settings.Default.UploadClipboard;
            this.srDalririaHotkey.Text = Core.Settings.Default.DalririaHotkey;
            this.srRecordingStartStop.Text = Core.Settings.Default.RecordingStartStop;
            this.srRecordingPauseResume.Text = Core.Settings.Default.RecordingPauseResume;
            this.srRecordingDraw.Text = Core.Settings.Default.RecordingDraw;
            this.srRecordingBlurMode.Text = Core.Settings.Default.RecordingBlurMode;
            this.srRecordingConfetti.Text = Core.Settings.Default.RecordingConfetti;
            this.srRecordingRestart.Text = Core.Settings.Default.RecordingRestart;
            this.srRecordingCancel.Text = Core.Settings.Default.RecordingCancel;
            this.srToggleSpeakerNotes.Text = Core.Settings.Default.RecordingToggleSpeakerNotes;
            this.srPauseResumeSpeakerNotes.Text = Core.Settings.Default.RecordingPlayPauseSpeakerNotes;
            this.srSaveScreenshot.Text = Core.Settings.Default.SaveScreenshotShortcut;
            this.srCopyScreenshot.Text = Core.Settings.Default.CopyScreenshotShortcut;
            this.srUploadScreenshot.Text = Core.Settings.Default.UploadScreenshotShortcut;
        }

        /// <summary>
        /// Applies one edited shortcut at once and persists it; shortcut must be non-null because
        /// its Length is read, and an empty string is treated as clearing the binding.
        /// </summary>
        void ShortcutChanged(string shortcut, string settingsString, Core.Utils.ShortcutType shortcutType)
        {
            if (shortcut.Length > 0)
            {
                // Splits the display text on the exact separator " + ", so "Ctrl + Shift + A"
                // becomes ["Ctrl", "Shift", "A"], while "Ctrl+A" stays a single element because it
                // lacks the spaces.
                string[] shortcuts = shortcut.Split(new[] { " + " }, System.StringSplitOptions.RemoveEmptyEntries);
                // The register message carries the type followed by the key-name array as its
                // payload.
                SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.RegisterShortcut, new object[] { shortcutType, shortcuts }));
            }
            else
            {
                // Unregistering sends only the type, with no key names.
                SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.UnregisterShortcut, shortcutType));
            }

            // Saving runs on a thread-pool task that is not awaited, so the handler returns before
            // the setting is written and two quick edits can finish saving in either order.
            Task.Factory.StartNew(() =>
            {
                // Stores the unsplit display string, the same form LoadSettings later puts back
                // into the control's Text.
                Core.Settings.Default[settingsString] = shortcut;
                UserData.SaveSettings(JSSettingsType.Global, false);
            });
        }
    }
}
