using PureWPF.Config;
using PureWPF.Helpers;
using System;
using System.Windows;

namespace SolbeTia.Updater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);


            // Name of the assembly that holds the shared resources
            string assemblyName = "PureWPF";

            // Step 1: Load resources from PureWPF
            var lightThemeDict = new ResourceDictionary
                {
                    Source = new Uri($"pack://application:,,,/{assemblyName};component/Themes/LightTheme.xaml", UriKind.Absolute)
                };

            var navigationStyleDict = new ResourceDictionary
                {
                    Source = new Uri($"pack://application:,,,/{assemblyName};component/CustomStyles/NavigationListViewStyle.xaml", UriKind.Absolute)
                };

            // Step 2: Combine and add to Application
            var combinedDict = new ResourceDictionary();
            // Added before the navigation styles, so on a duplicate key the navigation style
            // dictionary takes precedence.
            combinedDict.MergedDictionaries.Add(lightThemeDict);
            combinedDict.MergedDictionaries.Add(navigationStyleDict);

            Resources.MergedDictionaries.Add(combinedDict);

            // Step 3: Apply the configured theme and color
            MessageService.Instance.LogMessage("Loading Theme and Color");
            // Read only after the base dictionaries are merged, so the configured theme is applied
            // on top of them.
            var theme = ConfigManager.GetTheme();
            var color = ConfigManager.GetColor();

            ThemeManager.ApplyTheme(theme, color);
        }
    }
}
