/*
 * Exercises YtDlpService and DownloadQueue against the MediaServer fixture, one instance of which
 * is shared by every test of the class. The tests cover metadata and playlist reads, an audio-only
 * download with its embedded cover, and a playlist queued and downloaded end to end. Some tests
 * change process-wide state: the audio format, the download folder and a handler on the
 * MessageService singleton. The format and the handler are put back in finally blocks, and
 * TestSetup turns off parallel test runs.
 */
using System.Collections.Concurrent;
using PureWPF.Config;
using PureWPF.Helpers;
using SixLabors.ImageSharp;
using SolbeTia.Core.DataModels;
using SolbeTia.Core.Services;

namespace SolbeTia.Tests;

public class DownloadTests : IClassFixture<MediaServer>
{
    private readonly MediaServer _server;
    private readonly YtDlpService _ytDlp = new();

    public DownloadTests(MediaServer server) => _server = server;

    [Fact]
    public async Task GetVideoMetadataAsync_GivesThePagesTitle_AndThrowsOnAUrlThatFails()
    {
        DownloadItem item = await _ytDlp.GetVideoMetadataAsync(_server.PageUrl);

        Assert.Contains("Test Song", item.Title);
        Assert.Equal(_server.PageUrl, item.Url);
        Assert.Equal("Pending", item.Status);
        // MediaServer answers missing.html with 404, so yt-dlp fails and the service must throw.
        await Assert.ThrowsAsync<Exception>(() => _ytDlp.GetVideoMetadataAsync(_server.Url + "missing.html"));
    }

    [Fact]
    public async Task PlaylistCountAndEntries_ComeFromTheFeed_AndAUrlThatFailsThrows()
    {
        Assert.Equal(2, await _ytDlp.GetPlaylistTrackCount(_server.PlaylistUrl));
        Assert.Equal(2, (await _ytDlp.ExtractPlaylistItemsAsync(_server.PlaylistUrl)).Count);

        string missing = _server.Url + "missing-playlist.rss";
        await Assert.ThrowsAsync<Exception>(() => _ytDlp.GetPlaylistTrackCount(missing));
        await Assert.ThrowsAsync<Exception>(() => _ytDlp.ExtractPlaylistItemsAsync(missing));
    }

    [Fact]
    public async Task DownloadVideoAsync_AudioOnly_EmbedsTheThumbnailAsASquareFrontCover()
    {
        string folder = TestSetup.TempFolder();
        string outputPath = Path.Combine(folder, "song");

        await _ytDlp.DownloadVideoAsync(_server.PageUrl, outputPath, audioOnly: true);

        // The mp3 must be the only file left in the folder, so neither the thumbnail nor any
        // intermediate file may remain beside it.
        Assert.Equal(new[] { outputPath + ".mp3" }, Directory.GetFiles(folder));
        var picture = Assert.Single(TagLib.File.Create(outputPath + ".mp3").Tag.Pictures);
        Assert.Equal(TagLib.PictureType.FrontCover, picture.Type);
        using var cover = Image.Load(picture.Data.Data);
        // The served thumbnail is 320x180, so equal sides show that it was made square before it
        // was embedded.
        Assert.Equal(cover.Width, cover.Height);

        // The audio format is process-wide, so it is reset to mp3 in finally even if the vorbis
        // download throws, which keeps later tests on MP3.
        ConfigManager.SetAudioFormat("vorbis");
        try
        {
            await _ytDlp.DownloadVideoAsync(_server.PageUrl, Path.Combine(folder, "vorbis"), audioOnly: true);
        }
        finally
        {
            ConfigManager.SetAudioFormat("mp3");
        }
        // The vorbis setting produces a file with the .ogg extension, and the cover must be
        // embedded there too.
        Assert.Single(TagLib.File.Create(Path.Combine(folder, "vorbis.ogg")).Tag.Pictures);
        await Assert.ThrowsAsync<Exception>(() => _ytDlp.DownloadVideoAsync(_server.Url + "missing.html", Path.Combine(folder, "missing"), audioOnly: true));
    }

    [Fact]
    public async Task PlaylistItems_AreQueuedAndDownloadedIntoTheDownloadFolder()
    {
        string folder = TestSetup.TempFolder();
        ConfigManager.SetDownloadFolder(folder);
        var queue = new DownloadQueue();
        var statuses = new ConcurrentQueue<string>();
        queue.DownloadStatusChanged += item => statuses.Enqueue(item.Status);
        var done = new TaskCompletionSource();
        // The test ends on the first progress report of 100 or more; TrySetResult tolerates that
        // report arriving more than once.
        Action<double> onProgress = progress => { if (progress >= 100) done.TrySetResult(); };
        MessageService.Instance.ProgressUpdated += onProgress;
        int enqueued = 0;
        try
        {
            // The callback counts each playlist entry as the analyzer hands it to the queue.
            await queue.EnqueueItemsAsync(() => new DownloadUrlAnalyzer(_ytDlp)
                .GetPlaylistItemsWithMetadataAsync(_server.PlaylistUrl, queue, audioOnly: true, () => enqueued++));
            // The three-minute cap makes a stalled download fail the test instead of hanging it.
            await done.Task.WaitAsync(TimeSpan.FromMinutes(3));
        }
        finally
        {
            MessageService.Instance.ProgressUpdated -= onProgress;
        }

        Assert.Equal(2, enqueued);
        Assert.All(queue.Items, item => Assert.Equal("Completed", item.Status));
        // The two downloads report their statuses in no fixed order, so the statuses are sorted
        // before comparing: each item reports Downloading once and Completed once.
        Assert.Equal(new[] { "Completed", "Completed", "Downloading", "Downloading" }, statuses.Order());
        Assert.Equal(2, Directory.GetFiles(folder, "*.mp3").Length);
    }
}
