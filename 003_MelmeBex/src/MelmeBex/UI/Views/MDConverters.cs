/*
 * Two one-way WPF converters that turn a bound value into Visibility. ConvertBack always throws,
 * so they only suit one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Visible si el valor no es nulo ni vacío; colapsado en caso contrario.
    /// </summary>
    public sealed class MDNotEmptyToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are not strings become text through ToString, so the number 0 shows,
            // while null, empty or whitespace-only text collapses.
            string text = value as string ?? value?.ToString();
            return string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Colapsado si el valor es true; visible en cualquier otro caso.
    /// </summary>
    public sealed class MDInverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true collapses; false, null and values that are not bool, including the
            // string "True", stay visible.
            return value is bool flag && flag ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
