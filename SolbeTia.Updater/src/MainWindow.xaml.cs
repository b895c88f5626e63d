/*
 * The window reads the install folder from the registry and shows the installed core library's
 * version in the status label. Until the next button reads Finish, each click on it runs the
 * installation check, and the check's progress goes to the progress bar. When the check reports
 * completion, the button turns into Finish and Cancel is disabled; clicking Finish can start the
 * installed program, then closes the window. Notifications from the shared message service show as
 * black toasts that fade in, stay about two seconds, then fade out and are removed.
 */
using SolbeTia.Updater.Helpers;
using PureWPF.Helpers;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Media.Animation;

namespace SolbeTia.Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read once at construction; the Finish step queries the registry again instead of using
        /// this field.
        /// </summary>
        private string installPath;
        private readonly MessageService _messageService;
        /// <summary>
        /// The Progress instance is created on the UI thread, so it captures that thread's
        /// synchronization context and runs the bar update there, even when reports come from
        /// background work.
        /// </summary>
        private readonly IProgress<double> _combinedProgress;
        public MainWindow()
        {
            InitializeComponent();

            installPath = RegistryManager.GetRegistryKey();

            // Set up progress reporting
            _combinedProgress = new Progress<double>(v =>
            {
                progressBar.Value = v; // Update progress bar on UI thread
            });

            _messageService = MessageService.Instance;
            _messageService.NotificationReceived += OnNotificationReceived;

            // Get the version of SolbeTia.dll
            string corePath = Path.Combine(installPath, "SolbeTia.dll");
            string version = VersionTools.GetEmbeddedVersionFromDll(corePath);
            // Only this exact string leaves the version out; for example, "1.2.3" gives "SolbeTia
            // 1.2.3: Installing dependencies and updates".
            if (version=="Unknown version")
            {
                lblStatus.Content = "SolbeTia: Installing dependencies and updates";
            }
            else
            {
                lblStatus.Content = $"SolbeTia {version}: Installing dependencies and updates";
            }
        }
        
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
        private async void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // The button's text doubles as the window's state; only OnInstallOrUpdateCompleted
            // sets it to Finish.
            if (btnNext.Content?.ToString() == "Finish")
            {
                // IsChecked is nullable, so an indeterminate box counts as unchecked.
                if (chkStartAfterInstall.IsChecked == true)
                {
                    try
                    {
                        string exePath = Path.Combine(RegistryManager.GetRegistryKey(), "SolbeTia.exe");
                        // If the program file is missing, nothing starts, but the window still
                        // closes.
                        if (File.Exists(exePath))
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = exePath,
                                UseShellExecute = true
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageService.Instance.ShowNotification($"Failed to start SolbeTia: {ex.Message}");
                    }
                }

                this.Close();
                return;
            }

            InstallationChecker installationChecker = new InstallationChecker();
            await installationChecker.CheckInstallation(_combinedProgress, () => OnInstallOrUpdateCompleted());
        }
        private void OnInstallOrUpdateCompleted()
        {
            // The completion callback may arrive off the UI thread, so the controls are changed
            // through the dispatcher.
            Dispatcher.Invoke(() =>
            {
                btnNext.Content = "Finish";
                btnCancel.IsEnabled = false; // Prevent users from going back
            });
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void OnNotificationReceived(string message)
        {
            // Notifications can be raised from any thread, and WPF elements must be created and
            // attached on the UI thread.
            Dispatcher.Invoke(() =>
            {
                var notification = new Border
                {
                    Background = Brushes.Black,
                    CornerRadius = new CornerRadius(5),
                    Margin = new Thickness(5),
                    Padding = new Thickness(10),
                    Opacity = 0 // Start invisible for fade-in
                };

                var text = new TextBlock
                {
                    Text = message,
                    Foreground = Brushes.White,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap
                };

                notification.Child = text;
                MessageHost.Children.Add(notification);

                // Fade-in animation
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.5));
                notification.BeginAnimation(OpacityProperty, fadeIn);

                // Auto-close after 2 seconds
                Task.Delay(2000).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.5));
                        // The handler is attached before the animation starts, so the toast leaves
                        // the panel only once it is fully transparent.
                        fadeOut.Completed += (s, a) => MessageHost.Children.Remove(notification);
                        notification.BeginAnimation(OpacityProperty, fadeOut);
                    });
                });
            });
        }
    }
}
