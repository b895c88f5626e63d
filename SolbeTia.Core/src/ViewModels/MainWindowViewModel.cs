/*
 * Each property getter reads from ConfigManager, so the class keeps no state of its own. Each
 * setter saves first and then applies the change. The class raises no change notifications, so a
 * binding won't see settings changed elsewhere.
 */
using System.Globalization;
using PureWPF.Config;
using PureWPF.Helpers;

namespace SolbeTia.Core.ViewModels
{
    /// <summary>
    /// What the main window's header binds to: each choice is applied at once and saved.
    /// </summary>
    public class MainWindowViewModel
    {
        public string CurrentUserImage { get; set; }

        /// <summary>The languages the Strings resources hold.</summary>
        public CultureInfo[] Languages { get; } = { new CultureInfo("en"), new CultureInfo("es") };

        public CultureInfo Language
        {
            get => new CultureInfo(ConfigManager.GetLanguage());
            set
            {
                // value.Name (for example "es") is both saved and applied, so the next get
                // rebuilds the same culture.
                ConfigManager.SetLanguage(value.Name);
                LocalizationHelper.SetLanguage(value.Name);
            }
        }

        public bool IsDarkTheme
        {
            get => ConfigManager.GetTheme() == "Dark";
            set
            {
                ConfigManager.SetTheme(value ? "Dark" : "Light");
                // The theme is read back after saving, so the theme applied is exactly the one
                // stored.
                ThemeManager.ApplyTheme(ConfigManager.GetTheme(), ConfigManager.GetColor());
            }
        }

        public string[] Colors { get; } = { "Blue", "SteelBlue", "SeaGreen", "DarkOrange", "Crimson", "MediumPurple" };

        public string Color
        {
            get => ConfigManager.GetColor();
            set
            {
                ConfigManager.SetColor(value);
                // The new color is applied together with the currently saved theme.
                ThemeManager.ApplyTheme(ConfigManager.GetTheme(), value);
            }
        }
    }
}
