/*
 * Searches YouTube through the yt-dlp command line and turns its JSON output into filtered
 * YtSearchResult objects. PerformSearch builds a "ytsearchN:query" request, reads all of stdout
 * and stderr, and writes the raw stdout to yt-dlp-output.log in the working directory. It then
 * cuts the text into single JSON objects and hands each to ParseVideo, which maps the fields and
 * formats the duration. IsValidVideo then drops entries by category, length, views and upload
 * date, and DisplayResults prints the survivors.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using PureWPF.Helpers;

namespace SolbeTia.Core.Services
{
    public class YtSearch
    {
        public static List<YtSearchResult> PerformSearch(YtSearchOptions options)
        {
            var results = new List<YtSearchResult>();
            string targetSite = "ytsearch"; // Force YouTube search

            // With Limit 10 and Query "My Bloody Valentine" this yields "ytsearch10:My Bloody
            // Valentine"; the limit caps what yt-dlp returns before filtering, so fewer results
            // can come back.
            string searchQuery = $"{targetSite}{options.Limit}:{options.Query}";

            // Started by the bare name "yt-dlp", so the executable must be resolvable by the
            // process launcher; --dump-json prints each result's metadata as JSON and
            // --skip-download keeps it from fetching media.
            var processInfo = new ProcessStartInfo("yt-dlp")
            {
                ArgumentList = { searchQuery, "--dump-json", "--skip-download", "--no-playlist" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = Process.Start(processInfo))
            using (var outputReader = process.StandardOutput)
            using (var errorReader = process.StandardError)
            {
                // Standard error is read alongside standard output, so warnings that fill the error
                // pipe cannot block yt-dlp.
                var errorTask = errorReader.ReadToEndAsync();
                // ReadToEnd blocks until yt-dlp closes stdout, so the whole output is held in
                // memory before any parsing starts.
                string output = outputReader.ReadToEnd();
                // write yt-dlp output to file
                File.WriteAllText("yt-dlp-output.log", output);
                string errorOutput = errorTask.Result;
                if (!string.IsNullOrEmpty(errorOutput))
                {
                    // Stderr containing "WARNING:" anywhere is only printed and parsing goes on;
                    // any other non-empty stderr throws, so no results are returned.
                    if (errorOutput.Contains("WARNING:"))
                    {
                        Console.WriteLine($"yt-dlp warning: {errorOutput}");
                    }
                    else
                    {
                        throw new Exception($"yt-dlp error: {errorOutput}");
                    }
                }

                // The pattern uses .NET balancing groups: each { pushes onto the open stack and
                // each } pops it, quoted strings with escapes are consumed whole, and
                // (?(open)(?!)) fails a match left unbalanced. Output {"t":"a}"}{"t":"b"} gives
                // two matches, because the quoted } does not close the first object.
                try
                {
                    // Use regex to extract each complete JSON object; braces inside JSON strings are not counted
                    var jsonMatches = Regex.Matches(output, @"\{(?:""(?:[^""\\]|\\.)*""|[^{}""]|(?<open>\{)|(?<-open>\}))*\}(?(open)(?!))", RegexOptions.Singleline);
                    var jsonLines = jsonMatches.Cast<Match>().Select(m => m.Value);

                    foreach (var jsonLine in jsonLines)
                    {
                        try
                        {
                            var videoInfo = JObject.Parse(jsonLine);
                            // Get additional metadata fields:
                            // Category, Artist, Album, Likes, Dislikes, Thumbnail URL, Channel Name
                            var video = ParseVideo(videoInfo, options);
                            // ParseVideo returns null when IsValidVideo rejects the entry.
                            if (video != null)
                            {
                                results.Add(video);
                            }
                        }
                        catch (JsonReaderException ex)
                        {
                            // A single bad object is logged and skipped; the remaining objects are
                            // still parsed.
                            MessageService.Instance.LogMessage($"Skipping malformed JSON line: {ex.Message}");
                        }
                    }
                }
                catch (JsonReaderException ex)
                {
                    throw new Exception($"Failed to parse yt-dlp output: {ex.Message}\nOutput: {output}");
                }
            }
            return results;
        }

        private static YtSearchResult ParseVideo(JToken item, YtSearchOptions options)
        {
            // Duration arrives as a number of seconds; a whole number becomes hh:mm:ss, for
            // example 245 becomes "00:04:05", and anything else is kept as raw text for
            // IsValidVideo to judge.
            var durationRaw = item.Value<string>("duration");
            string durationFormatted = null;
            if (int.TryParse(durationRaw, out int seconds))
            {
                durationFormatted = TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss");
            }
            else
            {
                durationFormatted = durationRaw;
            }

            // Missing view, like and dislike counts become 0 and missing tags an empty list, so
            // DisplayResults can join Tags without a null check; Category is the first entry of
            // the categories array, or null.
            var video = new YtSearchResult
            {
                Title = item.Value<string>("title"),
                URL = item.Value<string>("webpage_url"),
                Uploader = item.Value<string>("uploader"),
                Views = item.Value<long?>("view_count") ?? 0,  // Live and upcoming streams have none
                Duration = durationFormatted, // Store formatted duration
                Tags = item["tags"]?.ToObject<List<string>>() ?? new List<string>(),
                UploadDate = item.Value<string>("upload_date"),
                Category = item["categories"]?.FirstOrDefault()?.ToString(),  // Ensure category is retrieved
                Artist = item.Value<string>("artist"),  // Get artist
                Album = item.Value<string>("album"),  // Get album
                LikeCount = item.Value<int?>("like_count") ?? 0,  // Get like count
                DislikeCount = item.Value<int?>("dislike_count") ?? 0,  // Get dislike count
                ThumbnailUrl = item.Value<string>("thumbnail"),  // Get thumbnail URL
                Channel = item.Value<string>("channel")  // Get channel name
            };

            if (!IsValidVideo(video, options)) return null;
            return video;
        }

        private static bool IsValidVideo(YtSearchResult video, YtSearchOptions options)
        {
            // Filter by category if it's set (e.g., "music")
            if (!string.IsNullOrEmpty(video.Category))
            {
                // Category is checked only when present and case-insensitively: "Music" passes,
                // "Gaming" fails, and a missing category passes.
                if (!video.Category.ToLower().Contains("music")) return false;
            }

            // Reject videos longer than 10 minutes or whose duration can't be parsed
            if (!string.IsNullOrEmpty(video.Duration))
            {
                // An empty duration passes; "00:04:05" parses to about 4.08 minutes and is kept,
                // "00:10:01" is over 10 minutes and is rejected, and text that TimeSpan cannot
                // parse rejects the entry.
                if (TimeSpan.TryParse(video.Duration, out TimeSpan durationSpan))
                {
                    if (durationSpan.TotalMinutes > 10) return false;
                }
                else
                {
                    Console.WriteLine("Failed to parse duration: " + video.Duration);
                    return false;
                }
            }

            // With MinViews 1000000, an entry with no view_count, stored as 0, is rejected.
            if (video.Views < options.MinViews) return false;
            // Dates are compared as plain strings rather than parsed, so the bounds must share
            // upload_date's text layout; a null UploadDate compares below any bound and fails the
            // FromDate check.
            if (!string.IsNullOrEmpty(options.FromDate) && string.Compare(video.UploadDate, options.FromDate) < 0) return false;
            if (!string.IsNullOrEmpty(options.ToDate) && string.Compare(video.UploadDate, options.ToDate) > 0) return false;

            return true;
        }

        /// <summary>
        /// Prints title, uploader, URL, views, duration, upload date and tags for each result, with
        /// a blank line after each entry; an empty list prints nothing.
        /// </summary>
        public static void DisplayResults(List<YtSearchResult> results)
        {
            foreach (var video in results)
            {
                Console.WriteLine($"Title: {video.Title}");
                Console.WriteLine($"Uploader: {video.Uploader}");
                Console.WriteLine($"URL: {video.URL}");
                Console.WriteLine($"Views: {video.Views}");
                Console.WriteLine($"Duration: {video.Duration}"); // Show actual duration
                Console.WriteLine($"Upload Date: {video.UploadDate}");
                Console.WriteLine($"Tags: {string.Join(", ", video.Tags)}");
                Console.WriteLine();
            }
        }
    }
}
