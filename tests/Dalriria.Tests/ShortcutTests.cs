/*
 * Tests global hotkeys without registering them with the operating system. ShortcutManager's own
 * table answers the synchronous CanRegisterShortcut query, and HotkeyPressed is called directly in
 * place of a real key press. Start subscribes a manager to the shared messenger for both message
 * kinds; Stop undoes that and disposes it, and each test calling Start pairs it with Stop in
 * finally. The tests share the messenger and the settings singletons, so the class sits in a
 * collection with parallel runs turned off. Key strings such as "Ctrl + Shift + 5" are split into
 * the name arrays the helpers take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>
    /// Tests in this collection do not run in parallel with other collections, which keeps the
    /// shared messenger and settings from being changed under them.
    /// </summary>
    [CollectionDefinition("Shortcuts", DisableParallelization = true)]
    public class ShortcutCollection
    {
    }

    /// <summary>
    /// Global shortcuts: key names checked, combinations held once, and each hotkey sending what it
    /// stands for. Windows' own registration runs only on Windows; here the manager's table answers.
    /// </summary>
    [Collection("Shortcuts")]
    public class ShortcutTests
    {
        private static readonly string[] Names =
        {
            JSMessageNames.RegisterShortcut, JSMessageNames.PrintScreenShortcut, JSMessageNames.UnregisterShortcut
        };

        /// <summary>The manager joined to the messenger as Program does.</summary>
        private static ShortcutManager Start()
        {
            // ListenTo covers the asynchronous messages and SynchronousListenTo the query that
            // CanRegister sends.
            var manager = new ShortcutManager
            {
                ListenTo = Names,
                SynchronousListenTo = new[] { JSSynchronousMessageNames.CanRegisterShortcut }
            };
            MessageManager.Shared.AddMessageListener(manager);
            MessageManager.Shared.AddSynchronusMessageListener(manager);
            return manager;
        }

        private static void Stop(ShortcutManager manager)
        {
            MessageManager.Shared.RemoveMessageListener(Names, manager);
            MessageManager.Shared.RemoveSynchronusMessageListener(manager.SynchronousListenTo, manager);
            manager.Dispose();
        }

        private static string[] Split(string keys)
        {
            // Splitting on " + " turns "Ctrl + Shift + 5" into Ctrl, Shift and 5.
            return keys.Split(new[] { " + " }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool CanRegister(params string[] keys)
        {
            // The synchronous response is unboxed straight to bool. It throws if no listener
            // answers with a bool.
            return (bool)MessageManager.Shared.GetMessageResponse(new JSMessage(JSSynchronousMessageNames.CanRegisterShortcut, keys));
        }

        [Fact]
        public void KeyNamesMakeOneHotkeyWithAModifier()
        {
            // The modifier names are OR-ed into one ModKeys value, and the digit 5 maps to
            // Keys.D5.
            var keys = new KeysCombination(new[] { "Ctrl", "Shift", "5" });
            Assert.Equal(ModKeys.Control | ModKeys.Shift, keys.Modifier);
            Assert.Equal(Keys.D5, keys.Key);

            Assert.True(JSHelperFuncs.ValidateKeys(new[] { "Ctrl", "Shift", "5" }));
            // As the test expects, PrintScreen is valid alone. A lone key, modifiers with no key,
            // two keys, or an unknown name are rejected.
            Assert.True(JSHelperFuncs.ValidateKeys(new[] { "PrintScreen" }));
            Assert.False(JSHelperFuncs.ValidateKeys(new[] { "5" }));
            Assert.False(JSHelperFuncs.ValidateKeys(new[] { "Ctrl", "Shift" }));
            Assert.False(JSHelperFuncs.ValidateKeys(new[] { "Ctrl", "A", "B" }));
            Assert.False(JSHelperFuncs.ValidateKeys(new[] { "Alt", "NoSuchKey" }));
        }

        [Fact]
        public void ACombinationIsHeldByOneShortcutAtATime()
        {
            var manager = Start();
            try
            {
                Assert.True(CanRegister("Ctrl", "Shift", "5"));
                // The message goes through the messenger rather than straight to the manager, so
                // the test polls until the registration shows.
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.RegisterShortcut,
                    new object[] { ShortcutType.CaptureArea, new[] { "Ctrl", "Shift", "5" } }));
                TestFolders.WaitFor(() => !CanRegister("Ctrl", "Shift", "5"));

                // Another shortcut can't take it; its own new keys free the old ones.
                manager.ReceiveMessage(new JSMessage(JSMessageNames.RegisterShortcut, new object[] { ShortcutType.RecordScreen, new[] { "Ctrl", "Shift", "5" } }));
                Assert.True(CanRegister("Ctrl", "Shift", "6"));
                // CaptureArea taking new keys is expected to release Ctrl+Shift+5 and hold
                // Ctrl+Shift+6.
                manager.ReceiveMessage(new JSMessage(JSMessageNames.RegisterShortcut, new object[] { ShortcutType.CaptureArea, new[] { "Ctrl", "Shift", "6" } }));
                Assert.True(CanRegister("Ctrl", "Shift", "5"));
                Assert.False(CanRegister("Ctrl", "Shift", "6"));

                // Unregistering by type frees whatever keys that type held.
                manager.ReceiveMessage(new JSMessage(JSMessageNames.UnregisterShortcut, ShortcutType.CaptureArea));
                Assert.True(CanRegister("Ctrl", "Shift", "6"));
            }
            finally
            {
                Stop(manager);
            }
        }

        [Fact]
        public void EachHotkeySendsWhatItsShortcutStandsFor()
        {
            var manager = Start();
            var listener = new Listener();
            MessageManager.Shared.AddMessageListener(listener);
            string userType = UserSettings.Default.UserType;
            int uploads = UserSettings.Default.UploadsAvailable;
            bool allowed = UserSettings.Default.UploadAllowed;
            // With uploads allowed and one available, each tool is expected to open instead of the
            // upload-limit prompt.
            UserSettings.Default.UploadAllowed = true;
            UserSettings.Default.UploadsAvailable = 1;
            // The recording and annotation keys as their windows register them, from the settings.
            var saved = new (string Setting, string Keys, string Message, object Data)[]
            {
                // Start/stop is the record button (ToggleRecording), pause/resume the pause button (ResumeRecording).
                ("RecordingStartStop", "Alt + Shift + S", JSMessageNames.UIUploadScreencastActions, ShortcutType.RECORDING_PAUSE_EVENT),
                ("RecordingPauseResume", "Alt + Shift + P", JSMessageNames.UIUploadScreencastActions, ShortcutType.RECORDING_RESUME_EVENT),
                ("RecordingRestart", "Alt + Shift + R", JSMessageNames.UIUploadScreencastActions, ShortcutType.RECORDING_RESTART_EVENT),
                ("RecordingCancel", "Alt + Shift + C", JSMessageNames.UIUploadScreencastActions, ShortcutType.RECORDING_DISCARD_EVENT),
                ("RecordingDraw", "Alt + Shift + D", JSMessageNames.UIUploadScreencastActions, ShortcutType.RECORDING_DRAW_EVENT),
                ("RecordingBlurMode", "Alt + Shift + B", JSMessageNames.UIUploadScreencastActions, ShortcutType.RECORDING_BLUR_EVENT),
                ("RecordingConfetti", "Alt + Shift + F", JSMessageNames.UIUploadScreencastActions, ShortcutType.RECORDING_CONFETTI_EVENT),
                ("RecordingPlayPauseSpeakerNotes", "Alt + Shift + N", JSMessageNames.UIUploadScreencastActions, ShortcutType.RECORDING_SPEAKER_NOTES_PLAY_PAUSE_EVENT),
                ("RecordingToggleSpeakerNotes", "Alt + Shift + T", JSMessageNames.UIUploadScreencastActions, ShortcutType.RECORDING_SPEAKER_NOTES_TOGGLE_EVENT),
                ("SaveScreenshotShortcut", "Ctrl + S", JSMessageNames.AnnotateImageActions, ShortcutType.ANNOTATE_SAVE_EVENT),
                ("CopyScreenshotShortcut", "Ctrl + C", JSMessageNames.AnnotateImageActions, ShortcutType.ANNOTATE_COPY_EVENT),
                ("UploadScreenshotShortcut", "Ctrl + U", JSMessageNames.AnnotateImageActions, ShortcutType.ANNOTATE_UPLOAD_EVENT),
            };
            // The app's own, as JSController registers them after login (OEM keys in ShortcutRecorder's spelling), and the PrintScreen key.
            var app = new (ShortcutType Type, string Keys, string Message, object Data)[]
            {
                (ShortcutType.CaptureArea, "Ctrl + Win + F1", JSMessageNames.UIUploadScreenshot, null),
                (ShortcutType.CaptureAreaAndUpload, "Ctrl + Win + F2", JSMessageNames.UIUploadScreenshot, 2),
                (ShortcutType.CaptureScrollingArea, "Ctrl + Win + F3", JSMessageNames.UIUploadScrollingScreenshot, null),
                (ShortcutType.RecordScreen, "Ctrl + Win + F4", JSMessageNames.UIUploadScreencast, null),
                (ShortcutType.RecordGifScreen, "Ctrl + Win + F5", JSMessageNames.UIUploadGif, null),
                (ShortcutType.RecordVoice, "Ctrl + Win + F6", JSMessageNames.UIUploadAudioNew, null),
                (ShortcutType.ComposeNote, "Ctrl + Win + OemPlus", JSMessageNames.UIUploadText, null),
                (ShortcutType.UploadClipboard, "Ctrl + Win + OemTilde", JSMessageNames.UploadFromClipboard, null),
                (ShortcutType.DalririaHotkey, "Ctrl + Win + F9", JSMessageNames.ToggleWindowVisibility, null),
                (ShortcutType.Snapshot, "PrintScreen", JSMessageNames.UIUploadScreenshot, null),
            };
            // The settings' old values, in the same order as saved, for restoring in finally.
            var before = saved.Select(s => Settings.Default[s.Setting]).ToList();
            try
            {
                foreach (var shortcut in saved)
                    Settings.Default[shortcut.Setting] = shortcut.Keys;
                // These register from the settings just written, so the settings must be assigned
                // first.
                JSHelperFuncs.RegisterRecordingScreenShortcuts();
                JSHelperFuncs.RegisterAnnotaionShortcuts();
                // All but the last entry go through RegisterShortcut. PrintScreen is turned on by
                // its own message instead.
                foreach (var shortcut in app.Take(9))
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.RegisterShortcut, new object[] { shortcut.Type, Split(shortcut.Keys) }));
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.PrintScreenShortcut, true));
                // Waits until every combination from both tables is held and can no longer be
                // registered.
                TestFolders.WaitFor(() => saved.Select(s => s.Keys).Concat(app.Select(a => a.Keys)).All(keys => !CanRegister(Split(keys))));

                foreach (var hotkey in saved.Select(s => (s.Keys, s.Message, s.Data)).Concat(app.Select(a => (a.Keys, a.Message, a.Data))))
                {
                    // Clearing before each press lets Next demand exactly one message from that
                    // press.
                    listener.Clear();
                    var pressed = new KeysCombination(Split(hotkey.Keys));
                    manager.HotkeyPressed(pressed.Modifier, pressed.Key);
                    var sent = listener.Next();
                    Assert.Equal(hotkey.Message, sent.Name);
                    // Data is compared as well as the name, which tells apart shortcuts that share
                    // a message.
                    Assert.Equal(hotkey.Data, sent.Data);
                }

                // Closing a recording frees its keys; a key nobody holds sends nothing.
                JSHelperFuncs.UnRegisterRecordingScreenShortcuts();
                TestFolders.WaitFor(() => CanRegister(Split("Alt + Shift + S")));
                listener.Clear();
                // Nothing is asserted here directly. The Next after the F4 press below uses
                // Single, so a stray message from this press would fail it.
                manager.HotkeyPressed(ModKeys.Alt | ModKeys.Shift, Keys.S);

                // A free plan with no uploads left gets the upgrade prompt instead of the tool.
                UserSettings.Default.UserType = "Free";
                UserSettings.Default.UploadsAvailable = 0;
                // Ctrl+Win+F4 is the RecordScreen key, which this user state is expected to block.
                manager.HotkeyPressed(ModKeys.Control | ModKeys.Win, Keys.F4);
                var prompt = listener.Next();
                Assert.Equal(JSMessageNames.UIShowConfirmationWindow, prompt.Name);
                Assert.Equal(JSNotifyMessageNames.UploadsLimitReached.Title, ((JSNotifyMessageItem)prompt.Data).Title);
            }
            finally
            {
                UserSettings.Default.UserType = userType;
                UserSettings.Default.UploadsAvailable = uploads;
                UserSettings.Default.UploadAllowed = allowed;
                // Each setting gets back the value read into before at the same index.
                for (int i = 0; i < saved.Length; i++)
                    Settings.Default[saved[i].Setting] = before[i];
                Stop(manager);
            }
        }

        /// <summary>
        /// Collects the messages a hotkey press sends, locking the list because WaitFor polls it
        /// while messages are added.
        /// </summary>
        private class Listener : IMessageListener
        {
            private readonly List<JSMessage> _received = new List<JSMessage>();

            public string[] ListenTo { get; set; } =
            {
                JSMessageNames.UIUploadScreenshot, JSMessageNames.UIUploadScrollingScreenshot, JSMessageNames.UIUploadScreencast,
                JSMessageNames.UIUploadGif, JSMessageNames.UIUploadAudioNew, JSMessageNames.UIUploadText,
                JSMessageNames.UploadFromClipboard, JSMessageNames.ToggleWindowVisibility, JSMessageNames.UIUploadScreencastActions,
                JSMessageNames.AnnotateImageActions, JSMessageNames.UIShowConfirmationWindow
            };

            public void ReceiveMessage(JSMessage msg)
            {
                lock (_received)
                    _received.Add(msg);
            }

            public void Clear()
            {
                lock (_received)
                    _received.Clear();
            }

            public JSMessage Next()
            {
                // Waits for at least one message. Single then throws if more than one arrived.
                TestFolders.WaitFor(() => { lock (_received) return _received.Count > 0; });
                lock (_received)
                    return _received.Single();
            }
        }
    }
}
