using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ValraDor.Converters;

/// <summary>
/// Turns a colour text such as "#126CF2" or "Transparent" into a brush; anything unreadable
/// draws nothing.
/// </summary>
public sealed class HexBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string text && Color.TryParse(text, out var color)
            ? new SolidColorBrush(color)
            : Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
