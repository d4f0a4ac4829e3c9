/*
 * Binding converter that shows an element only for a boxed true. False, null or a non-bool gives
 * Collapsed. Converting back gives true only for Visible, so Hidden becomes false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PowerPulseWin.Helpers;

/// <summary>
/// Converts the bool value to Visible (true) / Collapsed (false).
/// </summary>
public class BoolToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value is bool b && b) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}
