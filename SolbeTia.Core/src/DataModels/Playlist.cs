/*
 * Holds one playlist's ID, title and URL, its tracks as SongInfo objects via the Track alias, and
 * a separately stored total track count.
 */
using System.Collections.Generic;
using Track = SolbeTia.Core.Workers.SongInfo;

namespace SolbeTia.Core.DataModels
{
    public class Playlist
    {
        public string PlaylistId { get; set; }
        public string Title { get; set; }
        public List<Track> Tracks { get; set; }
        public int TotalTrackCount { get; set; }
        public string PlaylistUrl { get; set; }

        public Playlist() { }
    }
}
