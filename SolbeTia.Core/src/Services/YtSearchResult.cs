/*
 * Holds one search hit. SearchCacheRepository stores each property in the column of the same name
 * and restores it from there. Tags may contain null entries and is cached as a JSON array.
 */
using System.Collections.Generic;

namespace SolbeTia.Core.Services
{
    /// <summary>
    /// One search hit, from yt-dlp or the YouTube Data API.
    /// </summary>
    public class YtSearchResult
    {
        public string Title { get; set; }
        public string URL { get; set; }
        public string Uploader { get; set; }
        public long Views { get; set; }
        public string Duration { get; set; }
        public List<string?> Tags { get; set; }
        public string UploadDate { get; set; }
        public string Category { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Track { get; set; }
        public int LikeCount { get; set; }
        public int DislikeCount { get; set; }
        public string ThumbnailUrl { get; set; }
        public string Channel { get; set; }
    }
}
