using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using PureWPF.Helpers;
using PureWPF.Resources;

namespace SolbeTia.Core.MusicBrainz
{
    /// <summary>
    /// Represents extended tag data from MusicBrainz for a given recording.
    /// </summary>
    public class TagInfo
    {
        public string Album { get; set; }
        public string TrackNumber { get; set; }
        public string Genre { get; set; }
        public string Year { get; set; }
        public string CoverArtUrl { get; set; } // Link to official release cover art
    }

    /// <summary>
    /// Provides methods to complete missing tags for a track using MusicBrainz and Cover Art Archive.
    /// </summary>
    public class MusicBrainzAPI
    {
        /// <summary>
        /// One client is kept for every request so the User-Agent header set below applies to each
        /// call.
        /// </summary>
        private readonly HttpClient _httpClient;

        public MusicBrainzAPI()
        {
            _httpClient = new HttpClient();
            // MusicBrainz requires a valid User-Agent header
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "SolbeTiaApp/1.0 (your-email@example.com)");
        }

        /// <summary>
        /// Given a MusicBrainz recording MBID, retrieves extended tag information,
        /// including the album, track number, release year, genre, and cover art URL from the Cover Art Archive.
        /// </summary>
        /// <param name="recordingId">The MBID of the recording.</param>
        /// <returns>A TagInfo object with the complete data.</returns>
        public async Task<TagInfo> CompleteTags(string recordingId)
        {
            // Throws for blank input; every other failure returns an empty TagInfo.
            if (string.IsNullOrWhiteSpace(recordingId))
                throw new ArgumentException(Strings.RecordingIDEmpty, nameof(recordingId));

            string url = $"https://musicbrainz.org/ws/2/recording/{recordingId}?inc=releases+artists+tags+genres&fmt=json";

            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();

                string responseBody = await response.Content.ReadAsStringAsync();
                using JsonDocument doc = JsonDocument.Parse(responseBody);
                JsonElement root = doc.RootElement;

                // Variables for our TagInfo
                string album = null;
                string trackNumber = null;
                string genre = null;
                string year = null;
                string coverArtUrl = null;

                // The "releases" array typically contains albums where this recording appeared.
                // We'll look for the first release to extract details.
                if (root.TryGetProperty("releases", out JsonElement releases) && releases.GetArrayLength() > 0)
                {
                    // Only the first release is used, so album, year, track and cover all come
                    // from that one release.
                    JsonElement release = releases[0];

                    // Album/Release title
                    album = release.GetProperty("title").GetString();

                    // Release date might be in YYYY-MM-DD format. We'll parse out the year (YYYY).
                    if (release.TryGetProperty("date", out JsonElement dateElement))
                    {
                        string dateStr = dateElement.GetString();
                        // e.g., "2023-10-22" -> extract "2023"
                        if (!string.IsNullOrEmpty(dateStr) && dateStr.Length >= 4)
                        {
                            year = dateStr.Substring(0, 4);
                        }
                    }

                    // If the release has an ID, we can retrieve front cover art from CoverArtArchive
                    if (release.TryGetProperty("id", out JsonElement releaseIdElement))
                    {
                        string releaseId = releaseIdElement.GetString();
                        if (!string.IsNullOrEmpty(releaseId))
                        {
                            // Builds the 250-pixel front-cover URL from the release ID; the image
                            // is not fetched here.
                            coverArtUrl = $"https://coverartarchive.org/release/{releaseId}/front-250";
                        }
                    }

                    // The "media" object within a release typically includes track listing info
                    if (release.TryGetProperty("media", out JsonElement media) && media.GetArrayLength() > 0)
                    {
                        JsonElement mediaItem = media[0];
                        if (mediaItem.TryGetProperty("tracks", out JsonElement tracks) && tracks.GetArrayLength() > 0)
                        {
                            // For simplicity, we'll take the first track's number.
                            var firstTrack = tracks[0];

                            // e.g., "number": "01". It can vary depending on the release format
                            trackNumber = firstTrack.GetProperty("number").GetString();
                        }
                    }
                }

                // Genres or tags might be found at the root level
                // "genres" typically appear as: [{"count":1,"id":"...","name":"Alt Rock"}, ...]
                if (root.TryGetProperty("genres", out JsonElement genres) && genres.GetArrayLength() > 0)
                {
                    // We'll just use the first genre name
                    var firstGenre = genres[0];
                    genre = firstGenre.GetProperty("name").GetString();
                }
                else
                {
                    // Sometimes they're found under "tags"
                    if (root.TryGetProperty("tags", out JsonElement tags) && tags.GetArrayLength() > 0)
                    {
                        var firstTag = tags[0];
                        genre = firstTag.GetProperty("name").GetString();
                    }
                }

                // Build and return the TagInfo object
                return new TagInfo
                {
                    Album = album,
                    TrackNumber = trackNumber,
                    Genre = genre,
                    Year = year,
                    CoverArtUrl = coverArtUrl
                };
            }
            catch (Exception ex)
            {
                // Errors become a TagInfo with all fields null, so callers must check each field.
                Console.WriteLine($"{Strings.MusicBrainzApiError}: {ex.Message}");
                // Return empty TagInfo to avoid null references in calling code
                return new TagInfo();
            }
        }

        /// <summary>
        /// Downloads the cover art from the provided URL and embeds it into the given audio file.
        /// </summary>
        private async Task<bool> DownloadAndEmbedCoverAsync(string filePath, string coverArtUrl)
        {
            try
            {
                using var httpClient = new HttpClient();
                byte[] imageData = await httpClient.GetByteArrayAsync(coverArtUrl);

                // The downloaded bytes are always labelled JPEG, whatever format the server
                // returned.
                using var file = TagLib.File.Create(filePath);
                var picture = new TagLib.Picture
                {
                    Data = imageData,
                    Type = TagLib.PictureType.FrontCover,
                    Description = "Cover",
                    MimeType = "image/jpeg"
                };

                file.Tag.Pictures = new TagLib.IPicture[] { picture };
                file.Save();

                return true;
            }
            catch (Exception ex)
            {
                MessageService.Instance.ShowNotification($"{Strings.FailedEmbedCover}: {ex.Message}");
                return false;
            }
        }
    }
}
