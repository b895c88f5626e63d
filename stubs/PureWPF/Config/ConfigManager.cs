// Stand-in for the PureWPF UI library's ConfigManager: keeps the settings that SolbeTia reads and
// writes in one JSON file in the user's application-data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PureWPF.Config
{
    public static class ConfigManager
    {
        public static string ConfigDirectory { get; } = Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolbeTia")).FullName;

        private static readonly string ConfigFile = Path.Combine(ConfigDirectory, "config.json");
        private static readonly Dictionary<string, string> Values = File.Exists(ConfigFile)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ConfigFile))
            : new Dictionary<string, string>();

        private static string Get(string key, string fallback = null)
        {
            lock (Values)
                return Values.TryGetValue(key, out var value) ? value : fallback;
        }

        private static void Set(string key, string value)
        {
            lock (Values)
            {
                Values[key] = value;
                File.WriteAllText(ConfigFile, JsonSerializer.Serialize(Values));
            }
        }

        private static int GetInt(string key, int fallback) => int.TryParse(Get(key), out var value) ? value : fallback;
        private static double GetDouble(string key, double fallback) =>
            double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

        public static string GetTheme() => Get("Theme", "Light");
        public static void SetTheme(string value) => Set("Theme", value);
        public static string GetColor() => Get("Color", "Blue");
        public static void SetColor(string value) => Set("Color", value);
        public static string GetLanguage() => Get("Language", "en");
        public static void SetLanguage(string value) => Set("Language", value);

        public static (double Width, double Height) GetWindowSize() => (GetDouble("WindowWidth", 1200), GetDouble("WindowHeight", 800));

        public static void SetWindowSize(double width, double height)
        {
            Set("WindowWidth", width.ToString(CultureInfo.InvariantCulture));
            Set("WindowHeight", height.ToString(CultureInfo.InvariantCulture));
        }

        public static string GetAudioFormat() => Get("AudioFormat", "mp3");
        public static void SetAudioFormat(string value) => Set("AudioFormat", value);
        public static string GetAudioBitrate() => Get("AudioBitrate", "192k");
        public static void SetAudioBitrate(string value) => Set("AudioBitrate", value);
        public static string GetVideoFormat() => Get("VideoFormat", "mp4");
        public static void SetVideoFormat(string value) => Set("VideoFormat", value);
        public static string GetVideoBitrate() => Get("VideoBitrate", "");
        public static void SetVideoBitrate(string value) => Set("VideoBitrate", value);
        public static string GetVideoResolution() => Get("VideoResolution", "1080");
        public static void SetVideoResolution(string value) => Set("VideoResolution", value);
        public static int GetMaxDownloads() => Math.Max(1, GetInt("MaxDownloads", 3));
        public static void SetMaxDownloads(int value) => Set("MaxDownloads", value.ToString());
        public static int GetSearchHits() => GetInt("SearchHits", 10);
        public static void SetSearchHits(int value) => Set("SearchHits", value.ToString());

        /// <summary>
        /// The user's Music folder until another is saved; it is created when missing.
        /// </summary>
        public static string GetDownloadFolder() =>
            Get("DownloadFolder") ?? Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic, Environment.SpecialFolderOption.DoNotVerify)).FullName;
        public static void SetDownloadFolder(string value) => Set("DownloadFolder", value);

        public static string GetUser() => Get("User", "");
        public static void SetUser(string value) => Set("User", value);
        public static string GetKey() => Get("Key", "");
        public static void SetKey(string value) => Set("Key", value);
        public static string GetGoogleApiKey() => Get("GoogleApiKey", "");
        public static void SetGoogleApiKey(string value) => Set("GoogleApiKey", value);

        public static string GetConverterAudioFormat() => Get("ConverterAudioFormat", "MP3");
        public static void SetConverterAudioFormat(string value) => Set("ConverterAudioFormat", value);
        public static string GetConverterAudioBitrate() => Get("ConverterAudioBitrate", "128k");
        public static void SetConverterAudioBitrate(string value) => Set("ConverterAudioBitrate", value);

        public static string GetFolderNameScheme() => Get("FolderNameScheme", "{Artist} - {Album}");
        public static void SetFolderNameScheme(string value) => Set("FolderNameScheme", value);
        /// <summary>Null until a scheme is saved.</summary>
        public static string GetNameScheme() => Get("NameScheme");
        public static void SetNameScheme(string value) => Set("NameScheme", value);
        public static string GetFileNameScheme() => Get("FileNameScheme", "");
        public static void SetFileNameScheme(string value) => Set("FileNameScheme", value);
    }
}
