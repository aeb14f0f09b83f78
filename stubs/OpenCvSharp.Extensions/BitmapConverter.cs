// Stand-in for OpenCvSharp.Extensions' BitmapConverter: turns a System.Drawing Bitmap into a
// 3-channel BGR Mat and a Mat back into a 24bpp Bitmap, copying the rows through LockBits.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions
{
    /// <summary>
    /// Converts between System.Drawing bitmaps and OpenCV Mats.
    /// </summary>
    public static class BitmapConverter
    {
        /// <summary>
        /// Copies the bitmap into a new CV_8UC3 Mat; 24bpp RGB in GDI+ memory is already B, G, R.
        /// </summary>
        public static unsafe Mat ToMat(this Bitmap src)
        {
            var mat = new Mat(src.Height, src.Width, MatType.CV_8UC3);
            BitmapData data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                CopyRows((byte*)data.Scan0, data.Stride, (byte*)mat.DataPointer, (int)mat.Step(), src.Width * 3, src.Height);
            }
            finally
            {
                src.UnlockBits(data);
            }
            return mat;
        }

        /// <summary>
        /// Copies an 8-bit Mat (grey, BGR or BGRA) into a new 24bpp Bitmap.
        /// </summary>
        public static unsafe Bitmap ToBitmap(this Mat src)
        {
            using (var bgr = new Mat())
            {
                if (src.Channels() == 1)
                    Cv2.CvtColor(src, bgr, ColorConversionCodes.GRAY2BGR);
                else if (src.Channels() == 4)
                    Cv2.CvtColor(src, bgr, ColorConversionCodes.BGRA2BGR);
                else
                    src.CopyTo(bgr);

                var bitmap = new Bitmap(bgr.Width, bgr.Height, PixelFormat.Format24bppRgb);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    CopyRows((byte*)bgr.DataPointer, (int)bgr.Step(), (byte*)data.Scan0, data.Stride, bgr.Width * 3, bgr.Height);
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
                return bitmap;
            }
        }

        private static unsafe void CopyRows(byte* from, int fromStride, byte* to, int toStride, int rowBytes, int rows)
        {
            for (int y = 0; y < rows; y++)
            {
                Buffer.MemoryCopy(from + (long)y * fromStride, to + (long)y * toStride, rowBytes, rowBytes);
            }
        }
    }
}
