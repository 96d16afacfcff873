/*
 * Binds several radio buttons to one int mode, each button passing its own number as
 * ConverterParameter. A button is checked when the bound int equals that number, and checking it
 * writes the number back. A non-int value or an unparsable parameter shows as unchecked.
 * Unchecking returns Binding.DoNothing, so a deselected button leaves the source alone.
 */
using System.Globalization;
using System.Windows.Data;

namespace Dashboard.Shared.Converters
{
    public class PreferredNetworkRadioConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int mode && int.TryParse(parameter?.ToString(), out var target))
                return mode == target;

            return false;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b && b && int.TryParse(parameter?.ToString(), out var target))
                return target;

            return Binding.DoNothing;
        }
    }
}
