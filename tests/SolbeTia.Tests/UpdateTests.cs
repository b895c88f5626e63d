using System.IO.Compression;
using SolbeTia.Core.Services;
using SolbeTia.Updater;

namespace SolbeTia.Tests;

public class UpdateTests
{
    [Fact]
    public void GetCurrentVersion_GivesTheTextOfVersionTxt()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "SolbeTia.slnx")))
            folder = folder.Parent!;

        string expected = File.ReadAllText(Path.Combine(folder.FullName, "003_SolbeTiaCore", "src", "version.txt")).Trim();
        Assert.Equal(expected, VersionHelper.GetCurrentVersion());
    }

    [Fact]
    public void GetEmbeddedVersionFromDll_ReadsVersionTxtFromTheArchive()
    {
        string folder = TestSetup.TempFolder();
        string withVersion = Path.Combine(folder, "with.dll");
        string withoutVersion = Path.Combine(folder, "without.dll");
        using (var archive = ZipFile.Open(withVersion, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("res/version.txt").Open()))
            writer.Write(" 2.4.1 \nsecond line\n");
        using (var archive = ZipFile.Open(withoutVersion, ZipArchiveMode.Create))
            archive.CreateEntry("readme.txt");
        string notZip = TestSetup.NotAudio(folder);

        Assert.Equal("2.4.1", VersionTools.GetEmbeddedVersionFromDll(withVersion));
        Assert.Equal("Unknown", VersionTools.GetEmbeddedVersionFromDll(withoutVersion));
        Assert.Equal("Unknown version", VersionTools.GetEmbeddedVersionFromDll(notZip));
        Assert.Equal("Unknown version", VersionTools.GetEmbeddedVersionFromDll(Path.Combine(folder, "missing.dll")));
    }
}
