namespace SolbeTia.Core.Services
{
    /// <summary>
    /// The query and filters of one search; dates are compared as text with yt-dlp's upload_date.
    /// </summary>
    public class YtSearchOptions
    {
        public string Query { get; set; }
        public int Limit { get; set; }
        public string FromDate { get; set; }
        public string ToDate { get; set; }
        public long MinViews { get; set; }
        public bool IsMusicOnly { get; set; }
        public string Duration { get; set; }
    }
}
