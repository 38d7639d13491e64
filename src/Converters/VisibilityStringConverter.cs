using System.Globalization;
using Avalonia.Data.Converters;

namespace ValraDor.Converters;

/// <summary>Reads the legacy "Visible" text as true; every other value hides the element.</summary>
public sealed class VisibilityStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Equals(value as string, "Visible", StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
