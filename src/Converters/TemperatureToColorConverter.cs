/*
 * One-way conversion of a temperature to whatever ColorHelper.TemperatureToColor returns. The
 * unboxing cast needs a boxed double: a boxed int throws InvalidCastException and null throws
 * NullReferenceException. ConvertBack always throws NotSupportedException.
 */
using Dashboard.Shared.Helpers;
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Dashboard.Shared.Converters
{
    public class TemperatureToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double temp = (double)value;
            return ColorHelper.TemperatureToColor(temp);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
