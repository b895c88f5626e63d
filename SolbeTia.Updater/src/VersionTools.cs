using System;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace SolbeTia.Updater
{
    /// <summary>
    /// Supplies both sides of the version comparison: the installed DLL's embedded text and the
    /// latest release tag.
    /// </summary>
    public class VersionTools
    {
        /// <summary>
        /// Retrieves the version string from version.txt embedded in the DLL.
        /// </summary>
        /// <param name="dllPath">Full path to SolbeTia.dll</param>
        /// <returns>The version string from version.txt, "Unknown" or "Unknown version"</returns>
        public static string GetEmbeddedVersionFromDll(string dllPath)
        {
            try
            {
                // Loaded from its bytes, so the file stays free for the update to replace.
                var assembly = Assembly.Load(File.ReadAllBytes(dllPath));
                // Any resource name ending in version.txt matches, and the first one listed is
                // used.
                var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name =>
                    name.EndsWith("version.txt", StringComparison.OrdinalIgnoreCase));

                if (resourceName == null) return "Unknown";

                using var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName));
                // Only the first line is used, after trimming. An empty resource gives "Unknown".
                return reader.ReadLine()?.Trim() ?? "Unknown";
            }
            catch
            {
                // A missing file or a file that is not a .NET assembly yields this string. The
                // caller then compares it against the release tag.
                return "Unknown version";
            }
        }
        /// <summary>
        /// Asynchronously retrieves the latest release version (tag_name) from GitHub.
        /// </summary>
        /// <returns>Returns the tag_name string from the API; "Unknown" if not found.</returns>
        public static async Task<string> GetLatestGitHubVersionAsync()
        {
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", ApiKey.Key);
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("SolbeTiaUpdater", "1.0"));
            var apiUrl = "https://api.github.com/repos/ixrevia/SolbeTiaYtDlp/releases/latest";
            var response = await client.GetAsync(apiUrl);
            // Throws on a failed response; InstallationChecker does not catch it.
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.TryGetProperty("tag_name", out var tagElement))
            {
                return tagElement.GetString();
            }
            return "Unknown";
        }
    }
}
