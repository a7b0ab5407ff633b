/*
 * Maps a boolean binding to a brush: true yields the gold theme brush, anything else, including
 * null, the muted text brush, with fixed colours as fallback; conversion is one-way.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace SyreLia.Converters;

public class BoolToGoldConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not true) return Lookup("TextMutedBrush") ?? FallbackMuted;
        return Lookup("GoldBrush") ?? FallbackGold;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static IBrush? Lookup(string key)
    {
        var app = Avalonia.Application.Current;
        // Looked up for the active theme variant on every call; a resource that is not an IBrush
        // is treated as missing.
        if (app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var r) && r is IBrush b)
            return b;
        return null;
    }

    private static readonly IBrush FallbackGold  = Brush.Parse("#D4AF6A");
    private static readonly IBrush FallbackMuted = Brush.Parse("#9A9488");
}
