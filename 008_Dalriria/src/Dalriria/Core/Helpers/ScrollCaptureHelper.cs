/*
 * Reads and moves a window's scroll bars through user32, and stitches successive screenshots of a
 * scrolling view into one tall bitmap. CombineImages finds where a new frame overlaps the bottom
 * of the image built so far and appends only the rows below that overlap. DetectStickyFooter
 * compares two frames to count identical bottom rows, and that height can be passed to
 * CombineImages as stickyFooter so the footer is kept once, at the very bottom. CombineImages
 * remembers its best overlap in static fields, which InitJoin resets before a new capture
 * sequence.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace Dalriria.Core.Helpers
{
    public class ScrollCaptureHelper
    {
        #region Win32 Methods

        [DllImport("user32.dll")]
        static extern int GetScrollPos(IntPtr hWnd, int nBar);

        [DllImport("user32.dll")]
        static extern int SetScrollPos(IntPtr hWnd, int nBar, int nPos, bool bRedraw);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool GetScrollInfo(IntPtr hwnd, int fnBar, ref SCROLLINFO lpsi);

        /// <summary>
        /// Field order matches the Win32 SCROLLINFO layout, because the struct is passed by
        /// reference to GetScrollInfo.
        /// </summary>
        struct SCROLLINFO
        {
            public uint cbSize;
            public uint fMask;
            public int nMin;
            public int nMax;
            public uint nPage;
            public int nPos;
            public int nTrackPos;
        };
        #endregion
        //scroll info param       
        private const int SB_HORZ = 0x0;
        private const int SB_VERT = 0x1;

        //Windows Message
        private const int WM_HSCROLL = 0x114;
        private const int WM_VSCROLL = 0x115;

        //scroll info fMask
        private const uint SIF_PAGE = 0x2;
        private const uint SIF_POS = 0x4;
        private const uint SIF_RANGE = 0x1;

        /// <summary>
        /// Scroll codes sent as wParam of WM_VSCROLL by SetVerticalScrollPosition.
        /// </summary>
        public const int SB_LINEDOWN = 1;
        public const int SB_LINEUP = 0;

        private const int SB_BOTTOM = 7;

        #region Helper Methods

        /// <summary>
        /// Requests only the position (SIF_POS). cbSize must hold the struct size for the call to
        /// succeed, and a failed call yields -1.
        /// </summary>
        private static int GetScrollPosition(IntPtr hWnd, int fnBar)
        {
            SCROLLINFO scrollInfo = new SCROLLINFO();
            scrollInfo.cbSize = (uint)Marshal.SizeOf(scrollInfo);
            scrollInfo.fMask = SIF_POS;

            if (GetScrollInfo(hWnd, fnBar, ref scrollInfo))
            {
                return scrollInfo.nPos;
            }
            else
            {
                return -1;
            }
        }

        public static int GetHorizontalScrollPosition(IntPtr hWnd)
        {
            return GetScrollPosition(hWnd, SB_HORZ);
        }

        public static int GetVerticalScrollPosition(IntPtr hWnd)
        {
            return GetScrollPosition(hWnd, SB_VERT);
        }

        /// <summary>
        /// Moves the thumb with SetScrollPos, then sends WM_HSCROLL with zero wParam and lParam so
        /// the window receives a scroll message.
        /// </summary>
        public static void SetHorizontalScrollPosition(IntPtr hWnd, int position)
        {
            SetScrollPos(hWnd, SB_HORZ, position, true);
            SendMessage(hWnd, WM_HSCROLL, IntPtr.Zero, IntPtr.Zero);
        }

        public static void SetVerticalScrollBarPosition(IntPtr hWnd, int position)
        {
            SetScrollPos(hWnd, SB_VERT, position, true);
            SendMessage(hWnd, WM_VSCROLL, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Moves by sending one line-scroll message per unit of difference rather than setting the
        /// position directly. From 10 to 13 sends three SB_LINEDOWN messages, and from 10 to 7
        /// sends three SB_LINEUP messages. If the read fails, the start is taken as -1.
        /// </summary>
        public static void SetVerticalScrollPosition(IntPtr hWnd, int position)
        {
            int pos = GetVerticalScrollPosition(hWnd);
            int step = position - pos;
            int down = step > 0 ? SB_LINEDOWN : SB_LINEUP;
            for (int i = 0; i < Math.Abs(step); i++)
                SendMessage(hWnd, WM_VSCROLL, (IntPtr)down, IntPtr.Zero);
        }

        /// <summary>
        /// Longest overlap seen across calls, reused when a later frame finds no overlap.
        /// </summary>
        static int bestMatchCount = 0;
        static int bestMatchIndex = 0;

        public static void InitJoin()
        {
            bestMatchCount = 0;
            bestMatchIndex = 0;
        }

        /// <summary>
        /// Returns a clone of the other bitmap when one argument is null.
        /// </summary>
        public static Bitmap CombineImages(Bitmap result, Bitmap currentImage, int stickyFooter = 0)
        {
            if (result == null) return (Bitmap)currentImage.Clone();
            if (currentImage == null) return (Bitmap)result.Clone();

            int matchCount = 0;
            int matchIndex = 0;

            // Once a candidate run reaches half the frame height, both loops stop searching.
            int minMatchCount = currentImage.Height / 2;

            // Left and right margins are skipped when comparing rows. Width 800 gives 80. Width
            // 120 gives 50, but since 120 < 150 the margin becomes 0.
            int samplingDist = Math.Max(50, currentImage.Width / 10);
            if (currentImage.Width < samplingDist * 3)
            {
                samplingDist = 0;
            }

            int stickyFooterHeight = stickyFooter;

            // Only Bottom and Width are used: Bottom is result's last row above its footer, and
            // Width is the sampled row width.
            Rectangle subRect = new Rectangle(
                samplingDist,
                result.Height - stickyFooterHeight - currentImage.Height,
                currentImage.Width - (samplingDist * 2),
                currentImage.Height);

            BitmapData data1 = result.LockBits(new Rectangle(0, 0, result.Width, result.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            BitmapData data2 = currentImage.LockBits(new Rectangle(0, 0, currentImage.Width, currentImage.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            // result's stride is used for both buffers, so the new frame is expected to share
            // result's width.
            int stride = data1.Stride;
            int pixelSize = stride / result.Width;

            IntPtr offset1 = data1.Scan0 + (pixelSize * samplingDist);
            IntPtr offset2 = data2.Scan0 + (pixelSize * samplingDist);

            int start1 = subRect.Bottom - 1;
            int size = pixelSize * subRect.Width;

            // Tries each candidate last-overlap row end2 in the new frame and counts consecutive
            // equal rows upward against result. The longest run wins. For example, in a 600-row
            // frame scrolled by 100 rows with no footer, end2 = 499 matches a 300-row run and the
            // search stops.
            for (int end2 = currentImage.Height - stickyFooterHeight - 1; end2 >= 0 && matchCount < minMatchCount; end2--)
            {
                int count = 0;

                for (int a = 0; (end2 - a) >= 0 && count < minMatchCount; count++, a++)
                {
                    if (NativeMethods.memcmp(offset1 + (start1 - a) * stride, offset2 + (end2 - a) * stride, size) != 0)
                        break;
                }

                if (count > matchCount)
                {
                    matchCount = count;
                    matchIndex = end2;
                }
            }

            result.UnlockBits(data1);
            currentImage.UnlockBits(data2);

            // With no overlap found, the best overlap from earlier calls is reused.
            if (matchCount == 0 && bestMatchCount > 0)
            {
                matchCount = bestMatchCount;
                matchIndex = bestMatchIndex;
            }

            if (matchCount > 0)
            {
                // Number of new rows below the overlap. With height 600, footer 0 and matchIndex
                // 499, join is 100. A join of 0 or less leaves result unchanged.
                int join = currentImage.Height - stickyFooterHeight - matchIndex - 1;
                if (join > 0)
                {
                    if (matchCount > bestMatchCount)
                    {
                        bestMatchCount = matchCount;
                        bestMatchIndex = matchIndex;
                    }

                    // Draws result without its footer, then the new rows after matchIndex, then
                    // result's footer moved down by join.
                    Bitmap dest = new Bitmap(result.Width, result.Height + join);
                    using (Graphics gr = Graphics.FromImage(dest))
                    {
                        //content
                        gr.DrawImage(result, new Rectangle(0, 0, result.Width, result.Height - stickyFooterHeight),
                            new Rectangle(0, 0, result.Width, result.Height - stickyFooterHeight), GraphicsUnit.Pixel);
                        //new

                        var sourceRect = new Rectangle(0, matchIndex + 1, currentImage.Width, join);
                        var destRect = new Rectangle(0, result.Height - stickyFooterHeight, currentImage.Width, join);

                        gr.DrawImage(currentImage, destRect, sourceRect, GraphicsUnit.Pixel);

                        if (stickyFooterHeight > 0)
                        {
                            //footer
                            var rect = new Rectangle(0, result.Height - stickyFooterHeight, result.Width, stickyFooterHeight);
                            // The footer is copied first because the drawing order places it last,
                            // below the newly added rows.
                            var resultFooter = result.Clone(rect, result.PixelFormat);
                            gr.DrawImage(resultFooter, new Rectangle(0, result.Height - stickyFooterHeight + join, result.Width, stickyFooterHeight),
                            new Rectangle(0, 0, result.Width, stickyFooterHeight), GraphicsUnit.Pixel);
                            resultFooter.Dispose();
                        }
                    }
                    // When a join happens, the passed-in result is disposed and the returned
                    // bitmap replaces it.
                    result.Dispose();
                    result = dest;
                }
            }
            // This is either the original result or the newly built bitmap.
            return result;
        }
        /// <summary>
        /// Returns -1 for a null argument, differing sizes or identical frames. Otherwise it counts
        /// equal rows from the bottom upward, up to a quarter of the height (800 rows gives 200),
        /// using the same margins as CombineImages.
        /// </summary>
        public static int DetectStickyFooter(Bitmap bmp1, Bitmap bmp2)
        {
            if (bmp1 == null || bmp2 == null || bmp1.Width != bmp2.Width || bmp1.Height != bmp2.Height)
                return -1;

            BitmapData data1 = bmp1.LockBits(new Rectangle(0, 0, bmp1.Width, bmp1.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            BitmapData data2 = bmp2.LockBits(new Rectangle(0, 0, bmp2.Width, bmp2.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            try
            {
                // Identical frames mean nothing scrolled, so no footer can be told apart from
                // content.
                if (NativeMethods.memcmp(data1.Scan0, data2.Scan0, data1.Stride * bmp1.Height) == 0)
                {
                    Console.WriteLine("It's a Match");
                    return -1;
                }
                else
                {
                    Console.WriteLine("It's NOT a Match");
                }

                int max = bmp2.Height / 4;

                int matchStart = Math.Max(50, bmp2.Width / 10);
                if (bmp2.Width < matchStart * 3)
                {
                    matchStart = 0;
                }
                int stride = data1.Stride;
                int pixelSize = stride / bmp1.Width;

                var z1 = data1.Scan0 + pixelSize * matchStart;
                var z2 = data2.Scan0 + pixelSize * matchStart;
                int size = pixelSize * (bmp2.Width - matchStart * 2);
                int matchCount = 0;

                for (int a = 0; a < max; a++)
                {
                    if (NativeMethods.memcmp(z1 + (bmp1.Height - 1 - a) * stride, z2 + (bmp2.Height - 1 - a) * stride, size) != 0)
                        break;
                    matchCount++;
                }

                Console.WriteLine(string.Format("Match count: {0}", matchCount));

                return matchCount;
            }
            finally
            {
                // Unlocking in finally releases both bitmaps on every return path.
                bmp1.UnlockBits(data1);
                bmp2.UnlockBits(data2);
            }
        }
        #endregion
    }
}
