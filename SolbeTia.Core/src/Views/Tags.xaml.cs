/*
 * Shows the audio files of one folder as editable rows of tag data and writes edits, covers and
 * new file names back to disk. LoadMp3Tags fills the shared Mp3Tags collection from
 * SelectedFolder. A FileSystemWatcher on that same folder keeps the collection in step as .mp3
 * files appear, vanish or are renamed, and pushes each change onto the UI thread. Leaving an
 * edited grid row saves the changed fields through TagLib, and the cover button either opens a
 * viewer or embeds a picture picked from disk. Auto-tagging runs a fingerprint, AcoustID and
 * MusicBrainz lookup for each selected row, and renaming builds file names from a saved token
 * scheme.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using PureWPF.Config;
using PureWPF.Helpers;
using PureWPF.Resources;
using SolbeTia.Core.AcoustID;
using SolbeTia.Core.DataModels;
using SolbeTia.Core.MusicBrainz;
using SolbeTia.Core.UserControls;
using SolbeTia.Licensing;
using SixLabors.ImageSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TagLib;
using File = TagLib.File;

namespace SolbeTia.Core.Views
{
    public partial class Tags : Page
    {
        /// <summary>
        /// Watcher for the folder currently shown. InitializeFileSystemWatcher disposes the
        /// previous instance before creating a new one, so at most one watcher raises events into
        /// Mp3Tags.
        /// </summary>
        private FileSystemWatcher _fileSystemWatcher;

        /// <summary>
        /// Folder whose files fill Mp3Tags. The constructor sets it from the configured download
        /// folder, and the folder browser changes it; neither writes it back to config.
        /// </summary>
        public string SelectedFolder { get; set; }

        /// <summary>
        /// Rows bound to the grid through DataContext = this. Each row carries Original* copies of
        /// the values read from the file, and the save handler refreshes them after writing. The
        /// collection is bound to the grid, so it must only be changed on the UI thread.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Mp3Tag> Mp3Tags { get; set; } = new System.Collections.ObjectModel.ObservableCollection<Mp3Tag>();

        /// <summary>
        /// Lazy singleton: the page is built on first access to Instance, so the constructor's
        /// folder scan and watcher setup happen once per process.
        /// </summary>
        private static readonly Lazy<Tags> _instance = new Lazy<Tags>(() => new Tags());
       

        /// <summary>
        /// Order matters here. InitializeComponent creates dgTags and txtNameScheme, which
        /// ApplyLocalizedHeaders and loadNameScheme use, and DataContext must be set before the
        /// Mp3Tags binding can resolve.
        /// </summary>
        private Tags()
        {
            InitializeComponent();
            DataContext = this;
            SelectedFolder = ConfigManager.GetDownloadFolder();
            // The folder is scanned here and again in Page_Loaded, so the first navigation to the
            // page reads it twice.
            LoadMp3Tags(SelectedFolder);
            // A configured download folder that does not exist gets no watcher, because
            // FileSystemWatcher rejects a missing path; LoadMp3Tags only shows a message then.
            InitializeFileSystemWatcher(SelectedFolder);
            // Subscribed once; because the page is a singleton, its headers follow every later
            // language switch.
            LocalizationHelper.LanguageChanged += OnLanguageChanged;
            ApplyLocalizedHeaders();
            loadNameScheme();
        }

        /// <summary>
        /// Rescans on every navigation to the page. This drops the previous rows and their temp
        /// covers, and picks up files that changed while the page was not shown.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LoadMp3Tags(SelectedFolder);
        }

        /// <summary>
        /// Disposes first so the old folder stops raising events, then returns early for a missing
        /// folder. That leaves no active watcher until a valid folder is chosen.
        /// </summary>
        private void InitializeFileSystemWatcher(string folderPath)
        {
            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.Dispose();
            }

            if (!Directory.Exists(folderPath))
                return;

            // The filter limits events to *.mp3, although LoadMp3Tags also lists m4a, flac, ogg
            // and aac files, so rows of those types are not updated by the watcher. LastWrite is
            // in NotifyFilter, but only Created, Deleted and Renamed have handlers.
            _fileSystemWatcher = new FileSystemWatcher(folderPath)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                Filter = "*.mp3",
                EnableRaisingEvents = true
            };

            _fileSystemWatcher.Created += OnFileSystemChanged;
            _fileSystemWatcher.Deleted += OnFileSystemChanged;
            _fileSystemWatcher.Renamed += OnFileSystemChanged;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Dispatcher.Invoke blocks that thread until the UI thread
        /// has applied the change, because Mp3Tags is bound to the grid.
        /// </summary>
        private void OnFileSystemChanged(object sender, FileSystemEventArgs e)
        {
            // Ensure UI updates are performed on the UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                switch (e.ChangeType)
                {
                    case WatcherChangeTypes.Created:
                        // Created can fire before the file is completely written. If TagLib cannot
                        // read it yet, the catch adds a placeholder row titled "Invalid MP3 File".
                        // The extension check repeats the watcher filter without regard to case.
                        if (System.IO.File.Exists(e.FullPath) && Path.GetExtension(e.FullPath).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                var file = TagLib.File.Create(e.FullPath);
                                string coverImagePath = null;

                                if (file.Tag.Pictures.Length > 0)
                                {
                                    var picture = file.Tag.Pictures[0];
                                    // The first embedded picture is written to a uniquely named
                                    // temp file so the viewer can load it from a path. LoadMp3Tags
                                    // deletes these files when it rebuilds the rows.
                                    coverImagePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
                                    System.IO.File.WriteAllBytes(coverImagePath, picture.Data.Data);
                                }

                                // Each field is stored twice, as current and Original*, so a
                                // freshly added row reports no changes. Multi-valued frames are
                                // joined with ", ", the same separator the save handler splits on;
                                // for example, performers [A, B] become "A, B" and are split back
                                // into two names on save.
                                Mp3Tags.Add(new Mp3Tag
                                {
                                    FileName = Path.GetFileName(e.FullPath),
                                    FullPath = e.FullPath,
                                    Title = file.Tag.Title,
                                    OriginalTitle = file.Tag.Title,
                                    Artist = string.Join(", ", file.Tag.Performers),
                                    OriginalArtist = string.Join(", ", file.Tag.Performers),
                                    Album = file.Tag.Album,
                                    OriginalAlbum = file.Tag.Album,
                                    Genre = string.Join(", ", file.Tag.Genres),
                                    OriginalGenre = string.Join(", ", file.Tag.Genres),
                                    Year = file.Tag.Year.ToString(),
                                    OriginalYear = file.Tag.Year.ToString(),
                                    TrackNumber = file.Tag.Track,
                                    OriginalTrackNumber = file.Tag.Track,
                                    AlbumArtist = string.Join(", ", file.Tag.AlbumArtists),
                                    OriginalAlbumArtist = string.Join(", ", file.Tag.AlbumArtists),
                                    HasCoverArt = file.Tag.Pictures.Length > 0,
                                    IconPath = "Icons/image.svg",
                                    CoverImagePath = coverImagePath
                                });
                            }
                            catch (Exception)
                            {
                                // If metadata loading fails, fallback to minimal data
                                Mp3Tags.Add(new Mp3Tag
                                {
                                    FileName = Path.GetFileName(e.FullPath),
                                    FullPath = e.FullPath,
                                    Title = "Invalid MP3 File",
                                    IconPath = "Icons/image.svg"
                                });
                            }
                        }
                        break;

                    case WatcherChangeTypes.Deleted:
                        // Rows are matched by exact, case-sensitive FullPath. A path that was
                        // never listed leaves the collection unchanged.
                        var deletedTag = Mp3Tags.FirstOrDefault(tag => tag.FullPath == e.FullPath);
                        if (deletedTag != null)
                        {
                            Mp3Tags.Remove(deletedTag);
                        }
                        break;

                    case WatcherChangeTypes.Renamed:
                        // A Renamed change type comes with RenamedEventArgs, so the cast holds.
                        // Only FileName and FullPath are updated; tag values and the cover path
                        // stay as they were.
                        var renamedEventArgs = (RenamedEventArgs)e;
                        var renamedTag = Mp3Tags.FirstOrDefault(tag => tag.FullPath == renamedEventArgs.OldFullPath);
                        if (renamedTag != null)
                        {
                            renamedTag.FileName = Path.GetFileName(renamedEventArgs.FullPath);
                            renamedTag.FullPath = renamedEventArgs.FullPath;
                        }
                        break;
                }
            });
        }

        private void OnLanguageChanged()
        {
            ApplyLocalizedHeaders();
        }

        /// <summary>
        /// The only way to obtain the page; the first use runs the private constructor.
        /// </summary>
        public static Tags Instance => _instance.Value;

        /// <summary>
        /// The indexes are positional, so the grid's column order must be Filename, Title, Artist,
        /// Year, TrackNumber, AlbumArtist. Otherwise the headers land on the wrong columns, and
        /// fewer than six columns would throw.
        /// </summary>
        private void ApplyLocalizedHeaders()
        {
            // Update the headers of each DataGrid column with localized strings
            dgTags.Columns[0].Header = LocalizationHelper.GetString("Filename");
            dgTags.Columns[1].Header = LocalizationHelper.GetString("Title");
            dgTags.Columns[2].Header = LocalizationHelper.GetString("Artist");
            dgTags.Columns[3].Header = LocalizationHelper.GetString("Year");
            dgTags.Columns[4].Header = LocalizationHelper.GetString("TrackNumber");
            dgTags.Columns[5].Header = LocalizationHelper.GetString("AlbumArtist");
        }

        /// <summary>
        /// Cancelling the dialog leaves the folder, rows and watcher as they were. The dialog
        /// starts in the current folder only if that folder still exists.
        /// </summary>
        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            // Configure the Ookii folder browser dialog
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "Select a folder containing MP3 files",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                SelectedPath = Directory.Exists(SelectedFolder) ? SelectedFolder : string.Empty
            };

            // Show the dialog
            if (dialog.ShowDialog() == true)
            {
                // Not written to config, so the next start shows the download folder again.
                SelectedFolder = dialog.SelectedPath;

                // Reload data and reinitialize the file watcher
                LoadMp3Tags(SelectedFolder);
                // Rebinding the watcher stops events from the old folder from reaching the rebuilt
                // Mp3Tags.
                InitializeFileSystemWatcher(SelectedFolder);

                // Update the TextBox
                txtFolderPath.Text = SelectedFolder;
            }
        }

        /// <summary>
        /// Rebuilds Mp3Tags from the top level of one folder. Temp covers of the old rows are
        /// deleted before Clear, because once the rows are cleared nothing refers to those files. A
        /// missing folder leaves the list empty and shows a message.
        /// </summary>
        private void LoadMp3Tags(string folderPath)
        {
            // The covers extracted for the previous rows are temp copies; they go with the rows.
            foreach (var tag in Mp3Tags.Where(tag => tag.CoverImagePath != null))
            {
                // A failed delete is ignored so that one locked or missing temp file cannot stop
                // the reload.
                try { System.IO.File.Delete(tag.CoverImagePath); }
                catch { /* Ignore deletion errors */ }
            }
            Mp3Tags.Clear();
            if (!Directory.Exists(folderPath))
            {
                MessageBox.Show(Strings.FolderDontExist);
                return;
            }

            // Matching uses the lower-cased extension, so "Song.MP3" is included. Every other file
            // in the folder is skipped without notice.
            string[] supportedExtensions = { ".mp3", ".m4a", ".flac", ".ogg", ".aac" };

            foreach (var file in Directory.EnumerateFiles(folderPath).Where(f => supportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
            {
                try
                {
                    // Any TagLib failure, such as an unsupported or damaged file, falls through to
                    // a placeholder row. That row keeps the file visible and renamable.
                    var tagFile = TagLib.File.Create(file);
                    string coverImagePath = null;

                    // Extract the cover art if available
                    if (tagFile.Tag.Pictures.Length > 0)
                    {
                        var picture = tagFile.Tag.Pictures[0];
                        coverImagePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
                        System.IO.File.WriteAllBytes(coverImagePath, picture.Data.Data); // Save cover art to temp folder
                    }

                    // Track is a uint that is 0 when absent, and an untagged Year becomes the
                    // string "0".
                    Mp3Tags.Add(new Mp3Tag
                    {
                        FileName = Path.GetFileName(file),
                        FullPath = file,
                        Title = tagFile.Tag.Title,
                        OriginalTitle = tagFile.Tag.Title,
                        Artist = string.Join(", ", tagFile.Tag.Performers),
                        OriginalArtist = string.Join(", ", tagFile.Tag.Performers),
                        Album = tagFile.Tag.Album,
                        OriginalAlbum = tagFile.Tag.Album,
                        Genre = string.Join(", ", tagFile.Tag.Genres),
                        OriginalGenre = string.Join(", ", tagFile.Tag.Genres),
                        Year = tagFile.Tag.Year.ToString(),
                        OriginalYear = tagFile.Tag.Year.ToString(),
                        TrackNumber = tagFile.Tag.Track,
                        OriginalTrackNumber = tagFile.Tag.Track,
                        AlbumArtist = string.Join(", ", tagFile.Tag.AlbumArtists),
                        OriginalAlbumArtist = string.Join(", ", tagFile.Tag.AlbumArtists),
                        HasCoverArt = tagFile.Tag.Pictures.Length > 0,
                        IconPath = "Icons/image.svg",
                        CoverImagePath = coverImagePath // Set the cover art path
                    });
                }
                catch (Exception)
                {
                    // If metadata loading fails, fallback to minimal data
                    Mp3Tags.Add(new Mp3Tag
                    {
                        FileName = Path.GetFileName(file),
                        FullPath = file,
                        Title = "Invalid MP3 File",
                        IconPath = "Icons/image.svg"
                    });
                }
            }
        }

        /// <summary>
        /// The button's DataContext is the row it sits in, so the clicked row is used rather than
        /// the grid's selection. A row with a cover opens a viewer bound to that row, and a row
        /// without one goes straight to picking an image file.
        /// </summary>
        private void CoverArt_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is Mp3Tag selectedTag)
            {
                if (selectedTag.HasCoverArt)
                {
                    var viewer = new CoverViewer
                    {
                        DataContext = selectedTag,  // Make sure the correct selectedTag is passed as DataContext
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        WindowStyle = WindowStyle.None,  // Custom window style
                        Width = 450,  // Initial width
                        Height = 550, // Initial height
                        Title = "Cover Viewer"
                    };

                    // Subscribe to the Deactivated event
                    viewer.Deactivated += CoverViewer_Deactivated;

                    viewer.Show();
                }
                else
                {
                    OpenFileBrowserForCover(selectedTag);
                }
            }
            else
            {
                // Reached only when the sender is not a Button whose DataContext is an Mp3Tag.
                MessageBox.Show(Strings.PleaseSelectMP3);
            }
        }

        /// <summary>
        /// Closes a cover viewer as soon as it loses focus. Unsubscribing first keeps a later
        /// Deactivated from queuing another close. BeginInvoke defers Close until the current
        /// activation change has finished, and the second state check skips a window that was
        /// already closed in the meantime.
        /// </summary>
        private void CoverViewer_Deactivated(object sender, EventArgs e)
        {
            if (sender is Window window)
            {
                window.Deactivated -= CoverViewer_Deactivated; // Unsubscribe first

                if (window.IsLoaded && window.IsVisible && !window.Dispatcher.HasShutdownStarted) // Check state
                {
                    window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (window.IsLoaded && window.IsVisible) // Double-check before closing
                        {
                            window.Close();
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Saves the selected row to its file when the current cell moves, which is how an edit
        /// ends. CommitEdit pushes the pending cell value into the Mp3Tag first; without it, the
        /// row would still hold the old value and HasChanges could miss the edit.
        /// </summary>
        private void dgTags_CurrentCellChanged(object sender, EventArgs e)
        {
            if (dgTags.SelectedItem is Mp3Tag tag)
            {
                try
                {
                    // Commit the edit immediately
                    dgTags.CommitEdit(DataGridEditingUnit.Row, true);

                    // Check if any changes exist
                    if (!tag.HasChanges())
                        return;

                    // The file is reopened for every save. If opening or Save throws, the
                    // Original* fields are left as they were, so HasChanges stays true and the
                    // next cell change tries again.
                    var file = TagLib.File.Create(tag.FullPath);

                    // Update metadata
                    file.Tag.Title = tag.Title;
                    // Splitting on ", " reverses the join done at load, and empty pieces are
                    // dropped; for example, "A, , B" is stored as the two performers A and B.
                    file.Tag.Performers = tag.Artist?.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                    file.Tag.Album = tag.Album;
                    file.Tag.Genres = tag.Genre?.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                    // A Year that does not parse as an unsigned number, such as "abc" or "", is
                    // written as 0.
                    file.Tag.Year = uint.TryParse(tag.Year, out var year) ? year : 0;
                    file.Tag.Track = tag.TrackNumber;
                    file.Tag.AlbumArtists = tag.AlbumArtist?.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);

                    // Save the metadata changes
                    file.Save();

                    // Update original values
                    tag.OriginalTitle = tag.Title;
                    tag.OriginalArtist = tag.Artist;
                    tag.OriginalAlbum = tag.Album;
                    tag.OriginalGenre = tag.Genre;
                    tag.OriginalYear = tag.Year;
                    tag.OriginalTrackNumber = tag.TrackNumber;
                    tag.OriginalAlbumArtist = tag.AlbumArtist;

                    // Notify success
                    PureWPF.Helpers.MessageService.Instance.ShowNotification($"{Strings.TagsFor} {tag.FileName} {Strings.UpdatedSuccessfully}");
                }
                catch (Exception ex)
                {
                    // Notify failure
                    PureWPF.Helpers.MessageService.Instance.ShowNotification($"{Strings.FailedUpdateTags} {tag.FileName}:{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Embeds the chosen image as the file's only picture, replacing any existing ones.
        /// TagLib.Picture reads the bytes from the path, and the MIME type comes from the file
        /// extension. The row is then pointed at a temp copy of the image so the viewer can show
        /// it.
        /// </summary>
        private void OpenFileBrowserForCover(Mp3Tag selectedTag)
        {
            // Create the OpenFileDialog
            var openFileDialog = new OpenFileDialog
            {
                Title = Strings.SelectCover,
                Filter = "Image Files (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png|All Files (*.*)|*.*",
                Multiselect = false
            };

            // Show the dialog and get the result
            if (openFileDialog.ShowDialog() == true)
            {
                string selectedCoverPath = openFileDialog.FileName;

                try
                {
                    // Load the audio file
                    var file = TagLib.File.Create(selectedTag.FullPath);

                    // Create a new picture from the selected cover image
                    var picture = new TagLib.Picture(selectedCoverPath)
                    {
                        Type = TagLib.PictureType.FrontCover,  // Set appropriate picture type
                        Description = "Cover Art",
                        MimeType = TagLib.Picture.GetMimeFromExtension(selectedCoverPath)
                    };

                    // Set the image to the tag (convert Picture to IPicture[])
                    file.Tag.Pictures = new TagLib.IPicture[] { picture };

                    // Save the changes
                    file.Save();
                    // Set only after Save succeeds, so a failed write leaves the row still marked
                    // as having no cover.
                    selectedTag.HasCoverArt = true;

                    // The viewer shows a temp copy, like the covers read from the files.
                    string coverImagePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + Path.GetExtension(selectedCoverPath));
                    // The copy keeps the picked file's extension, unlike extracted covers, which
                    // are named .jpg. Like them, it is deleted on the next reload.
                    System.IO.File.Copy(selectedCoverPath, coverImagePath);
                    selectedTag.CoverImagePath = coverImagePath;

                    // Notify success
                    PureWPF.Helpers.MessageService.Instance.ShowNotification(Strings.CoverUpdated);
                }
                catch (Exception ex)
                {
                    // Notify failure
                    PureWPF.Helpers.MessageService.Instance.ShowNotification($"{Strings.FailedUpdateCover} {ex.Message}");
                }
            }
        }

        /// <summary>
        /// async void click handler: each selected file is awaited in turn, so files are tagged one
        /// after another while the UI stays responsive. Every file has its own try, so one failure
        /// does not stop the rest. Tagging more than one row needs a valid license key; a single
        /// row always proceeds.
        /// </summary>
        private async void btnAutoTag_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied to a list so that selection changes during the awaits cannot
            // alter the set being processed.
            var mp3Tags = dgTags.SelectedItems.Cast<Mp3Tag>().ToList();
            if (mp3Tags.Count == 0)
            {
                PureWPF.Helpers.MessageService.Instance.ShowNotification(Strings.SelectSongsToTag);
                return;
            }

            // If more than one song is selected, validate if user is a premium user
            if (mp3Tags.Count > 1 && !LicenseValidator.ValidateLicenseKey(ConfigManager.GetUser(), ConfigManager.GetKey()))
            {
                PureWPF.Helpers.MessageService.Instance.ShowNotification(Strings.MultiTaggingPremium);
                return;
            }

            foreach (var tag in mp3Tags)
            {
                try
                {
                    // Steps for each file: fingerprint and duration, an AcoustID lookup, then
                    // MusicBrainz recording details. Any step that yields nothing shows a notice
                    // and moves on to the next file.
                    var fingerprintResult = await FpcalcConnector.GetFingerprintAsync(tag.FullPath);
                    if (fingerprintResult == null)
                    {
                        PureWPF.Helpers.MessageService.Instance.ShowNotification($"{Strings.FingerprintError} {tag.FileName}");
                        continue;
                    }

                    var acoustidResponse = await AcoustidApiCall.QueryAsync(fingerprintResult.Fingerprint, fingerprintResult.Duration);
                    if (acoustidResponse == null || acoustidResponse.results == null || acoustidResponse.results.Count == 0)
                    {
                        PureWPF.Helpers.MessageService.Instance.ShowNotification($"{Strings.NoAcoustidMatch} {tag.FileName}");
                        continue;
                    }

                    // Only the first result is used. If it has no recording id, tagging stops for
                    // this file.
                    var bestResult = acoustidResponse.results[0];
                    if (string.IsNullOrEmpty(bestResult.musicbrainz_recording_id))
                    {
                        PureWPF.Helpers.MessageService.Instance.ShowNotification($"{Strings.NoMusicbrainzHit} {tag.FileName}");
                        continue;
                    }

                    var musicBrainzAPI = new MusicBrainzAPI();
                    var tagInfo = await musicBrainzAPI.CompleteTags(bestResult.musicbrainz_recording_id);

                    // Update the actual mp3 tags when auto tagging
                    var file = TagLib.File.Create(tag.FullPath);
                    // trackNum stays 0 when the track number is missing or not numeric; for
                    // example, "3/12" fails to parse. Later, 0 means the row keeps its own track.
                    uint trackNum = 0;
                    if (!string.IsNullOrEmpty(tagInfo.TrackNumber) && uint.TryParse(tagInfo.TrackNumber, out trackNum))
                        file.Tag.Track = trackNum;

                    // Empty lookup values never overwrite existing tags. Title and artist come
                    // from the AcoustID result, and album and track come from MusicBrainz.
                    if (!string.IsNullOrEmpty(bestResult.title))
                        file.Tag.Title = bestResult.title;
                    if (!string.IsNullOrEmpty(bestResult.artist))
                        file.Tag.Performers = new[] { bestResult.artist };

                    if (!string.IsNullOrEmpty(tagInfo.Album))
                        file.Tag.Album = tagInfo.Album;

                    // The text tags are saved before the cover download, so a failed download
                    // still leaves them written. DownloadAndEmbedCoverAsync then opens the saved
                    // file again.
                    file.Save();

                    // Verify cover URL and download & embed the cover art if cover URL is found
                    if (!string.IsNullOrEmpty(tagInfo.CoverArtUrl))
                    {
                        bool coverEmbedded = await DownloadAndEmbedCoverAsync(tag.FullPath, tagInfo.CoverArtUrl);
                        if (coverEmbedded)
                        {
                            tag.HasCoverArt = true;
                            try
                            {
                                // Reopens the file to read back the embedded picture and gives the
                                // viewer a temp copy, as LoadMp3Tags does. If this fails, the row
                                // loses its cover path but keeps HasCoverArt.
                                var newFile = TagLib.File.Create(tag.FullPath);
                                if (newFile.Tag.Pictures.Length > 0)
                                {
                                    var picture = newFile.Tag.Pictures[0];
                                    string extractedPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
                                    System.IO.File.WriteAllBytes(extractedPath, picture.Data.Data);

                                    // Delete the old cover image if it exists
                                    if (!string.IsNullOrEmpty(tag.CoverImagePath) && System.IO.File.Exists(tag.CoverImagePath))
                                    {
                                        try { System.IO.File.Delete(tag.CoverImagePath); }
                                        catch { /* Ignore deletion errors */ }
                                    }

                                    tag.CoverImagePath = null;
                                    tag.CoverImagePath = extractedPath;
                                }
                            }
                            catch (Exception)
                            {
                                tag.CoverImagePath = null;
                            }
                        }
                    }

                    // Update UI with new tag data
                    tag.Title = bestResult.title ?? tag.Title;
                    tag.Artist = bestResult.artist ?? tag.Artist;
                    tag.Album = tagInfo.Album ?? tag.Album;
                    // The row takes the lookup results. ?? keeps a row value only when the result
                    // is null, and a trackNum of 0 keeps the row's track; for example, "7" from
                    // MusicBrainz gives track 7.
                    tag.TrackNumber = trackNum != 0 ? trackNum : tag.TrackNumber;

                    PureWPF.Helpers.MessageService.Instance.ShowNotification($"{Strings.TagsFor} {tag.FileName} {Strings.UpdatedSuccessfully}");
                }
                catch (Exception ex)
                {
                    PureWPF.Helpers.MessageService.Instance.ShowNotification($"{Strings.AutoTagFailed} {tag.FileName}:{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Downloads the image and stores it as the file's only picture, labelled image/jpeg
        /// whatever the server returned. Returns false for an empty URL or on any download, read or
        /// save error; the error goes to the console, not the UI.
        /// </summary>
        public static async Task<bool> DownloadAndEmbedCoverAsync(string mp3Path, string coverArtUrl)
        {
            if (string.IsNullOrEmpty(coverArtUrl))
                return false;

            try
            {
                // A new HttpClient for each call, disposed when the try block ends.
                using var httpClient = new HttpClient();
                byte[] imageData = await httpClient.GetByteArrayAsync(coverArtUrl);

                // Open the MP3 file using TagLib#
                var file = TagLib.File.Create(mp3Path);

                // Create a picture object from the downloaded data.
                var picture = new TagLib.Picture
                {
                    Data = new TagLib.ByteVector(imageData),
                    Type = TagLib.PictureType.FrontCover,
                    Description = "Cover",
                    MimeType = "image/jpeg" // Adjust if the cover is in a different format
                };

                // Add (or replace) the picture and save the file.
                file.Tag.Pictures = new TagLib.IPicture[] { picture };
                file.Save();

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{Strings.FailedEmbedCover}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Renames each selected file within its own folder using the name scheme. A per-file
        /// error, such as an existing file at the target name, is reported and the loop continues.
        /// </summary>
        private void btnRename_Click(object sender, RoutedEventArgs e)
        {

            // Get all selected items
            var selectedItems = dgTags.SelectedItems.Cast<Mp3Tag>().ToList();
            if (selectedItems.Count == 0)
            {
                PureWPF.Helpers.MessageService.Instance.ShowNotification(Strings.SelectSongsToRename);
                return;
            }

            // Get the name scheme from the TextBox
            string nameScheme = txtNameScheme.Text.Trim();
            // The trimmed text is used only for this emptiness check; the untrimmed
            // txtNameScheme.Text is what gets expanded below.
            if (string.IsNullOrEmpty(nameScheme))
            {
                PureWPF.Helpers.MessageService.Instance.ShowNotification(Strings.NameSchemeEmpty);
                return;
            }

            foreach (var item in selectedItems)
            {
                // Example: the scheme "{TrackNumber}. {Artist} - {Title}" with track 3, artist
                // "A/B" and title "Song" expands to "3. A/B - Song". Removing the invalid "/"
                // gives "3. AB - Song", and the extension makes it "3. AB - Song.mp3". Null fields
                // become "Unknown ..." text, but empty strings stay empty.
                try
                {
                    // Replace tokens with actual metadata values
                    string newFileName = txtNameScheme.Text
                        .Replace("{Artist}", item.Artist ?? "Unknown Artist")
                        .Replace("{Title}", item.Title ?? "Unknown Title")
                        .Replace("{Album}", item.Album ?? "Unknown Album")
                        .Replace("{Year}", item.Year ?? "Unknown Year")
                        .Replace("{TrackNumber}", item.TrackNumber.ToString())
                        .Replace("{AlbumArtist}", item.AlbumArtist ?? "Unknown Album Artist");

                    // Remove any invalid file characters
                    newFileName = Path.GetInvalidFileNameChars().Aggregate(newFileName, (current, c) => current.Replace(c.ToString(), ""));

                    // Append the original file extension
                    string originalExtension = Path.GetExtension(item.FileName);
                    // The extension comes from the current file name, so the file keeps its type.
                    // A scheme that expands to nothing leaves just the extension, such as ".mp3".
                    newFileName += originalExtension;

                    // Determine the new file path
                    string directory = Path.GetDirectoryName(item.FullPath);
                    // The directory is the same as before, so the move only renames the file.
                    string newFilePath = Path.Combine(directory, newFileName);

                    // Rename the file on disk
                    System.IO.File.Move(item.FullPath, newFilePath);

                    // Update the observable collection so the DataGrid updates immediately
                    item.FileName = newFileName;
                    // FullPath must follow the move, or later saves, renames and watcher lookups
                    // would target the old path. When the watcher reports this rename, it looks up
                    // the old path, which no longer matches any row, so the row is not changed
                    // twice.
                    item.FullPath = newFilePath;

                    PureWPF.Helpers.MessageService.Instance.ShowNotification($"{Strings.Renamed} {item.FileName}");
                }
                catch (Exception ex)
                {
                    PureWPF.Helpers.MessageService.Instance.ShowNotification($"{Strings.RenameFailed} {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Uses the saved name scheme first, then the file-name scheme from config, then the
        /// built-in "{Artist} - {Title}". The config fallback is copied into the name-scheme
        /// setting so that it is found first next time. Only null counts as no saved scheme; an
        /// empty saved string is used as it is.
        /// </summary>
        private void loadNameScheme()
        {
            // Try to load the saved name scheme first
            string savedNameScheme = ConfigManager.GetNameScheme();
            if (savedNameScheme != null)
            {
                txtNameScheme.Text = savedNameScheme;
            }
            else
            {
                // Otherwise try to load the fallback file name scheme from Config
                string fallbackScheme = ConfigManager.GetFileNameScheme();
                if (!string.IsNullOrEmpty(fallbackScheme))
                {
                    ConfigManager.SetNameScheme(fallbackScheme);
                    txtNameScheme.Text = fallbackScheme;
                }
                else
                {
                    // Fallback if nothing is available
                    txtNameScheme.Text = "{Artist} - {Title}";
                }
            }
        }

        /// <summary>
        /// Blank or whitespace-only text is not saved, so clearing the box keeps the last non-empty
        /// scheme in config. Other text is stored trimmed.
        /// </summary>
        private void txtNameScheme_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Update the name scheme in the config whenever the text changes
            string newNameScheme = txtNameScheme.Text.Trim();
            if (!string.IsNullOrEmpty(newNameScheme))
            {
                ConfigManager.SetNameScheme(newNameScheme);
            }
        }
    }
}
