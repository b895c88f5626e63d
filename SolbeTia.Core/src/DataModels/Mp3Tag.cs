/*
 * Every property setter goes through Set, which stores the value and raises PropertyChanged with
 * that property's name, so bindings follow each edit. The Original properties hold the baseline,
 * and HasChanges compares the seven editable tags against it. FileName, FullPath and the cover and
 * icon fields take no part in that comparison.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolbeTia.Core.DataModels
{
    /// <summary>
    /// One row of the Tags page: the tags as edited, and the Original values last read from or
    /// saved to the file.
    /// </summary>
    public class Mp3Tag : INotifyPropertyChanged
    {
        private string _fileName, _fullPath, _title, _artist, _album, _genre, _year, _albumArtist;
        private string _originalTitle, _originalArtist, _originalAlbum, _originalGenre, _originalYear, _originalAlbumArtist;
        private uint _trackNumber, _originalTrackNumber;
        private bool _hasCoverArt;
        private string _iconPath, _coverImagePath;

        public string FileName { get => _fileName; set => Set(ref _fileName, value); }
        public string FullPath { get => _fullPath; set => Set(ref _fullPath, value); }
        public string Title { get => _title; set => Set(ref _title, value); }
        public string Artist { get => _artist; set => Set(ref _artist, value); }
        public string Album { get => _album; set => Set(ref _album, value); }
        public string Genre { get => _genre; set => Set(ref _genre, value); }
        public string Year { get => _year; set => Set(ref _year, value); }
        public uint TrackNumber { get => _trackNumber; set => Set(ref _trackNumber, value); }
        public string AlbumArtist { get => _albumArtist; set => Set(ref _albumArtist, value); }

        /// <summary>
        /// Setting an editable property never touches its Original counterpart. Whoever loads or
        /// saves the file must copy the values across for HasChanges to return false again.
        /// </summary>
        public string OriginalTitle { get => _originalTitle; set => Set(ref _originalTitle, value); }
        public string OriginalArtist { get => _originalArtist; set => Set(ref _originalArtist, value); }
        public string OriginalAlbum { get => _originalAlbum; set => Set(ref _originalAlbum, value); }
        public string OriginalGenre { get => _originalGenre; set => Set(ref _originalGenre, value); }
        public string OriginalYear { get => _originalYear; set => Set(ref _originalYear, value); }
        public uint OriginalTrackNumber { get => _originalTrackNumber; set => Set(ref _originalTrackNumber, value); }
        public string OriginalAlbumArtist { get => _originalAlbumArtist; set => Set(ref _originalAlbumArtist, value); }

        public bool HasCoverArt { get => _hasCoverArt; set => Set(ref _hasCoverArt, value); }
        public string IconPath { get => _iconPath; set => Set(ref _iconPath, value); }
        public string CoverImagePath { get => _coverImagePath; set => Set(ref _coverImagePath, value); }

        /// <summary>
        /// String comparison is ordinal and case-sensitive, and null differs from empty. For
        /// example, OriginalTitle null with Title "" counts as a change, and so does "abba" against
        /// "ABBA".
        /// </summary>
        public bool HasChanges() =>
            Title != OriginalTitle || Artist != OriginalArtist || Album != OriginalAlbum || Genre != OriginalGenre
            || Year != OriginalYear || TrackNumber != OriginalTrackNumber || AlbumArtist != OriginalAlbumArtist;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills name with the calling property, e.g. "Title". The event fires
        /// even when the new value equals the old one.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
