/*
 * Asks the user whether screenshot capture should stay on and saves the answer in the
 * "CaptureScreenShot" setting. A caller first calls TakeScreenshot to capture an image or
 * SkipScreenshot to mark that none was taken, and then a button click acts on screenshotPath. Yes
 * sends an existing capture to upload by message, or requests a new capture. No deletes the
 * capture, closes the window and unregisters the snapshot shortcut.
 */
namespace Dalriria.UI
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.IO;
    using Core;
    using Core.Helpers;
    using Core.Messenger;
    using Core.Utils;

    public partial class ScreenshotsEnableWindow
    {
        /// <summary>
        /// Holds the captured file path, the "skip-screenshot" marker, or null when neither setter
        /// was called.
        /// </summary>
        private string screenshotPath;
 
        public ScreenshotsEnableWindow()
        {
            InitializeComponent();
        }

        public void TakeScreenshot(SnapshotType snapshotType)
        {
            screenshotPath = SnapshotManager.captureScreenshot(snapshotType);
        }

        public void SkipScreenshot()
        {
            screenshotPath = "skip-screenshot";
        }

        private void Button_NO_Click(object sender, RoutedEventArgs e)
        {
            UserData.SetSettingsForKey("CaptureScreenShot", false);
            if (screenshotPath != null)
            {
                File.Delete(screenshotPath);
            }
            Close();
            var obj = new JSMessage(JSMessageNames.UnregisterShortcut, ShortcutType.Snapshot);
            MessageManager.Shared.SendMessage(obj);
        }

        private void Button_YES_Click(object sender, RoutedEventArgs e)
        {
            UserData.SetSettingsForKey("CaptureScreenShot", true);
           
            // The marker means nothing was captured, so only the setting is saved and the window
            // closes.
            if (!"skip-screenshot".Equals(screenshotPath))
            {
                if (File.Exists(screenshotPath))
                {
                    var uploadAction = (JSPostUploadAction)UserData.GetSettingsForKey("UploadAction");

                    var ss = new string[1];
                    ss[0] = screenshotPath;

                    // CopyToClipboard becomes PasteToJS and AudioToText becomes TextToClipboard;
                    // any other upload action passes through unchanged.
                    if (uploadAction == JSPostUploadAction.CopyToClipboard)
                    {
                        uploadAction = JSPostUploadAction.PasteToJS;
                    }
                    else if (uploadAction == JSPostUploadAction.AudioToText)
                    {
                        uploadAction = JSPostUploadAction.TextToClipboard;
                    }

                    JSMessage obj = new JSMessage(JSMessageNames.FilesReceivedForUpload,
                        new Dictionary<string, object>
                        {
                            {"FileList", ss},
                            {"PostAction", uploadAction},
                            {"FromTool", "yes"},
                            {"UploadSource", UploadSource.SELF}
                        });
                    MessageManager.Shared.SendMessage(obj);
                }
                else
                {
                    // Reached when the file is missing or screenshotPath is null, since
                    // File.Exists returns false for null.
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.CaptureScreenshot, SnapshotType.Default));
                }
            }
            Close();
        }

    }
}
