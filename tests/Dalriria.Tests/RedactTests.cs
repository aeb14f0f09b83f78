/*
 * Checks redaction at two levels. The first test renders text into a PNG, runs OCRHelper over it,
 * and compares the returned boxes with the exact dark-pixel bounds of each value. The second feeds
 * RedactHelper.FindSensitiveInfo a word list with one synthetic box per word. InkBounds finds
 * where a string's ink lands by redrawing it alone at the same spot with the same font, and Covers
 * allows the editor's slack before testing containment. The OCR test writes the shared
 * Settings.Default.OCRTessdataFolder, so the machine running it needs that folder.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>
    /// Redaction's OCR (Tesseract data from Debian's tesseract-ocr-eng) and the rules that tell
    /// sensitive words.
    /// </summary>
    public class RedactTests
    {
        /// <summary>
        /// Language data folder for the OCR engine; the OCR test stores it in the shared settings
        /// before it creates OCRHelper.
        /// </summary>
        private const string Tessdata = "/usr/share/tesseract-ocr/5/tessdata";

        [Fact]
        public void OCRHelper_FindsAnEmailAndAnIPAddress_WithBoxesOverTheirText()
        {
            // This is set before the OCRHelper below is created, and that helper is handed only
            // the image path.
            Settings.Default.OCRTessdataFolder = Tessdata;
            string file = Path.Combine(TestFolders.Make(), "shot.png");
            // Each tuple holds a label, a value and the y both are drawn at. Labels start at x=20
            // and values at x=300, and only the values get expected boxes.
            var lines = new[] { ("Mail to:", "jane.doe@example.com", 40), ("Server at", "192.168.10.25", 120) };
            Rectangle[] ink;
            using (var font = new Font(FontFamily.GenericSansSerif, 28))
            using (var image = new Bitmap(900, 200))
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                foreach (var (label, value, y) in lines)
                {
                    g.DrawString(label, font, Brushes.Black, 20, y);
                    g.DrawString(value, font, Brushes.Black, 300, y);
                }
                image.Save(file, ImageFormat.Png);
                // This runs while the font is still undisposed. Each value is redrawn alone at
                // (300, y), so ink[0] holds the first row's value bounds and ink[1] the second's.
                ink = lines.Select(l => InkBounds(l.Item2, font, 300, l.Item3)).ToArray();
            }

            List<OCRInfo> found;
            using (var ocr = new OCRHelper(file))
                found = ocr.ExtractData();

            // Assert.Single both picks out and demands exactly one result of each type. The count
            // check then rules out anything else, such as a flagged label.
            var email = Assert.Single(found, f => f.Type == InfoType.Email);
            var ip = Assert.Single(found, f => f.Type == InfoType.IPAddress);
            Assert.Equal(2, found.Count);
            // The failure message prints both rectangles, so a near miss shows by how many pixels
            // it missed.
            Assert.True(Covers(email.Coordinates, ink[0]), email.Coordinates + " does not cover " + ink[0]);
            Assert.True(Covers(ip.Coordinates, ink[1]), ip.Coordinates + " does not cover " + ink[1]);
        }

        [Fact]
        public void SensitiveWords_CardGroupsPasswordsAndKeys()
        {
            // Rows come from the line array: row 0 is a label and four card groups, row 1 a second
            // four-group number, row 2 a password label and value, row 3 a token, row 4 a key
            // label and value, and row 5 two ordinary words.
            var words = new[] { "Card", "4111", "1111", "1111", "1111", "Other", "4111", "1111", "1111", "1112",
                "Password:", "hunter2", "token=abc123", "key", "sk_live_abcdEFGH1234", "Passing", "through" };
            var line = new[] { 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 2, 2, 3, 4, 4, 5, 5 };
            // Word i gets a 50x20 box at x = i*60 on y = line[i]*40. Words 1 to 4 therefore span x
            // 60 to 4*60+50 = 290, which is the 230-wide union expected below.
            var boxes = words.Select((w, i) => new Rectangle(i * 60, line[i] * 40, 50, 20)).ToList();

            var found = RedactHelper.FindSensitiveInfo(words, boxes);

            // One box over the four groups; a number failing the Luhn check is no card.
            Assert.Equal(new Rectangle(60, 0, 230, 20), found[0].Coordinates);
            Assert.Equal(InfoType.CreditCard, found[0].Type);
            Assert.Equal(new[] { InfoType.CreditCard, InfoType.Password, InfoType.APIKey, InfoType.APIKey },
                found.Select(f => f.Type).ToArray());
            // The value after a label is marked, not the label; "token=..." marks itself.
            Assert.Equal(boxes[11], found[1].Coordinates);
            Assert.Equal(boxes[12], found[2].Coordinates);
            Assert.Equal(boxes[14], found[3].Coordinates);
            // The first part, 999, is outside 0 to 255, and the test expects this string to get no
            // type at all.
            Assert.Equal(InfoType.None, RedactHelper.GetInfoType("999.1.1.1"));
        }

        /// <summary>
        /// Draws the text alone on a white canvas the size of the screenshot, then scans every
        /// pixel, counting those with red below 128 as ink. It returns their bounding box with
        /// exclusive right and bottom edges.
        /// </summary>
        private static Rectangle InkBounds(string text, Font font, int x, int y)
        {
            using (var image = new Bitmap(900, 200))
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                g.DrawString(text, font, Brushes.Black, x, y);
                int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
                for (int py = 0; py < image.Height; py++)
                    for (int px = 0; px < image.Width; px++)
                        if (image.GetPixel(px, py).R < 128)
                        {
                            left = System.Math.Min(left, px); right = System.Math.Max(right, px);
                            top = System.Math.Min(top, py); bottom = System.Math.Max(bottom, py);
                        }
                // The +1 makes the edges exclusive: a single dark pixel at (5, 5) gives a 1x1
                // rectangle at (5, 5).
                return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            }
        }

        /// <summary>
        /// The box holds the text's ink, give or take the two pixels the editor pads each box by.
        /// </summary>
        private static bool Covers(Rectangle box, Rectangle ink)
        {
            // Inflate grows each side by 2, so width and height grow by 4. Rectangle is a struct
            // passed by value, so the caller's box is unchanged.
            box.Inflate(2, 2);
            return box.Contains(ink);
        }
    }
}
