using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using PureWPF.Helpers;
using PureWPF.Resources;

namespace SolbeTia.Updater.Helpers
{
    public class InstallationChecker
    {
        /// <summary>
        /// Checks for missing dependencies and outdated files, and downloads updates if necessary.
        /// </summary>
        /// <param name="combinedProgress">
        /// An IProgress<double> representing a combined progress (0–100) for both dependency install and update.
        /// If you don’t need progress reporting, pass null.
        /// </param>
        /// <param name="onCompleted">
        /// An optional Action to invoke when the entire check and (if needed) update process completes.
        /// </param>
        public async Task CheckInstallation(IProgress<double> combinedProgress,Action onCompleted = null)
        {
            string installPath;
            // Read install path from registry.
            try
            {
                // On failure the method returns without reporting progress or invoking
                // onCompleted.
                installPath = RegistryManager.GetRegistryKey();
            }
            catch (Exception ex)
            {
                MessageService.Instance.ShowNotification("Error getting installation path: " + ex.Message);
                return;
            }

            // 1. Check for missing external dependencies.
            List<string> missingFiles = new List<string>();
            // These must match the names DependencyInstaller dispatches on. Any other name would
            // be reported missing but never downloaded.
            string[] requiredFiles = { "yt-dlp.exe", "ffmpeg.exe", "fpcalc.exe" };
            foreach (string file in requiredFiles)
            {
                if (!File.Exists(Path.Combine(installPath, file)))
                {
                    missingFiles.Add(file);
                }
            }

            if (missingFiles.Count > 0)
            {
                string missingMsg = "The following files are missing:\n" + string.Join("\n", missingFiles);
                MessageService.Instance.ShowNotification(missingMsg);

                // a) Install dependencies: 0–66% in the combined progress
                DependencyInstaller installer = new DependencyInstaller();
                await installer.StartDownload(missingFiles, installPath, combinedProgress);
            }
            else
            {
                MessageService.Instance.ShowNotification(Strings.DependenciesChecked);
            }

            // 2. Check if the main application update is necessary.
            string latestVersion = await VersionTools.GetLatestGitHubVersionAsync();
            // The GitHub call above throws on a failed response. That exception leaves this method
            // before onCompleted runs.
            string currentVersion = VersionTools.GetEmbeddedVersionFromDll(Path.Combine(installPath, "SolbeTia.dll"));

            // A plain string comparison, so "Unknown" or "Unknown version" from an unreadable DLL
            // counts as a mismatch and triggers the update. A tag must equal the version.txt text
            // exactly.
            if (currentVersion != latestVersion)
            {
                // UI message
                string updateMsg = $"A new version is available: {latestVersion}";
                MessageService.Instance.ShowNotification(updateMsg);
                
                // Perform the update (0–100 from download, mapped to 66–100 overall)
                UpdateHelper updateHelper = new UpdateHelper();
                // UpdateApplication catches its own errors, so onCompleted is still invoked after
                // a failed update.
                await updateHelper.UpdateApplication(
                    combinedProgress: combinedProgress,
                    setLabel: null
                );
                onCompleted?.Invoke();
            }
            else
            {
                MessageService.Instance.ShowNotification(Strings.UsingLatest);
                // No update needed, so set the bar to 100%.
                combinedProgress?.Report(100);
                onCompleted?.Invoke();
            }
        }
    }
}
