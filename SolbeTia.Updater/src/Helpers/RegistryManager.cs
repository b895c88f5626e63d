using System;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using PureWPF.Helpers;

namespace SolbeTia.Updater.Helpers
{
    internal class RegistryManager
    {
        /// <summary>
        /// Reads the InstallPath from the registry. If the key is unavailable, it automatically sets it to the current directory.
        /// </summary>
        public static string GetRegistryKey()
        {
            string keyPath = @"Software\SolbeTia";
            string installPath = null;
            
            try
            {
                // First, attempt to open the key for reading.
                using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    // A value that is not a string is treated as missing and is then overwritten.
                    installPath = regKey?.GetValue("InstallPath") as string;
                    if (installPath == null)
                    {
                        // Registry key or its InstallPath value not found — auto-generate it.
                        installPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                        
                        // OpenSubKey above opened the key read-only, so a writable handle is
                        // obtained here. CreateSubKey also opens an existing key.
                        using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath))
                        {
                            if (key != null)
                            {
                                key.SetValue("InstallPath", installPath);
                                // Verify that the value was actually written.
                                key.Flush();
                                string verify = key.GetValue("InstallPath") as string;
                                if (verify != installPath)
                                {
                                    MessageService.Instance.LogMessage("Failed to verify InstallPath in registry.");
                                }
                            }
                            else
                            {
                                MessageService.Instance.LogMessage("Failed to create registry key.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging the error; an unreadable registry also falls back to the current directory.
                MessageService.Instance.LogMessage("Registry write failed: " + ex.Message);
                // ??= keeps a path already read before the failure, for example when only the
                // write-back threw.
                installPath ??= AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            }

            return installPath;
        }

        /// <summary>
        /// Writes values to the registry under HKLM\Software\SolbeTia.
        /// </summary>
        /// <param name="key">The key to store the value under.</param>
        /// <param name="value">The string value to write.</param>
        public void SetRegistryKey(string key, string value)
        {
            string keyPath = @"Software\SolbeTia";

            // Writing under HKLM needs write access there. An exception here is not caught and
            // reaches the caller.
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath))
            {
                if (regKey != null)
                {
                    regKey.SetValue(key, value);
                }
            }
        }
        public static void SetInstallPathRegistryKey(string installPath)
        {
            string keyPath = @"Software\SolbeTia";

            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath))
            {
                if (regKey != null)
                {
                    regKey.SetValue("InstallPath", installPath);
                }
            }
        }

        /// <summary>
        /// Checks if the InstallPath exists in the registry; if not, sets it to the app's executable path.
        /// </summary>
        public static void CheckRegistry()
        {
            if (GetRegistryKey() == null)
            {
                SetInstallPathRegistryKey(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }
        }
    }
}
