/*
 * Extension helpers for capture code: trim rectangles to even sizes, copy text or images to the
 * Windows clipboard, and wait a bounded time for a named pipe client. The methods share no state.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace Dalriria.Core.Helpers.ScreenCapture.Frames
{
    public static class Extensions
    {
        /// <summary>
        /// Drops one pixel from an odd width or height, e.g. 1921x1081 becomes 1920x1080; the
        /// caller's copy of the rectangle is unchanged.
        /// </summary>
        public static Rectangle Even(this Rectangle Rect)
        {
            if (Rect.Width % 2 == 1) Rect.Width -= 1;
            if (Rect.Height % 2 == 1) Rect.Height -= 1;
            return Rect;
        }

        /// <summary>
        /// Null is ignored; Clipboard calls need an STA thread.
        /// </summary>
        public static void WriteToClipboard(this string S)
        {
            if (S == null) return;
            try { Clipboard.SetText(S); }
            catch (ExternalException) { } // In case something seized the clipboard, just move on...
        }

        /// <summary>
        /// When transparency is kept, this stores a PNG stream with alpha and also a bitmap
        /// flattened onto white for programs that read only bitmaps.
        /// </summary>
        public static void WriteToClipboard(this Image Bmp, bool PreserveTransparency = true)
        {
            if (PreserveTransparency)
            {
                using (var MS = new System.IO.MemoryStream())
                {
                    Bmp.Save(MS, System.Drawing.Imaging.ImageFormat.Png);
                    var Data = new DataObject("PNG", MS);
                    using (var BmpWithBg = new System.Drawing.Bitmap(Bmp.Width, Bmp.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        using (var Gfx = Graphics.FromImage(BmpWithBg))
                        {
                            Gfx.Clear(Color.White);
                            Gfx.DrawImage(Bmp, 0, 0, Bmp.Width, Bmp.Height);
                        }
                        Data.SetData(DataFormats.Bitmap, BmpWithBg);
                        // Clipboard.Clear stops certain apps (like Powerpoint) from freezing after the copy
                        Clipboard.Clear();
                        // Passing true keeps the data on the clipboard after the process exits.
                        Clipboard.SetDataObject(Data, true);
                    }
                }
            }
            else
                Clipboard.SetImage(Bmp);
        }

        /// <summary>
        /// Blocks for up to Timeout milliseconds and returns true only if a client connected in
        /// that time.
        /// </summary>
        public static bool WaitForConnection(this System.IO.Pipes.NamedPipeServerStream ServerStream, int Timeout)
        {
            IAsyncResult Result =
            ServerStream.BeginWaitForConnection((Ar)=>{ }, null);
            bool Got = Result.AsyncWaitHandle.WaitOne(Timeout);
            if (Got)
            {
                ServerStream.EndWaitForConnection(Result); // need this so the pipe can close
                return ServerStream.IsConnected;
            }
            else return false;
        }
    }
}
