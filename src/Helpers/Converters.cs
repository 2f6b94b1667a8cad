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
        // Values that are not bool pass through in both directions, so null or unset bindings are
        // not turned into false.
        if (value is not bool b) return value;
        return !b;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        if (value is not bool b) return value;
        return !b;
    }
}

/// <summary>Returns an active highlight brush when the transcript segment is playing, transparent otherwise.</summary>
public sealed class ActiveSegmentBrushConverter : IValueConverter
{
    /// <summary>
    /// 0x30 alpha is roughly 19% opacity, so the accent colour stays a faint tint behind the text.
    /// </summary>
    private static readonly SolidColorBrush ActiveBrush   = new(Color.FromArgb(0x30, 0x00, 0x78, 0xD4));
    private static readonly SolidColorBrush InactiveBrush = new(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// Only a boxed true counts as active; null and other values give the transparent brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? ActiveBrush : InactiveBrush;

    /// <summary>
    /// One-way only; a two-way binding will throw here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}
