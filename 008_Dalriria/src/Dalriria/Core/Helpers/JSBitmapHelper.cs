/*
 * Detects flat-coloured borders on the four sides of a GDI+ bitmap, trims the thicker ones so
 * every side keeps about the same border, and converts between System.Drawing bitmaps and WPF
 * image sources. An instance holds the source bitmap. BalanceBorders calls GetBorderSizes, which
 * scans every row and column with GetBorderSize in four parallel passes and may update
 * BorderColor. AdjustImageSize then crops by the resulting thickness and stores the result in
 * balancedBitmap, so GetBalancedBitmap works only after BalanceBorders has run. The static members
 * resize, crop, grayscale, rewrite DPI, capture the screen, save, make thumbnails and load files,
 * and share no state with instances.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Dalriria.Core.Helpers
{
	public class JSBitmapHelper : IDisposable
    {
		/// <summary>
		/// Frees the GDI handle that GetHbitmap allocates in ConvertBitmapToSource_lib.
		/// </summary>
		[DllImport("gdi32")]
		private static extern int DeleteObject(IntPtr o);

		/// <summary>
		/// Source image for every border scan. It stays null when the path constructor fails to
		/// load the file, or after Dispose.
		/// </summary>
		private Bitmap bitmap { get; set; }
		/// <summary>
		/// Cropped result written by BalanceBorders and copied out by GetBalancedBitmap.
		/// </summary>
		private Bitmap balancedBitmap { get; set; }
		/// <summary>
		/// Only the path constructor sets this. An instance built from a Bitmap returns null from
		/// GetImageSource.
		/// </summary>
		private ImageSource bitmapImageSource;

		/// <summary>
		/// Starts as white and stays so unless GetBorderSizes finds a border colour that meets its
		/// conditions.
		/// </summary>
		public System.Windows.Media.Color BorderColor { get; set; } = System.Windows.Media.Color.FromRgb(255, 255, 255);
		private readonly object lockObject = new object();
		/// <summary>
		/// When true, each scan is capped at the smallest border found so far on that side. Only
		/// the minimum is used, so the cap saves GetPixel calls without changing the result.
		/// </summary>
		private bool ShouldOptimize = true;
		/// <summary>
		/// Loads the file twice: once as a GDI+ bitmap for scanning and once as a frozen WPF image
		/// for display. A load error is only printed, and a null bitmap then makes BalanceBorders
		/// return null.
		/// </summary>
		public JSBitmapHelper(string imagePath)
		{
			try
			{
				bitmap = new Bitmap(imagePath);
				bitmapImageSource = BitmapFromPath(imagePath);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error loading image: " + ex.Message);
			}
		}

		/// <summary>
		/// Keeps the caller's bitmap reference, so Dispose will dispose the caller's object.
		/// </summary>
		public JSBitmapHelper(Bitmap bitmap)
		{
			this.bitmap = bitmap;
		}

		/// <summary>
		/// Returns a new copy, so the caller can dispose it without affecting the instance.
		/// </summary>
		public Bitmap GetBitmap()
        {
			return new Bitmap(bitmap);
        }

		public Bitmap GetBalancedBitmap()
		{
			return new Bitmap(balancedBitmap);
		}


		/// <summary>
		/// Returns the image loaded by the path constructor, not the balanced result.
		/// </summary>
		public ImageSource GetImageSource()
        {
			return bitmapImageSource;
		}

		/// <summary>
		/// Runs the whole pipeline: it measures the border thickness to remove per side, crops,
		/// keeps the crop in balancedBitmap and returns a PNG-backed WPF copy of it.
		/// </summary>
		public BitmapSource BalanceBorders()
		{
			if (bitmap == null) return null;
			System.Windows.Thickness borders = GetBorderSizes();
			balancedBitmap = AdjustImageSize(borders);
			return ConvertBitmapToSource(balancedBitmap);
		}

		int iterations { get; set; } = 0;

		/// <summary>
		/// Increments under lockObject so that concurrent callers do not lose counts.
		/// </summary>
		private void TotalIterations()
        {
			lock(lockObject) { iterations++; }
		}

		/// <summary>
		/// Returns how much to cut from each side. Each side's raw border is the smallest run of
		/// edge-coloured pixels over all its rows or columns, minus 5. The smallest of the four
		/// sides is then subtracted from each side. Example: a 100x80 image with 20 px of white on
		/// the left and 10 px on the other sides gives raw values 15, 5, 5, 5 and a minimum of 5.
		/// The result is Thickness(10,0,0,0), which leaves a 10 px border on both the left and the
		/// right.
		/// </summary>
		public System.Windows.Thickness GetBorderSizes()
		{
			if (bitmap == null) return new System.Windows.Thickness(0);
			int[] leftBorder = new int[bitmap.Height];
			int[] topBorder = new int[bitmap.Width];
			int[] rightBorder = new int[bitmap.Height];
			int[] bottomBorder = new int[bitmap.Width];
			// Each parallel pass gets its own copy because a GDI+ Bitmap cannot be read by
			// GetPixel from several threads at once.
			Bitmap leftBitmap = new Bitmap(bitmap);
			Bitmap topBitmap = new Bitmap(bitmap);
			Bitmap rightBitmap = new Bitmap(bitmap);
			Bitmap bottomBitmap = new Bitmap(bitmap);

			// Keeps a few border pixels from being counted. A side with no border can go to -5
			// here.
			int AllowedMargin = 5;
			int left = 0, top = 0, right = 0, bottom = 0;
			// The lambdas overwrite these on every row or column, so after the scans each one
			// holds the start pixel of the last row or column scanned on its side.
			var leftColor = System.Drawing.Color.White;
			var topColor = System.Drawing.Color.White;
			var rightColor = System.Drawing.Color.White;
			var bottomColor = System.Drawing.Color.White;

			var leftBorderColor = new System.Drawing.Color[bitmap.Height];
			var topBorderColor = new System.Drawing.Color[bitmap.Width];
			var rightBorderColor = new System.Drawing.Color[bitmap.Height];
			var bottomBorderColor = new System.Drawing.Color[bitmap.Width];

			// The four passes each write only their own arrays and variables. Parallel.Invoke
			// returns after all of them finish, so the reads below see complete data.
			Parallel.Invoke(
				() => {
					// The first row may match across the full width. Example with optimization on:
					// row 0 finds 30, so last becomes 30; row 1 finds 12, so last becomes 12; row
					// 2 then stops at 12 even if its run is longer.
					int last = leftBitmap.Width;
					for (int y = 0; y < leftBitmap.Height; y++)
					{
						leftBorder[y] = GetBorderSize(leftBitmap, 0, y, 1, 0, last, out leftColor);
						if (ShouldOptimize && leftBorder[y] < last)
							last = leftBorder[y];
						leftBorderColor[y] = leftColor;
					}
					left = GetMin(leftBorder) - AllowedMargin;
				},
				() => {
					int last = topBitmap.Height;
					for (int x = 0; x < topBitmap.Width; x++)
					{
						topBorder[x] = GetBorderSize(topBitmap, x, 0, 0, 1, last, out topColor);
						if (ShouldOptimize && topBorder[x] < last)
							last = topBorder[x];
						topBorderColor[x] = topColor;
					}
					top = GetMin(topBorder) - AllowedMargin;
				},
				() => {
					int last = rightBitmap.Width;
					for (int y = 0; y < rightBitmap.Height; y++)
					{
						// The right pass starts at the last column and steps left, so its count is
						// measured inward from the right edge.
						rightBorder[y] = GetBorderSize(rightBitmap, rightBitmap.Width - 1, y, -1, 0, last, out rightColor);
						if (ShouldOptimize && rightBorder[y] < last)
							last = rightBorder[y];
						rightBorderColor[y] = rightColor;
					}
					right = GetMin(rightBorder) - AllowedMargin;
				},
				() => {
					int last = bottomBitmap.Height;
					for (int x = 0; x < bottomBitmap.Width; x++)
					{
						bottomBorder[x] = GetBorderSize(bottomBitmap, x, bottomBitmap.Height - 1, 0, -1, last, out bottomColor);
						if (ShouldOptimize && bottomBorder[x] < last)
							last = bottomBorder[x];
						
						bottomBorderColor[x] = bottomColor;
					}
					bottom = GetMin(bottomBorder) - AllowedMargin;
				}
			);

			
			topBitmap.Dispose();
			bottomBitmap.Dispose();
			leftBitmap.Dispose();
			rightBitmap.Dispose();
			// Vote for the border colour. Each of the four corner pixels adds one count, and so
			// does the start pixel of every scanned row and column. The corners are therefore
			// counted more than once.
			var colorCounts = new Dictionary<System.Drawing.Color, int>();

			var leftTopColor = bitmap.GetPixel(0, 0);
			if (colorCounts.ContainsKey(leftTopColor))
				colorCounts[leftTopColor]++;
			else
				colorCounts.Add(leftTopColor, 1);

			var rightTopColor = bitmap.GetPixel(bitmap.Width - 1, 0);
			if (colorCounts.ContainsKey(rightTopColor))
				colorCounts[rightTopColor]++;
			else
				colorCounts.Add(rightTopColor, 1);

			var rightBottomColor = bitmap.GetPixel(bitmap.Width - 1, bitmap.Height - 1);
			if (colorCounts.ContainsKey(rightBottomColor))
				colorCounts[rightBottomColor]++;
			else
				colorCounts.Add(rightBottomColor, 1);

			var leftBottomColor = bitmap.GetPixel(0, bitmap.Height - 1);
			if (colorCounts.ContainsKey(leftBottomColor))
				colorCounts[leftBottomColor]++;
			else
				colorCounts.Add(leftBottomColor, 1);

			for (int y = 0; y < bitmap.Height; y++)
			{
				if (colorCounts.ContainsKey(leftBorderColor[y]))
					colorCounts[leftBorderColor[y]]++;
				else
					colorCounts.Add(leftBorderColor[y], 1);
			}

			for (int x = 0; x < bitmap.Width; x++)
			{
				if (colorCounts.ContainsKey(topBorderColor[x]))
					colorCounts[topBorderColor[x]]++;
				else
					colorCounts.Add(topBorderColor[x], 1);
			}

			for (int y = 0; y < bitmap.Height; y++)
			{
				if (colorCounts.ContainsKey(rightBorderColor[y]))
					colorCounts[rightBorderColor[y]]++;
				else
					colorCounts.Add(rightBorderColor[y], 1);
			}

			for (int x = 0; x < bitmap.Width; x++)
			{
				if (colorCounts.ContainsKey(bottomBorderColor[x]))
					colorCounts[bottomBorderColor[x]]++;
				else
					colorCounts.Add(bottomBorderColor[x], 1);
			}

			// The highest count wins. On a tie the top-left pixel's colour is preferred. First
			// never fails because the corners are always added.
			var mostCommonColor = colorCounts
				.OrderByDescending(kv => kv.Value)
				.ThenBy(kv => kv.Key == leftTopColor ? 0 : 1) // prioritize higher count, then left top corner color
				.First().Key;

			// From the scan order, these four values are the pixels at the bottom-left, top-right
			// and bottom-right corners (the bottom-right pixel counts twice), so this tests
			// whether those corners share one colour.
			if (leftColor == topColor && topColor == rightColor && rightColor == bottomColor)
            {
				BorderColor = System.Windows.Media.Color.FromArgb(leftColor.A, leftColor.R, leftColor.G, leftColor.B);
			}
			else
			{
				// The voted colour replaces BorderColor only if some side still exceeds 2 after
				// the margin is subtracted, that is, a raw border above 7 px. Otherwise
				// BorderColor keeps its previous value.
				var additionalMargin = 2;
				if (left > additionalMargin || top > additionalMargin || right > additionalMargin || bottom > additionalMargin)
                {
					BorderColor = System.Windows.Media.Color.FromArgb(mostCommonColor.A, mostCommonColor.R, mostCommonColor.G, mostCommonColor.B);
				}
			}

			// Trims each side down toward the thinnest one. Example: left is 15 and the others are
			// -5, so the minimum is -5. Left becomes 15 - (-5) = 20 and the others become 0, so
			// the 20 px left border is removed completely to match the borderless sides.
			int lessestBorderSize = GetMin(new int[] { left, top, right, bottom });
			if (left > lessestBorderSize)
				left -= lessestBorderSize;
			else
				left = 0;

			if (top > lessestBorderSize)
				top -= lessestBorderSize;
			else
				top = 0;

			if (right > lessestBorderSize)
				right -= lessestBorderSize;
			else
				right = 0;

			if (bottom > lessestBorderSize)
				bottom -= lessestBorderSize;
			else
				bottom = 0;

			return new System.Windows.Thickness(left < 0 ? 0 : left, top < 0 ? 0 : top, right < 0 ? 0 : right, bottom < 0 ? 0 : bottom); 
		}

		/// <summary>
		/// Counts how many pixels in a row, starting at (startX, startY) and moving by (stepX,
		/// stepY), match the start pixel. It stops at lastMaxBorder or at the image edge. The start
		/// pixel always matches itself, so the result is at least 1 whenever lastMaxBorder is
		/// positive. A fully uniform row returns the whole length, capped by lastMaxBorder.
		/// </summary>
		private int GetBorderSize(Bitmap bitmap, int startX, int startY, int stepX, int stepY, int lastMaxBorder, out System.Drawing.Color baseColor)
		{
			int width = bitmap.Width;
			int height = bitmap.Height;
			baseColor = bitmap.GetPixel(startX, startY);
			int borderSize = 0;

			while (borderSize < lastMaxBorder &&
				startX >= 0 && startX < width &&
				startY >= 0 && startY < height &&
				bitmap.GetPixel(startX, startY) == baseColor)
			{
				borderSize++;
				startX += stepX;
				startY += stepY;
			}

			return borderSize;
		}


		/// <summary>
		/// Copies the rectangle that starts at (Left, Top) into a new bitmap of the reduced size.
		/// Example: 100x80 with Thickness(10,0,0,0) copies source (10,0,90,80). Negative sizes fall
		/// back to an uncropped copy.
		/// </summary>
		private Bitmap AdjustImageSize(System.Windows.Thickness borderSizes)
		{
			int width = bitmap.Width;
			int height = bitmap.Height;

			int newWidth = width - (int)borderSizes.Left - (int)borderSizes.Right;
			int newHeight = height - (int)borderSizes.Top - (int)borderSizes.Bottom;

			if (newWidth < 0 || newHeight < 0)
			{
				newWidth = width;
				newHeight = height;
				borderSizes.Bottom = borderSizes.Right = borderSizes.Left = borderSizes.Top = 0;
			}

			Bitmap newImage = new Bitmap(newWidth, newHeight);
			using (Graphics graphics = Graphics.FromImage(newImage))
			{
				graphics.DrawImage(bitmap, new Rectangle(0, 0, newWidth, newHeight),
					new Rectangle((int)borderSizes.Left, (int)borderSizes.Top, newWidth, newHeight), GraphicsUnit.Pixel);
			}
			return newImage;
		}

		/// <summary>
		/// An empty array yields int.MaxValue.
		/// </summary>
		private int GetMin(int[] values)
		{
			int min = int.MaxValue;
			foreach (int value in values)
				min = Math.Min(min, value);
			return min;
		}

		/// <summary>
		/// Releases only the source bitmap. The balanced bitmap and the image source are not
		/// touched.
		/// </summary>
		public void Dispose()
		{
			if (bitmap != null)
			{
				bitmap.Dispose();
				bitmap = null;
			}
		}

		/// <summary>
		/// Counts every pixel with GetPixel, so the cost grows with width times height.
		/// FirstOrDefault gives the default Color only if nothing was counted.
		/// </summary>
		public static System.Drawing.Color GetDominantColor(System.Drawing.Bitmap bitmap)
		{
			var colorCounts = new Dictionary<System.Drawing.Color, int>();

			for (int x = 0; x < bitmap.Width; x++)
			{
				for (int y = 0; y < bitmap.Height; y++)
				{
					var pixelColor = bitmap.GetPixel(x, y);
					if (colorCounts.ContainsKey(pixelColor))
						colorCounts[pixelColor]++;
					else
						colorCounts[pixelColor] = 1;
				}
			}

			return colorCounts.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
		}

		/// <summary>
		/// Redraws into a new bitmap of the same format. Graphics.FromImage rejects indexed pixel
		/// formats, so the source must use a non-indexed format.
		/// </summary>
		public static Bitmap CloneBitmap(Bitmap original)
		{
			if (original == null)
				throw new ArgumentNullException(nameof(original));
			var clonedBitmap = new Bitmap(original.Width, original.Height, original.PixelFormat);
			using (var graphics = Graphics.FromImage(clonedBitmap))
			{
				graphics.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height));
			}
			return clonedBitmap;
		}

		/// <summary>
		/// Converts to a fresh GDI+ bitmap, passes it to JSBitmapEffects and returns that same
		/// bitmap object.
		/// </summary>
		public static Bitmap Pixelate(BitmapSource bitmapSource)
        {
			var bitmap = ConvertSourceToBitmap(bitmapSource);
			JSBitmapEffects bitmapEffects = new JSBitmapEffects(bitmap);
			bitmapEffects.Pixelate(15, pixelateHorizontally: false);
			return bitmap;
		}

		public static Bitmap GaussianBlur(BitmapSource bitmapSource)
        {
			var bitmap = ConvertSourceToBitmap(bitmapSource);
			new JSBitmapEffects(bitmap).GaussianBlur(10);
			return bitmap;
		}

		/// <summary>
		/// Goes through an HBITMAP. The finally block deletes the handle even when creating the
		/// source throws.
		/// </summary>
		public static BitmapSource ConvertBitmapToSource_lib(System.Drawing.Bitmap source)
		{
			IntPtr hBitmap = source.GetHbitmap(); // obtain the Hbitmap
			BitmapSource bitmapSource = null;
			try
			{
				bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			}
			finally
			{
				DeleteObject(hBitmap);
			}
			return bitmapSource;
		}

		/// <summary>
		/// Round-trips through PNG in memory. CacheOption OnLoad decodes during EndInit, so the
		/// stream can be disposed when the using block ends.
		/// </summary>
		public static BitmapSource ConvertBitmapToSource(Bitmap bitmap)
		{
			using (MemoryStream memory = new MemoryStream())
			{
				bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
				memory.Position = 0;
				var bitmapImage = new BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				bitmapImage.StreamSource = memory;
				bitmapImage.EndInit();
				return bitmapImage;
			}
		}

		/// <summary>
		/// Frozen, so WPF can use the image from any thread.
		/// </summary>
		public static BitmapImage ConvertBitmapToBitmapImage(Bitmap bitmap)
		{
			using (MemoryStream memory = new MemoryStream())
			{
				bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
				memory.Position = 0;
				BitmapImage bitmapImage = new BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.StreamSource = memory;
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				bitmapImage.EndInit();
				bitmapImage.Freeze(); // Freeze the bitmap for better performance
				return bitmapImage;
			}
		}

		/// <summary>
		/// Fits inside maxWidth x maxHeight while keeping the aspect ratio. Example: 200x400 into
		/// 300x300 gives a ratio of 0.5 and a height of 600. That exceeds 300, so the size becomes
		/// 150x300.
		/// </summary>
		public static BitmapImage ConvertBitmapToResizedBitmapImage(Bitmap bitmap, int maxWidth, int maxHeight)
		{
			// Calculate the aspect ratio
			double aspectRatio = (double)bitmap.Width / bitmap.Height;

			// Determine new dimensions
			int width = maxWidth;
			int height = (int)(maxWidth / aspectRatio);

			if (height > maxHeight)
			{
				height = maxHeight;
				width = (int)(maxHeight * aspectRatio);
			}

			// Resize the bitmap
			Bitmap resizedBitmap = new Bitmap(bitmap, new System.Drawing.Size(width, height));

			// Convert to BitmapImage
			BitmapImage bitmapImage = new BitmapImage();
			using (MemoryStream memory = new MemoryStream())
			{
				resizedBitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
				memory.Position = 0;
				bitmapImage.BeginInit();
				bitmapImage.StreamSource = memory;
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				bitmapImage.EndInit();
			}

			return bitmapImage;
		}

		/// <summary>
		/// The width is always maxWidth. Only the bottom cropAtHeight rows are kept. Example:
		/// 400x300 scaled to width 200 gives a height of 150; with cropAtHeight 100 the crop is
		/// (0,50,200,100). If the scaled height is at most cropAtHeight, nothing is cut.
		/// </summary>
		public static BitmapImage ConvertBitmapToCroppedBitmapImage(Bitmap bitmap, int maxWidth, int cropAtHeight)
		{
			// Ensure maintain aspect ratio
			double aspectRatio = (double)bitmap.Width / bitmap.Height;
			int height = (int)(maxWidth / aspectRatio);

			// Resize the bitmap
			Bitmap resizedBitmap = new Bitmap(bitmap, new System.Drawing.Size(maxWidth, height));

			// Calculate the rectangle to crop at maxHeight
			int yOffset = Math.Max(0, height - cropAtHeight); // Start cropping from the bottom
			System.Drawing.Rectangle cropRect = new System.Drawing.Rectangle(0, yOffset, maxWidth, height - yOffset);

			// Crop the resized bitmap
			Bitmap croppedBitmap = resizedBitmap.Clone(cropRect, resizedBitmap.PixelFormat);

			// Convert to BitmapImage
			BitmapImage bitmapImage = new BitmapImage();
			using (MemoryStream memory = new MemoryStream())
			{
				croppedBitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
				memory.Position = 0;
				bitmapImage.BeginInit();
				bitmapImage.StreamSource = memory;
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				bitmapImage.EndInit();
			}

			return bitmapImage;
		}

		/// <summary>
		/// The decoded bitmap is copied because GDI+ needs its source stream open for the bitmap's
		/// lifetime. The copy stays valid after the stream is disposed.
		/// </summary>
		public static Bitmap ConvertSourceToBitmap(BitmapSource bitmapsource)
		{
			Bitmap bitmap;
			using (MemoryStream outStream = new MemoryStream())
			{
				BmpBitmapEncoder enc = new BmpBitmapEncoder();
				enc.Frames.Add(BitmapFrame.Create(bitmapsource));
				enc.Save(outStream);
				using (var decoded = new System.Drawing.Bitmap(outStream))
					bitmap = new System.Drawing.Bitmap(decoded);
			}
			return bitmap;
		}

		/// <summary>
		/// Loads fully at EndInit but is not frozen.
		/// </summary>
		public static ImageSource BitmapFromUri(Uri source)
		{
			var bitmap = new BitmapImage();
			bitmap.BeginInit();
			bitmap.UriSource = source;
			bitmap.CacheOption = BitmapCacheOption.OnLoad;
			bitmap.EndInit();

			return bitmap;
		}

		/// <summary>
		/// With OnLoad caching, the file is read during EndInit, so the stream can close right
		/// after. Any failure returns null instead of throwing.
		/// </summary>
		public static ImageSource BitmapFromPath(string path)
		{
			try
			{
				BitmapImage bitmapImage = new BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					bitmapImage.StreamSource = fileStream;
					bitmapImage.EndInit();
				}
				bitmapImage.Freeze();
				return bitmapImage;
			}
			catch { }
			return null;
		}

		

		/// <summary>
		/// Each output channel is 0.3R + 0.59G + 0.11B, and alpha passes through. Example: pure red
		/// (255,0,0) becomes about (76,76,76).
		/// </summary>
		public static Bitmap MakeGrayscale(Bitmap original)
		{
			//create a blank bitmap the same size as original
			Bitmap newBitmap = new Bitmap(original.Width, original.Height);
			using (Graphics g = Graphics.FromImage(newBitmap))
			{
				ColorMatrix colorMatrix = new ColorMatrix(new float[][]
				{
				new float[] { .3f, .3f, .3f, 0, 0 },
				new float[] { .59f, .59f, .59f, 0, 0 },
				new float[] { .11f, .11f, .11f, 0, 0 },
				new float[] { 0, 0, 0, 1, 0 },
				new float[] { 0, 0, 0, 0, 1 }
				});

				using (ImageAttributes attributes = new ImageAttributes())
				{
					attributes.SetColorMatrix(colorMatrix);
					g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height),
								0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);
				}
			}
			return newBitmap;
		}

		/// <summary>
		/// Rewrites the image as PNG when its rounded resolution differs from dpi scaled by Dpi.X,
		/// or when either side exceeds 1920 px. It returns true when nothing needed doing, and
		/// false on a missing file or any exception.
		/// </summary>
		public static bool ConvertImageToDPI(string srcImage, string targetImage, double dpi)
		{
			try
			{
				dpi = dpi * Dpi.X;
				if (!File.Exists(srcImage))
				{
					return false;
				}
				int fHRes, fVRes;
				bool largeImage;

				using (var img = System.Drawing.Image.FromFile(srcImage))
				{
					fHRes = (int)Math.Round(img.HorizontalResolution);
					fVRes = (int)Math.Round(img.VerticalResolution);
					largeImage = img.Width > 1920 || img.Height > 1920;
				}

				if (fHRes != dpi || fVRes != dpi || largeImage) // Forcefully Override Images of Large Size, due to Large File size 
				{
					string fTmpFile = srcImage;

					// Image.FromFile keeps its file locked, so overwriting in place first copies
					// the source to a temporary file and reads from that copy.
					if (srcImage.Equals(targetImage))
					{
						fTmpFile = srcImage + "-tmp";
						File.Copy(srcImage, fTmpFile, true);
						File.Delete(targetImage);
					}

					using (Bitmap img = (Bitmap)System.Drawing.Image.FromFile(fTmpFile))
					{
						using (var bmp = new Bitmap(img))
						{
							bmp.SetResolution((int)dpi, (int)dpi);
							bmp.Save(targetImage, ImageFormat.Png);
						}
					}

					if (!srcImage.Equals(fTmpFile))
					{
						File.Delete(fTmpFile);
					}
				}
				return true;
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Decodes the whole file through GDI+. Any failure means false.
		/// </summary>
		public static bool IsImageFile(string filePath)
		{
			try
			{
				using (var img = System.Drawing.Image.FromFile(filePath))
				{
					// If it successfully loads the image, it's an image file
					return true;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Returns 0x0 when the file cannot be loaded.
		/// </summary>
		public static System.Drawing.Size GetImageDimensions(string filePath)
		{
			try
			{
				using (var img = System.Drawing.Image.FromFile(filePath))
				{
					return new System.Drawing.Size(img.Width, img.Height);
				}
			}
			catch (Exception)
			{
				return new System.Drawing.Size(0, 0);
			}
		}

		/// <summary>
		/// The virtual screen covers all monitors. Its Left and Top can be negative when a monitor
		/// sits left of or above the primary.
		/// </summary>
		public static bool SaveScreenshot(string savePath)
		{
			var screenLeft = SystemInformation.VirtualScreen.Left;
			var screenTop = SystemInformation.VirtualScreen.Top;
			var screenWidth = SystemInformation.VirtualScreen.Width;
			var screenHeight = SystemInformation.VirtualScreen.Height;
			return SaveScreenRect(savePath, new System.Windows.Rect(screenLeft, screenTop, screenWidth, screenHeight));
		}

		/// <summary>
		/// The rectangle is truncated to whole pixels. A .jpg or .jpeg extension, in any case,
		/// saves as JPEG at quality 95, and every other extension saves as PNG. Failures are logged
		/// and return false.
		/// </summary>
		public static bool SaveScreenRect(string savePath, Rect rect)
		{
			try
			{
				using (Bitmap bmp = new Bitmap((int)rect.Width, (int)rect.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
				{
					using (Graphics g = Graphics.FromImage(bmp))
					{
						g.CopyFromScreen(new System.Drawing.Point((int)rect.Left, (int)rect.Top), System.Drawing.Point.Empty, bmp.Size, CopyPixelOperation.SourceCopy);
						g.Flush();
					}

					string extension = Path.GetExtension(savePath)?.ToLower();
					if (extension == ".jpg" || extension == ".jpeg")
					{
						using (var encoderParams = new EncoderParameters(1))
						{
							encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);
							var jpegCodec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
							bmp.Save(savePath, jpegCodec, encoderParams);
						}
					}
					else
					{
						bmp.Save(savePath, ImageFormat.Png);
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				JSLog.Log("Saving Image Failed. " + ex.ToString(), JSLog.LogType.Info, JSLog.LogLevel.General);
				Console.WriteLine("Error saving screen rect: " + ex.Message);
				Console.WriteLine($"Full Exception: {ex}");
				return false;
			}
		}

		/// <summary>
		/// The caller owns the returned bitmap and must dispose it. Null means the capture failed.
		/// </summary>
		public static Bitmap GetScreenRect(Rect rect)
		{
			try
			{
				Bitmap bmp = new Bitmap((int)rect.Width, (int)rect.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
				using (Graphics g = Graphics.FromImage(bmp))
				{
					g.CopyFromScreen(new System.Drawing.Point((int)rect.Left, (int)rect.Top), System.Drawing.Point.Empty, bmp.Size, CopyPixelOperation.SourceCopy);
				}
				return bmp;
			}
			catch (Exception ex)
			{
				Console.WriteLine("GetScreenRect Exception: " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// FileMode.Create overwrites an existing file. The output is PNG whatever the extension.
		/// </summary>
		public static bool SaveBitmap(string savePath, Bitmap bitmap)
		{
			try
			{
				using (FileStream saveStream = new FileStream(savePath, FileMode.Create))
				{
					bitmap.Save(saveStream, ImageFormat.Png);
				}
			}
			catch (Exception ex)
			{
				return false;
			}
			return true;
		}


		/// <summary>
		/// Same as above, using the WPF PNG encoder.
		/// </summary>
		public static bool SaveBitmap(string savePath, BitmapSource bitmap)
		{
			try
			{
				PngBitmapEncoder encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(bitmap));
				using (FileStream saveStream = new FileStream(savePath, FileMode.Create))
				{
					encoder.Save(saveStream);
				}
			}
			catch (Exception ex)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Fills the whole box, then centres and crops. Example: 400x200 into 100x100 gives a ratio
		/// of 2 and a first height of 50. That is below 100, so the image is drawn at 200x100 with
		/// xOffset -50, cutting 50 px from each side. The output is always PNG.
		/// </summary>
		public static bool CreateThumbnail(string sourceImagePath, string destinationImagePath, int width, int height)
		{
			try
			{
				using (var sourceImage = System.Drawing.Image.FromFile(sourceImagePath))
				{
					// Calculate aspect ratio
					int originalWidth = sourceImage.Width;
					int originalHeight = sourceImage.Height;
					float aspectRatio = (float)originalWidth / originalHeight;

					// Determine new dimensions while maintaining aspect ratio and filling the box
					int newWidth = width;
					int newHeight = (int)(width / aspectRatio);

					if (newHeight < height)
					{
						newHeight = height;
						newWidth = (int)(height * aspectRatio);
					}

					// Calculate top-left corner to center the cropped image
					int xOffset = (width - newWidth) / 2;
					int yOffset = (height - newHeight) / 2;

					using (var newBitmap = new Bitmap(width, height))
					{

						using (var graphics = Graphics.FromImage(newBitmap))
						{
							// Use high-quality rendering
							graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
							graphics.SmoothingMode = SmoothingMode.HighQuality;
							graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

							// Draw the image to fit inside the thumbnail box and crop
							graphics.DrawImage(sourceImage, xOffset, yOffset, newWidth, newHeight);

							newBitmap.Save(destinationImagePath, ImageFormat.Png);
						}
					}

				}
				return true;
			}
			catch (Exception ex)
			{
				JSLog.Log("Unable to create thumbnail for " + sourceImagePath + ". " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
				return false;
			}
		}

		
		/// <summary>
		/// new Uri needs an absolute path, and a relative one ends in the catch block and returns
		/// null. Unlike BitmapFromPath, no cache option is set and the image is not frozen.
		/// </summary>
		public static BitmapSource LoadImageFromFile(string filePath)
		{
			try
			{
				BitmapImage image = new BitmapImage();
				image.BeginInit();
				image.UriSource = new Uri(filePath);
				image.EndInit();
				return image;
			}
			catch (Exception ex)
			{
				JSLog.Log("Unable to load image from file. " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.General);
				return null;
			}
		}
	}
}
