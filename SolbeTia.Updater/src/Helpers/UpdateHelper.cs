using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using PureWPF.Helpers;
using System.Text.Json;

namespace SolbeTia.Updater.Helpers
{
    /// <summary>
    /// Replaces installed application files with the contents of the latest GitHub release asset.
    /// </summary>
    internal class UpdateHelper
    {
        /// <summary>
        /// Downloads and installs the latest release of the application.
        /// </summary>
        /// <param name="combinedProgress">
        /// An IProgress for combined updater progress (0–66% represents dependencies, 
        /// 66–100% represents update). Pass null if you don’t need progress.
        /// </param>
        /// <param name="setLabel">
        /// A delegate to update a UI label/messages. 
        /// If you only need logging, pass a simple Console.WriteLine or similar. 
        /// Pass null to skip.
        /// </param>
        public async Task UpdateApplication(
            IProgress<double> combinedProgress = null,
            Action<string> setLabel = null)
        {
            try
            {
                await DownloadAndExtractLatestReleaseAsync(
                    new Progress<double>(v =>
                    {
                        // map 0–100 from download to 66–100 overall
                        double mapped = 66.0 + (v * 34.0 / 100.0);
                        combinedProgress?.Report(mapped);
                    }),
                    setLabel
                );
            }
            catch (Exception ex)
            {
                // Every failure, including a missing asset or an entry outside the folder, ends
                // here. Files extracted before the failure stay in place.
                MessageService.Instance.ShowNotification($"Update failed: {ex.Message}");
            }
        }
        /// <summary>
        /// Downloads the latest release ZIP from GitHub and extracts it,
        /// skipping "SolbeTia.Licensing.dll" and "SolbeTia.Updater.exe".
        /// </summary>
        /// <param name="progress">
        /// An IProgress<double> for download progress; no values are reported to it.
        /// </param>
        /// <param name="setLabel">
        /// An Action<string> to update a launcher label or log message at key steps.
        /// </param>
        public async Task DownloadAndExtractLatestReleaseAsync(IProgress<double> progress, Action<string> setLabel)
        {
            string repoOwner = "ixrevia";
            string repoName = "SolbeTiaYtDlp";
            string assetName = "SolbeTia.zip";
            string githubApiKey = ApiKey.Key;
            // The install folder is read again from the registry, which may create the key if it
            // is missing.
            string installDir = RegistryManager.GetRegistryKey();
            // A fixed name in the temp folder; FileMode.Create below truncates any leftover file
            // with that name.
            string tempZipPath = Path.Combine(Path.GetTempPath(), assetName);

            using HttpClient client = new HttpClient();
            // The GitHub API rejects requests without a User-Agent header, so one is always added.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", githubApiKey);
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("SolbeTiaUpdater", "1.0"));

            // 1) Fetch the latest release information.
            string releaseApi = $"https://api.github.com/repos/{repoOwner}/{repoName}/releases/latest";
            HttpResponseMessage releaseResponse = await client.GetAsync(releaseApi);
            // Throws HttpRequestException on any non-success status, for example 404 when the
            // repository has no published release.
            releaseResponse.EnsureSuccessStatusCode();
            string releaseJson = await releaseResponse.Content.ReadAsStringAsync();

            // 2) Parse release JSON to find "assets" and extract the version
            using JsonDocument doc = JsonDocument.Parse(releaseJson);
            var root = doc.RootElement;

            // Extract the version from "tag_name"
            string version = root.TryGetProperty("tag_name", out JsonElement tagElement)
                ? tagElement.GetString()
                : "unknown";

            setLabel?.Invoke($"Downloading version {version}");

            // GetProperty throws when "assets" is absent, and EnumerateArray throws when it is not
            // an array.
            JsonElement assets = root.GetProperty("assets");

            // 0 means "not found". GetInt32 throws FormatException for an id outside the Int32
            // range.
            int assetId = 0;
            foreach (JsonElement asset in assets.EnumerateArray())
            {
                // Exact, case-sensitive match on the asset name.
                if (asset.GetProperty("name").GetString() == assetName)
                {
                    assetId = asset.GetProperty("id").GetInt32();
                    break;
                }
            }
            if (assetId == 0)
            {
                throw new Exception($"{assetName} not found in the latest release assets.");
            }

            // 3) Download the release asset.
            //    a) We must include the release asset URL.
            string downloadUrl =
              $"https://api.github.com/repos/{repoOwner}/{repoName}/releases/assets/{assetId}";

            // Without this Accept header the asset endpoint returns JSON metadata instead of the
            // file contents.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(
              new MediaTypeWithQualityHeaderValue("application/octet-stream")
            );

            // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
            // first.
            using (HttpResponseMessage response = await client.GetAsync(downloadUrl,
                       HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();

                // b) Stream the download to disk.
                using (FileStream fs = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(fs);
                }
            }

            // 4) Extract the entire ZIP, skipping "SolbeTia.Licensing.dll" and "SolbeTia.Updater.exe".
            string installRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(installDir, ".")))
                                 + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(tempZipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Skip the files we don’t want to overwrite, and directory entries.
                    if (string.Equals(entry.Name, "SolbeTia.Licensing.dll", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(entry.Name, "SolbeTia.Updater.exe", StringComparison.OrdinalIgnoreCase)
                        || string.IsNullOrEmpty(entry.Name))
                    {
                        // Names are compared regardless of folder, so these files are skipped in
                        // any subfolder too.
                        continue;
                    }

                    // Build the full destination path, preserving any subfolders in the ZIP.
                    string destinationPath = Path.GetFullPath(Path.Combine(installRoot, entry.FullName));
                    // GetFullPath resolves "..", so an entry like "../x.dll" ends outside the
                    // folder and aborts the rest of the extraction.
                    if (!destinationPath.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException($"Archive entry '{entry.FullName}' is outside the installation folder.");
                    }

                    // Ensure the directory exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                    // Overwrite existing files (update).
                    entry.ExtractToFile(destinationPath, overwrite: true);
                }
            }

            // 5) Clean up the temp file.
            File.Delete(tempZipPath);

            // Final UI message
            setLabel?.Invoke($"Version {version} downloaded and installed.");
        }
    }
}
