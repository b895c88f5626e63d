/*
 * Tests YtSearch and SearchCacheRepository without network access. A shell script named yt-dlp is
 * put first on PATH; it records its arguments and replays canned JSON lines and stderr text. Most
 * canned hits break one filter, so the titles that survive show which filters the search applied.
 * Other tests check that an ERROR line on stderr becomes an exception and that
 * Program.SearchFilters prints the kept hits to the console. The last test checks that the
 * file-backed cache returns saved results per query.
 */
using SolbeTia.Core.Services;

namespace SolbeTia.Tests;

public class SearchTests
{
    /// <summary>
    /// Hits the way yt-dlp's --dump-json prints them, one object a line, one malformed object and a
    /// live stream without a view count.
    /// </summary>
    private static readonly string[] Hits =
    {
        Hit("Kept song", "https://example.test/kept", "Music", 245, 5000, "20210315"),
        Hit("Game clip", "https://example.test/game", "Gaming", 245, 5000, "20210315"),
        Hit("Long mix", "https://example.test/long", "Music", 601, 5000, "20210315"),
        Hit("Few views", "https://example.test/few", "Music", 245, 10, "20210315"),
        Hit("Too old", "https://example.test/old", "Music", 245, 5000, "20190101"),
        "{\"title\": \"Broken\", \"view_count\": }",
        Hit("Live stream", "https://example.test/live", "Music", 245, 5000, "20210315").Replace("5000", "null"),
        Hit("Also kept", "https://example.test/also", null, 60, 2000000, "20220101")
    };

    /// <summary>
    /// A null category leaves the categories key out entirely, as for Also kept, rather than
    /// writing an empty array. The doubled braces are literal JSON braces in the interpolated
    /// strings.
    /// </summary>
    private static string Hit(string title, string url, string? category, int duration, long views, string uploadDate) =>
        $"{{\"title\": \"{title}\", \"webpage_url\": \"{url}\", \"uploader\": \"Uploader\", \"view_count\": {views}, "
        + $"\"duration\": {duration}, \"tags\": [\"a\", \"b\"], \"upload_date\": \"{uploadDate}\", "
        + (category == null ? "" : $"\"categories\": [\"{category}\"], ")
        + "\"artist\": \"Artist\", \"album\": \"Album\", \"like_count\": 7, \"thumbnail\": \"https://example.test/t.jpg\", \"channel\": \"Channel\"}";

