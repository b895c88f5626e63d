using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PureWPF.Config;
using PureWPF.Helpers;
using PureWPF.Resources;
using SolbeTia.Core.Services;
using SolbeTia.Core.YouTubeAPI;
using SolbeTia.Licensing;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Orientation = System.Windows.Controls.Orientation;
using Page = System.Windows.Controls.Page;
using TextBox = System.Windows.Controls.TextBox;

namespace SolbeTia.Core.Views;

/// <summary>
/// Interaction logic for Search.xaml
/// </summary>
public partial class Search : Page
{
    /// <summary>
    /// Single shared page, so the result list and the repository persist across navigation.
    /// </summary>
    private static readonly Lazy<Search> _instance = new(() => new Search());
    private static readonly string DbPath = Path.Combine(ConfigManager.ConfigDirectory, "SearchCache.db");
    private readonly SearchCacheRepository _cacheRepository = new(DbPath);
    public ObservableCollection<YtSearchResult> SearchResults { get; set; } = new();

    /// <summary>
    /// Counts the searches started, so a search that a newer one has replaced shows nothing more.
    /// </summary>
    private int _searchId;

    private Search()
    {
        InitializeComponent();
        lstSearchResults.ItemsSource = SearchResults;
        DataContext = this;
    }

    public static Search Instance => _instance.Value;

    private async void btnSearch_Click(object sender, RoutedEventArgs e)
    {
        int searchId = ++_searchId;
        var searchLimit = ConfigManager.GetSearchHits();
        var user = ConfigManager.GetUser();
        var key = ConfigManager.GetKey();

        if (!LicenseValidator.ValidateLicenseKey(user, key))
        {
            MessageService.Instance.ShowNotification(Strings.SearchLimit);
            // Unlicensed users get at most 5 results per search, whatever the configured limit.
            searchLimit = 5;
        }
        // Start the loading animation
        LoadingAnimation.Visibility = Visibility.Visible;
        var rotateAnimation = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = TimeSpan.FromSeconds(1),
            RepeatBehavior = RepeatBehavior.Forever
        };
        LoadingRotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);

        try
        {
            var query = txtSearch.Text;

            // Check if results are cached for the given query
            var cachedResults = await _cacheRepository.GetCachedResultsAsync(query);

            // Display cached results first
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (searchId != _searchId) return;
                // Replaces the previous query's results with cached ones before any live results
                // are appended.
                SearchResults.Clear();
                foreach (var result in cachedResults) SearchResults.Add(result);
            }));

            var googleApiKey = ConfigManager.GetGoogleApiKey();


            if (!string.IsNullOrEmpty(googleApiKey))
            {
                var youtubeClient = new YouTubeApiClient(googleApiKey);

                // Make an update search if required using the YouTube API; awaited, so its errors
                // are shown and the loading animation runs until its results are in.
                await Task.Run(async () =>
                {
                    var liveSearchResults = await youtubeClient.SearchVideosAsync(query, searchLimit);
                    // Only results whose URL is not already among the cached ones are fetched,
                    // saved and appended, so cached entries are never shown twice for the same
                    // query.
                    var newResults = liveSearchResults
                        .Where(result => !cachedResults.Any(cached => cached.URL == result.URL)).ToList();

                    // Fetch details for new results
                    var detailedResults = await Task.WhenAll(
                        newResults.Select(async result =>
                        {
                            // Takes the text after the first "v=" as the video id; a URL without
                            // "v=" throws IndexOutOfRangeException, which faults the whole WhenAll
                            // batch so nothing from it is saved or listed; the error is shown.
                            var details = await youtubeClient.GetVideoDetailsAsync(result.URL.Split("v=")[1]);
                            if (details != null)
                            {
                                result.Artist = details.Artist;
                                result.Album = details.Album;
                                result.Track = details.Track;
                                result.Duration = details.Duration;
                                result.Tags = details.Tags;
                                result.UploadDate = details.UploadDate;
                            }

                            return result;
                        })
                    );

                    // Cache detailed results
                    await _cacheRepository.SaveSearchResultsBatchAsync(query, detailedResults.ToList());

                    // Update SearchResults collection with detailed results
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (searchId != _searchId) return;
                        foreach (var detailedResult in detailedResults)
                            SearchResults.Add(detailedResult);
                    });
                });
            }
            else
            {
                var options = new YtSearchOptions
                {
                    Query = query,
                    IsMusicOnly = chkMusicOnly.IsChecked ?? false,
                    FromDate = datAfter.SelectedDate?.ToString("yyyyMMdd"),
                    ToDate = datBefore.SelectedDate?.ToString("yyyyMMdd"),
                    Duration = cmbDuration.Text,
                    MinViews = long.TryParse(cmbViews.Text, out var views) ? views : 0,
                    Limit = searchLimit
                };

                // Runs on a worker thread so the search tool does not block the UI; the filter
                // values are read into options beforehand because controls may only be touched on
                // the UI thread.
                var liveSearchResults = await Task.Run(() => YtSearch.PerformSearch(options));
                var newResults = liveSearchResults
                    .Where(live => !cachedResults.Any(cached => cached.URL == live.URL))
                    .ToList();
                foreach (var searchResult in newResults)
                    await _cacheRepository.SaveSearchResultAsync(query, searchResult);

                // Update the ObservableCollection on the UI thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (searchId != _searchId) return;
                    foreach (var result in newResults) SearchResults.Add(result);
                });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error: " + ex.Message);
        }
        finally
        {
            // End the loading animation
            LoadingAnimation.Visibility = Visibility.Collapsed;
            // Passing null removes the animation so the spinner stops rotating instead of running
            // on while collapsed.
            LoadingRotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }


    /// <summary>
    ///     Public method to allow external invocation of the search with a specific search term.
    ///     Sets the search text and triggers the search.
    /// </summary>
    /// <param name="searchTerm">The term to search for.</param>
    public void PerformSearch(string searchTerm)
    {
        txtSearch.Text = searchTerm;
        // Called with null event arguments; btnSearch_Click never reads its arguments, so this
        // works. Being async void, it returns before the search finishes.
        btnSearch_Click(this, null);
    }

    private void txtSearch_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the same search as the button; other keys are ignored.
        if (e.Key == Key.Enter) btnSearch_Click(sender, e);
    }
}
