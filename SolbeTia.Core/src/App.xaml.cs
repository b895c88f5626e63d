using PureWPF.Config;
using PureWPF.Helpers;
using System.Windows;

namespace SolbeTia.Core
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The saved language, theme and color are in force before MainWindow builds the pages.
            LocalizationHelper.SetLanguage(ConfigManager.GetLanguage());
            ThemeManager.ApplyTheme(ConfigManager.GetTheme(), ConfigManager.GetColor());
        }
    }
}
