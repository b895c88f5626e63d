using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PureWPF.Config;
using PureWPF.Helpers;
using SolbeTia.Core.DataModels;

namespace SolbeTia.Core.Services
{
    /// <summary>
    /// Holds the queued downloads and runs the pending ones through yt-dlp, no more at once than
    /// the configured maximum.
    /// </summary>
    public class DownloadQueue
    {
        private readonly YtDlpService _ytDlpService = new YtDlpService();
        private readonly SemaphoreSlim _slots = new SemaphoreSlim(ConfigManager.GetMaxDownloads());
        private readonly HashSet<DownloadItem> _started = new HashSet<DownloadItem>();

        public ObservableCollection<DownloadItem> Items { get; } = new ObservableCollection<DownloadItem>();

        public event Action<DownloadItem> DownloadStatusChanged;

        public void Enqueue(DownloadItem item)
        {
            lock (_started)
                Items.Add(item);
        }

        /// <summary>
        /// Awaits the caller's enqueuing, then starts the downloads without waiting for them.
        /// </summary>
        public async Task EnqueueItemsAsync(Func<Task> enqueueItems)
        {
            await enqueueItems();
            StartProcessing();
        }

        /// <summary>
        /// Starts every pending item that no earlier call has taken. Progress goes from 50 to 100
        /// as the items finish; the enqueue phase fills 0 to 50.
        /// </summary>
        public void StartProcessing()
        {
            List<DownloadItem> batch;
            lock (_started)
                batch = Items.Where(item => item.Status == "Pending" && _started.Add(item)).ToList();

            int finished = 0;
            foreach (var item in batch)
                _ = Download(item);

            async Task Download(DownloadItem item)
            {
                await _slots.WaitAsync();
                try
                {
                    SetStatus(item, "Downloading");
                    await _ytDlpService.DownloadVideoAsync(item.Url, item.OutputPath ?? DefaultOutputPath(item), item.AudioOnly);
                    SetStatus(item, "Completed");
                }
                catch (Exception ex)
                {
                    SetStatus(item, "Failed");
                    MessageService.Instance.ShowNotification($"Download of {item.Title ?? item.Url} failed: {ex.Message}");
                }
                finally
                {
                    _slots.Release();
                }
                MessageService.Instance.UpdateProgress(50 + 50.0 * Interlocked.Increment(ref finished) / batch.Count);
            }
        }

        /// <summary>
        /// The title, made safe for a file name, in the download folder; DownloadVideoAsync adds
        /// the audio extension itself.
        /// </summary>
        private static string DefaultOutputPath(DownloadItem item)
        {
            string name = string.Join("_", item.Title.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(ConfigManager.GetDownloadFolder(), item.AudioOnly ? name : $"{name}.{ConfigManager.GetVideoFormat()}");
        }

        private void SetStatus(DownloadItem item, string status)
        {
            item.Status = status;
            DownloadStatusChanged?.Invoke(item);
        }
    }
}
