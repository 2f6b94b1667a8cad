/*
 * Value converters for XAML bindings. Each one maps a bound value to a bool, a Visibility or a
 * brush, and none of them keeps per-call state. Fixed brushes live in static fields and are shared
 * by every element that uses the converter. Only InvertBoolConverter supports ConvertBack; every
 * other converter throws NotSupportedException there, so it fits only one-way or one-time
 * bindings.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace MeetingScribe.Helpers;

/// <summary>
/// Inverts a bool value; non-bool values pass through unchanged.
/// </summary>
public sealed class InvertBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Anything that is not a bool, including null, is returned unchanged, so a null source
        // gives null rather than false.
        if (value is not bool b) return value;
        return !b;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // This mirrors Convert, so a two-way binding round-trips: a true target value is written
        // back to the source as false.
        if (value is not bool b) return value;
        return !b;
    }
}

/// <summary>Returns an active highlight brush when the transcript segment is playing, transparent otherwise.</summary>
public sealed class ActiveSegmentBrushConverter : IValueConverter
{
    /// <summary>
    /// Each brush is created once and shared by every bound segment instead of being allocated on
    /// each conversion.
    /// </summary>
    private static readonly SolidColorBrush ActiveBrush   = new(Color.FromArgb(0x30, 0x00, 0x78, 0xD4));
    private static readonly SolidColorBrush InactiveBrush = new(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// The pattern `value is true` matches only a boxed true; false, null or a non-bool value all
    /// get the transparent brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? ActiveBrush : InactiveBrush;

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

/// <summary>Visible for true, Collapsed otherwise.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives Visible; null, false and even the string "true" collapse.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

/// <summary>Visible for a non-empty string, Collapsed for null or empty.</summary>
public sealed class StringNotEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// The property pattern needs a string of length one or more, so a single space " " is Visible,
    /// while null and "" collapse.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is string { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

/// <summary>Visible for any non-null value, Collapsed for null.</summary>
public sealed class NotNullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Any non-null value is Visible, including false, 0 and an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is not null ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

/// <summary>Gives every second speaker group a faint background so consecutive groups stand apart.</summary>
public sealed class SpeakerGroupBackgroundConverter : IValueConverter
{
    private static readonly SolidColorBrush GroupBrush = new(Color.FromArgb(0x14, 0x80, 0x80, 0x80));
    private static readonly SolidColorBrush PlainBrush = new(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// Even indexes get the tinted brush: 0 and 2 are tinted, 1 is plain. A negative odd index also
    /// stays plain, because -1 % 2 is -1. Values that are not int, such as a long or null, get the
    /// plain brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is int i && i % 2 == 0 ? GroupBrush : PlainBrush;

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}

/// <summary>Turns "#RRGGBB" or "#AARRGGBB" into a brush; anything else gives a transparent brush.</summary>
public sealed class HexColorToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // The string must be 7 or 9 characters long and start with '#'. The 6 or 8 characters
        // after the '#' are parsed as hex into one uint.
        if (value is string s && s.Length is 7 or 9 && s[0] == '#'
            && uint.TryParse(s[1..], System.Globalization.NumberStyles.HexNumber, null, out var argb))
        {
            // The six-digit form has no alpha byte, so full opacity is ORed in: "#112233" parses
            // to 0x00112233 and becomes 0xFF112233.
            if (s.Length == 7) argb |= 0xFF000000;
            // The shifts take bytes from high to low, and the byte cast drops the upper bits. For
            // example, "#80112233" gives A=0x80, R=0x11, G=0x22 and B=0x33.
            return new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        }
        // Input that fails any check gets a new transparent brush on each call.
        return new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}
