/*
 * Sends a Chromaprint fingerprint and its duration to the AcoustID lookup service and asks for
 * recording metadata. It parses the JSON reply and flattens each entry of "results" into an
 * AcoustidResult through ToResult. Every exception inside the try is caught and becomes a null
 * response: network errors, a non-success status, a missing "results" property, or a recording
 * that cannot be read. Callers therefore test for null instead of catching.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace SolbeTia.Core.AcoustID
{
    /// <summary>
    /// The lookup's results, under the lower-case names the Tags page reads.
    /// </summary>
    public class AcoustidResponse
    {
        public List<AcoustidResult> results { get; set; }
    }

    /// <summary>
    /// One result, taken from its first recording and that recording's first artist.
    /// </summary>
    public class AcoustidResult
    {
        public string musicbrainz_recording_id { get; set; }
        public string title { get; set; }
        public string artist { get; set; }
    }

    public static class AcoustidApiCall
    {
        private const string ClientKey = "YOUR_ACOUSTID_CLIENT_KEY";

        /// <summary>
        /// Looks the fingerprint up with recording metadata; null when the call fails.
        /// </summary>
        public static async Task<AcoustidResponse> QueryAsync(string fingerprint, int duration)
        {
            try
            {
                using var client = new HttpClient();
                // The values go in a form-encoded POST body. meta=recordings is what makes each
                // result carry the "recordings" array that ToResult reads.
                var response = await client.PostAsync("https://api.acoustid.org/v2/lookup", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client"] = ClientKey,
                    ["meta"] = "recordings",
                    ["duration"] = duration.ToString(),
                    ["fingerprint"] = fingerprint
                }));
                response.EnsureSuccessStatusCode();

                // ToList runs inside this using scope, so every string is copied out before the
                // document is disposed.
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                return new AcoustidResponse
                {
                    results = document.RootElement.GetProperty("results").EnumerateArray().Select(ToResult).ToList()
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps one entry per result. A result with no "recordings", or with an empty array,
        /// yields an AcoustidResult whose three fields are all null.
        /// </summary>
        private static AcoustidResult ToResult(JsonElement result)
        {
            if (!result.TryGetProperty("recordings", out var recordings) || recordings.GetArrayLength() == 0)
                return new AcoustidResult();

            var recording = recordings[0];
            // Only the first recording and its first artist are used. A recording without "id"
            // makes GetProperty throw, and QueryAsync then returns null for the whole lookup.
            return new AcoustidResult
            {
                musicbrainz_recording_id = recording.GetProperty("id").GetString(),
                title = recording.TryGetProperty("title", out var title) ? title.GetString() : null,
                artist = recording.TryGetProperty("artists", out var artists) && artists.GetArrayLength() > 0
                    ? artists[0].GetProperty("name").GetString()
                    : null
            };
        }
    }
}
