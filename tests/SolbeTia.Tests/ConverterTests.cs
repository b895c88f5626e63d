/*
 * Runs MediaConvert on real ffmpeg output. A three-second sine tone is converted to MP3 and to
 * ALAC, and the results are checked with TagLib and ffprobe. A text file is also fed in to show
 * that ffmpeg's own error text reaches the thrown exception.
 */
using SolbeTia.Core.Converter;

namespace SolbeTia.Tests;

public class ConverterTests
{
    [Fact]
    public async Task ConvertMediaFileAsync_ConvertsAToneToMp3AtTheBitrate_AndToAlac()
    {
        string folder = TestSetup.TempFolder();
        string tone = TestSetup.Tone(folder, "tone.wav", 3);
        string mp3 = Path.Combine(folder, "tone.mp3");
        string alac = Path.Combine(folder, "tone.alac");

        await new MediaConvert().ConvertMediaFileAsync(tone, mp3, "MP3", 128);
        await new MediaConvert().ConvertMediaFileAsync(tone, alac, "ALAC", null);

        var converted = TagLib.File.Create(mp3);
        Assert.IsType<TagLib.Mpeg.AudioHeader>(Assert.Single(converted.Properties.Codecs));
        // The ranges allow 8 kbps either side of the requested 128 and 0.2 s either side of the 3
        // s tone.
        Assert.InRange(converted.Properties.AudioBitrate, 120, 136);
        Assert.InRange(converted.Properties.Duration.TotalSeconds, 2.8, 3.2);
        // TagLib is not used on the ALAC file; ffprobe prints the codec name of the first audio
        // stream bare, because noprint_wrappers and nokey drop the section and key text.
        Assert.Equal("alac", TestSetup.Run("ffprobe", "-v", "error", "-select_streams", "a:0", "-show_entries", "stream=codec_name",
            "-of", "default=noprint_wrappers=1:nokey=1", alac).Trim());
    }

    [Fact]
    public async Task ConvertMediaFileAsync_ThrowsWithFfmpegsError_ForAFileThatIsNotAudio()
    {
        string folder = TestSetup.TempFolder();

        var error = await Assert.ThrowsAsync<Exception>(() =>
            new MediaConvert().ConvertMediaFileAsync(TestSetup.NotAudio(folder), Path.Combine(folder, "out.mp3"), "MP3", 128));

        Assert.Contains("Invalid data found when processing input", error.Message);
    }
}
