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
            if (msg.Name == JSMessageNames.ApplicationState)
            {
                _appState = (JSApplicationState)msg.Data;
            }
            else if (msg.Name == JSMessageNames.AutonameScreenshot)
            {
                UserData.SetSettingsForKey("AutonameScreenshot", (bool)msg.Data);
            }
            else if (msg.Name == JSMessageNames.CaptureScreenshot)
            {
                PassOn(msg.Name, captureScreenshot((SnapshotType)msg.Data), msg.Message);
            }
            else if (msg.Name == JSMessageNames.CaptureActiveWindow)
            {
                PassOn(msg.Name, captureScreenshot(SnapshotType.ActiveWindow), msg.Message);
            }
            else if (msg.Name == JSMessageNames.CaptureRectSnap || msg.Name == JSMessageNames.CaptureAndAnnotateRectSnap || msg.Name == JSMessageNames.CaptureAndCopyRectSnap)
            {
                var data = (ScreenCaptureData)msg.Data;
                string path = SaveScreenshot(data.Title, data.Rect);
                // The snapper's windows show the frozen screen until the rectangle is taken;
                // only then are they closed.
                _messageManager.SendMessage(new JSMessage(JSMessageNames.DestroySnapper));
                PassOn(msg.Name, path, msg.Message);
            }
        }

        /// <summary>
        /// Opens the capture in the editor on the snapper's screen, copies it, or (any other
        /// request) uploads it.
        /// </summary>
        private void PassOn(string request, string path, string screenIndex)
        {
            if (path == null)
                return;

            if (request == JSMessageNames.CaptureAndAnnotateRectSnap)
            {
                _messageManager.SendMessage(new JSMessage(JSMessageNames.AnnotateImage, path, screenIndex));
            }
            else if (request == JSMessageNames.CaptureAndCopyRectSnap)
            {
                _messageManager.SendMessage(new JSMessage(JSMessageNames.CopyImage, path));
            }
            else
            {
                Upload(path);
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
                if (snapshotType == SnapshotType.ActiveWindow)
                {
                    string title = "";
                    IntPtr hWnd = NativeMethods.GetActiveWindow();
                    NativeMethods.RECT windowRect = NativeMethods.GetWindowRectangle(hWnd);
                    // Named after the window as the snapper names its captures: not on the free plan.
                    if (Settings.Default.AutonameScreenshot && !UserSettings.Default.UserType.Equals("Free"))
                    {
                        title = JSPaths.ValidateFileName(NativeMethods.GetWindowText(hWnd));
                    }
                    return SaveScreenshot(title, new Rect(windowRect.Left, windowRect.Top, windowRect.Right - windowRect.Left, windowRect.Bottom - windowRect.Top));
                }
                if (snapshotType == SnapshotType.ActiveScreen)
                {
                    return SaveScreenshot("", Screen.FromPoint(Cursor.Position).Bounds.ToRect());
                }
                return SaveScreenshot("", null);
            }
            catch (Exception e)
            {
                JSLog.Log("Screenshot " + snapshotType + " failed: " + e.Message, JSLog.LogType.Bug);
                return null;
            }
        }

        /// <summary>
        /// Saves the rectangle (device pixels), or the whole desktop without one, and returns the
        /// file's path; null when it could not be saved.
        /// </summary>
        private static string SaveScreenshot(string title, Rect? rect)
        {
            string path = GetScreenshotPath(title);
            bool saved = rect.HasValue ? JSBitmapHelper.SaveScreenRect(path, rect.Value) : JSBitmapHelper.SaveScreenshot(path);
            return saved ? path : null;
        }

        /// <summary>
        /// A PNG or JPG, as ScreenshotFormat says, named after title or, without one,
        /// "Screenshot &lt;date&gt; at &lt;time&gt;".
        /// </summary>
        private static string GetScreenshotPath(string title)
        {
            string extension = Settings.Default.ScreenshotFormat.Equals("JPG") ? ".jpg" : ".png";
            string name = string.IsNullOrEmpty(title) ? Path.GetFileNameWithoutExtension(JSHelperFuncs.GetScreenshotName()) : title;
            return Path.Combine(GetScreenshotFolder(), name + extension);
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
            var message = new JSMessage(JSMessageNames.TryUploadFiles, new Dictionary<string, object>
            {
                { "File", path },
                { "Delete", !Settings.Default.SaveScreenShot },
                // The preferences' "Screenshots" column.
                { "PostUpload", (JSPostUploadAction)Settings.Default.SecondaryUploadAction },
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
