/*
 * Runs one fixed YouTube search through YtSearch and prints whatever survives its filters to the
 * console.
 */
namespace SolbeTia.Core.Services
{
    public class Program
    {
        public static void SearchFilters()
        {
            // Limit is spliced into the yt-dlp query, while MinViews and the date bounds are
            // applied afterwards by YtSearch.IsValidVideo.
            var options = new YtSearchOptions
            {
                Query = "My Bloody Valentine",
                Limit = 10,
                FromDate = "2020-01-01",
                ToDate = "2025-01-01",
                MinViews = 1000000, // Minimum view count filter
                IsMusicOnly = true // Only search music
            };

            var results = YtSearch.PerformSearch(options);
            YtSearch.DisplayResults(results);
        }
    }
}
