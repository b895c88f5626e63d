using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace SolbeTia.Core.Converter
{
    /// <summary>
    /// Converts audio with the ffmpeg.exe that the updater puts in the application folder.
    /// </summary>
    public class MediaConvert
    {
        private readonly string _ffmpegPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");

        /// <summary>
        /// The encoder and container for each format the Converter page offers; the container is
        /// named, so the format does not rest on the output's file extension.
        /// </summary>
        private static readonly Dictionary<string, (string Encoder, string Container)> Formats = new()
        {
            ["MP3"] = ("libmp3lame", "mp3"),
            ["M4A"] = ("aac", "ipod"),
            ["AAC"] = ("aac", "adts"),
            ["OPUS"] = ("libopus", "opus"),
            ["VORBIS"] = ("libvorbis", "ogg"),
            ["WAV"] = ("pcm_s16le", "wav"),
            ["FLAC"] = ("flac", "flac"),
            ["ALAC"] = ("alac", "ipod"),
            ["OGG"] = ("libvorbis", "ogg")
        };

        /// <summary>
        /// Overwrites outputPath; bitrate is in kbps, or null for the encoder's default. Throws
        /// with ffmpeg's error text when ffmpeg fails.
        /// </summary>
        public async Task ConvertMediaFileAsync(string inputPath, string outputPath, string format, int? bitrate)
        {
            var (encoder, container) = Formats[format.ToUpperInvariant()];
            var psi = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                ArgumentList = { "-v", "error", "-y", "-i", inputPath, "-vn", "-c:a", encoder },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            if (bitrate != null)
            {
                psi.ArgumentList.Add("-b:a");
                psi.ArgumentList.Add($"{bitrate}k");
            }
            psi.ArgumentList.Add("-f");
            psi.ArgumentList.Add(container);
            psi.ArgumentList.Add(outputPath);

            using var process = Process.Start(psi);
            var output = process.StandardOutput.ReadToEndAsync();
            string error = await process.StandardError.ReadToEndAsync();
            await output;
            await process.WaitForExitAsync();

            if (process.ExitCode != 0)
                throw new Exception($"ffmpeg failed: {error.Trim()}");
        }
    }
}
