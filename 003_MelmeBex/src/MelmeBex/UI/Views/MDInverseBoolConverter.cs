/*
 * Inverts booleans in both binding directions; a non-bool value converts to true going to the view
 * and to false coming back.
 */
using System;
using System.Globalization;
using System.Windows.Data;
namespace MelmeBex.UI.Views
{
public sealed class MDInverseBoolConverter : IValueConverter
{
public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
{
if (!(value is bool boolValue))
{
return true;
}
return !boolValue;
}

public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
{
if (!(value is bool boolValue))
{
return false;
}
return !boolValue;
}
}
}
