/*
 * Switches the application between a dark and a light resource dictionary and remembers which one
 * was last applied.
 */
using System.Windows;

namespace MELLATRA.UI.Services;

public static class ThemeManager
{
    public enum Theme { Dark, Light }

    private const string DarkUri  = "/MELLATRA.UI;component/Themes/DarkTheme.xaml";
    private const string LightUri = "/MELLATRA.UI;component/Themes/LightTheme.xaml";

    /// <summary>
    /// Starts as Dark before any Apply call, so a first Toggle applies Light.
    /// </summary>
    private static Theme _current = Theme.Dark;
    public static Theme Current => _current;

    public static void Apply(Theme theme)
    {
        _current = theme;
        var uri  = theme == Theme.Dark ? DarkUri : LightUri;
        var dict = new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) };

        var merged   = Application.Current.Resources.MergedDictionaries;
        // The theme dictionary is found by a Source containing "Theme.xaml" and replaced at the
        // same index, keeping its place in the merge order; if there is none, the new one is
        // appended.
        var existing = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains("Theme.xaml") == true);
        if (existing is not null)
            merged[merged.IndexOf(existing)] = dict;
        else
            merged.Add(dict);
    }

    public static void Toggle() => Apply(_current == Theme.Dark ? Theme.Light : Theme.Dark);
}
