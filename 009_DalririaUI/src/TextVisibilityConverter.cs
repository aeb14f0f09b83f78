using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dalriria.UI
{
    /// <summary>
    /// Visible when every value holds: a bool that is true or a text that is not empty;
    /// collapsed otherwise.
    /// </summary>
    public class TextVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            foreach (object value in values)
            {
                bool holds = value is bool flag ? flag : !string.IsNullOrEmpty(value as string);
                if (!holds)
                {
                    return Visibility.Collapsed;
                }
            }
            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
