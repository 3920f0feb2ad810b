using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace StickyMemo.Converters;

/// <summary>
/// A non-empty string gives Visible; null, "" and non-string values collapse.
/// </summary>
public class StringToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string s && s.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// One-way only; two-way bindings will throw.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
