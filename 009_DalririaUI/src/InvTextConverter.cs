using System;
using System.Globalization;
using System.Windows.Data;

namespace Dalriria.UI
{
    /// <summary>
    /// True when the text is empty.
    /// </summary>
    public class InvTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and non-string values also count as empty and give true.
            return string.IsNullOrEmpty(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings can use this converter.
            throw new NotSupportedException();
        }
    }
}
