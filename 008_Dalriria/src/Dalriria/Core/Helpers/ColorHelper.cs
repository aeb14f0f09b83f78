/*
 * Picks a background brush for a text brush by converting its WPF colour to System.Drawing form,
 * judging it light by HSL lightness or a yellow test, and then darkening or lightening it through
 * ChangeColorBrightness. Every method taking a Brush expects a SolidColorBrush.
 */
using Color = System.Drawing.Color;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;

namespace Dalriria.Core.Helpers
{
	public class ColorHelper
	{
        public static Brush GetLighterBackground(Brush currentTextColor)
        {
            // For any brush other than a SolidColorBrush, the as-cast gives null and reading Color
            // throws.
            MediaColor mediaColor = (currentTextColor as SolidColorBrush).Color;

            Color currentColor = Color.FromArgb((int)mediaColor.A, (int)mediaColor.R, (int)mediaColor.G, (int)mediaColor.B);

            float currentBrightness = GetColorBrightness(currentTextColor);

            bool isLight = currentBrightness > 0.8 || IsYellowOrVariation(currentColor);

			// Light text gets -0.7, which keeps 30% of each channel (R 200 becomes 60). Other text
			// gets 0.95, which moves each channel 95% toward 255 (R 100 becomes 247).
			return GetLightShadeBrush(currentColor, isLight ? -0.7 : 0.95);
        }

        public static float GetColorBrightness(Brush brush)
        {
            // GetBrightness is HSL lightness, (max + min) / 2 scaled to 0..1, so pure yellow
            // scores only 0.5.
            return MediaBrushtoDrawingColor(brush).GetBrightness();
        }

        public static Color MediaBrushtoDrawingColor(Brush brush)
        {
            MediaColor mediaColor = (brush as SolidColorBrush).Color;

            return Color.FromArgb((int)mediaColor.A, (int)mediaColor.R, (int)mediaColor.G, (int)mediaColor.B);
        }

        public static SolidColorBrush GetLightShadeBrush(Color color, double opacity)
        {
            Color lightColor = ChangeColorBrightness(color, opacity);
            return new SolidColorBrush(MediaColor.FromArgb(lightColor.A, lightColor.R, lightColor.G, lightColor.B));
        }

        /// <summary>
        /// Creates color with corrected brightness.
        /// </summary>
        /// <param name="color">Color to correct.</param>
        /// <param name="correctionFactor">The brightness correction factor. Must be between -1 and 1. 
        /// Negative values produce darker colors.</param>
        /// <returns>
        /// Corrected <see cref="System.Drawing.Color"/> structure.
        /// </returns>
        public static Color ChangeColorBrightness(Color color, double correctionFactor)
        {
            double red = (double)color.R;
            double green = (double)color.G;
            double blue = (double)color.B;

            if (correctionFactor < 0)
            {
                // A negative factor becomes a multiplier: -0.7 gives 0.3, and -1 gives black.
                correctionFactor = 1 + correctionFactor;
                red *= correctionFactor;
                green *= correctionFactor;
                blue *= correctionFactor;
            }
            else
            {
                red = (255 - red) * correctionFactor + red;
                green = (255 - green) * correctionFactor + green;
                blue = (255 - blue) * correctionFactor + blue;
            }

            // The casts truncate, so 247.25 becomes 247. A factor outside -1..1 yields channels
            // outside 0..255, which Color.FromArgb rejects.
            return Color.FromArgb(color.A, (int)red, (int)green, (int)blue);
        }

        public static bool IsYellowOrVariation(Brush colorBrush)
        {
            return IsYellowOrVariation(MediaBrushtoDrawingColor(colorBrush));
        }

        public static bool IsYellowOrVariation(Color color, int tolerance = 75)
        {
            // With the default tolerance the test is R >= 180, G >= 180 and B <= 75, so (255, 215,
            // 0) passes. Alpha is ignored.
            int minRed = 255 - tolerance;
            int minGreen = 255 - tolerance;
            int maxBlue = tolerance;

            int red = color.R;
            int green = color.G;
            int blue = color.B;

            return red >= minRed && green >= minGreen && blue <= maxBlue;
        }
    }
}
