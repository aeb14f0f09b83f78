using OpenCvSharp;
using OpenCvSharp.Text;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Bitmap = System.Drawing.Bitmap;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Reads the words of an image with Tesseract (through OpenCV's text module) and finds the
    /// sensitive ones among them (see RedactHelper). The language data comes from the
    /// OCRTessdataFolder setting.
    /// </summary>
    public class OCRHelper : IDisposable
    {
        /// <summary>
        /// Screen text is small for Tesseract; images narrower than this are read at twice the
        /// size.
        /// </summary>
        private const int UpscaleBelowWidth = 2000;

        private Mat _image;
        private Bitmap _bitmap;

        public OCRHelper(string imagePath)
        {
            _image = Cv2.ImRead(imagePath, ImreadModes.Grayscale);
        }

        /// <summary>
        /// The helper owns the bitmap and disposes it with itself.
        /// </summary>
        public OCRHelper(Bitmap bitmap)
        {
            _bitmap = bitmap;
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                _image = Cv2.ImDecode(stream.ToArray(), ImreadModes.Grayscale);
            }
        }

        /// <summary>
        /// The sensitive words of the image with their boxes; an empty list when there is none or
        /// the image cannot be read.
        /// </summary>
        public List<OCRInfo> ExtractData()
        {
            try
            {
                // Tesseract ends the process when its language data is missing, so that is
                // checked first.
                string tessdata = GetTessdataFolder();
                if (_image.Empty() || !File.Exists(Path.Combine(tessdata, "eng.traineddata")))
                {
                    JSLog.Log("OCRHelper: no image or no eng.traineddata in " + tessdata, JSLog.LogType.Info, JSLog.LogLevel.General);
                    return new List<OCRInfo>();
                }

                double scale = _image.Width < UpscaleBelowWidth ? 2 : 1;
                using (var scaled = new Mat())
                using (var ocr = OCRTesseract.Create(tessdata, "eng", null, 3, 3))
                {
                    Cv2.Resize(_image, scaled, new OpenCvSharp.Size(), scale, scale, InterpolationFlags.Cubic);
                    ocr.Run(scaled, out string text, out Rect[] rects, out string[] words, out float[] confidences, ComponentLevels.Word);
                    var boxes = rects.Select(r => new System.Drawing.Rectangle((int)(r.X / scale), (int)(r.Y / scale),
                        (int)Math.Ceiling(r.Width / scale), (int)Math.Ceiling(r.Height / scale))).ToList();
                    return RedactHelper.FindSensitiveInfo(words, boxes);
                }
            }
            catch (Exception ex)
            {
                JSLog.Log("OCRHelper ExtractData: " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
                return new List<OCRInfo>();
            }
        }

        private static string GetTessdataFolder()
        {
            string folder = Settings.Default.OCRTessdataFolder;
            return Path.IsPathRooted(folder) ? folder : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
        }

        public void Dispose()
        {
            _image?.Dispose();
            _image = null;
            _bitmap?.Dispose();
            _bitmap = null;
        }
    }
}
