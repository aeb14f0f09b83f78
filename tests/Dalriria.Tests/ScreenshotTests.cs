/*
 * Drives the screenshot, clipboard, scroll-capture and current-app managers through the shared
 * MessageManager and checks the messages they send out. Listen subscribes an Inbox that collects
 * outgoing messages, and each test removes it again in finally. Tests that change Settings.Default
 * restore the old values there as well. SnapshotManager's private path and hand-off rules are
 * invoked by reflection through Call. The clipboard tests keep their data available from a pumping
 * STA thread via WithClipboard. The scroll test builds its own overlapping bitmaps so the joined
 * result can be checked pixel by pixel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>Screenshots, the clipboard, scrolling captures and the current-app capture (under Xvfb).</summary>
    public class ScreenshotTests
    {
        /// <summary>
        /// Runs once, before the first test of the class touches it, so every test here sees the
        /// same session setup from TestFolders.
        /// </summary>
        static ScreenshotTests()
        {
            TestFolders.UseKdeSession();
        }

        /// <summary>
        /// Subscribes an Inbox for the given names on the shared messenger. Callers must remove it
        /// again, as each test here does in finally; otherwise later tests would keep feeding it.
        /// </summary>
        private static Inbox Listen(params string[] names)
        {
            var listener = new Inbox(names);
            MessageManager.Shared.AddMessageListener(listener);
            return listener;
        }

        /// <summary>
        /// Returns the upload payload's "File" entry, or null when the data is not a dictionary or
        /// has no such key. Take predicates can then test any message's data without casting first.
        /// </summary>
        private static string FileOf(object uploadData)
        {
            return uploadData is Dictionary<string, object> d && d.ContainsKey("File") ? (string)d["File"] : null;
        }

        /// <summary>
        /// The capture itself is JSBitmapHelper's, which holds WPF image types Mono cannot load; the
        /// manager's own rules around it are reached by reflection.
        /// </summary>
        private static object Call(object target, string method, params object[] args)
        {
            // Searches non-public static and instance methods by name; pass null as target for
            // static ones such as GetScreenshotPath. A name that matches no method, or more than
            // one, makes this call throw.
            return typeof(SnapshotManager).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
        }

        [Fact]
        public void Snapshot_IsNamedAndPlacedByTheSettings_AndUploadedAnnotatedOrCopied()
        {
            string dir = TestFolders.Make();
            var settings = Settings.Default;
            // The originals are kept so finally can put the shared settings back for later tests.
            string format = settings.ScreenshotFormat, folder = settings.SaveAnnotationsLoc;
            bool save = settings.SaveScreenShot;
            var listener = Listen(JSMessageNames.TryUploadFiles, JSMessageNames.PostLoginQueue, JSMessageNames.AnnotateImage, JSMessageNames.CopyImage);
            try
            {
                // Saved to the chosen folder under the window's name as JPG, kept after the upload.
                settings.ScreenshotFormat = "JPG";
                settings.SaveScreenShot = true;
                settings.SaveAnnotationsLoc = dir;
                // With JPG chosen and saving on, the window name "Notes" is expected to become
                // Notes.jpg in the chosen folder.
                string path = (string)Call(null, "GetScreenshotPath", "Notes");
                Assert.Equal(Path.Combine(dir, "Notes.jpg"), path);
                var manager = new SnapshotManager();
                // The state includes Login, so the upload below is expected to go out directly
                // rather than into the post-login queue.
                manager.ReceiveMessage(new JSMessage(JSMessageNames.ApplicationState, JSApplicationState.Ready | JSApplicationState.Internet | JSApplicationState.Login));
                // The manager is given the message name, the saved path and "1". The annotate case
                // below expects that last value back as the message's Message field.
                Call(manager, "PassOn", JSMessageNames.CaptureRectSnap, path, "1");
                // Take waits for a TryUploadFiles message whose File entry is this exact path,
                // skipping any others.
                var upload = (Dictionary<string, object>)listener.Take(JSMessageNames.TryUploadFiles, m => FileOf(m.Data) == path).Data;
                // Delete is false because saving is on, so the file must outlive the upload.
                Assert.Equal(false, upload["Delete"]);
                Assert.Equal(UploadSource.Screenshot, upload["UploadSource"]);
                Assert.Equal((JSPostUploadAction)settings.SecondaryUploadAction, upload["PostUpload"]);
                Call(manager, "PassOn", JSMessageNames.CaptureAndAnnotateRectSnap, path, "1");
                Assert.Equal("1", listener.Take(JSMessageNames.AnnotateImage, m => (string)m.Data == path).Message);
                Call(manager, "PassOn", JSMessageNames.CaptureAndCopyRectSnap, path, "1");
                listener.Take(JSMessageNames.CopyImage, m => (string)m.Data == path);

                // The chosen folder gone: the Desktop.
                settings.SaveAnnotationsLoc = Path.Combine(dir, "gone");
                // A chosen folder that does not exist is expected to fall back to the Desktop
                // folder.
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Path.GetDirectoryName((string)Call(null, "GetScreenshotPath", "Notes")));

                // Not saving: a dated PNG in the temp folder, deleted after the upload, which waits
                // for sign-in.
                settings.ScreenshotFormat = "PNG";
                settings.SaveScreenShot = false;
                // An empty name makes the path a timestamped one, of the form Screenshot
                // YYYY-MM-DD at HH.MM.SS.png.
                string temp = (string)Call(null, "GetScreenshotPath", "");
                Assert.Equal(JSPaths.GetTempFolder(), Path.GetDirectoryName(temp));
                Assert.Matches(@"^Screenshot \d{4}-\d\d-\d\d at \d\d\.\d\d\.\d\d\.png$", Path.GetFileName(temp));
                // The state is now without Login, so the upload should be held for sign-in instead
                // of sent.
                manager.ReceiveMessage(new JSMessage(JSMessageNames.ApplicationState, JSApplicationState.Ready | JSApplicationState.Internet));
                Call(manager, "PassOn", JSMessageNames.CaptureScreenshot, temp, "");
                // The queued message's data is the whole TryUploadFiles message, so the predicate
                // unwraps it before matching the file.
                var queued = (JSMessage)listener.Take(JSMessageNames.PostLoginQueue, x => x.Data is JSMessage m && FileOf(m.Data) == temp).Data;
                Assert.Equal(JSMessageNames.TryUploadFiles, queued.Name);
                Assert.Equal(true, ((Dictionary<string, object>)queued.Data)["Delete"]);
            }
            finally
            {
                // Removed under the same names it was added with, so later tests' messages no
                // longer reach this inbox.
                MessageManager.Shared.RemoveMessageListener(listener.ListenTo, listener);
                settings.ScreenshotFormat = format;
                settings.SaveScreenShot = save;
                settings.SaveAnnotationsLoc = folder;
            }
        }

        /// <summary>Puts data on the clipboard from a thread that answers for it (X11 needs an owner that pumps), runs test, then lets go.</summary>
        private static void WithClipboard(DataObject data, Action test)
        {
            // ready lets the test run only once the data is on the clipboard. done ends the
            // owner's pump loop.
            var ready = new ManualResetEventSlim();
            var done = new ManualResetEventSlim();
            var owner = new Thread(() =>
            {
                // Passing true asks for the data to stay on the clipboard after the setting thread
                // finishes.
                Clipboard.SetDataObject(data, true);
                ready.Set();
                while (!done.IsSet)
                {
                    // Pumping lets this thread answer other clients asking for the data. The short
                    // sleep keeps the loop from spinning.
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            });
            // WinForms clipboard calls need a single-threaded apartment.
            owner.SetApartmentState(ApartmentState.STA);
            owner.Start();
            ready.Wait();
            try
            {
                test();
            }
            finally
            {
                done.Set();
                // Joining before returning means no earlier owner thread is still pumping when the
                // next clipboard test sets new data.
                owner.Join();
            }
        }

        [Fact]
        public void Clipboard_ImageTextAndLinkAreUploaded_AndTheImageAnnotated()
        {
            var manager = new JSClipboardManager();
            var listener = Listen(JSMessageNames.TryUploadFiles, JSMessageNames.AnnotateImage);
            try
            {
                // An image arrives as a temp PNG (WinForms under Mono carries images only in the "PNG" format).
                var png = new MemoryStream();
                using (var blue = new Bitmap(30, 20))
                {
                    using (var g = Graphics.FromImage(blue)) g.Clear(Color.Blue);
                    blue.Save(png, ImageFormat.Png);
                }
                var image = new DataObject();
                image.SetData("PNG", png);
                string uploaded = null;
                WithClipboard(image, () =>
                {
                    manager.ReceiveMessage(new JSMessage(JSMessageNames.UploadFromClipboard));
                    // The ?. lets messages without a file, or with another extension, fail the
                    // match instead of throwing.
                    var upload = (Dictionary<string, object>)listener.Take(JSMessageNames.TryUploadFiles, m => FileOf(m.Data)?.EndsWith(".png") == true).Data;
                    uploaded = (string)upload["File"];
                    // Delete is true because the image goes to a temp file that exists only for
                    // the upload.
                    Assert.Equal(true, upload["Delete"]);
                    manager.ReceiveMessage(new JSMessage(JSMessageNames.AnnotateFromClipboard));
                    listener.Take(JSMessageNames.AnnotateImage, m => ((string)m.Data).EndsWith(".png"));
                });
                // The file is read back after the clipboard is released. A 30x20 size and a blue
                // centre pixel at (15, 10) show the image came through whole.
                using (var saved = new Bitmap(uploaded))
                {
                    Assert.Equal(new Size(30, 20), saved.Size);
                    Assert.Equal(Color.Blue.ToArgb(), saved.GetPixel(15, 10).ToArgb());
                }

                // Text becomes a note file; a link is uploaded as a link.
                WithClipboard(new DataObject(DataFormats.Text, "Call Anna at 5"), () =>
                {
                    manager.ReceiveMessage(new JSMessage(JSMessageNames.UploadFromClipboard));
                    // Clipboard text is expected as a .txt file holding exactly that text.
                    string note = FileOf(listener.Take(JSMessageNames.TryUploadFiles, m => FileOf(m.Data)?.EndsWith(".txt") == true).Data);
                    Assert.Equal("Call Anna at 5", File.ReadAllText(note));
                });
                WithClipboard(new DataObject(DataFormats.Text, "https://example.com/page"), () =>
                {
                    manager.ReceiveMessage(new JSMessage(JSMessageNames.UploadFromClipboard));
                    // A link upload is matched by its URL entry instead of a file.
                    listener.Take(JSMessageNames.TryUploadFiles, m => m.Data is Dictionary<string, object> u && u.ContainsKey("URL") && (string)u["URL"] == "https://example.com/page");
                });
            }
            finally
            {
                MessageManager.Shared.RemoveMessageListener(listener.ListenTo, listener);
            }
        }

        [Fact]
        public void ScrollCapture_JoinsTwoOverlappingCapturesIntoOne()
        {
            // A 700-row page of distinct rows; the captures show rows 0-399 and 300-699.
            var random = new Random(7);
            using (var page = new Bitmap(200, 700, PixelFormat.Format24bppRgb))
            {
                for (int y = 0; y < page.Height; y++)
                    for (int x = 0; x < page.Width; x += 10)
                    {
                        Color c = Color.FromArgb(random.Next(256), random.Next(256), random.Next(256));
                        for (int i = 0; i < 10; i++) page.SetPixel(x + i, y, c);
                    }
                Bitmap first = page.Clone(new Rectangle(0, 0, 200, 400), page.PixelFormat);
                // The captures overlap by rows 300 to 399, so a correct join is 400 + 400 - 100 =
                // 700 rows high.
                Bitmap second = page.Clone(new Rectangle(0, 300, 200, 400), page.PixelFormat);

                // InitJoin comes before the first CombineImages call, which starts from null and
                // the first capture.
                ScrollCaptureHelper.InitJoin();
                Bitmap joined = ScrollCaptureHelper.CombineImages(null, first);
                joined = ScrollCaptureHelper.CombineImages(joined, second);

                Assert.Equal(new Size(200, 700), joined.Size);
                // Rows 0, 350 and 699 sample the top, the overlap and the bottom. Column 105 lies
                // inside one colour block.
                foreach (int y in new[] { 0, 350, 699 })
                    Assert.Equal(page.GetPixel(105, y).ToArgb(), joined.GetPixel(105, y).ToArgb());
                joined.Dispose();
                first.Dispose();
                second.Dispose();
            }
        }

        [Fact]
        public void CaptureCurrentApp_WithoutPhotoshopOrIllustrator_UploadsNothing()
        {
            var listener = Listen(JSMessageNames.TryUploadFiles);
            try
            {
                // No automation host runs here: the manager reports it and sends no upload.
                new CaptureApplicationManager().ReceiveMessage(new JSMessage(JSMessageNames.CaptureCurrentApp));
                // TryTake waits up to 1000 ms and returns null when nothing arrives.
                Assert.Null(listener.TryTake(JSMessageNames.TryUploadFiles, 1000));
            }
            finally
            {
                MessageManager.Shared.RemoveMessageListener(listener.ListenTo, listener);
            }
        }
    }
}
