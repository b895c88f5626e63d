/*
 * Lists a playlist's entry URLs, then fetches each entry's metadata and enqueues it before
 * fetching the next. onTrackEnqueued runs after each enqueue, so callers can count progress. If a
 * metadata call throws, the loop stops there, and the entries already enqueued stay queued.
 */
using System;
using System.Threading.Tasks;

namespace SolbeTia.Core.Services
{
    /// <summary>
    /// Turns a playlist URL into queued downloads, one entry at a time.
    /// </summary>
    public class DownloadUrlAnalyzer
    {
        private readonly YtDlpService _ytDlpService;

        public DownloadUrlAnalyzer(YtDlpService ytDlpService)
        {
            _ytDlpService = ytDlpService;
        }

        public async Task GetPlaylistItemsWithMetadataAsync(string playlistUrl, DownloadQueue queue, bool audioOnly, Action onTrackEnqueued)
        {
            foreach (var url in await _ytDlpService.ExtractPlaylistItemsAsync(playlistUrl))
            {
                var item = await _ytDlpService.GetVideoMetadataAsync(url);
                item.AudioOnly = audioOnly;
                queue.Enqueue(item);
                onTrackEnqueued?.Invoke();
            }
        }
    }
}
