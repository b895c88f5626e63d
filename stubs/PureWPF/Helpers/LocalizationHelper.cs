// Stand-in for the PureWPF UI library's LocalizationHelper: texts from the Strings resources in the
// current UI culture.
using System;
using System.Globalization;
using PureWPF.Resources;

namespace PureWPF.Helpers
{
    public static class LocalizationHelper
    {
        public static event Action LanguageChanged;

        public static string GetString(string key) => Strings.ResourceManager.GetString(key, CultureInfo.CurrentUICulture);

        public static void SetLanguage(string culture)
        {
            CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(culture);
            LanguageChanged?.Invoke();
        }
    }
}
