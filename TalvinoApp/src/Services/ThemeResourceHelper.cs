/*
 * Looks up a brush from the app's resources for the theme an element actually shows, so code-built
 * cards match the XAML palette in light and dark mode.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Talvino.App.Services;

public static class ThemeResourceHelper
{
    public static Brush? GetBrush(FrameworkElement element, string key)
    {
        var resources = Application.Current.Resources;
        var themeKey = element.ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
        if (resources.ThemeDictionaries.TryGetValue(themeKey, out var dictionary)
            && dictionary is ResourceDictionary themed
            && themed.TryGetValue(key, out var themedValue))
        {
            return themedValue as Brush;
        }

        return resources.TryGetValue(key, out var value) ? value as Brush : null;
    }
}
