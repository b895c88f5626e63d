/*
 * Both public methods fetch the same latest-release JSON through GetLatestReleaseAsync and read a
 * single property from it: "body" or "tag_name". Calling both therefore makes two requests.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace SolbeTia.Core.Services
{
    /// <summary>
    /// Reads the latest release of a GitHub repository; a failed call throws.
    /// </summary>
    public static class GitHubReleaseService
    {
        public static async Task<string> GetLatestReleaseNotesAsync(string owner, string repo, string token) =>
            (await GetLatestReleaseAsync(owner, repo, token)).GetProperty("body").GetString();

        public static async Task<string> GetLatestVersionAsync(string owner, string repo, string token) =>
            (await GetLatestReleaseAsync(owner, repo, token)).GetProperty("tag_name").GetString();

        private static async Task<JsonElement> GetLatestReleaseAsync(string owner, string repo, string token)
        {
            using var client = new HttpClient();
            // The token is sent with the "token" scheme. GitHub's API rejects requests without a
            // User-Agent, which is why the next line adds one.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", token);
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("SolbeTiaUpdater", "1.0"));
            var response = await client.GetAsync($"https://api.github.com/repos/{owner}/{repo}/releases/latest");
            // A non-success status throws to the caller, for example 404 when the repository has
            // no release.
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Clone copies the root so it stays readable after the using disposes the document.
            return document.RootElement.Clone();
        }
    }
}
