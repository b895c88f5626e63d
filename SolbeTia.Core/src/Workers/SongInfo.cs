/*
 * Carries one track's title, duration, thumbnail and source URL with optional tag metadata;
 * release year and track number stay null when unknown.
 */
using System;

namespace SolbeTia.Core.Workers
{
    public class SongInfo
    {
        public string? Title { get; set; }
        public TimeSpan Duration { get; set; }
        public string? ThumbnailUrl { get; set; }

        public string? Url { get; set; }      // Original URL
        // Metadata fields
        public string? Artist { get; set; }
        public string? Album { get; set; }
        public int? ReleaseYear { get; set; }
        public string? Genre { get; set; }
        public int? TrackNumber { get; set; }
    }
}
