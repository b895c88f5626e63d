/*
 * Code-behind for a WPF page that turns one or more pasted links into download items in a
 * DownloadQueue, which is also the page's DataContext. Adding to the queue takes two passes. The
 * first counts the expected tracks, asking YtDlpService for each playlist's count. The second runs
 * inside EnqueueItemsAsync and sends each link down a branch: album playlists go to
 * HandleAlbumPlaylistAsync, other playlists go to DownloadUrlAnalyzer, and single links are
 * enqueued from their metadata. Enqueue progress fills the first half of the shared progress bar.
 * The checkbox handlers switch the input box between multi-line and single-line modes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using SolbeTia.Core.Services;
using System.Diagnostics;
using System.Reflection;
using SolbeTia.Core.DataModels;
using System;
using PureWPF.Config;
using PureWPF.Helpers;
using PureWPF;
using PureWPF.Resources;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolbeTia.Licensing;
using Microsoft.Win32;
using TagLib;
using TextBox = System.Windows.Controls.TextBox;

namespace SolbeTia.Core.Views
{
    public partial class Download : Page
    {
       /// <summary>
       /// The shared instance is built on first read of Instance; the constructor is public as
       /// well, and each instance it builds gets its own service, analyzer and queue.
       /// </summary>
       private static readonly Lazy<Download> _instance = new Lazy<Download>(() => new Download());
       public static Download Instance => _instance.Value;

        private readonly YtDlpService _ytDlpService;
        private readonly DownloadUrlAnalyzer _downloadUrlAnalyzer;
        private readonly DownloadQueue _downloadQueue;

        public Download()
        {
            InitializeComponent();

            _ytDlpService = new YtDlpService();
            // The analyzer is handed the same YtDlpService the page uses for its own metadata and
            // count calls.
            _downloadUrlAnalyzer = new DownloadUrlAnalyzer(_ytDlpService);
            _downloadQueue = new DownloadQueue();

            // Set the DataContext to the DownloadQueue instance
            DataContext = _downloadQueue;

            // Verify the DataContext is set properly
            Console.WriteLine($"DataContext set to: {DataContext}");

            // Dispatcher.Invoke runs the log line on the page's UI thread and blocks the thread
            // that raised the event until it finishes.
            _downloadQueue.DownloadStatusChanged += (item) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    Console.WriteLine($"Download {item.Url} status changed to {item.Status}");
                });
            };

            txtInputUrl.VerticalContentAlignment = VerticalAlignment.Center;
            // The prompt text is set as real Text, so the first click selects all of it and typing
            // replaces it.
            txtInputUrl.Text = Strings.EnterUrl;
        }

        /// <summary>
        /// Only the first click into an unfocused box is taken over. Marking it handled stops the
        /// click from placing the caret, which would clear the selection. Clicks made while the box
        /// already has focus behave normally.
        /// </summary>
        private void txtInputUrl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Cast the sender to a TextBox
            var textBox = sender as TextBox;
    
            // Check if the TextBox does not have focus
            if (textBox != null && !textBox.IsKeyboardFocusWithin)
            {
                // Set focus to the TextBox
                textBox.Focus();
                // Optionally, select all text
                textBox.SelectAll();
                // Prevent further processing of the event
                e.Handled = true;
            }

        }

        private async void OnAddToQueueButtonClick(object sender, RoutedEventArgs e)
        {
            string url = txtInputUrl.Text;

            if (string.IsNullOrWhiteSpace(url))
            {
                MessageService.Instance.ShowNotification(Strings.InvalidUrl);
                return;
            }

            // Split the input into multiple URLs if multiple files are allowed
            string[] urls = url.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // A single link containing "playlist" without a valid license stops the whole batch
            // before the progress bar is reset or anything is queued.
            foreach (var multiUrl in urls)
            {
                if (multiUrl.Contains("playlist") && !LicenseValidator.ValidateLicenseKey(ConfigManager.GetUser(), ConfigManager.GetKey()))
                {
                    MessageService.Instance.ShowNotification(Strings.PlaylistDownload);
                    return;
                }
            }

            // Reset progress bar
            MessageService.Instance.UpdateProgress(0);
            MessageService.Instance.ShowNotification(Strings.DownloadsStarted);

            // IsChecked is a nullable bool, so an indeterminate checkbox counts as not audio-only.
            bool audioOnly = chkAudioOnly.IsChecked == true; // Check if the audio-only checkbox is checked

            string user = ConfigManager.GetUser();
            string key = ConfigManager.GetKey();

            try
            {
                // Step 1: Count total tracks
                int totalTracks = 0;
                // Counting pass used as the progress denominator: two single videos plus a
                // 10-track playlist give totalTracks = 12.
                foreach (var multiUrl in urls)
                {
                    if (multiUrl.Contains("playlist"))
                    {
                        int playlistTrackCount = await _ytDlpService.GetPlaylistTrackCount(multiUrl);
                        totalTracks += playlistTrackCount;
                    }
                    else
                    {
                        totalTracks += 1; // Single track or video
                    }
                }

                // Reached only when every link is a playlist whose reported count is 0.
                if (totalTracks == 0)
                {
                    MessageService.Instance.ShowNotification(Strings.NoValidTracks);
                    return;
                }

                // Step 2: Process tracks
                int enqueuedTracks = 0;
                // enqueuedTracks and totalTracks are captured by the callbacks below, so all three
                // branches advance one shared counter.
                await _downloadQueue.EnqueueItemsAsync(async () =>
                {
                    foreach (var multiUrl in urls)
                    {
                        if (multiUrl.Contains("playlist"))
                        {
                            // Per the branch comments, links containing "OLAK" are album playlists
                            // and get their own folder and track numbering.
                            if (multiUrl.Contains("OLAK"))
                            {
                                // Youtube Music album/EP/compilation URL
                                await HandleAlbumPlaylistAsync(multiUrl, audioOnly, () =>
                                {
                                    enqueuedTracks++;
                                    // Enqueueing maps onto 0–50 of the bar: with 3 of 12 tracks
                                    // queued, 3 / 12 * 50 = 12.5.
                                    double enqueueProgress = (double)enqueuedTracks / totalTracks * 50; // Progress for the first 50%
                                    MessageService.Instance.UpdateProgress(enqueueProgress);
                                });
                            }
                            else
                            {
                                // Youtube playlist URL (Not albums)
                                await _downloadUrlAnalyzer.GetPlaylistItemsWithMetadataAsync(multiUrl, _downloadQueue, audioOnly, () =>
                                {
                                    enqueuedTracks++;
                                    double enqueueProgress = (double)enqueuedTracks / totalTracks * 50; // Progress for the first 50%
                                    MessageService.Instance.UpdateProgress(enqueueProgress);
                                });
                            }
                        }
                        else
                        {
                            // Ordinary YouTube video
                            var metadata = await _ytDlpService.GetVideoMetadataAsync(multiUrl);
                            // The checkbox choice is stored on the metadata before it is queued,
                            // so the item carries it.
                            metadata.AudioOnly = audioOnly;

                            _downloadQueue.Enqueue(metadata);
                            enqueuedTracks++;

                            double enqueueProgress = (double)enqueuedTracks / totalTracks * 50; // Progress for the first 50%
                            MessageService.Instance.UpdateProgress(enqueueProgress);
                        }
                    }
                });

                MessageService.Instance.ShowNotification(Strings.DownloadsAdded);
            }
            catch (Exception ex)
            {
                // Any exception from counting or enqueueing lands here, and items queued before
                // the failure stay in the queue.
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds one folder under the download folder from the first track's artist and album. It
        /// then fetches each track's metadata concurrently and queues items whose output paths
        /// carry playlist-order numbers. It calls onTrackEnqueued once per queued track.
        /// </summary>
        private async Task HandleAlbumPlaylistAsync(string playlistUrl, bool audioOnly, Action onTrackEnqueued)
        {
            // Step 1: Extract playlist items
            List<string> playlistItems = await _ytDlpService.ExtractPlaylistItemsAsync(playlistUrl);
            // An album without items has nothing to queue; the other links go on.
            if (playlistItems.Count == 0)
                return;

            // Step 2: Fetch metadata for the album using the first track
            var albumMetadata = await _ytDlpService.GetVideoMetadataAsync(playlistItems.First());
            // Both names come from the first track only and are applied to every track in the
            // album.
            string artist = albumMetadata.Artist ?? "Unknown Artist";
            string album = albumMetadata.Album ?? "Unknown Album";

            // Step 3: Construct the folder name based on the naming scheme
            string namingScheme = ConfigManager.GetFolderNameScheme(); // Get the naming scheme from ConfigManager
            // Placeholders are plain string replacements: the scheme "{Artist} - {Album}" with
            // artist "A" and album "B" gives "A - B". Text outside the placeholders is kept.
            string folderName = namingScheme
                .Replace("{Artist}", artist)
                .Replace("{Album}", album);

            // Sanitize folder name to remove invalid characters
            folderName = ToPathSegment(folderName);

            // Step 4: Create the target directory
            string baseDirectory = ConfigManager.GetDownloadFolder(); // Use the download folder from ConfigManager
            // CreateDirectory also succeeds when the folder already exists.
            string targetDirectory = Path.Combine(baseDirectory, folderName);
            Directory.CreateDirectory(targetDirectory);

            // Step 5: Enqueue tracks with progress callback
            int maxDownloads = ConfigManager.GetMaxDownloads();
            // At most maxDownloads metadata fetches run at once. A value of 0 lets no task past
            // WaitAsync, and a negative value makes the constructor throw.
            var semaphore = new SemaphoreSlim(maxDownloads);

            // The Select index carries each track's playlist position, so file numbering follows
            // playlist order even though tracks may be queued in a different order.
            await Task.WhenAll(playlistItems.Select(async (trackUrl, index) =>
            {
                await semaphore.WaitAsync();
                try
                {
                    var metadata = await _ytDlpService.GetVideoMetadataAsync(trackUrl);
                    // Two-digit padding: index 0 gives "01" and index 11 gives "12", while index
                    // 99 gives "100".
                    string trackNumber = (index + 1).ToString("D2"); // 01, 02, etc.
                    string title = metadata.Title ?? "Unknown Title";
                    // Only the title is cleaned here; targetDirectory was already built from a
                    // cleaned folder name.
                    string fileName = $"{trackNumber} - {ToPathSegment(title)}"; // DownloadVideoAsync adds the extension
                    string outputPath = Path.Combine(targetDirectory, fileName);

                    var downloadItem = new DownloadItem
                    {
                        Url = trackUrl,
                        Title = title,
                        Artist = artist,
                        Album = album,
                        OutputPath = outputPath,
                        AudioOnly = audioOnly,
                        Status = "Pending"
                    };
                    _downloadQueue.Enqueue(downloadItem);
                    onTrackEnqueued?.Invoke();
                }
                finally
                {
                    // Releasing in finally frees the slot even when a fetch throws; that exception
                    // then surfaces from Task.WhenAll.
                    semaphore.Release();
                }
            }));
        }

        /// <summary>
        /// Makes a single path segment. Each invalid file-name character becomes '_', for example
        /// "AC/DC" gives "AC_DC".
        /// </summary>
        private static string ToPathSegment(string name)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            string segment = new string(name.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
            // A result made up only of dots and whitespace would name the current or parent folder
            // or be empty, so its dots become underscores: ".." gives "__". Any other result is
            // returned unchanged.
            return segment.Trim().Trim('.').Length == 0 ? segment.Replace('.', '_') : segment;
        }

        private void chkMultipleFiles_Checked(object sender, RoutedEventArgs e)
        {
            // Enable multiline in the TextBox
            txtInputUrl.TextWrapping = TextWrapping.Wrap;
            // AcceptsReturn lets Enter insert line breaks, which the add handler splits on
            // Environment.NewLine.
            txtInputUrl.AcceptsReturn = true;
            txtInputUrl.Height = 100; // Adjust height to accommodate multiple lines
            txtInputUrl.VerticalContentAlignment = VerticalAlignment.Top;
        }

        private void chkMultipleFiles_Unchecked(object sender, RoutedEventArgs e)
        {
            // Keep only the first line if multiple lines were entered
            var lines = txtInputUrl.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Keeps the first non-empty line, so "\r\nurlA\r\nurlB" becomes "urlA". Empty text
            // stays empty.
            txtInputUrl.Text = lines.Length > 0 ? lines[0] : string.Empty;

            // Revert TextBox to single-line mode
            txtInputUrl.TextWrapping = TextWrapping.NoWrap;
            txtInputUrl.AcceptsReturn = false;
            txtInputUrl.Height = 32; // Reset height to its original size
            txtInputUrl.VerticalContentAlignment = VerticalAlignment.Center;
        }
    }
}
