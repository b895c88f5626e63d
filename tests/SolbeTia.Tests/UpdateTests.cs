/*
 * Checks version reporting. VersionHelper is compared with version.txt in the source tree, and
 * VersionTools reads the embedded version from built assemblies and falls back to two different
 * strings.
 */
using SolbeTia.Core.Services;
using SolbeTia.Updater;

namespace SolbeTia.Tests;

public class UpdateTests
{
    [Fact]
    public void GetCurrentVersion_GivesTheTextOfVersionTxt()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the folder holding the solution file, so
        // version.txt is found wherever the binaries are built.
        while (!File.Exists(Path.Combine(folder.FullName, "SolbeTia.slnx")))
            folder = folder.Parent!;

        string expected = File.ReadAllText(Path.Combine(folder.FullName, "SolbeTia.Core", "src", "version.txt")).Trim();
        Assert.Equal(expected, VersionHelper.GetCurrentVersion());
    }

    [Fact]
    public void GetEmbeddedVersionFromDll_ReadsVersionTxtFromTheBuiltAssembly()
    {
        string folder = TestSetup.TempFolder();

        Assert.Equal(VersionHelper.GetCurrentVersion(), VersionTools.GetEmbeddedVersionFromDll(Path.Combine(AppContext.BaseDirectory, "SolbeTia.dll")));
        // PureWPF.dll is an assembly without the embedded version and gives Unknown; a text file
        // or a missing path gives Unknown version instead.
        Assert.Equal("Unknown", VersionTools.GetEmbeddedVersionFromDll(Path.Combine(AppContext.BaseDirectory, "PureWPF.dll")));
        Assert.Equal("Unknown version", VersionTools.GetEmbeddedVersionFromDll(TestSetup.NotAudio(folder)));
        Assert.Equal("Unknown version", VersionTools.GetEmbeddedVersionFromDll(Path.Combine(folder, "missing.dll")));
    }
}
