/*
 * Covers fpcalc fingerprinting of a generated tone and of a file that is not audio. It also covers
 * how Mp3Tag.HasChanges compares each editable field with its Original counterpart.
 */
using SolbeTia.Core.AcoustID;
using SolbeTia.Core.DataModels;

namespace SolbeTia.Tests;

public class TagsTests
{
    [Fact]
    public async Task GetFingerprintAsync_FingerprintsATone_AndGivesNullForAFileThatIsNotAudio()
    {
        string folder = TestSetup.TempFolder();

        var result = await FpcalcConnector.GetFingerprintAsync(TestSetup.Tone(folder, "tone.wav", 20));

        Assert.NotNull(result);
        Assert.False(string.IsNullOrEmpty(result.Fingerprint));
        // The duration comes back in whole seconds and matches the 20 s tone; for a text file the
        // connector returns null instead of throwing.
        Assert.Equal(20, result.Duration);
        Assert.Null(await FpcalcConnector.GetFingerprintAsync(TestSetup.NotAudio(folder)));
    }

    [Fact]
    public void HasChanges_FollowsEachEditedFieldUntilTheOriginalsAreSaved()
    {
        static Mp3Tag Unedited() => new()
        {
            Title = "T", OriginalTitle = "T", Artist = "A", OriginalArtist = "A", Album = "L", OriginalAlbum = "L",
            Genre = "G", OriginalGenre = "G", Year = "2020", OriginalYear = "2020", TrackNumber = 1, OriginalTrackNumber = 1,
            AlbumArtist = "AA", OriginalAlbumArtist = "AA"
        };
        // Each edit changes exactly one of the seven tracked fields. Running the edits one at a
        // time on a fresh tag shows that any single field counts as a change.
        var edits = new Action<Mp3Tag>[]
        {
            t => t.Title = "x", t => t.Artist = "x", t => t.Album = "x", t => t.Genre = "x", t => t.Year = "1999",
            t => t.TrackNumber = 2, t => t.AlbumArtist = "x"
        };

        Assert.False(Unedited().HasChanges());
        foreach (var edit in edits)
        {
            var tag = Unedited();
            edit(tag);
            Assert.True(tag.HasChanges());
        }

        // Copying each edited value into its Original field, as a save does, must clear HasChanges
        // again.
        var saved = Unedited();
        foreach (var edit in edits)
            edit(saved);
        saved.OriginalTitle = saved.Title;
        saved.OriginalArtist = saved.Artist;
        saved.OriginalAlbum = saved.Album;
        saved.OriginalGenre = saved.Genre;
        saved.OriginalYear = saved.Year;
        saved.OriginalTrackNumber = saved.TrackNumber;
        saved.OriginalAlbumArtist = saved.AlbumArtist;
        Assert.False(saved.HasChanges());
    }
}
