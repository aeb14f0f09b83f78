using System;
using System.Globalization;
using System.Windows.Data;

namespace Dalriria.UI
{
    /// <summary>
    /// The opposite of a bool.
    /// </summary>
    public class InvBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything but true, including null or a non-bool, converts to true.
            return !(value is bool flag && flag);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The same negation works both ways, so two-way bindings round-trip.
            return !(value is bool flag && flag);
        }
    }
}
