using System.IO;

namespace SolbeTia.Core.Services
{
    public static class VersionHelper
    {
        /// <summary>
        /// The running version: the embedded version.txt that MainWindow shows in its label.
        /// </summary>
        public static string GetCurrentVersion()
        {
            using var stream = typeof(VersionHelper).Assembly.GetManifestResourceStream("SolbeTia.Core.version.txt");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd().Trim();
        }
    }
}
