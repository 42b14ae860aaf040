/*
 * Maps a boolean binding to visibility and back: only a boxed true shows the element, anything
 * else including null collapses it, and only Visible converts back to true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RalnoVan.VelteTec.Views
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool boolValue && boolValue
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility visibility && visibility == Visibility.Visible;
        }
    }
}
