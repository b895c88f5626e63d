using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PureWPF.Config;
using SolbeTia.Core.DataModels;
using System.Net.Http;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp;     // Provides Image
using SixLabors.ImageSharp.PixelFormats; // Provides Rgba32
using System.Diagnostics;
using TagLib;                  // For audio metadata tagging
using System.Collections.Generic;
using System.Linq;
using PureWPF.Resources;
using PureWPF.Helpers;
using File = System.IO.File;

namespace SolbeTia.Core.Services
{
    /// <summary>
    /// Service for interacting with yt-dlp, with optional MessageService notifications.
    /// </summary>
    public class YtDlpService
    {
        private string _ytDlpPath;

        /// <summary>
        /// The service needs yt-dlp.exe next to the application; if it is missing, the message is
        /// logged and the whole process is ended.
        /// </summary>
        public YtDlpService()
        {
            _ytDlpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yt-dlp.exe");

            if (!File.Exists(_ytDlpPath))
            {
                MessageService.Instance.LogMessage("yt-dlp.exe not found in the application directory.");

                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Gets the number of tracks in a playlist by calling yt-dlp with --flat-playlist.
        /// </summary>
        public async Task<int> GetPlaylistTrackCount(string playlistUrl)
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = _ytDlpPath,
                ArgumentList = { "--flat-playlist", "--no-warnings", "--get-title", playlistUrl ?? string.Empty },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = Process.Start(psi))
            {
                if (process != null)
                {
                    // Read error stream too, so we can show any "ERROR: ..." messages
                    var errorTask = process.StandardError.ReadToEndAsync();

                    // Read standard output
                    string output = await process.StandardOutput.ReadToEndAsync();
                    string errorOutput = await errorTask;

                    // Both streams are read together and in full before waiting, so a full pipe
                    // cannot stall the exit.
                    process.WaitForExit();

                    if (!string.IsNullOrWhiteSpace(errorOutput))
                    {
                        MessageService.Instance.LogMessage($"yt-dlp error: {errorOutput}");
                    }

                    if (process.ExitCode != 0)
                    {
                        // Show a message with the exit code
                        MessageService.Instance.LogMessage($"yt-dlp exited with code {process.ExitCode}");

                        if (!string.IsNullOrWhiteSpace(output))
                        {
                            // Count track lines
                            var lines = output.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                            return lines.Length;
                        }
                        else
                        {
                            throw new Exception($"yt-dlp failed with exit code {process.ExitCode} and no output.");
                        }
                    }
                    else
                    {
                        // Count track lines
                        var lines = output.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        return lines.Length;
                    }
                }
            }

            // Reached only when Process.Start returns null.
            return 0;
        }

        /// <summary>
        /// Retrieves metadata for a single YouTube or Apple Music video using yt-dlp --dump-json.
        /// </summary>
        public async Task<DownloadItem> GetVideoMetadataAsync(string videoUrl)
        {
            using Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _ytDlpPath,
                    ArgumentList = { "--dump-json", videoUrl ?? string.Empty },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();

            // Both streams are drained before the wait, so warnings on stderr cannot fill its pipe.
            var errorTask = process.StandardError.ReadToEndAsync();
            string output = await process.StandardOutput.ReadToEndAsync();
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                string error = await errorTask;
                throw new Exception($"yt-dlp failed: {error}");
            }

            // Expects exactly one JSON document; a playlist URL that prints several objects fails
            // to parse here.
            var data = JsonSerializer.Deserialize<JsonElement>(output);

            var item = new DownloadItem
            {
                Url = videoUrl,
                Title = data.GetProperty("title").GetString(),
                Artist = data.TryGetProperty("artist", out var artist) ? artist.GetString() : "Unknown",
                Album = data.TryGetProperty("album", out var album) ? album.GetString() : "Unknown",
                CoverArtUrl = data.TryGetProperty("thumbnail", out var thumbnail) ? thumbnail.GetString() : null,
                Status = "Pending"
            };

            return item;
        }

