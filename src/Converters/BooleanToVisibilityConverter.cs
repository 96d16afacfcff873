/*
 * Maps a bound value to Visibility: only a boxed true is shown, and null or any non-bool collapses
 * like false. ConvertBack gives true only for Visible, so Hidden reads back as false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dashboard.Shared.Converters
{
    internal class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            // True -> Visible, False -> Collapsed
            => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility v && v == Visibility.Visible;
    }

}
