/*
 * Shows the latest release notes, reports whether the running version matches the latest release,
 * and starts an installed updater with elevation. Both fetches start from the constructor as async
 * void methods, so they run concurrently and each reports its own failure in its own control.
 */
using PureWPF.Config;
using PureWPF.Helpers;
using PureWPF.Resources;
using SolbeTia.Core.Services;
using SolbeTia.Core.UserControls;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;


namespace SolbeTia.Core.Views
{
    public partial class Update : Page
    {
        /// <summary>
        /// Built on first access to Instance, so the release notes and version are fetched only
        /// once per process.
        /// </summary>
        private static readonly Lazy<Update> _instance = new Lazy<Update>(() => new Update());

        private Update()
        {
            InitializeComponent();
            LoadReleaseNotes();
            CheckForUpdates();
        }

        public static Update Instance => _instance.Value;

        /// <summary>
        /// async void: an exception from the release service is caught here and shown in the
        /// changelog box instead of escaping.
        /// </summary>
        private async void LoadReleaseNotes()
        {
            string owner = "ixrevia";
            string repo = "SolbeTiaYtDlp";
            string token = "{token_here}";

            try
            {
                // Fetch and display the release notes
                string notes = await GitHubReleaseService.GetLatestReleaseNotesAsync(owner, repo, token);
                txtChangelog.Text = notes;
            }
            catch (Exception ex)
            {
                txtChangelog.Text = $"Failed to load release notes: {ex.Message}";
            }
        }

        private async void CheckForUpdates()
        {
            string owner = "ixrevia";
            string repo = "SolbeTiaYtDlp";
            string token = "{token_here}";

            // Versions are compared as exact strings, so any difference in the text, newer or not,
            // is reported as a new version.
            try
            {
                // Get the current version of the application
                string currentVersion = VersionHelper.GetCurrentVersion();

                // Get the latest version tag from GitHub
                string latestGitHubVersion = await GitHubReleaseService.GetLatestVersionAsync(owner, repo, token);

                // Compare versions and update UI accordingly
                if (currentVersion == latestGitHubVersion)
                {
                    lblVersion.Content = $"You are using the latest version: {currentVersion}.";
                }
                else
                {
                    lblVersion.Content = $"A new version is available: {latestGitHubVersion}. You are currently using {currentVersion}.";
                }
            }
            catch (Exception ex)
            {
                lblVersion.Content = $"Failed to check for updates: {ex.Message}";
            }
        }

        /// <summary>
        /// Reads InstallPath from the application's key under HKLM\Software. A missing key, a
        /// missing value or a missing updater executable all lead to the not-found notice.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string installPath = null;

            // Open the registry key that was created during install
            using (var parentKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\SolbeTia"))
            {
                if (parentKey != null)
                {
                    // Get the installation path
                    installPath = parentKey.GetValue("InstallPath") as string;
                }
            }

            // Construct the path for the updater
            var updaterExePath = installPath != null ? Path.Combine(installPath, "SolbeTia.Updater.exe") : null;

            if (updaterExePath != null && File.Exists(updaterExePath))
            {
                // Start the updater with elevation
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = updaterExePath,
                    UseShellExecute = true, // Required for elevation
                    Verb = "runas" // Request elevation
                };
                // If the user declines elevation, Process.Start throws; SolbeTia then stays open
                // and says why.
                try
                {
                    // Shutdown runs only if Start returns without throwing.
                    Process.Start(processStartInfo);

                    // Close the application (SolbeTia)
                    Application.Current.Shutdown();
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    PureWPF.Helpers.MessageService.Instance.ShowNotification($"Failed to start the updater: {ex.Message}");
                }
            }
            else
            {
                PureWPF.Helpers.MessageService.Instance.ShowNotification(Strings.UpdaterNotFound);
            }
        }       
    }
}