        /// <summary>
        /// Downloads a single YouTube video with optional audio format conversion and additional options.
        /// Thumbnail is embedded into the MP3 if audioOnly is true.
        /// </summary>
        public async Task DownloadVideoAsync(string url, string outputPath, bool audioOnly)
        {
            if (!File.Exists(_ytDlpPath))
            {
                MessageService.Instance.ShowNotification(Strings.YtDlpNotFound);
                throw new FileNotFoundException("yt-dlp.exe not found!");
            }

            // Fetch user-selected config settings
            string audioFormat = ConfigManager.GetAudioFormat().ToLower();
            string videoFormat = ConfigManager.GetVideoFormat().ToLower();
            string audioBitrate = ConfigManager.GetAudioBitrate().ToLower();
            string videoBitrate = ConfigManager.GetVideoBitrate().ToLower();
            string videoResolution = ConfigManager.GetVideoResolution().ToLower();
            // Construct command arguments based on mode

            var arguments = audioOnly
                ? new List<string> { "-x", "--audio-format", audioFormat, "--audio-quality", audioBitrate, "--add-metadata", "--write-thumbnail", "-o", outputPath, url }
                : new List<string> { "--format", $"bestvideo[ext={videoFormat}][height<={videoResolution}]+bestaudio/best", "-o", outputPath, url };

            await RunProcessAsync(_ytDlpPath, arguments);

            // Embed the thumbnail into the audio file if audioOnly mode is selected.
            if (audioOnly)
            {
                // The thumbnail is looked up as "<outputPath>.jpg", or as ".webp" before
                // conversion.
                var thumbnailPath = outputPath + ".jpg";
                var webpPath = outputPath + ".webp";

                // Check if yt-dlp downloaded a .webp thumbnail and convert it to JPG.
                if (File.Exists(webpPath))
                {
                    // A webp thumbnail is re-encoded to the JPG path first, so the crop and embed
                    // steps below always work from a JPEG.
                    ConvertWebpToJpg(webpPath, thumbnailPath);
                    File.Delete(webpPath);
                }

                // Check for a valid JPG thumbnail.
                if (File.Exists(thumbnailPath))
                {
                    // Crop the thumbnail to a 1:1 aspect ratio.
                    string croppedThumbnailPath = CropImageToSquare(thumbnailPath);

                    // Embed the cropped thumbnail into the audio file using TagLib#; yt-dlp names
                    // vorbis files .ogg, and aac and alac files .m4a.
                    var audioFilePath = outputPath + "." + (audioFormat switch { "vorbis" => "ogg", "aac" or "alac" => "m4a", _ => audioFormat });
                    EmbedThumbnailIntoAudio(audioFilePath, croppedThumbnailPath);

                    // Clean up temporary thumbnail files.
                    File.Delete(thumbnailPath);
                    File.Delete(croppedThumbnailPath);
                }
            }
        }

        /// <summary>
        /// Converts a .webp image to .jpg using ImageSharp.
        /// </summary>
        private void ConvertWebpToJpg(string webpPath, string jpgPath)
        {
            // Convert between types
            using (var image = SixLabors.ImageSharp.Image.Load(webpPath))
            {
                image.SaveAsJpeg(jpgPath);
            }
        }

        /// <summary>
        /// Crops an image to a 1:1 aspect ratio using ImageSharp and returns the path to the cropped image.
        /// </summary>
        private string CropImageToSquare(string imagePath)
        {
            using (SixLabors.ImageSharp.Image<Rgba32> image = SixLabors.ImageSharp.Image.Load<Rgba32>(imagePath))
            {
                // Centre crop: for 1280x720 the side is 720, x is 280 and y is 0.
                int sideLength = Math.Min(image.Width, image.Height);
                int x = (image.Width - sideLength) / 2;
                int y = (image.Height - sideLength) / 2;

                // Crop the image so that it's a square
                image.Mutate(ctx => ctx.Crop(new SixLabors.ImageSharp.Rectangle(x, y, sideLength, sideLength)));

                // Remove any _thumbnail suffix from the name
                string newFileName = Path.GetFileNameWithoutExtension(imagePath).Replace("_thumbnail", "");
                // Create a new path for the cropped image
                string croppedPath = Path.Combine(Path.GetDirectoryName(imagePath), newFileName + "_cropped_thumbnail.jpg");
                // Save the cropped image
                image.Save(croppedPath, new JpegEncoder());
                return croppedPath;
            }
        }

        /// <summary>
        /// Embeds the thumbnail into the audio file using TagLib#.
        /// </summary>
        private void EmbedThumbnailIntoAudio(string audioFilePath, string thumbnailPath)
        {
            try
            {
                // Determine file extension
                string ext = Path.GetExtension(audioFilePath).ToLowerInvariant();

                // Open the audio file
                using var file = TagLib.File.Create(audioFilePath);

                // Read the bytes of the cropped thumbnail
                var imageBytes = System.IO.File.ReadAllBytes(thumbnailPath);

                // Create a picture object
                var picture = new TagLib.Picture
                {
                    Data = new ByteVector(imageBytes),
                    Type = PictureType.FrontCover,
                    MimeType = "image/jpeg"
                };

                // Different formats store pictures in slightly different ways
                switch (ext)
                {
                    case ".mp3":
                        // MP3 typically uses ID3v2 tags
                        if (file.GetTag(TagLib.TagTypes.Id3v2, true) is TagLib.Id3v2.Tag id3v2Tag)
                        {
                            // Ensure ID3v2.3 for maximum compatibility
                            id3v2Tag.Version = 3;
                        }
                        file.Tag.Pictures = new IPicture[] { picture };
                        break;
                    case ".m4a":
                    case ".mp4":
                    case ".alac":
                        // .m4a uses Apple (MP4) metadata
                        if (file.GetTag(TagLib.TagTypes.Apple, true) is TagLib.Mpeg4.AppleTag appleTag)
                        {
                            appleTag.Pictures = new IPicture[] { picture };
                        }
                        else
                        {
                            // If the tag is not found or not supported, skip
                            return;
                        }
                        break;
                    case ".ogg":
                    case ".flac":
                    case ".opus":
                    case ".vorbis":
                        // These formats typically embed pictures via Vorbis comments
                        {
                            // Xiph comments hold the pictures for the Ogg and FLAC family.
                            var tag = file.GetTag(TagLib.TagTypes.Xiph, true);
                            tag.Pictures = new IPicture[] { picture };
                        }
                        break;
                    default:
                        // For unrecognized formats, skip embedding
                        return;
                }

                // Save changes back to the file
                file.Save();
            }
            catch (Exception ex)
            {
                MessageService.Instance.LogMessage($"❌ Error embedding thumbnail into {audioFilePath}: {ex.Message}");
            }
        }


