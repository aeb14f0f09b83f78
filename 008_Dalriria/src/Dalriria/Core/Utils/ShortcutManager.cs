using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.Core.Utils
{
    /// <summary>
    /// Holds the app's system-wide hotkeys. RegisterShortcut {ShortcutType, key names} and
    /// UnregisterShortcut (ShortcutType) change them, PrintScreenShortcut (bool) gives the
    /// PrintScreen key to the app or takes it back, and CanRegisterShortcut (key names) answers
    /// whether a combination is still free. When a hotkey is pressed, the message its ShortcutType
    /// stands for is sent. On Windows the hotkeys are registered on a message-only window of the
    /// manager's own thread; elsewhere only the manager's table is kept.
    /// </summary>
    public class ShortcutManager : IMessageListener, ISynchronousMessageListener, IDisposable
    {
        public string[] ListenTo { get; set; }

        public string[] SynchronousListenTo { get; set; }

        private readonly MessageManager _messageManager = MessageManager.Shared;
        private readonly Dictionary<ShortcutType, KeysCombination> _shortcuts = new Dictionary<ShortcutType, KeysCombination>();
        private readonly object _lock = new object();
        private readonly HotkeyWindow _window;

        public ShortcutManager()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                _window = new HotkeyWindow(this);
        }

        public void ReceiveMessage(JSMessage msg)
        {
            if (msg.Name == JSMessageNames.RegisterShortcut)
            {
                // The type and the key names, as ShortcutsTab sends them.
                var data = (object[])msg.Data;
                var keys = (string[])data[1];
                if (JSHelperFuncs.ValidateKeys(keys))
                    Register((ShortcutType)data[0], new KeysCombination(keys));
                else
                    JSLog.Log("Shortcut not registered, invalid keys: " + string.Join(" + ", keys));
            }
            else if (msg.Name == JSMessageNames.UnregisterShortcut)
            {
                Unregister((ShortcutType)msg.Data);
            }
            else if (msg.Name == JSMessageNames.PrintScreenShortcut)
            {
                if ((bool)msg.Data)
                    Register(ShortcutType.Snapshot, new KeysCombination(ModKeys.None, Keys.PrintScreen));
                else
                    Unregister(ShortcutType.Snapshot);
            }
        }

        public object ReceiveSynchronousMessage(JSMessage msg)
        {
            if (msg.Name == JSSynchronousMessageNames.CanRegisterShortcut)
                return CanRegister(new KeysCombination((string[])msg.Data));
            return null;
        }

        /// <summary>
        /// False when one of the app's hotkeys already uses the combination, or (on Windows) when
        /// another program holds it.
        /// </summary>
        private bool CanRegister(KeysCombination keys)
        {
            lock (_lock)
            {
                if (_shortcuts.Values.Any(held => Same(held, keys)))
                    return false;
                if (_window == null)
                    return true;
                int id = HotkeyId(ShortcutType.CheckRegisterability);
                if (!_window.Register(id, keys))
                    return false;
                _window.Unregister(id);
                return true;
            }
        }

        /// <summary>
        /// Gives the type its new combination (its old one is released). A combination another
        /// type holds, or that Windows refuses, is not registered.
        /// </summary>
        private void Register(ShortcutType type, KeysCombination keys)
        {
            lock (_lock)
            {
                if (_shortcuts.Any(held => held.Key != type && Same(held.Value, keys)))
                {
                    JSLog.Log("Shortcut " + type + " not registered, its keys are taken");
                    return;
                }
                Unregister(type);
                if (_window != null && !_window.Register(HotkeyId(type), keys))
                {
                    JSLog.Log("Shortcut " + type + " not registered, Windows refused its keys");
                    return;
                }
                _shortcuts[type] = keys;
            }
        }

        private void Unregister(ShortcutType type)
        {
            lock (_lock)
            {
                if (_shortcuts.Remove(type))
                    _window?.Unregister(HotkeyId(type));
            }
        }

        /// <summary>
        /// Called when a registered hotkey is pressed (WM_HOTKEY names the modifiers and the key):
        /// sends the message of the type that holds the combination.
        /// </summary>
        public void HotkeyPressed(ModKeys modifier, Keys key)
        {
            var pressed = new KeysCombination(modifier, key);
            ShortcutType type;
            lock (_lock)
            {
                var held = _shortcuts.Where(s => Same(s.Value, pressed)).ToList();
                if (held.Count == 0)
                    return;
                type = held[0].Key;
            }
            JSLog.Log("Shortcut pressed: " + type);
            SendShortcutMessage(type);
        }

        /// <summary>
        /// The tools send what TopBar sends for them, after the same upload checks; the recording
        /// controls go through UIUploadScreencastActions and the annotation keys through
        /// AnnotateImageActions, both read under the types' event names.
        /// </summary>
        private void SendShortcutMessage(ShortcutType type)
        {
            switch (type)
            {
                case ShortcutType.Snapshot:
                case ShortcutType.CaptureArea:
                    SendTool(JSMessageNames.UIUploadScreenshot, null);
                    break;
                case ShortcutType.CaptureAreaAndUpload:
                    // The int 2 makes the snapper upload the capture.
                    SendTool(JSMessageNames.UIUploadScreenshot, 2);
                    break;
                case ShortcutType.CaptureScrollingArea:
                    SendTool(JSMessageNames.UIUploadScrollingScreenshot, null);
                    break;
                case ShortcutType.RecordScreen:
                    SendTool(JSMessageNames.UIUploadScreencast, null);
                    break;
                case ShortcutType.RecordGifScreen:
                    SendTool(JSMessageNames.UIUploadGif, null);
                    break;
                case ShortcutType.RecordVoice:
                    SendTool(JSMessageNames.UIUploadAudioNew, null);
                    break;
                case ShortcutType.ComposeNote:
                    SendTool(JSMessageNames.UIUploadText, null);
                    break;
                case ShortcutType.UploadClipboard:
                    if (JSHelperFuncs.CheckUploadAllowed())
                        Send(JSMessageNames.UploadFromClipboard, null);
                    break;
                case ShortcutType.DalririaHotkey:
                    // No data: the main window is toggled.
                    Send(JSMessageNames.ToggleWindowVisibility, null);
                    break;
                case ShortcutType.RecordingStartStop:
                    // SYVAVOManager reads RECORDING_PAUSE_EVENT as ToggleRecording, the record
                    // button (start or stop), and RECORDING_RESUME_EVENT as ResumeRecording, the
                    // pause button (pause or resume).
                    Send(JSMessageNames.UIUploadScreencastActions, ShortcutType.RECORDING_PAUSE_EVENT);
                    break;
                case ShortcutType.RecordingPauseResume:
                    Send(JSMessageNames.UIUploadScreencastActions, ShortcutType.RECORDING_RESUME_EVENT);
                    break;
                case ShortcutType.RecordingRestart:
                case ShortcutType.RecordingCancel:
                case ShortcutType.RecordingDraw:
                case ShortcutType.RecordingPlayPauseSpeakerNotes:
                case ShortcutType.RecordingToggleSpeakerNotes:
                case ShortcutType.RecordingBlurMode:
                case ShortcutType.RecordingConfetti:
                    Send(JSMessageNames.UIUploadScreencastActions, type);
                    break;
                case ShortcutType.SaveScreenshotShortcut:
                case ShortcutType.CopyScreenshotShortcut:
                case ShortcutType.UploadScreenshotShortcut:
                    Send(JSMessageNames.AnnotateImageActions, type);
                    break;
            }
        }

        private void SendTool(string name, object data)
        {
            if (JSHelperFuncs.CheckUploadsAvailability())
                Send(name, data);
        }

        private void Send(string name, object data)
        {
            _messageManager.SendMessage(new JSMessage(name, data));
        }

        private static bool Same(KeysCombination a, KeysCombination b)
        {
            return a.Modifier == b.Modifier && a.Key == b.Key;
        }

        /// <summary>
        /// Hotkey ids must stay below 0xC000; each ShortcutType is one bit, so its position serves.
        /// </summary>
        private static int HotkeyId(ShortcutType type)
        {
            int id = 1;
            for (uint bits = (uint)type; bits > 1; bits >>= 1)
                id++;
            return id;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                foreach (var type in _shortcuts.Keys.ToList())
                    Unregister(type);
            }
            _window?.Close();
        }

        /// <summary>
        /// A message-only window on a thread of its own: RegisterHotKey ties a hotkey to a window
        /// of the calling thread, and WM_HOTKEY arrives on that thread's message loop.
        /// </summary>
        private sealed class HotkeyWindow : NativeWindow
        {
            private const int WM_HOTKEY = 0x0312;
            private const uint MOD_NOREPEAT = 0x4000;
            private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

            private readonly ShortcutManager _manager;
            private Dispatcher _dispatcher;

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

            public HotkeyWindow(ShortcutManager manager)
            {
                _manager = manager;
                using (var created = new ManualResetEventSlim())
                {
                    var thread = new Thread(() =>
                    {
                        CreateHandle(new CreateParams { Parent = HWND_MESSAGE });
                        _dispatcher = Dispatcher.CurrentDispatcher;
                        created.Set();
                        Dispatcher.Run();
                    });
                    thread.IsBackground = true;
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    created.Wait();
                }
            }

            public bool Register(int id, KeysCombination keys)
            {
                return _dispatcher.Invoke(() => RegisterHotKey(Handle, id, (uint)keys.Modifier | MOD_NOREPEAT, (uint)keys.Key));
            }

            public void Unregister(int id)
            {
                _dispatcher.Invoke(() => UnregisterHotKey(Handle, id));
            }

            public void Close()
            {
                _dispatcher.Invoke(DestroyHandle);
                _dispatcher.InvokeShutdown();
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_HOTKEY)
                {
                    // The low word holds the modifiers, the high word the key. The message is
                    // handled off this thread, so a registration waiting on it never blocks it.
                    long lParam = m.LParam.ToInt64();
                    var modifier = (ModKeys)(lParam & 0xFFFF);
                    var key = (Keys)((lParam >> 16) & 0xFFFF);
                    ThreadPool.QueueUserWorkItem(_ => _manager.HotkeyPressed(modifier, key));
                }
                base.WndProc(ref m);
            }
        }
    }
}
