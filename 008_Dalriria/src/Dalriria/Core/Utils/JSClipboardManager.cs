using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.Core.Utils
{
    /// <summary>
    /// Uploads what the clipboard holds (an image as a temp PNG, files, a link, or text as a note)
    /// or opens its image in the editor.
    /// </summary>
    public class JSClipboardManager : IMessageListener
    {
        private readonly MessageManager _messageManager = MessageManager.Shared;

        public string[] ListenTo { get; set; }

        public void ReceiveMessage(JSMessage msg)
        {
            if (msg.Name == JSMessageNames.UploadFromClipboard)
            {
                RunOnStaThread(UploadFromClipboard);
            }
            else if (msg.Name == JSMessageNames.AnnotateFromClipboard)
            {
                RunOnStaThread(AnnotateFromClipboard);
            }
        }

        /// <summary>
        /// The clipboard can only be used from a single-threaded apartment; messages arrive on pool
        /// threads.
        /// </summary>
        internal static void RunOnStaThread(Action action)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    JSLog.Log("Clipboard: " + e.Message, JSLog.LogType.Bug);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        private void UploadFromClipboard()
        {
            string image = SaveClipboardImage();
            if (image != null)
            {
                Upload(new Dictionary<string, object> { { "File", image }, { "Delete", true } });
            }
            else if (Clipboard.ContainsFileDropList())
            {
                Upload(new Dictionary<string, object>
                {
                    { "FileList", Clipboard.GetFileDropList().Cast<string>().ToArray() },
                    { "Destination", Settings.Default.DesktopUploads ? "Desktop Uploads" : "My Uploads" }
                });
            }
            else if (Clipboard.ContainsText())
            {
                string text = Clipboard.GetText();
                if (JSHelperFuncs.ValidateUrl(text))
                {
                    Upload(new Dictionary<string, object> { { "URL", text.Trim() } });
                }
                else
                {
                    string note = JSHelperFuncs.GetNoteFileName();
                    File.WriteAllText(note, text);
                    Upload(new Dictionary<string, object> { { "File", note }, { "Delete", true } });
                }
            }
            else
            {
                JSLog.Log("Upload from clipboard: the clipboard holds nothing to upload");
            }
        }

        /// <summary>
        /// The clipboard's image, or else the first image among its files.
        /// </summary>
        private void AnnotateFromClipboard()
        {
            string image = SaveClipboardImage();
            if (image == null && Clipboard.ContainsFileDropList())
            {
                image = Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(JSBitmapHelper.IsImageFile);
            }

            if (image != null)
            {
                _messageManager.SendMessage(new JSMessage(JSMessageNames.AnnotateImage, image));
            }
            else
            {
                JSLog.Log("Annotate from clipboard: the clipboard holds no image");
            }
        }

        /// <summary>
        /// Saves the clipboard's image as a PNG in the temp folder and returns its path; null when
        /// there is none. The "PNG" format, where an app puts one, keeps the transparency.
        /// </summary>
        private static string SaveClipboardImage()
        {
            Image image = null;
            if (Clipboard.GetData("PNG") is Stream png)
            {
                image = Image.FromStream(png);
            }
            else if (Clipboard.ContainsImage())
            {
                image = Clipboard.GetImage();
            }

            if (image == null)
                return null;

            string path = JSHelperFuncs.GetScreenshotName();
            using (image)
            {
                image.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private void Upload(Dictionary<string, object> data)
        {
            _messageManager.SendMessage(new JSMessage(JSMessageNames.TryUploadFiles, data));
        }
    }
}
