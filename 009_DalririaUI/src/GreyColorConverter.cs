using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Dalriria.UI
{
    /// <summary>
    /// Values: a text and a foreground brush. Grey while the text is empty, else the brush (black
    /// when none).
    /// </summary>
    public class GreyColorConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var brush = values.Length > 1 ? values[1] as Brush : null;
            if (values.Length > 0 && string.IsNullOrEmpty(values[0] as string))
            {
                return Brushes.Gray;
            }
            return brush ?? Brushes.Black;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
