/*
 * Maps a boxed true to Visible and everything else, null included, to Collapsed; Instance is a
 * shared copy, and converting back throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace StickyMemo.Converters;

public class BoolToVisConverter : IValueConverter
{
    public static readonly BoolToVisConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
