/*
 * Checks a license key by rebuilding the expected key from the user name and comparing the two
 * without regard to case. The expected key is five hyphen-joined groups of five hex characters,
 * taken from the SHA-256 hash of the UTF-8 bytes of the name.
 */
using System;

namespace SolbeTia.Licensing;

public class LicenseValidator
{
    public static bool ValidateLicenseKey(string userName, string licenseKey)
    {
        // BitConverter produces uppercase hex, so the case-insensitive match also accepts keys
        // typed in lowercase.
        return string.Equals(GenerateLicenseKey(userName), licenseKey, StringComparison.OrdinalIgnoreCase);
    }

    private static string GenerateLicenseKey(string input)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(input);
        var hash = sha256.ComputeHash(bytes);
        var part = new System.Text.StringBuilder();
        for (int i = 0; i < 5; i++)
        {
            // Slices begin at bytes 0, 4, 8, 12 and 16, so only the first 20 of the 32 hash bytes
            // are read, and each group keeps five of its eight hex digits.
            var chunk = BitConverter.ToString(hash, i * 4, 4).Replace("-", string.Empty);
            part.Append(chunk[..5]);
            if (i < 4)
            {
                part.Append('-');
            }
        }

        return part.ToString();
    }
}
