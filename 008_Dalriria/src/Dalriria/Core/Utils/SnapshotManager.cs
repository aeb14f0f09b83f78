using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.Core.Utils
{
    /// <summary>
    /// Takes screenshots (the rectangle chosen in the snapper, the desktop, the active window or
    /// the screen under the cursor), saves them with the screenshot settings (name, format,
    /// folder) and passes them on to be uploaded, annotated or copied.
    /// </summary>
    public class SnapshotManager : IMessageListener
    {
        private readonly MessageManager _messageManager = MessageManager.Shared;
        private JSApplicationState _appState;

        public string[] ListenTo { get; set; }

        public void ReceiveMessage(JSMessage msg)
        {
            if (msg.Name == JSMessageNames.ApplicationState && msg.Data is JSApplicationState)
            {
                _appState = (JSApplicationState)msg.Data;
            }
            else if (msg.Name == JSMessageNames.AutonameScreenshot && msg.Data is bool)
            {
                UserData.SetSettingsForKey("AutonameScreenshot", (bool)msg.Data);
            }
            else if (msg.Name == JSMessageNames.CaptureScreenshot)
            {
                Upload(captureScreenshot(msg.Data is SnapshotType ? (SnapshotType)msg.Data : SnapshotType.Default));
            }
            else if (msg.Name == JSMessageNames.CaptureActiveWindow)
            {
                Upload(captureScreenshot(SnapshotType.ActiveWindow));
            }
            else if ((msg.Name == JSMessageNames.CaptureRectSnap || msg.Name == JSMessageNames.CaptureAndAnnotateRectSnap || msg.Name == JSMessageNames.CaptureAndCopyRectSnap) && msg.Data is ScreenCaptureData)
            {
                var data = (ScreenCaptureData)msg.Data;
                string path = SaveScreenRect(data.Rect, data.Title);
                // The snapper's windows show the frozen screen until the rectangle is taken;
                // only then are they closed.
                _messageManager.SendMessage(new JSMessage(JSMessageNames.DestroySnapper));
                if (path == null)
                    return;

                if (msg.Name == JSMessageNames.CaptureAndAnnotateRectSnap)
                {
                    // The screen index the snapper sent opens the editor on that screen.
                    _messageManager.SendMessage(new JSMessage(JSMessageNames.AnnotateImage, path, msg.Message));
                }
                else if (msg.Name == JSMessageNames.CaptureAndCopyRectSnap)
                {
                    _messageManager.SendMessage(new JSMessage(JSMessageNames.CopyImage, path));
                }
                else
                {
                    Upload(path);
                }
            }
        }

        /// <summary>
        /// Captures the desktop (FullScreen, Default), the foreground window (ActiveWindow) or the
        /// screen under the cursor (ActiveScreen) and saves it; returns the file's path, or null
        /// when nothing could be captured.
        /// </summary>
        public static string captureScreenshot(SnapshotType snapshotType)
        {
            try
            {
                Rect rect;
                string title = "";
                if (snapshotType == SnapshotType.ActiveWindow)
                {
                    IntPtr hWnd = NativeMethods.GetForegroundWindow();
                    NativeMethods.RECT windowRect = NativeMethods.GetWindowRectangle(hWnd);
                    rect = new Rect(windowRect.Left, windowRect.Top, windowRect.Right - windowRect.Left, windowRect.Bottom - windowRect.Top);
                    // Named after the window as the snapper names its captures: not on the free plan.
                    if (Settings.Default.AutonameScreenshot && !UserSettings.Default.UserType.Equals("Free"))
                    {
                        title = JSPaths.ValidateFileName(NativeMethods.GetWindowText(hWnd));
                    }
                }
                else if (snapshotType == SnapshotType.ActiveScreen)
                {
                    rect = Screen.FromPoint(Cursor.Position).Bounds.ToRect();
                }
                else
                {
                    rect = SystemInformation.VirtualScreen.ToRect();
                }
                return SaveScreenRect(rect, title);
            }
            catch (Exception e)
            {
                JSLog.Log("Screenshot " + snapshotType + " failed: " + e.Message, JSLog.LogType.Bug);
                return null;
            }
        }

        /// <summary>
        /// Saves the rectangle (device pixels) as PNG or JPG, as ScreenshotFormat says, named after
        /// title or, without one, "Screenshot &lt;date&gt; at &lt;time&gt;".
        /// </summary>
        private static string SaveScreenRect(Rect rect, string title)
        {
            string extension = Settings.Default.ScreenshotFormat.Equals("JPG") ? ".jpg" : ".png";
            string name = string.IsNullOrEmpty(title) ? Path.GetFileNameWithoutExtension(JSHelperFuncs.GetScreenshotName()) : title;
            string path = Path.Combine(GetScreenshotFolder(), name + extension);
            return JSBitmapHelper.SaveScreenRect(path, rect) ? path : null;
        }

        /// <summary>
        /// With "Save screenshots to folder" on, the folder chosen for it (the Desktop while none is
        /// chosen or it is gone); otherwise the temp folder, whose copy goes after the upload.
        /// </summary>
        private static string GetScreenshotFolder()
        {
            if (!Settings.Default.SaveScreenShot)
                return JSPaths.GetTempFolder();

            string folder = Settings.Default.SaveAnnotationsLoc;
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        /// <summary>
        /// As the shell's uploads: until the app is ready, online and signed in, the upload waits
        /// in the post-login queue.
        /// </summary>
        private void Upload(string path)
        {
            if (path == null)
                return;

            var message = new JSMessage(JSMessageNames.TryUploadFiles, new Dictionary<string, object>
            {
                { "File", path },
                { "Delete", !Settings.Default.SaveScreenShot },
                { "UploadSource", UploadSource.Screenshot }
            });
            if (_appState.HasFlag(JSApplicationState.Ready) && _appState.HasFlag(JSApplicationState.Internet) && _appState.HasFlag(JSApplicationState.Login))
            {
                _messageManager.SendMessage(message);
            }
            else
            {
                _messageManager.SendMessage(new JSMessage(JSMessageNames.PostLoginQueue, message));
            }
        }
    }
}
