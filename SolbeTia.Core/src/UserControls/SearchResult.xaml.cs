/*
 * Control that shows one search result and lets the user open it in the browser or queue it for
 * download as video or audio only. Title, Artist and Album are dependency properties so XAML can
 * bind them, while the button handlers read the URL from a YtSearchResult DataContext. Both
 * download buttons share AddToDownloadQueue, which fetches full metadata through YtDlpService,
 * sets the audio-only flag, enqueues the item and starts processing. Each instance creates its own
 * YtDlpService and DownloadQueue in the constructor.
 */
using SolbeTia.Core.DataModels;
using PureWPF.Helpers;
using PureWPF.Resources;
using SolbeTia.Core.Services;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolbeTia.Core.UserControls
{
    public partial class SearchResult : UserControl
    {
        /// <summary>
        /// Each property is registered with an empty-string default, so its getter returns an empty
        /// string rather than null until a value is set or bound.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(SearchResult), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ArtistProperty =
            DependencyProperty.Register("Artist", typeof(string), typeof(SearchResult), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty AlbumProperty =
            DependencyProperty.Register("Album", typeof(string), typeof(SearchResult), new PropertyMetadata(string.Empty));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Artist
        {
            get { return (string)GetValue(ArtistProperty); }
            set { SetValue(ArtistProperty, value); }
        }

        public string Album
        {
            get { return (string)GetValue(AlbumProperty); }
            set { SetValue(AlbumProperty, value); }
        }

        private readonly DownloadQueue _downloadQueue;
        private readonly YtDlpService _ytDlpService;

        public SearchResult()
        {
            InitializeComponent();
            _ytDlpService = new YtDlpService();
            _downloadQueue = new DownloadQueue();
        }

        private void btnView_Click(object sender, RoutedEventArgs e)
        {
            // A DataContext of another type, or a null or empty URL, falls through to the
            // not-available notification.
            if (DataContext is YtSearchResult item && !string.IsNullOrEmpty(item.URL))
            {
                // Open the URL in the default browser
                Process.Start(new ProcessStartInfo
                {
                    FileName = item.URL,
                    UseShellExecute = true
                });
            }
            else
            {
                MessageService.Instance.ShowNotification(Strings.UrlNotAvailable);
            }
        }

        /// <summary>
        /// The handler is async void because WPF event handlers must return void; errors raised
        /// while queuing are caught inside AddToDownloadQueue.
        /// </summary>
        private async void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is YtSearchResult item && !string.IsNullOrEmpty(item.URL))
            {
                // The notification uses the label's displayed content and appears before metadata
                // is fetched, so it shows even if queuing later fails.
                MessageService.Instance.ShowNotification($"Started download of {lblOutTitle.Content}");
                await AddToDownloadQueue(item, false); // AudioOnly is false for video
            }
            else
            {
                MessageService.Instance.ShowNotification(Strings.UrlNotAvailable);
            }
        }

        private async void Audioonly_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is YtSearchResult item && !string.IsNullOrEmpty(item.URL))
            {
                MessageService.Instance.ShowNotification($"Started download of {lblOutTitle.Content}");
                await AddToDownloadQueue(item, true); // AudioOnly is true for audio only
            }
            else
            {
                MessageService.Instance.ShowNotification(Strings.UrlNotAvailable);
            }
        }

        /// <summary>
        /// The queued item is the metadata returned for the result's URL, not the search result
        /// itself; a null result stops with a notification and nothing is enqueued.
        /// </summary>
        private async Task AddToDownloadQueue(YtSearchResult result, bool audioOnly)
        {
            try
            {
                // Get complete metadata using yt-dlp
                var item = await _ytDlpService.GetVideoMetadataAsync(result.URL);

                if (item == null)
                {
                    MessageService.Instance.ShowNotification(Strings.MetaDataNotRetrieved);
                    return;
                }

                // The flag is set on the fetched metadata before Enqueue, so the queued item
                // already carries the chosen mode.
                item.AudioOnly = audioOnly;

                // Add to download queue
                _downloadQueue.Enqueue(item);
                // StartProcessing is called after every Enqueue, so each click both adds an item
                // and asks the queue to run.
                _downloadQueue.StartProcessing();
            }
            catch (System.Exception ex)
            {
                MessageService.Instance.ShowNotification(Strings.ErrorAddQueue + " " + ex.Message);
            }
        }
    }
}
