/*
 * Turns aspect-ratio and resolution option keys into display labels through two fixed,
 * case-sensitive lookup tables, falling back to a default label for unknown keys. A separate
 * parser pulls a ratio such as 16:9 out of a parenthesised label. The static methods share no
 * mutable state.
 */
using System.Collections.Generic;

namespace Dalriria.Core.Helpers
{
    public class RecordingOptions
    {
        /// <summary>
        /// Several keys share one label (both Youtube entries give Youtube), so a label cannot be
        /// mapped back to its ratio.
        /// </summary>
        private static readonly Dictionary<string, string> _Ratio = new Dictionary<string, string>
        {
            {"1:1", "1:1"},
            {"16:9", "16:9"},
            {"4:3", "4:3"},
            {"Square (1:1)", "Square"},
            {"Standard (4:3)", "Standard"},
            {"Widescreen (16:9)", "Widescreen"},
            {"Youtube (16:9)", "Youtube"},
            {"Youtube Shorts (9:16)", "Youtube"},
            {"Facebook (16:9)", "Facebook"},
            {"Facebook Story (9:16)", "Facebook"},
            {"TikTok (9:16)", "TikTok"},
            {"Snapchat (9:16)", "Snapchat"},
            {"Instagram Story (9:16)", "Instagram"},
            {"Instagram (1:1)", "Instagram"},
            {"custom", "Custom"},
        };

        private static readonly Dictionary<string, string> _Resolution = new Dictionary<string, string>
        {
            {"4k", "4K Ultra HD"},
            {"1440p", "1440p HD"},
            {"1080p", "1080p HD"},
            {"720p", "720p"},
        };

        /// <summary>
        /// Any key missing from the table returns Custom, including "Custom" with a capital C.
        /// </summary>
        public static string Ratio(string key)
        {
            if (!_Ratio.ContainsKey(key))
            {
                return "Custom";
            }

            return _Ratio[key];
        }

        /// <summary>
        /// Unknown keys fall back to 720p, the same label as the 720p entry.
        /// </summary>
        public static string Resolution(string key)
        {
            if (!_Resolution.ContainsKey(key))
            {
                return "720p";
            }

            return _Resolution[key];
        }
        
        /// <summary>
        /// Example: "TikTok (9:16)" gives "9:16", while "custom" has no parentheses and gives
        /// "custom", which Ratio maps to Custom.
        /// </summary>
        public static string RatioFromString(string input)
        {
            // Extracting aspect ratio from the input string
            int startIndex = input.IndexOf('(');
            int endIndex = input.IndexOf(')');
            // Only the first '(' and the first ')' are used, so "A (x) (4:3)" yields "x" and then
            // custom.
            if (startIndex == -1 || endIndex == -1 || endIndex <= startIndex)
                return "custom"; // Parentheses not found or invalid aspect ratio format
            
            // Extract the string between parentheses
            string aspectRatioString = input.Substring(startIndex + 1, endIndex - startIndex - 1);

            // Check if the extracted string contains a colon (indicating aspect ratio format)
            if (!aspectRatioString.Contains(":"))
                return "custom"; // No colon in extracted string, not a valid aspect ratio

            // The text is not trimmed, so "( 4:3 )" returns " 4:3 ", which matches no Ratio key.
            return aspectRatioString;
        }
    }
}
