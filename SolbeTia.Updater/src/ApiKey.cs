/*
 * Supplies the token that the updater's GitHub API requests send for authorization.
 */
namespace SolbeTia.Updater
{
    internal static class ApiKey
    {
        public static string Key { get; } = "YOUR_GITHUB_TOKEN";
    }
}
