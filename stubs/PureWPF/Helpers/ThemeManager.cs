// Stand-in for the PureWPF UI library's ThemeManager: swaps the Light and Dark theme dictionaries
// and sets the accent brush.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PureWPF.Helpers
{
    public static class ThemeManager
    {
        public static void ApplyTheme(string theme, string color)
        {
            var resources = Application.Current.Resources;
            var newTheme = new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/PureWPF;component/Themes/{(theme == "Dark" ? "Dark" : "Light")}Theme.xaml", UriKind.Absolute)
            };
            if (!ReplaceTheme(resources, newTheme))
                resources.MergedDictionaries.Add(newTheme);

            resources["ThemeAccentBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }

        /// <summary>
        /// Looks through the merged dictionaries, nested ones included, for the theme in use.
        /// </summary>
        private static bool ReplaceTheme(ResourceDictionary parent, ResourceDictionary newTheme)
        {
            var merged = parent.MergedDictionaries;
            var old = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains("/Themes/") == true);
            if (old != null)
            {
                merged[merged.IndexOf(old)] = newTheme;
                return true;
            }
            return merged.Any(d => ReplaceTheme(d, newTheme));
        }
    }
}
