/*
 * Holds one queued download's source URL, metadata and target path. Only Status raises
 * PropertyChanged, so a bound view follows status changes but not later changes to the other
 * properties.
 */
using System.ComponentModel;

namespace SolbeTia.Core.DataModels
{
    /// <summary>
    /// One entry of the download queue; Status goes Pending, Downloading, then Completed or Failed.
    /// </summary>
    public class DownloadItem : INotifyPropertyChanged
    {
        private string _status;

        public string Url { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string CoverArtUrl { get; set; }
        public string OutputPath { get; set; }
        public bool AudioOnly { get; set; }

        public string Status
        {
            get => _status;
            set
            {
                // There is no equality check, so assigning the same status still raises the event.
                _status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
