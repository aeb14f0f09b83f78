/*
 * Caches images on disk under a file name derived from their URL. Save writes a PNG into the
 * thumbnail folder, GetPath and Get find it again and load it back as a frozen BitmapImage, and
 * RemoveCacheFiles deletes old entries. Failures return false or null.
 */
using System;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Dalriria.Core.Utils;

namespace Dalriria.Core.Helpers
{
	public class JSCache
    {
        public static bool Save(BitmapImage image, string imageUrl)
        {
            var encoder = new PngBitmapEncoder();
            try
            {
                encoder.Frames.Add(BitmapFrame.Create(image));
                string key = FileManager.GetMD5HashFromString(imageUrl);

                // FileMode.Create overwrites an earlier entry for the same URL.
                using (var filestream = new FileStream(Path.Combine(JSPaths.GetThumbFolder(), key), FileMode.Create))
                    encoder.Save(filestream);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public static string GetPath(string imageUrl)
        {
            string key = FileManager.GetMD5HashFromString(imageUrl);

            string path = Path.Combine(JSPaths.GetThumbFolder(), key);

			if (!File.Exists(path))
			{
				return null;
			}
			return path;
		}

		public static BitmapImage Get(string imageUrl)
        {
            string path = GetPath(imageUrl);

            if(path == null)
				return null;
			
			try
			{
				// Disposing bmp closes the file. OnLoad decodes the whole stream at EndInit, so
				// disposing memory afterwards is harmless, and Freeze allows use from other
				// threads.
				using (var bmp = new System.Drawing.Bitmap(path))
				using (MemoryStream memory = new MemoryStream())
				{
					bmp.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
					memory.Position = 0;
					var bitmapImage = new BitmapImage();
					bitmapImage.BeginInit();
					bitmapImage.StreamSource = memory;
					bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
					bitmapImage.EndInit();
					bitmapImage.Freeze();
					return bitmapImage;
				}
			}
			catch (Exception e)
			{
				return null;
			}
		}

		public static void RemoveCacheFiles(int daysOld = -14)
		{
			try
			{
				var directory = new DirectoryInfo(JSPaths.GetThumbFolder());

				foreach (var file in directory.GetFiles("*"))
				{
					// A failure on one file is swallowed so the loop goes on.
					try
					{
						var filepath = file.FullName;
						Console.WriteLine("found cache file : " + filepath);
						// daysOld is added to now, so the default -14 removes files created over
						// 14 days ago.
						if (file.CreationTime < DateTime.Now.AddDays(daysOld))
						{
							File.Delete(file.FullName);
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}
	}
}
