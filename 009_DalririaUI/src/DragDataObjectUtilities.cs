using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Dalriria.UI
{
    /// <summary>
    /// Builds the data objects of a list item dragged out of the app: the file itself for Explorer,
    /// and for a "thumbnail drop" also the item's thumbnail linked to its share page (HTML) and the
    /// share link, which rich editors and browsers take instead of the file.
    /// </summary>
    public static class DragDataObjectUtilities
    {
        /// <summary>
        /// Extensions (lower case) whose items are also dropped as a linked thumbnail.
        /// </summary>
        public static readonly HashSet<string> ThumbnailDropFileTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "mp4", "mov", "webm", "avi", "wmv", "mkv", "m4v", "gif"
        };

        /// <summary>
        /// Adds the linked thumbnail and the share link to a virtual file's data object.
        /// </summary>
        public static void AddThumbnailFormats(VirtualFileDataObject dataObject, string thumbUrl, string shareUrl, string name)
        {
            foreach (var format in ThumbnailFormats(thumbUrl, shareUrl, name))
            {
                dataObject.SetData(format.Key, format.Value);
            }
        }

        /// <summary>
        /// A data object with only the linked thumbnail and the share link (no file).
        /// </summary>
        public static VirtualFileDataObject CreateThumbnailOnlyDataObject(string thumbUrl, string shareUrl, string name)
        {
            var dataObject = new VirtualFileDataObject(null, null);
            AddThumbnailFormats(dataObject, thumbUrl, shareUrl, name);
            return dataObject;
        }

        /// <summary>
        /// The downloaded file together with the linked thumbnail and the share link.
        /// </summary>
        public static DataObject CreateCombinedDataObject(string file, string thumbUrl, string shareUrl, string name)
        {
            var dataObject = new DataObject(DataFormats.FileDrop, new[] { file });
            foreach (var format in ThumbnailFormats(thumbUrl, shareUrl, name))
            {
                dataObject.SetData(format.Key, new MemoryStream(format.Value));
            }
            return dataObject;
        }

        /// <summary>
        /// A data object holding the file, as Explorer takes it.
        /// </summary>
        public static System.Runtime.InteropServices.ComTypes.IDataObject GetFileDataObject(string file)
        {
            return new DataObject(DataFormats.FileDrop, new[] { file });
        }

        /// <summary>
        /// Sets the image shown under the mouse while dragging (a file path or a pack URI), through the
        /// shell's drag image helper.
        /// </summary>
        public static void AddPreviewImage(System.Runtime.InteropServices.ComTypes.IDataObject dataObject, string image)
        {
            var source = new BitmapImage();
            source.BeginInit();
            source.UriSource = new Uri(image);
            source.DecodePixelWidth = 96;
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.EndInit();

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            var png = new MemoryStream();
            encoder.Save(png);
            using (var bitmap = new System.Drawing.Bitmap(png))
            {
                var dragImage = new ShDragImage
                {
                    Width = bitmap.Width,
                    Height = bitmap.Height,
                    OffsetX = bitmap.Width / 2,
                    OffsetY = bitmap.Height / 2,
                    Bitmap = bitmap.GetHbitmap(System.Drawing.Color.FromArgb(0)),
                    ColorKey = 0
                };
                var helper = (IDragSourceHelper)new DragDropHelper();
                helper.InitializeFromBitmap(ref dragImage, dataObject);
            }
        }

        /// <summary>
        /// "HTML Format" (the thumbnail, or the name without one, linked to the share page),
        /// the share link as a URL and as text.
        /// </summary>
        private static Dictionary<string, byte[]> ThumbnailFormats(string thumbUrl, string shareUrl, string name)
        {
            string label = WebUtility.HtmlEncode(name ?? "");
            string inner = string.IsNullOrEmpty(thumbUrl)
                ? label
                : $"<img src=\"{WebUtility.HtmlEncode(thumbUrl)}\" alt=\"{label}\" title=\"{label}\">";
            return new Dictionary<string, byte[]>
            {
                { DataFormats.Html, HtmlClipboardFormat($"<a href=\"{WebUtility.HtmlEncode(shareUrl)}\">{inner}</a>") },
                { "UniformResourceLocatorW", Encoding.Unicode.GetBytes(shareUrl + "\0") },
                { DataFormats.UnicodeText, Encoding.Unicode.GetBytes(shareUrl + "\0") }
            };
        }

        /// <summary>
        /// Wraps an HTML fragment in the clipboard's HTML format: a header with the byte offsets of
        /// the document and of the fragment, all in UTF-8.
        /// </summary>
        private static byte[] HtmlClipboardFormat(string fragment)
        {
            const string header = "Version:0.9\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n";
            const string before = "<html><body><!--StartFragment-->";
            const string after = "<!--EndFragment--></body></html>";
            int headerLength = string.Format(header, 0, 0, 0, 0).Length;
            int fragmentStart = headerLength + Encoding.UTF8.GetByteCount(before);
            int fragmentEnd = fragmentStart + Encoding.UTF8.GetByteCount(fragment);
            int htmlEnd = fragmentEnd + Encoding.UTF8.GetByteCount(after);
            return Encoding.UTF8.GetBytes(string.Format(header, headerLength, htmlEnd, fragmentStart, fragmentEnd) + before + fragment + after + "\0");
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ShDragImage
        {
            public int Width;
            public int Height;
            public int OffsetX;
            public int OffsetY;
            public IntPtr Bitmap;
            public int ColorKey;
        }

        [ComImport, Guid("DE5BF786-477A-11D2-839D-00C04FD918D0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDragSourceHelper
        {
            void InitializeFromBitmap(ref ShDragImage dragImage, System.Runtime.InteropServices.ComTypes.IDataObject dataObject);

            void InitializeFromWindow(IntPtr window, ref System.Drawing.Point point, System.Runtime.InteropServices.ComTypes.IDataObject dataObject);
        }

        [ComImport, Guid("4657278A-411B-11D2-839A-00C04FD918D0")]
        private class DragDropHelper
        {
        }
    }
}
