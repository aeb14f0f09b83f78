/*
 * Provides date shortcuts relative to the machine's local date and to the user's configured GMT
 * offset, plus a small label-and-hotkey holder for tooltips. The user-time properties shift the
 * machine's current local time by the gap between the user's offset and the machine's current UTC
 * offset.
 */
using Dalriria.Core;
using System;

namespace Dalriria.UI
{
    public static class DateTimeHelper
    {
        public static DateTime Tomorrow => DateTime.Today.AddDays(1);
        public static DateTime Yesterday => DateTime.Today.AddDays(-1);

        public static DateTime UserYesterday
        {
            get
            {
                DateTime localTime = DateTime.Now;
                TimeSpan currentOffset = TimeZone.CurrentTimeZone.GetUtcOffset(localTime);
                TimeSpan userOffset = TimeSpan.FromHours(UserSettings.Default.GmtOffset);
                // For a machine at UTC+2 and a GmtOffset of -5, this gap is -7 hours, so 15:00
                // local becomes 08:00 user time.
                TimeSpan offset = userOffset.Subtract(currentOffset);
                DateTime userTime = localTime.Add(offset);
                return userTime.AddDays(-1);
            }
        }
        public static DateTime MonthStart
        {
            get
            {
                DateTime localTime = DateTime.Now;
                TimeSpan currentOffset = TimeZone.CurrentTimeZone.GetUtcOffset(localTime);
                TimeSpan userOffset = TimeSpan.FromHours(UserSettings.Default.GmtOffset);
                TimeSpan offset = userOffset.Subtract(currentOffset);
                DateTime userTime = localTime.Add(offset);
                // Subtracting Day - 1 days lands on day 1 and keeps the time of day, so the 15th
                // at 08:00 becomes the 1st at 08:00.
                return userTime.AddDays(-1 * userTime.Day + 1);
            }
        }
    }

    public class ToolTipData
    {
        public string Label { get; set; }
        public string Hotkey { get; set; }
    }

}
