using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Dalriria.Core.Helpers
{
    public class Dpi
    {
        private static double _x;
        private static double _y;

        /// <summary>
        /// Reads the device transform of a temporary window once; M11 and M22 are scale factors,
        /// e.g. 1.5 at 144 DPI.
        /// </summary>
        static Dpi()
        {
            using (var source = new HwndSource(new HwndSourceParameters()))
            {
                if (source.CompositionTarget is {})
                {
                    var matrix = source.CompositionTarget.TransformToDevice;
                    _x = matrix.M11;
                    _y = matrix.M22;
                }
            }
        }
        /// <summary>
        /// Stores the primary monitor scale so X and Y can prefer it over the value captured at
        /// start.
        /// </summary>
        public static void SetDpi(DpiScale scale)
        {
            Application.Current.Properties["PrimaryDpiX"] = scale.DpiScaleX;
            Application.Current.Properties["PrimaryDpiY"] = scale.DpiScaleY;
        }

        public static double X
        {
            get
            {
                // Falls back to the startup value when there is no application, no stored value,
                // or the stored value cannot be converted.
                if (Application.Current != null && Application.Current.Properties.Contains("PrimaryDpiX"))
                {
                    double value;

                    try
                    {
                       value = Convert.ToDouble(Application.Current.Properties["PrimaryDpiX"]);
                    }
                    catch
                    {
                        value = _x;
                    }

                    return value;
                }

                return _x;
            }
        }


        public static double Y
        {
            get
            {
                // Same fallback as X, using the vertical scale.
                if (Application.Current != null && Application.Current.Properties.Contains("PrimaryDpiY"))
                {
                    double value;
                    try
                    {
                       value = Convert.ToDouble(Application.Current.Properties["PrimaryDpiY"]);
                    }
                    catch
                    {
                        value = _y;
                    }

                    return value;
                }

                return _y;
            }
        }
    }
}