    /// <summary>
    /// Puts first on PATH a yt-dlp script that writes its arguments down and prints the given
    /// output, then runs the search.
    /// </summary>
    private static T WithFakeYtDlp<T>(string stdout, string stderr, Func<string, T> search)
    {
        string folder = TestSetup.TempFolder();
        File.WriteAllText(Path.Combine(folder, "stdout.txt"), stdout);
        File.WriteAllText(Path.Combine(folder, "stderr.txt"), stderr);
        string script = Path.Combine(folder, "yt-dlp");
        // The script first changes into its own folder, so args.txt lands beside it and the canned
        // files are found whatever the caller's working directory; echo "$@" joins the arguments
        // with spaces.
        File.WriteAllText(script, "#!/bin/sh\ncd \"$(dirname \"$0\")\"\necho \"$@\" > args.txt\ncat stdout.txt\ncat stderr.txt >&2\n");
        TestSetup.Run("chmod", "+x", script);

        string path = Environment.GetEnvironmentVariable("PATH")!;
        // Putting the folder first makes this script win over any other yt-dlp on PATH; the colon
        // separator follows Unix PATH syntax.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            return search(folder);
        }
        finally
        {
            // PATH belongs to the whole process, so it is restored in finally even when the search
            // throws, as it does in the error test.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void PerformSearch_KeepsTheHitsThatPassTheFilters()
    {
        var options = new YtSearchOptions { Query = "my query", Limit = 5, MinViews = 100, FromDate = "20200101", ToDate = "20241231" };

        // More warnings than the stderr pipe holds.
        string warnings = string.Concat(Enumerable.Repeat("WARNING: only a warning\n", 5000));
        // The search runs on a pool thread with a one-minute limit, so a yt-dlp left blocked on a
        // full stderr pipe fails the test on the timeout instead of hanging it; args.txt is read
        // only after the search has returned.
        var (results, args) = WithFakeYtDlp(string.Join("\n", Hits), warnings, folder => Task.Run(() =>
            (YtSearch.PerformSearch(options), File.ReadAllText(Path.Combine(folder, "args.txt")))).WaitAsync(TimeSpan.FromMinutes(1)).Result);

        // Because echo joins the arguments with spaces, this checks that Limit 5 and the query
        // become ytsearch5:my query, followed by --dump-json.
        Assert.StartsWith("ytsearch5:my query --dump-json", args);
        // Only two of the eight lines survive. The others have a Gaming category, a 601 s
        // duration, 10 views, a 2019 date, malformed JSON or a null view count, while the missing
        // categories key in Also kept does not exclude it.
        Assert.Equal(new[] { "Kept song", "Also kept" }, results.Select(r => r.Title));
        var kept = results[0];
        Assert.Equal("https://example.test/kept", kept.URL);
        // 245 seconds is shown as 00:04:05, from 4 × 60 + 5.
        Assert.Equal("00:04:05", kept.Duration);
        Assert.Equal(5000, kept.Views);
        Assert.Equal("Music", kept.Category);
        Assert.Equal(new[] { "a", "b" }, kept.Tags);
        Assert.Equal(7, kept.LikeCount);
    }

    [Fact]
    public void PerformSearch_ThrowsOnAnErrorFromYtDlp()
    {
        var options = new YtSearchOptions { Query = "my query", Limit = 5 };

        // Hits[0] on its own passes the filters, so the throw must come from the ERROR line on
        // stderr, and its text must appear in the message.
        var error = Assert.Throws<Exception>(() => WithFakeYtDlp(Hits[0], "ERROR: no network\n", _ => YtSearch.PerformSearch(options)));

        Assert.Contains("ERROR: no network", error.Message);
    }

    [Fact]
    public void SearchFilters_PrintsTheKeptHits()
    {
        var console = new StringWriter();
        var original = Console.Out;
        Console.SetOut(console);
        try
        {
            // The lambda returns 0 only because WithFakeYtDlp needs a result type.
            WithFakeYtDlp(string.Join("\n", Hits), "", _ => { Program.SearchFilters(); return 0; });
        }
        finally
        {
            Console.SetOut(original);
        }

        string printed = console.ToString();
        // Line endings are normalised so the expected block also matches with Windows newlines.
        // Kept song passed the first test's options but is missing here, so SearchFilters applies
        // stricter criteria than those options.
        Assert.Contains("Title: Also kept\nUploader: Uploader\nURL: https://example.test/also\nViews: 2000000\n"
            + "Duration: 00:01:00\nUpload Date: 20220101\nTags: a, b\n", printed.Replace("\r\n", "\n"));
        Assert.DoesNotContain("Title: Kept song", printed);
    }

    [Fact]
    public async Task SearchCache_GivesBackWhatWasSavedUnderTheQuery_WithoutDoubles()
    {
        // A fresh temporary folder gives each run its own database file, so no rows from an
        // earlier run are read back.
        var cache = new SearchCacheRepository(Path.Combine(TestSetup.TempFolder(), "SearchCache.db"));
        var first = new YtSearchResult
        {
            Title = "First", URL = "https://example.test/1", Uploader = "Uploader", Views = 12, Duration = "00:03:00",
            Tags = new List<string?> { "x", "y" }, UploadDate = "20210101", Category = "Music", Artist = "Artist",
            Album = "Album", Track = "Track", LikeCount = 3, DislikeCount = 1, ThumbnailUrl = "https://example.test/t.jpg",
            Channel = "Channel"
        };
        var second = new YtSearchResult { Title = "Second", URL = "https://example.test/2", Tags = new List<string?>() };
        var third = new YtSearchResult { Title = "Third", URL = "https://example.test/3", Tags = new List<string?>() };

        await cache.SaveSearchResultAsync("query", first);
        await cache.SaveSearchResultsBatchAsync("query", new List<YtSearchResult> { second, third });
        // Saving second again must not add a duplicate. The expected order of First, Third, Second
        // shows that the repeated save moves second to the end of the query's results.
        await cache.SaveSearchResultAsync("query", second);

        var cached = await cache.GetCachedResultsAsync("query");
        Assert.Equal(new[] { "First", "Third", "Second" }, cached.Select(r => r.Title));
        // Strict equivalence compares every public member on both sides, so each field set on
        // first, the tag list included, must survive the round trip.
        Assert.Equivalent(first, cached[0], strict: true);
        // Results are kept per query text, and a query that was never saved gives an empty list,
        // not null.
        Assert.Empty(await cache.GetCachedResultsAsync("other query"));
    }
}
