/*
 * Maps a boolean to WPF visibility inversely: true collapses the element, and any other value,
 * including null or a non-boolean, shows it.
 */
using System;
using System.Windows;

namespace Copier.App.ViewModels;

/// <summary>
/// WPF converter: false → Visible, true → Collapsed.
/// </summary>
public sealed class InverseBooleanToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Only Collapsed converts back to true; Visible and Hidden both give false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is Visibility.Collapsed;
}
