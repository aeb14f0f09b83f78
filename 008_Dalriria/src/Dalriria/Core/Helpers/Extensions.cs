using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Dalriria.Core.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Accepts "true"/"false", then any integer text, where nonzero is true, e.g. "2" gives
        /// true; anything else, including null, gives false.
        /// </summary>
        public static bool ToBoolean(this string str)
        {
            try
            {
                return Convert.ToBoolean(str);
            }
            catch
            {
            }

            try
            {
                return Convert.ToBoolean(Convert.ToInt32(str));
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A JObject is both a dictionary and a list of tokens, so LINQ's ToDictionary cannot tell
        /// which it is given; this one takes its properties.
        /// </summary>
        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this JObject json, Func<KeyValuePair<string, JToken>, TKey> keySelector, Func<KeyValuePair<string, JToken>, TValue> valueSelector)
        {
            return Enumerable.ToDictionary((IEnumerable<KeyValuePair<string, JToken>>)json, keySelector, valueSelector);
        }

        public static int Remove<T>(this ObservableCollection<T> coll, Func<T, bool> condition)
        {
            // Matches are copied to a list first, because removing while enumerating the
            // collection would throw.
            var itemsToRemove = coll.Where(condition).ToList();

            foreach (var itemToRemove in itemsToRemove)
            {
                coll.Remove(itemToRemove);
            }

            return itemsToRemove.Count;
        }
        /// <summary>
        /// Every element must implement IComparable. A swap is done by Remove and Insert, so each
        /// swap raises collection change events, and Remove takes out the first equal element.
        /// </summary>
        public static void BubbleSort(this IList o)
        {
            for (var i = o.Count - 1; i >= 0; i--)
            {
                for (var j = 1; j <= i; j++)
                {
                    var o1 = o[j - 1];
                    var o2 = o[j];
                    if (((IComparable) o1).CompareTo(o2) > 0)
                    {
                        o.Remove(o1);
                        o.Insert(j, o1);
                    }
                }
            }
        }

        /// <summary>
        /// The same rectangle as a WPF Rect, e.g. a screen's device-pixel bounds for
        /// JSBitmapHelper.SaveScreenRect.
        /// </summary>
        public static System.Windows.Rect ToRect(this System.Drawing.Rectangle rect)
        {
            return new System.Windows.Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }
    }
}
