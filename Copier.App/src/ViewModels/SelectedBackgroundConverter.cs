using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Copier.App.ViewModels;

/// <summary>WPF converter: a selected row (true) gets the theme's soft accent brush, others none.</summary>
public sealed class SelectedBackgroundConverter : IValueConverter
{
    private static Brush _softBrush = Frozen(Color.FromArgb(36, 0, 122, 255));

    /// <summary>Called by <c>ThemeService</c> when the theme changes.</summary>
    public static void SetSoftBrush(Color color) => _softBrush = Frozen(color);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? _softBrush : Brushes.Transparent;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
