/*
 * Builds one page instance on first access to Instance. Its constructor fills each text box from
 * ConfigManager and hooks a TextChanged handler that saves every edit through the matching setter.
 * Numeric boxes go through SaveNumber, which drops text that doesn't parse. The folder browser
 * only writes the chosen path into txtDownloadFolder, and that box's handler saves it.
 */
using System;
using System.IO;
using System.Windows.Controls;
using Ookii.Dialogs.Wpf;
using PureWPF.Config;

namespace SolbeTia.Core.Views
{
    /// <summary>
    /// Shows each saved setting and saves it as soon as its field changes.
    /// </summary>
    public partial class Settings : Page
    {
        /// <summary>
        /// Lazy builds the page once, on first use, and hands the same instance to every caller.
        /// </summary>
        private static readonly Lazy<Settings> _instance = new Lazy<Settings>(() => new Settings());
        public static Settings Instance => _instance.Value;

        private Settings()
        {
            InitializeComponent();
            // Bind sets Text before hooking TextChanged, so filling in the saved values does not
            // write them back.
            Bind(txtDownloadFolder, ConfigManager.GetDownloadFolder(), ConfigManager.SetDownloadFolder);
            Bind(txtUser, ConfigManager.GetUser(), ConfigManager.SetUser);
            Bind(txtKey, ConfigManager.GetKey(), ConfigManager.SetKey);
            Bind(txtGoogleApiKey, ConfigManager.GetGoogleApiKey(), ConfigManager.SetGoogleApiKey);
            Bind(txtAudioFormat, ConfigManager.GetAudioFormat(), ConfigManager.SetAudioFormat);
            Bind(txtAudioBitrate, ConfigManager.GetAudioBitrate(), ConfigManager.SetAudioBitrate);
            Bind(txtVideoFormat, ConfigManager.GetVideoFormat(), ConfigManager.SetVideoFormat);
            Bind(txtVideoBitrate, ConfigManager.GetVideoBitrate(), ConfigManager.SetVideoBitrate);
            Bind(txtVideoResolution, ConfigManager.GetVideoResolution(), ConfigManager.SetVideoResolution);
            // Typing "5" saves 5. "5a" saves nothing: the box keeps showing "5a" while the stored
            // value stays at the last number that parsed.
            Bind(txtMaxDownloads, ConfigManager.GetMaxDownloads().ToString(), SaveNumber(ConfigManager.SetMaxDownloads));
            Bind(txtSearchHits, ConfigManager.GetSearchHits().ToString(), SaveNumber(ConfigManager.SetSearchHits));
            Bind(txtFolderNameScheme, ConfigManager.GetFolderNameScheme(), ConfigManager.SetFolderNameScheme);
            Bind(txtFileNameScheme, ConfigManager.GetFileNameScheme(), ConfigManager.SetFileNameScheme);
        }

        private static void Bind(TextBox box, string value, Action<string> save)
        {
            box.Text = value;
            // Every keystroke saves. Typing "abc" stores "a", then "ab", then "abc".
            box.TextChanged += (s, e) => save(box.Text);
        }

        /// <summary>
        /// A number that doesn't parse is not saved.
        /// </summary>
        private static Action<string> SaveNumber(Action<int> save) => text =>
        {
            if (int.TryParse(text, out int number))
                save(number);
        };

        private void BrowseFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "Select the download folder",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                SelectedPath = Directory.Exists(txtDownloadFolder.Text) ? txtDownloadFolder.Text : string.Empty
            };

            // ShowDialog returns a nullable bool, so only an explicit true replaces the text. A
            // cancel leaves the box and the stored folder as they were.
            if (dialog.ShowDialog() == true)
                txtDownloadFolder.Text = dialog.SelectedPath;
        }
    }
}
