/*
 * Returns the application's brush for a key under the current theme variant, or transparent when
 * there is no application, no resource, or no brush.
 */
using Avalonia;
using Avalonia.Media;

namespace SyreLia.Services;

public static class ThemeResources
{
    public static IBrush Brush(string key)
    {
        var app = Application.Current;
        return app is not null &&
               app.TryGetResource(key, app.ActualThemeVariant, out var value) &&
               value is IBrush brush
            ? brush
            : Brushes.Transparent;
    }
}
