using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace SolbeTia.Core.AcoustID
{
    public class FingerprintResult
    {
        public string Fingerprint { get; set; }
        /// <summary>Whole seconds.</summary>
        public int Duration { get; set; }
    }

    /// <summary>
    /// Computes a Chromaprint fingerprint with the fpcalc.exe that the updater puts in the
    /// application folder.
    /// </summary>
    public static class FpcalcConnector
    {
        /// <summary>
        /// Null when fpcalc printed no fingerprint. The printed JSON decides, not the exit code:
        /// fpcalc can fail at the end of a file after printing a good fingerprint.
        /// </summary>
        public static async Task<FingerprintResult> GetFingerprintAsync(string path)
        {
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fpcalc.exe"),
                ArgumentList = { "-json", path },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            var error = process.StandardError.ReadToEndAsync();
            string output = await process.StandardOutput.ReadToEndAsync();
            await error;
            await process.WaitForExitAsync();

            if (string.IsNullOrWhiteSpace(output))
                return null;
            using var document = JsonDocument.Parse(output);
            if (!document.RootElement.TryGetProperty("fingerprint", out var fingerprint))
                return null;
            return new FingerprintResult
            {
                Fingerprint = fingerprint.GetString(),
                Duration = (int)document.RootElement.GetProperty("duration").GetDouble()
            };
        }
    }
}
