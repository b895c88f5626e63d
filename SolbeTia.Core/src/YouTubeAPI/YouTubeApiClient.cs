/*
 * Queries the YouTube Data API v3 with the API key given at construction and maps the JSON replies
 * into YtSearchResult objects. Each request method builds a URL and throws on a non-success status
 * via EnsureSuccessStatusCode. It then parses the body with JsonDocument and reads properties by
 * name, so a missing required property throws. Search and playlist results use snippet data only
 * and fill duration and upload date with placeholders, while GetVideoDetailsAsync fills duration,
 * tags and upload date for one video. Playlist loading pages through the results and adds rows via
 * the WPF dispatcher.
 */
using SolbeTia.Core.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace SolbeTia.Core.YouTubeAPI
{
    public class YouTubeApiClient
    {
        private readonly string _apiKey;
        /// <summary>
        /// One HttpClient per client instance, reused for every request it makes.
        /// </summary>
        private readonly HttpClient _httpClient;

        public YouTubeApiClient(string apiKey)
        {
            _apiKey = apiKey;
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// Requests a single item just to read pageInfo.totalResults, the playlist size the API
        /// reports, without fetching the items themselves.
        /// </summary>
        public async Task<int> GetTotalPlaylistItemsAsync(string playlistId)
        {
            var url = $"https://www.googleapis.com/youtube/v3/playlistItems?" +
                      $"part=snippet&maxResults=1&playlistId={playlistId}&key={_apiKey}";

            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            return root.GetProperty("pageInfo").GetProperty("totalResults").GetInt32();
        }

        /// <summary>
        /// Returns the third non-empty line, trimmed; RemoveEmptyEntries drops blank lines and the
        /// empty pieces between \r and \n, so "a\r\n\r\nb\nc" yields "c". Fewer than three lines
        /// gives null.
        /// </summary>
        private string? ExtractAlbumFromDescription(string description)
        {
            var lines = description.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length >= 3)
            {
                return lines[2].Trim();
            }
            return null;
        }

        /// <summary>
        /// Album comes from the fifth non-empty line and artist from the text after the last '-' in
        /// the second line, so a second line "Song - Band" gives "Band". Each stays null when its
        /// line is absent, and the artist also when that line has no dash.
        /// </summary>
        private (string?, string?) ExtractAlbumAndArtistFromDescription(string description)
        {
            var lines = description.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            string? album = null, artist = null;
            if (lines.Length >= 5)
                album = lines[4].Trim();
            if (lines.Length >= 2)
            {
                var meta = lines[1].Trim();
                var lastDash = meta.LastIndexOf('-');
                if (lastDash != -1)
                    artist = meta.Substring(lastDash + 1).Trim();
            }
            return (album, artist);
        }
        /// <summary>
        /// An empty items array makes FirstOrDefault return a default JsonElement whose kind is
        /// Undefined, which maps to a null result.
        /// </summary>
        public async Task<YtSearchResult?> GetVideoDetailsAsync(string videoId)
        {
            var url = $"https://www.googleapis.com/youtube/v3/videos?" +
                      $"part=snippet,contentDetails&id={videoId}&key={_apiKey}";

            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(json);
            var items = document.RootElement.GetProperty("items");
            var videoItem = items.EnumerateArray().FirstOrDefault();
            if (videoItem.ValueKind != JsonValueKind.Undefined)
            {
                var snippet = videoItem.GetProperty("snippet");
                var contentDetails = videoItem.GetProperty("contentDetails");

                // Artist repeats the channel title; album, track, category and vote counts get
                // fixed values, and tags fall back to an empty list when the video has none.
                var result = new YtSearchResult
                {
                    Title = snippet.GetProperty("title").GetString()!,
                    URL = $"https://www.youtube.com/watch?v={videoId}",
                    Uploader = snippet.GetProperty("channelTitle").GetString()!,
                    ThumbnailUrl = snippet.GetProperty("thumbnails").GetProperty("default").GetProperty("url").GetString()!,
                    Duration = ParseDuration(contentDetails.GetProperty("duration").GetString()!),
                    Artist = snippet.GetProperty("channelTitle").GetString()!,
                    Album = null,
                    Track = null,
                    Tags = snippet.TryGetProperty("tags", out var tags)
                                ? tags.EnumerateArray().Select(t => t.GetString()).ToList()
                                : new List<string?>(),
                    UploadDate = snippet.GetProperty("publishedAt").GetString()!,
                    Category = "Unknown",
                    LikeCount = 0,
                    DislikeCount = 0
                };
                return result;
            }
            return null; // No video item found
        }

        /// <summary>
        /// The API sends ISO 8601 durations, which XmlConvert parses: "PT1H2M3S" becomes "01:02:03"
        /// and "PT4M13S" becomes "00:04:13".
        /// </summary>
        private string ParseDuration(string duration)
        {
            var timeSpan = System.Xml.XmlConvert.ToTimeSpan(duration);
            return timeSpan.ToString(@"hh\:mm\:ss");
        }

        /// <summary>
        /// Fetches fifty items per request, following nextPageToken until the API stops returning
        /// one; the first request sends no token. Progress receives the running count of added
        /// items, not a fraction.
        /// </summary>
        public async Task PopulateSongsCollectionAsync(string playlistId, ObservableCollection<YtSearchResult> songs, IProgress<double>? progress = null)
        {
            string nextPageToken = "";
            int processedItems = 0;
            do
            {
                var url = $"https://www.googleapis.com/youtube/v3/playlistItems?" +
                          $"part=snippet&maxResults=50&playlistId={playlistId}&key={_apiKey}" +
                          (!string.IsNullOrEmpty(nextPageToken) ? $"&pageToken={nextPageToken}" : "");

                var response = await _httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                // Procesar los elementos de la página actual
                var itemsPage = root.GetProperty("items");
                foreach (var item in itemsPage.EnumerateArray())
                {
                    // Items whose snippet lacks resourceId.videoId are skipped entirely and not
                    // counted toward progress.
                    var snippet = item.GetProperty("snippet");

                    // Asegurarse de que "resourceId" está presente
                    if (snippet.TryGetProperty("resourceId", out var resourceId) &&
                        resourceId.TryGetProperty("videoId", out var videoId))
                    {
                        string videoIdString = videoId.GetString()!;
                        // The add runs on the UI dispatcher because a collection bound to WPF
                        // controls may only be changed on their thread; Invoke waits until the add
                        // is done.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Only snippet fields are used, so duration, upload date and tags get
                            // placeholders.
                            songs.Add(new YtSearchResult
                            {
                                Title = snippet.GetProperty("title").GetString()!,
                                URL = $"https://www.youtube.com/watch?v={videoIdString}",
                                ThumbnailUrl = snippet.GetProperty("thumbnails").GetProperty("default").GetProperty("url").GetString()!,
                                Uploader = snippet.GetProperty("channelTitle").GetString()!,
                                Artist = snippet.GetProperty("channelTitle").GetString()!,
                                Album = null,
                                Duration = "Unknown",
                                Tags = new List<string?>(), // No tags initially
                                UploadDate = "Unknown",
                                Category = "Unknown",
                                LikeCount = 0,
                                DislikeCount = 0,
                                Channel = snippet.GetProperty("channelTitle").GetString()!, // Channel title
                                Track = null,
                            });
                        });

                        processedItems++;
                        progress?.Report(processedItems);
                    }
                }
                // A missing nextPageToken marks the last page; null ends the do-while because
                // IsNullOrEmpty treats it like an empty token.
                if (root.TryGetProperty("nextPageToken", out var nextPageTokenElement))
                {
                    nextPageToken = nextPageTokenElement.GetString()!;
                }
                else
                {
                    nextPageToken = null!;
                }
            } while (!string.IsNullOrEmpty(nextPageToken));
        }

        /// <summary>
        /// Strips the " - Topic" suffix, so "Band - Topic" becomes "Band"; Replace removes every
        /// occurrence, not just the trailing one.
        /// </summary>
        private string CleanArtistName(string artistName)
        {
            // Remove " - Topic" suffix if present
            if (artistName.EndsWith(" - Topic"))
            {
                return artistName.Replace(" - Topic", "").Trim();
            }
            return artistName;
        }

        /// <summary>
        /// Without a valid license the request is capped at five results, whatever maxResults was
        /// passed. The query is URL-escaped, and each returned item must carry id.videoId and the
        /// snippet fields read below, or parsing throws.
        /// </summary>
        public async Task<List<YtSearchResult>> SearchVideosAsync(string query, int maxResults = 100)
        {
            // Limitar results para usuarios no-Pro
            string? user = PureWPF.Config.ConfigManager.GetUser();
            string? key = PureWPF.Config.ConfigManager.GetKey();
            if (!Licensing.LicenseValidator.ValidateLicenseKey(user, key))
                maxResults = 5;

            var url = $"https://www.googleapis.com/youtube/v3/search?" +
                  $"part=snippet&type=video&maxResults={maxResults}&q={Uri.EscapeDataString(query)}&key={_apiKey}";
            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            var items = new List<YtSearchResult>();

            foreach (var item in root.GetProperty("items").EnumerateArray())
            {
                var snippet = item.GetProperty("snippet");
                var videoId = item.GetProperty("id").GetProperty("videoId").GetString();

                // Only snippet data is available here, so duration, upload date, category and tags
                // are placeholders, and Artist and Channel both repeat the channel title.
                items.Add(new YtSearchResult
                {
                    Title = snippet.GetProperty("title").GetString()!,
                    URL = $"https://www.youtube.com/watch?v={videoId}",
                    Uploader = snippet.GetProperty("channelTitle").GetString()!,
                    ThumbnailUrl = snippet.GetProperty("thumbnails").GetProperty("default").GetProperty("url").GetString()!,
                    Duration = "Unknown",
                    Tags = new List<string?>(),
                    UploadDate = "Unknown",
                    Category = "Unknown",
                    Artist = snippet.GetProperty("channelTitle").GetString()!,
                    Album = null,
                    LikeCount = 0,
                    DislikeCount = 0,
                    Channel = snippet.GetProperty("channelTitle").GetString()!,
                    Track = null,
                });
            }
            return items;
        }
    }
}
