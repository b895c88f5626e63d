using System.Diagnostics;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolbeTia.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Keeps the tests' settings and log out of the user's own folder, and puts Debian's tools in
    /// the application folder under the names the program runs.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("solbetia-config").FullName);
        foreach (var tool in new[] { "yt-dlp", "ffmpeg", "fpcalc" })
        {
            string link = Path.Combine(AppContext.BaseDirectory, tool + ".exe");
            if (!File.Exists(link))
                File.CreateSymbolicLink(link, "/usr/bin/" + tool);
        }
    }

    public static string TempFolder() => Directory.CreateTempSubdirectory("solbetia-test").FullName;

    /// <summary>Runs a tool and gives back what it printed; throws when it fails.</summary>
    public static string Run(string tool, params string[] arguments)
    {
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            psi.ArgumentList.Add(argument);
        using var process = Process.Start(psi)!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{tool} failed: {error.Result}");
        return output;
    }

    /// <summary>A sine tone made by ffmpeg, in the format the file name gives.</summary>
    public static string Tone(string folder, string fileName, int seconds)
    {
        string path = Path.Combine(folder, fileName);
        Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", path);
        return path;
    }

    public static string NotAudio(string folder)
    {
        string path = Path.Combine(folder, "notaudio.txt");
        File.WriteAllText(path, "this is not audio");
        return path;
    }
}
