/*
 * Lists the audio files in one folder with their tag metadata, and converts the selected ones to a
 * chosen format and bitrate, writing the results next to the originals. The page is one shared
 * instance, created lazily. Its constructor loads the folder from configuration and fills the
 * format and bitrate choices from saved settings. Only then does it hook their change events, so
 * restoring the saved choice is not written back. LoadFiles rebuilds the bound Files collection
 * from disk on load, on folder change and after each converted file. Conversion awaits each file
 * in turn, with the convert button disabled until the loop ends.
 */
using Ookii.Dialogs.Wpf;
using PureWPF.Config;
using PureWPF.Helpers;
using PureWPF.Resources;
using SolbeTia.Core.Converter;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SolbeTia.Core.Views
{
    /// <summary>
    /// Row model for the file grid; Bitrate, Artist, Title and Album stay null when the file's tags
    /// cannot be read.
    /// </summary>
    public class SimpleFile
    {
        public string? FileName { get; set; }
        public string? FullPath { get; set; }

        public string? Format { get; set; }
        /// <summary>
        /// Audio bitrate as reported by TagLib, in kilobits per second.
        /// </summary>
        public int? Bitrate { get; set; }
        public string? Artist { get; set; }
        public string? Title { get; set; }
        public string? Album { get; set; }
    }

    public partial class Converter : Page
    {
        public string? SelectedFolder { get; set; }
        /// <summary>
        /// Bound to the grid and cleared and refilled in place by LoadFiles, so the same collection
        /// instance stays attached.
        /// </summary>
        public ObservableCollection<SimpleFile> Files { get; set; } = new();

        /// <summary>
        /// Private so the only instance is the one handed out through Instance; InitializeComponent
        /// must run first because every later step touches named controls.
        /// </summary>
        private Converter()
        {
            InitializeComponent();
            // Binding against the page itself lets the XAML resolve properties such as Files
            // directly.
            DataContext = this;
            SelectedFolder = ConfigManager.GetDownloadFolder();
            txtFolderPath.Text = SelectedFolder;
            // An unset or missing download folder just leaves the list empty, since LoadFiles
            // returns right after clearing when the directory does not exist.
            LoadFiles(SelectedFolder!);
            setAudioFormats();
            setAudioBitrates();
            ApplyLocalizedHeaders();
            // Folder text and column headers are reassigned on a language change because localized
            // strings are copied in when set, not bound.
            LocalizationHelper.LanguageChanged += () =>
            {
                txtFolderPath.Text = SelectedFolder;
                dgFiles.ItemsSource = Files;
                ApplyLocalizedHeaders();
            };
            LocalizationHelper.LanguageChanged += () =>
            {
                txtFolderPath.Text = SelectedFolder;
                dgFiles.ItemsSource = Files;
            };
            // Subscribed after the combo boxes are filled, so restoring the saved choice does not
            // save it again; the fallbacks match the defaults used at conversion time.
            cmbFormat.SelectionChanged += (s, e) => ConfigManager.SetConverterAudioFormat(cmbFormat.SelectedItem?.ToString() ?? "MP3");
            cmbBitrate.SelectionChanged += (s, e) => ConfigManager.SetConverterAudioBitrate(cmbBitrate.SelectedItem?.ToString() ?? "128k");
        }
        /// <summary>
        /// Rescans each time the page loads, so files added or removed while it was hidden show up.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LoadFiles(SelectedFolder!);
        }

        /// <summary>
        /// Lazy defers construction until Instance is first read and then returns that same page on
        /// every later read.
        /// </summary>
        private static readonly Lazy<Converter> _instance = new(() => new Converter());
        public static Converter Instance => _instance.Value;

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from an empty path when the current folder no longer exists,
            // instead of a missing one.
            var dialog = new VistaFolderBrowserDialog
            {
                Description = Strings.SelectFolderAudiofiles,
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                SelectedPath = Directory.Exists(SelectedFolder) ? SelectedFolder : string.Empty
            };

            // ShowDialog returns a nullable bool; only an explicit true means a folder was chosen,
            // and cancelling keeps the current folder and list.
            if (dialog.ShowDialog() == true)
            {
                SelectedFolder = dialog.SelectedPath;
                txtFolderPath.Text = SelectedFolder;
                LoadFiles(SelectedFolder!);
            }
        }

        private void LoadFiles(string folderPath)
        {
            // Clearing first means a missing folder yields an empty grid rather than stale rows.
            Files.Clear();
            if (!Directory.Exists(folderPath))
                return;

            string[] supportedExtensions = { ".mp3", ".m4a", ".flac", ".ogg", ".aac", ".wav", ".opus" };
            // Only the top level of the folder is scanned, and the extension test is
            // case-insensitive, so "Song.FLAC" matches ".flac".
            var files = Directory.EnumerateFiles(folderPath)
                                 .Where(f => supportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
            foreach (var file in files)
            {

                // Format comes from the extension alone, e.g. "track.m4a" becomes "M4A", so it is
                // known even when tags cannot be read.
                var formatString = Path.GetExtension(file).TrimStart('.').ToUpperInvariant();
                int? bitrateValue = null;
                string? artist = null;
                string? title = null;
                string? album = null;

                // Any TagLib failure is swallowed, so an unreadable file is still listed with just
                // its name, path and format.
                try
                {
                    var taglibFile = TagLib.File.Create(file);
                    bitrateValue = taglibFile.Properties.AudioBitrate;
                    artist = taglibFile.Tag.FirstPerformer;
                    title = taglibFile.Tag.Title;
                    album = taglibFile.Tag.Album;
                }
                catch
                {
                }
                Files.Add(new SimpleFile
                {
                    FileName = Path.GetFileName(file),
                    FullPath = file,
                    Format = formatString,
                    Bitrate = bitrateValue,
                    Artist = artist, 
                    Title = title,
                    Album = album,
                });
            }
        }


        /// <summary>
        /// Checks license, selection and folder first, then converts each selected file in turn. An
        /// exception from a conversion ends the loop, leaving later files unconverted, and is
        /// reported once. The finally block re-enables the button and sets progress to 100 whether
        /// or not an error occurred.
        /// </summary>
        private async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            // 1) License check for multiple files
            if (dgFiles.SelectedItems.Count > 1 &&
                !Licensing.LicenseValidator.ValidateLicenseKey(ConfigManager.GetUser()!, ConfigManager.GetKey()!))
            {
                // Reached only when more than one row is selected and the stored user and key fail
                // validation; converting a single file never consults the license.
                MessageService.Instance.ShowNotification(Strings.MassConversion);
                return;
            }

            // 2) Initialize progress
            MessageService.Instance.UpdateProgress(0);

            // 3) Ensure selection exists
            if (dgFiles.SelectedItems.Count == 0)
            {
                MessageService.Instance.ShowNotification(Strings.PleaseSelectFilesConversion);
                return;
            }
            // Copied into a list because LoadFiles, run after each conversion, replaces every row,
            // so the loop must not depend on the grid's live selection.
            var selected = dgFiles.SelectedItems.Cast<SimpleFile>().ToList();
            if (selected.Count == 0)
            {
                MessageService.Instance.ShowNotification(Strings.NoFilesForConversion);
                return;
            }

            // 4) Validate output folder
            if (string.IsNullOrWhiteSpace(SelectedFolder) || !Directory.Exists(SelectedFolder))
            {
                MessageService.Instance.ShowNotification(Strings.PleaseSelectValidFolderConversion);
                return;
            }

            // 5) Read format & bitrate settings
            var selectedFormat = cmbFormat.SelectedItem?.ToString() ?? "MP3";
            var bitrateItem = cmbBitrate.SelectedItem?.ToString() ?? "128k";

            int? bitrateValue = null;
            // "192k" becomes 192; a value that does not parse leaves the bitrate null when passed
            // on.
            if (int.TryParse(bitrateItem.Replace("k", ""), out int parsedBitrate))
                bitrateValue = parsedBitrate;

            // 6) UI feedback
            btnConvert.IsEnabled = false;

            // 7) Conversion loop
            try
            {
                foreach (var file in selected)
                {
                    // Output goes into the same folder under the original name with the format's
                    // usual extension; a file that already has it would be overwritten by its own
                    // conversion, so it is skipped and kept.
                    var extension = selectedFormat switch { "VORBIS" => "ogg", "ALAC" => "m4a", _ => selectedFormat.ToLowerInvariant() };
                    // VORBIS maps to .ogg, ALAC to .m4a and every other format to its lowercased
                    // name, so "song.flac" converted to ALAC targets "song.m4a" in SelectedFolder,
                    // the same folder the list shows.
                    var outputFilePath = Path.Combine(SelectedFolder, Path.GetFileNameWithoutExtension(file.FileName!) + "." + extension);
                    // Compared case-insensitively as Windows paths are, so "Song.MP3" converted to
                    // MP3 still counts as the same file.
                    if (string.Equals(outputFilePath, file.FullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        MessageService.Instance.ShowNotification($"{file.FileName} is already a .{extension} file");
                        continue;
                    }
                    // Each conversion is awaited before the next starts, so files are processed
                    // strictly one after another.
                    var mediaConvert = new MediaConvert();
                    await mediaConvert.ConvertMediaFileAsync(file.FullPath!, outputFilePath, selectedFormat, bitrateValue);

                    MessageService.Instance.ShowNotification($"Converted {file.FileName} to {outputFilePath}");

                    // Delete original if requested
                    if (chkDelete.IsChecked == true)
                    {
                        try
                        {
                            // A failed delete is reported for that file only and, unlike a failed
                            // conversion, does not stop the remaining files.
                            File.Delete(file.FullPath!);
                        }
                        catch (Exception ex)
                        {
                            MessageService.Instance.ShowNotification($"Failed to delete {file.FileName}: {ex.Message}");
                        }
                    }

                    // Refresh list
                    LoadFiles(SelectedFolder!);
                }
            }
            catch (Exception ex)
            {
                MessageService.Instance.ShowNotification(Strings.ErrorConverting + ": " + ex.Message);
                MessageService.Instance.LogMessage(Strings.ErrorConverting + ": " + ex.Message);
            }
            finally
            {
                btnConvert.IsEnabled = true;
                MessageService.Instance.UpdateProgress(100);
            }
        }
        /// <summary>
        /// MP3, the first entry, is the fallback when the saved format is not in the list; VORBIS
        /// and OGG both produce .ogg files.
        /// </summary>
        private void setAudioFormats()
        {
            cmbFormat.Items.Clear();
            cmbFormat.Items.Add("MP3");
            cmbFormat.Items.Add("M4A");
            cmbFormat.Items.Add("AAC");
            cmbFormat.Items.Add("OPUS");
            cmbFormat.Items.Add("VORBIS");
            cmbFormat.Items.Add("WAV");
            cmbFormat.Items.Add("FLAC");
            cmbFormat.Items.Add("ALAC");
            cmbFormat.Items.Add("OGG");

            // Load saved format
            var savedFormat = ConfigManager.GetConverterAudioFormat(); // returns "MP3", "M4A", etc.
            // Contains compares the strings exactly and case-sensitively, so a saved "mp3" falls
            // back to MP3.
            if (cmbFormat.Items.Contains(savedFormat))
                cmbFormat.SelectedItem = savedFormat;
            else
                cmbFormat.SelectedIndex = 0; // fallback
        }

        /// <summary>
        /// Index 2 is "128k", the same default the SelectionChanged handler and btnConvert_Click
        /// use when nothing is selected.
        /// </summary>
        private void setAudioBitrates()
        {
            cmbBitrate.Items.Clear();
            cmbBitrate.Items.Add("64k");
            cmbBitrate.Items.Add("96k");
            cmbBitrate.Items.Add("128k");
            cmbBitrate.Items.Add("192k");
            cmbBitrate.Items.Add("256k");
            cmbBitrate.Items.Add("320k");

            // Load saved bitrate
            var savedBitrate = ConfigManager.GetConverterAudioBitrate();
            if (cmbBitrate.Items.Contains(savedBitrate))
                cmbBitrate.SelectedItem = savedBitrate;
            else
                cmbBitrate.SelectedIndex = 2; // fallback
        }

        /// <summary>
        /// Headers are set by column position, so reordering or adding columns in the XAML changes
        /// which text lands where; runs again on every language change.
        /// </summary>
        private void ApplyLocalizedHeaders()
        {
            // Column order in XAML: Filename, Format, Bitrate, Artist, Title, Album, FullPath
            dgFiles.Columns[0].Header = LocalizationHelper.GetString("Filename");
            dgFiles.Columns[1].Header = LocalizationHelper.GetString("Format");
            dgFiles.Columns[2].Header = LocalizationHelper.GetString("BitrateKbps");
            dgFiles.Columns[3].Header = LocalizationHelper.GetString("Artist");
            dgFiles.Columns[4].Header = LocalizationHelper.GetString("Title");
            dgFiles.Columns[5].Header = LocalizationHelper.GetString("Album");
            dgFiles.Columns[6].Header = LocalizationHelper.GetString("FullPath");
        }

    }
}