        /// <summary>
        /// Downloads multiple YouTube videos concurrently with an optional custom audio format.
        /// </summary>
        public async Task DownloadVideosAsync(List<(string Url, string OutputPath, bool AudioOnly)> downloadItems)
        {
            // The semaphore limits how many DownloadVideoAsync calls run at once; every item
            // starts a task right away and waits for a slot.
            int maxDownloads = ConfigManager.GetMaxDownloads();
            SemaphoreSlim semaphore = new SemaphoreSlim(maxDownloads); // Get the max downloads from the config

            await Task.WhenAll(downloadItems.Select(async item =>
            {
                await semaphore.WaitAsync();
                try
                {
                    await DownloadVideoAsync(item.Url, item.OutputPath, item.AudioOnly);
                }
                finally
                {
                    // Release runs in finally, so a failed download still frees its slot.
                    semaphore.Release();
                }
            }));
        }

        /// <summary>
        /// Helper function to run a process asynchronously.
        /// </summary>
        private async Task RunProcessAsync(string exePath, IEnumerable<string> arguments)
        {
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var argument in arguments)
                psi.ArgumentList.Add(argument ?? string.Empty);

            using var process = new Process { StartInfo = psi };

            // Simple handlers to log output/errors
            process.OutputDataReceived += (sender, e) =>
            {
                if (!String.IsNullOrEmpty(e.Data))
                    Console.WriteLine(e.Data);
            };

            process.ErrorDataReceived += (sender, e) =>
            {
                if (!String.IsNullOrEmpty(e.Data))
                    Console.Error.WriteLine(e.Data);
            };

            try
            {
                process.Start();
                // Async reading must start right after Start so neither pipe fills up and blocks
                // the child.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Wait for process to exit asynchronously
                await Task.Run(() => process.WaitForExit());
            }
            catch (Exception ex)
            {
                throw new Exception("Error running process: " + ex.Message, ex);
            }

            if (process.ExitCode != 0)
                throw new Exception($"{Path.GetFileName(exePath)} exited with code {process.ExitCode}");
        }

        /// <summary>
        /// Optional simpler approach to download a single YouTube video.
        /// </summary>
        public void DownloadVideo(string videoUrl, string downloadPath)
        {
            // Stdout is redirected and read to its end, so large output cannot fill the pipe before
            // WaitForExit returns.
            ProcessStartInfo processInfo = new ProcessStartInfo
            {
                FileName = _ytDlpPath,
                ArgumentList = { "-o", downloadPath ?? string.Empty, videoUrl ?? string.Empty },
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = Process.Start(processInfo))
            {
                if (process != null)
                {
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Fetches video URLs in a playlist using yt-dlp and the --flat-playlist option.
        /// </summary>
        public async Task<List<string>> ExtractPlaylistItemsAsync(string playlistUrl)
        {
            if (string.IsNullOrEmpty(playlistUrl))
            {
                throw new ArgumentException("Playlist URL cannot be null or empty.");
            }

            var videoUrls = new List<string>();

            using Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _ytDlpPath,
                    ArgumentList = { "--flat-playlist", "--dump-json", playlistUrl },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            var errorTask = process.StandardError.ReadToEndAsync();

            // Each --dump-json line is one playlist entry; lines that fail to parse are logged and
            // skipped.
            while (!process.StandardOutput.EndOfStream)
            {
                string line = await process.StandardOutput.ReadLineAsync();
                if (!string.IsNullOrEmpty(line))
                {
                    try
                    {
                        var data = JsonSerializer.Deserialize<JsonElement>(line);
                        if (data.TryGetProperty("url", out var urlProp))
                        {
                            videoUrls.Add(urlProp.GetString());
                        }
                    }
                    catch (JsonException ex)
                    {
                        MessageService.Instance.LogMessage("Error parsing JSON: " + ex.Message);
                    }
                }
            }

            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                // Stderr is drained alongside stdout, and shown only when the exit code is nonzero.
                string error = await errorTask;
                throw new Exception("yt-dlp failed: " + error);
            }

            return videoUrls;
        }

    }
}
