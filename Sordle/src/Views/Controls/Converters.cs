using System.Globalization;

namespace Sordle.Views.Controls;

/// <summary>
/// Visible for a non-empty string, collapsed for null, an empty string or any other value.
/// </summary>
public sealed class NonEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        => (value as string) is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Visible for a double of zero or more, collapsed for a negative number or any other value.
/// </summary>
public sealed class NonNegativeToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        => value is double p && p >= 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Maps a 0..1 fraction to a pixel width of a fixed-width track.
/// An optional numeric <c>ConverterParameter</c> sets the track width (defaults to 150).
/// </summary>
public sealed class FractionToWidthConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-double or a negative value gives a width of 0 rather than a clamped width.
        if (value is not double fraction || fraction < 0)
            return 0d;

        // The parameter is parsed with the invariant culture, so "200" always means 200 pixels. A
        // non-string or unparsable parameter falls back to 150.
        double trackWidth = parameter is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
            ? w
            : 150d;

        // Values above 1 are clamped to the full track. For example, 0.42 of 150 gives 63, and 1.3
        // gives 150.
        return Math.Round(Math.Clamp(fraction, 0, 1) * trackWidth);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
