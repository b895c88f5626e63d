// Stand-in for the PureWPF UI library's MessageService: hands notifications and progress to
// whoever listens, and appends log lines to a file in the configuration folder.
using System;
using System.IO;
using PureWPF.Config;

namespace PureWPF.Helpers
{
    public class MessageService
    {
        public static MessageService Instance { get; } = new MessageService();

        public event Action<string> NotificationReceived;
        public event Action<double> ProgressUpdated;

        public void ShowNotification(string message) => NotificationReceived?.Invoke(message);

        public void UpdateProgress(double progress) => ProgressUpdated?.Invoke(progress);

        public void LogMessage(string message)
        {
            lock (this)
                File.AppendAllText(Path.Combine(ConfigManager.ConfigDirectory, "SolbeTia.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }
    }
}
