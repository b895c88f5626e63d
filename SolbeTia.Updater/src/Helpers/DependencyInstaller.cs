/*
 * Installs the external tools yt-dlp, ffmpeg and fpcalc into an install folder. StartDownload
 * handles the names it is given one at a time, in order, and hands each name to a method for that
 * tool. After each one it reports progress scaled to 0–66. yt-dlp is saved as it is. ffmpeg and
 * fpcalc arrive as zip archives, which are unpacked into a subfolder of the install folder.
 * FindFileRecursively finds the needed files there, they are moved up into the install folder, and
 * then the zip and the subfolder are deleted. Each tool method catches its own exceptions and
 * shows a message box, so one failed download does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using PureWPF.Helpers;
using PureWPF.Resources;

namespace SolbeTia.Updater.Helpers
{
    internal class DependencyInstaller
    {
        /// <summary>
        /// Set by StartDownload on every call, so each call replaces the list left by the one
        /// before.
        /// </summary>
        private List<string> _missingFiles;
        private string _installPath;

        /// <summary>
        /// Downloads and installs missing dependencies.
        /// Progress is reported on a 0–66 scale.
        /// </summary>
        public async Task StartDownload(List<string> missingFiles, string installPath, IProgress<double> combinedProgress = null)
        {
            // missingFiles, installPath and combinedProgress come from the parent call
            this._missingFiles = missingFiles;
            this._installPath = installPath;

            // With an empty list the loop never runs, so the division by a zero total is never
            // reached. Only the completion notification is shown.
            int completed = 0;
            int total = _missingFiles.Count;

            foreach (var dlFile in _missingFiles)
            {
                // Downloads run one after another. A failure does not reach this loop because each
                // tool method handles its own exceptions.
                await DownloadMissingFile(dlFile, _installPath);
                completed++;

                // Report a percentage based on 0–66.
                double fraction = (double)completed / total * 66.0;
                // For three missing files the reports are 1/3*66 = 22, then 44, then 66. The
                // update step later fills the range from 66 to 100.
                combinedProgress?.Report(fraction);
            }
            // Shown after the loop even when a download failed; the failure has already been
            // reported separately.
            MessageService.Instance.ShowNotification(Strings.MissingFilesDownloaded);
        }
        /// <summary>
        /// Downloads the given dependency into the installation folder.
        /// </summary>
        /// <param name="dlFile">File name of the missing dependency.</param>
        /// <param name="installPath">
        /// Folder where the dependency should be saved.
        /// </param>
        private async Task DownloadMissingFile(string dlFile, string installPath)
        {
            // Names are compared exactly, including case. A name that matches none of the three is
            // skipped without any message.
            if (dlFile == "yt-dlp.exe")
            {
               await DownloadYtDlp(installPath);
            }
            if (dlFile == "ffmpeg.exe")
            {
                await DownloadFfmpeg(installPath);
            }
            if (dlFile == "fpcalc.exe")
            {
                await DownloadFpcalc(installPath);
            }
        }
        private string ytdlpUrl = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";
        /// <summary>
        /// Writes the downloaded bytes straight to yt-dlp.exe. WriteAllBytes replaces any existing
        /// file at that path.
        /// </summary>
        private async Task DownloadYtDlp(string installPath)
        {
            string ytDlpPath = Path.Combine(installPath, "yt-dlp.exe");
            try
            {
                using var client = new HttpClient();
                var response = await client.GetAsync(ytdlpUrl);
                if (response.IsSuccessStatusCode)
                {
                    // The whole response is held in memory before it is written to disk.
                    var data = await response.Content.ReadAsByteArrayAsync();
                    System.IO.File.WriteAllBytes(ytDlpPath, data);
                }
                else
                {
                    MessageService.Instance.ShowNotification(Strings.DownloadYtDlpFailed);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred while downloading yt-dlp: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private string ffmpegUrl = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl-shared.zip";
        private async Task DownloadFfmpeg(string installPath)
        {
            // Both the temporary zip and the extraction folder are created inside the install
            // folder itself.
            string ffmpegZipPath = Path.Combine(installPath, "ffmpeg.zip");
            string ffmpegExtractPath = Path.Combine(installPath, "ffmpeg");
            try
            {
                using var client = new HttpClient();
                var response = await client.GetAsync(ffmpegUrl);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsByteArrayAsync();
                    System.IO.File.WriteAllBytes(ffmpegZipPath, data);
                    // overwriteFiles lets extraction succeed even if files from an earlier run are
                    // still in the folder.
                    System.IO.Compression.ZipFile.ExtractToDirectory(ffmpegZipPath, ffmpegExtractPath, overwriteFiles: true);

                    // Recursively search for the "bin" folder
                    string binFolder = FindFileRecursively(ffmpegExtractPath, "bin");
                    // The first folder named "bin" anywhere under the extracted tree is used. If
                    // there is none, nothing is moved.
                    if (!string.IsNullOrEmpty(binFolder) && Directory.Exists(binFolder))
                    {
                        // Move ffmpeg.exe from the bin folder.
                        string ffmpegExePath = Path.Combine(binFolder, "ffmpeg.exe");
                        string finalFfmpegExePath = Path.Combine(installPath, "ffmpeg.exe");
                        if (System.IO.File.Exists(ffmpegExePath))
                        {
                            // The existing copy is deleted first because File.Move, called with
                            // two arguments, throws when the destination already exists.
                            if (System.IO.File.Exists(finalFfmpegExePath))
                            {
                                System.IO.File.Delete(finalFfmpegExePath);
                            }
                            System.IO.File.Move(ffmpegExePath, finalFfmpegExePath);
                        }

                        // Move all .dll files from the bin folder.
                        string[] dllFiles = Directory.GetFiles(binFolder, "*.dll");
                        // The DLLs from the same bin folder are moved next to ffmpeg.exe, so they
                        // stay side by side with it in the install folder.
                        foreach (var dll in dllFiles)
                        {
                            string destPath = Path.Combine(installPath, Path.GetFileName(dll));
                            if (System.IO.File.Exists(destPath))
                            {
                                System.IO.File.Delete(destPath);
                            }
                            System.IO.File.Move(dll, destPath);
                        }
                    }
                    else
                    {
                        MessageService.Instance.ShowNotification(Strings.FailedLocateBin);
                    }

                    // Clean up temporary files.
                    System.IO.File.Delete(ffmpegZipPath);
                    // Runs whether or not bin was found. If an exception is thrown earlier, these
                    // temporary files are left behind.
                    DeleteDirectory(ffmpegExtractPath);
                }
                else
                {
                    MessageService.Instance.ShowNotification(Strings.FailedDownloadFfmeg);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred while downloading ffmpeg: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// The file name in this URL must match an asset of the latest chromaprint release;
        /// otherwise the request does not succeed and the notification below is shown.
        /// </summary>
        private string fpcalcUrl = "https://github.com/acoustid/chromaprint/releases/latest/download/chromaprint-fpcalc-1.5.1-windows-x86_64.zip";
        private async Task DownloadFpcalc(string installPath)
        {
            string fpcalcZipPath = Path.Combine(installPath, "fpcalc.zip");
            string fpcalcExtractPath = Path.Combine(installPath, "fpcalc");
            try
            {
                using var client = new HttpClient();
                var response = await client.GetAsync(fpcalcUrl);
                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsByteArrayAsync();
                    System.IO.File.WriteAllBytes(fpcalcZipPath, data);
                    System.IO.Compression.ZipFile.ExtractToDirectory(fpcalcZipPath, fpcalcExtractPath, overwriteFiles: true);

                    // Recursively search for "fpcalc.exe"
                    string fpcalcExePath = FindFileRecursively(fpcalcExtractPath, "fpcalc.exe");
                    string finalFpcalcPath = Path.Combine(installPath, "fpcalc.exe");
                    // If fpcalc.exe is not found in the archive, nothing is moved and no message
                    // is shown; cleanup still runs.
                    if (!string.IsNullOrEmpty(fpcalcExePath))
                    {
                        if (System.IO.File.Exists(finalFpcalcPath))
                        {
                            System.IO.File.Delete(finalFpcalcPath);
                        }
                        System.IO.File.Move(fpcalcExePath, finalFpcalcPath);
                    }

                    // Clean up temporary files.
                    System.IO.File.Delete(fpcalcZipPath);
                    DeleteDirectory(fpcalcExtractPath);
                }
                else
                {
                    MessageService.Instance.ShowNotification(Strings.FailedDownloadFpcalc);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred while downloading fpcalc: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Searches every level below the given directory. Folders are searched before files, and
        /// the first match is returned. Returns null if the directory does not exist or nothing
        /// matches. targetName is used as the search pattern.
        /// </summary>
        private string FindFileRecursively(string directory, string targetName)
        {
            if (!Directory.Exists(directory))
                return null;

            // Check directories first
            string[] dirs = Directory.GetDirectories(directory, targetName, SearchOption.AllDirectories);
            foreach (var d in dirs)
            {
                return d;
            }
            // Then check files.
            string[] files = Directory.GetFiles(directory, targetName, SearchOption.AllDirectories);
            foreach (var f in files)
            {
                return f;
            }
            return null;
        }
        /// <summary>
        /// Deletes the folder and everything in it. A path that does not exist is ignored.
        /// </summary>
        private void DeleteDirectory(string directoryPath)
        {
            if (Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath, true);
            }
        }
    }
}
