/*
 * Inverse of the plain mapping: only a boxed true collapses the element, while false, null or any
 * non-bool shows it. ConvertBack gives false only for Visible, so Hidden, Collapsed or a
 * non-Visibility value all read back as true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dashboard.Shared.Converters
{
    public class InvertedBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            // true -> Collapsed, false -> Visible
            => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility v ? v != Visibility.Visible : true;
    }
}
