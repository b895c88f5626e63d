/*
 * Main application window that hosts a navigation list, a frame showing singleton pages, toast
 * notifications and a progress bar driven by MessageService events. The constructor wires
 * everything in a fixed order: it caches the page singletons, builds the XAML, subscribes to the
 * message service, and prepares the hide timer. It then checks the install registry entry, which
 * may start the updater and shut the app down, fills the navigation bar, and loads the version
 * label. Window size is read from ConfigManager once the window has loaded and written back on
 * closing. The custom chrome handlers drag, maximize and resize the window by hand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using PureWPF;
using PureWPF.Config;
using PureWPF.Helpers;
using PureWPF.Objects;
using SolbeTia.Core.ViewModels;
using SolbeTia.Core.Views;

namespace SolbeTia.Core
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared singleton; it must be assigned before InstallCheck runs, because InstallCheck
        /// logs through it.
        /// </summary>
        private readonly MessageService _messageService;
        /// <summary>
        /// Hides the progress bar two seconds after a report of exactly 100; any later progress
        /// report stops it again.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _progressBarTimer;

        // Property to store the last navigated Page
        private Page lastNavigatedPage;

        // Define all your page instances here
        private Start startPage;
        /// <summary>
        /// The navigation selection handler switches on an item's Key and reads these cached page
        /// singletons, so each Key in LoadNavigationBar needs a matching case there.
        /// </summary>
        private Settings settingsPage;
        private Download downloadPage;
        private Tags tagPage;
        private Views.Converter convertPage;
        private Search searchPage;
        private Update updatePage;

        public MainWindow()
        {
            // First, initialize all your page instances
            startPage = Start.Instance;
            settingsPage = Settings.Instance;
            downloadPage = Download.Instance;
            tagPage = Tags.Instance;
            convertPage = Views.Converter.Instance;
            searchPage = Search.Instance;
            updatePage = Update.Instance;


            // Second, initialize the XAML
            InitializeComponent();

            // Subscribe to events
            MessageService.Instance.ProgressUpdated += OnProgressUpdated;

            // Then, set the DataContext and other necessary properties
            DataContext = new MainWindowViewModel
            {
                CurrentUserImage = "pack://application:,,,/PureWPF;component/Images/placeholder_user.jpg"
            };

            // InstallCheck is called further down and logs through _messageService, so this
            // assignment has to come before it.
            _messageService = MessageService.Instance;
            _messageService.NotificationReceived += OnNotificationReceived;
            _messageService.ProgressUpdated += OnProgressUpdated;

            _progressBarTimer = new System.Windows.Threading.DispatcherTimer();
            _progressBarTimer.Interval = TimeSpan.FromSeconds(2); // Wait 2 seconds before hiding
            // The tick handler stops the timer itself, so the bar is hidden once per 100% report
            // rather than on every interval.
            _progressBarTimer.Tick += (s, e) =>
            {
                ProgressBar.Visibility = Visibility.Hidden;
                _progressBarTimer.Stop();
            };

            // Visibility.Hidden keeps the bar's layout space, so the window does not shift when
            // the bar appears.
            ProgressBar.Visibility = Visibility.Hidden; // Start hidden

            // Perform post-installation checks
            InstallCheck();

            // Load navigation items
            LoadNavigationBar();

            
            // The saved size is applied in the Loaded handler rather than here.
            this.Loaded += MainWindow_Loaded;

            LoadVersionNumber();
        }

        /// <summary>
        /// Reads installPath from HKLM\SOFTWARE\SolbeTia. If the value is missing or empty, it
        /// launches SolbeTia.Updater.exe from the app folder and asks the application to shut down.
        /// Errors are logged and never rethrown, so the window keeps building either way.
        /// </summary>
        private void InstallCheck()
        {
            string installPath = null;

            // Try registry
            try
            {
                // Opened read-only; a missing key gives null instead of throwing, which leaves
                // installPath null.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolbeTia", false))
                {
                    if (key != null)
                    {
                        // The as cast yields null for a non-string value, and that is treated the
                        // same as a missing value.
                        installPath = key.GetValue("installPath") as string;
                    }
                }
            }
            catch (Exception ex)
            {
                _messageService.LogMessage("Registry check failed: " + ex.Message);
            }

            // An empty string counts as not installed, just like a missing value.
            if (string.IsNullOrEmpty(installPath))
            {
                try
                {
                    string updaterPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolbeTia.Updater.exe");
                    if (System.IO.File.Exists(updaterPath))
                    {
                        // UseShellExecute lets the OS start the executable as a separate process,
                        // independent of this one.
                        Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = updaterPath,
                            UseShellExecute = true
                        });
                        System.Windows.Application.Current.Shutdown();
                    }
                    else
                    {
                        _messageService.LogMessage("Updater not found.");
                    }
                }
                catch (Exception ex)
                {
                    _messageService.LogMessage("Failed to launch updater: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Shows the text of the embedded resource SolbeTia.Core.version.txt, trimmed, in
        /// VersionLabel.
        /// </summary>
        private void LoadVersionNumber()
        {
            try
            {
                // 1) Get current assembly
                Assembly asm = Assembly.GetExecutingAssembly();

                // 2) The embedded resource name is "[DefaultNamespace].version.txt".
                string resourceName = "SolbeTia.Core.version.txt";

                // If the resource is not found, GetManifestResourceStream returns null and the
                // StreamReader constructor throws. The catch then shows "Error loading version".
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string version = reader.ReadToEnd().Trim();

                    // Show it in the version label
                    VersionLabel.Content = version ?? "";
                }
            }
            catch (Exception ex)
            {
                VersionLabel.Content = "Error loading version";
                Console.WriteLine(ex.Message);
            }
        }




        /// <summary>
        /// Applies the size saved by OnClosing. It runs on Loaded, so it overrides any size set in
        /// XAML.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Retrieve the saved window size
            var (width, height) = PureWPF.Config.ConfigManager.GetWindowSize();

            // Set the window's size
            this.Width = width;
            this.Height = height;
        }

        /// <summary>
        /// Shows a toast for roughly 2.5 seconds. It fades in over 0–0.5 s, starts fading out at
        /// about 2 s, and is removed from MessageHost when the fade-out finishes. It can be called
        /// from any thread because the work is marshalled through Dispatcher.Invoke.
        /// </summary>
        private void OnNotificationReceived(string message)
        {
            Dispatcher.Invoke(() =>
            {
                var toastBorder = new Border
                {
                    Background = System.Windows.Media.Brushes.Black,
                    CornerRadius = new CornerRadius(5),
                    Margin = new Thickness(5),
                    Padding = new Thickness(10),
                    Opacity = 0
                };

                var toastText = new TextBlock
                {
                    Text = message,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap
                };

                toastBorder.Child = toastText;
                MessageHost.Children.Add(toastBorder);

                // Fade in animation
                var fadeInAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromSeconds(0.5)
                };
                // Opacity starts at 0 in the Border initializer, so the toast is invisible until
                // this animation runs.
                toastBorder.BeginAnimation(OpacityProperty, fadeInAnimation);

                // Delay before fade-out
                Task.Delay(2000).ContinueWith(_ =>
                {
                    // The Task.Delay continuation runs on a thread-pool thread, so touching UI
                    // elements again needs another Dispatcher.Invoke.
                    Dispatcher.Invoke(() =>
                    {
                        var fadeOutAnimation = new DoubleAnimation
                        {
                            From = 1,
                            To = 0,
                            Duration = TimeSpan.FromSeconds(0.5)
                        };
                        // Removing the toast on Completed keeps MessageHost from filling up with
                        // invisible borders.
                        fadeOutAnimation.Completed += (s, e) => MessageHost.Children.Remove(toastBorder);
                        toastBorder.BeginAnimation(OpacityProperty, fadeOutAnimation);
                    });
                });
            });
        }
        /// <summary>
        /// Each report shows the bar and cancels any pending hide. Only exactly 100 starts the
        /// two-second hide. For example, 40 leaves the bar visible; 100 hides it two seconds later
        /// unless another report arrives first. A final value like 99.9 never hides it.
        /// </summary>
        private void OnProgressUpdated(double progress)
        {
            // Update UI on UI thread
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Value = progress;
                ProgressBar.Visibility = Visibility.Visible;
                _progressBarTimer.Stop(); // Reset previous timer run

                // Start timer only if progress is at 100%
                if (progress == 100)
                {
                    _progressBarTimer.Start();
                }
            });
        }
        public MessageService GetMessageService()
        {
            return _messageService;
        }
        #region Chrome CustomWindow

        /// <summary>
        /// DragMove throws unless the left button is down, so the state is checked first.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        // Enables the ability to drag the windows by implementing mouse actions.
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles between Maximized and Normal. A Minimized window is left
            // unchanged.
            if (e.ClickCount == 2)
            {
                if (this.WindowState == WindowState.Maximized)
                {
                    this.WindowState = WindowState.Normal;
                }
                else if (this.WindowState == WindowState.Normal)
                {
                    this.WindowState = WindowState.Maximized;
                }
            }
            else if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        // Resizing inactive parent mouse controller
        private void OnRightDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double newWidth = this.Width + e.HorizontalChange;
            if (newWidth > this.MinWidth)
            {
                this.Width = newWidth;
            }
        }
        private void OnBottomDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double newHeight = this.Height + e.VerticalChange;
            if (newHeight > this.MinHeight)
            {
                this.Height = newHeight;
            }
        }
        /// <summary>
        /// Dragging the left edge changes width the opposite way and moves Left by the same amount,
        /// which keeps the right edge fixed. For example, width 800 and HorizontalChange −50 give
        /// width 850 and Left shifted 50 to the left.
        /// </summary>
        private void OnLeftDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double newWidth = this.Width - e.HorizontalChange;
            if (newWidth > this.MinWidth)
            {
                this.Width = newWidth;
                this.Left += e.HorizontalChange;
            }
        }
        /// <summary>
        /// Same as the left edge, but vertical: Top moves by VerticalChange so the bottom edge
        /// stays put.
        /// </summary>
        private void OnTopDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double newHeight = this.Height - e.VerticalChange;
            if (newHeight > this.MinHeight)
            {
                this.Height = newHeight;
                this.Top += e.VerticalChange;
            }
        }
        /// <summary>
        /// The corner reuses the right and bottom handlers with the same event args, so each axis
        /// keeps its own minimum check.
        /// </summary>
        private void OnBottomRightDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            OnRightDragDelta(sender, e);
            OnBottomDragDelta(sender, e);
        }

        #endregion Chrome CustomWindow

        /// <summary>
        /// SelectAll is queued at Input priority so it runs after the pending mouse or keyboard
        /// handling; otherwise a click would place the caret and clear the selection.
        /// </summary>
        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)

        {
            // Defer the execution until after the focus event has been processed
            Dispatcher.BeginInvoke(new Action(() =>
            {
                searchBar.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);

            _messageService.LogMessage("Got focus");
        }

        // Property to get the last navigated page
        public Page LastNavigatedPage => lastNavigatedPage;

        // Navigation Menu
        public void LoadNavigationBar()
        {

            // Setup items
            var resourceManager = new ResourceManager("PureWPF.Resources.Strings", typeof(ThemeManager).Assembly);

            if (NavigationListView != null)
            {
                // Key values are matched literally by NavigationListView_SelectionChanged and
                // NavigateToSearchPage, so renaming one here breaks navigation to that page.
                NavigationListView.ItemsSource = new List<NavigationItem>
               {
                   new NavigationItem { Icon = "Icons/home.svg", Text = resourceManager.GetString("NavigationHome", System.Globalization.CultureInfo.CurrentUICulture)  ?? "Home" , Key = "Home" , IsActive = true},
                   new NavigationItem { Icon = "Icons/download.svg", Text = resourceManager.GetString("NavigationDownload", System.Globalization.CultureInfo.CurrentUICulture)  ?? "Download" , Key = "Download"},
                   new NavigationItem { Icon = "Icons/search.svg", Text = resourceManager.GetString("NavigationSearch", System.Globalization.CultureInfo.CurrentUICulture)  ?? "Search" , Key = "Search"},
                   new NavigationItem { Icon = "Icons/tags.svg", Text = resourceManager.GetString("NavigationTags", System.Globalization.CultureInfo.CurrentUICulture)  ?? "Tags" , Key = "Tags"},
                   new NavigationItem { Icon = "Icons/convert.svg", Text = resourceManager.GetString("NavigationConverter", System.Globalization.CultureInfo.CurrentUICulture)  ?? "Convert" , Key = "Convert"},
                   new NavigationItem { Icon = "Icons/update.svg", Text = resourceManager.GetString("NavigationUpdate", System.Globalization.CultureInfo.CurrentUICulture)  ?? "Update" , Key = "Update"},
                   new NavigationItem { Icon = "Icons/settings.svg", Text = resourceManager.GetString("NavigationSettings", System.Globalization.CultureInfo.CurrentUICulture)  ?? "Settings" , Key = "Settings"}
               };
            }
            else
            {
                MessageService.Instance.LogMessage("NavigationListView is null.");
            }

            if (MainFrame != null)
            {
                MainFrame.Navigate(Start.Instance);
            }
            else
            {
                MessageService.Instance.LogMessage("MainFrame is null.");
            }
        }

        // Store the navigated content
        private void NavigationListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selectedItem = NavigationListView.SelectedItem as NavigationItem;


            if (selectedItem != null)
            {
                // Toggle selected
                foreach (NavigationItem item in NavigationListView.Items)
                {
                    item.IsActive = false;
                }

                selectedItem.IsActive = true;

              

                // Navigate to the corresponding Page
                Page pageToNavigate = null;

                // Use the selectedItem.Key to determine which page to navigate to
                switch (selectedItem.Key)
                {
                    case "Home":
                        pageToNavigate = startPage;
                        break;
                    case "Download":
                        pageToNavigate = downloadPage;
                        break;
                    case "Search":
                        pageToNavigate = searchPage;
                        break;
                    case "Tags":
                        pageToNavigate = tagPage;
                        break;
                    case "Convert":
                        pageToNavigate = convertPage;
                        break;
                    case "Settings":
                        pageToNavigate = settingsPage;
                        break;
                    case "Update":
                        pageToNavigate = updatePage;
                        break;
                            }

                if (pageToNavigate != null)
                {
                    MainFrame.Navigate(pageToNavigate);
                    lastNavigatedPage = pageToNavigate;
                }
            }

        }

        /// <summary>
        /// The base call raises Closing first. The size is saved even if a handler set e.Cancel,
        /// and MainWindow_Loaded reads it back on the next start.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            PureWPF.Config.ConfigManager.SetWindowSize(this.Width, this.Height);
        }

        /// <summary>
        /// Only Enter triggers a search, and text that is empty or only whitespace after trimming
        /// is ignored.
        /// </summary>
        private void searchBar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                string searchTerm = searchBar.Text.Trim();
                if (!string.IsNullOrEmpty(searchTerm))
                {
                    // Call the method to navigate to the Search page
                    NavigateToSearchPage(searchTerm);
                }
            }
        }

        /// <summary>
        /// Marks only the Search item active without changing the list's SelectedItem, and
        /// lastNavigatedPage keeps its earlier value. The frame navigates to the Search singleton
        /// before the term is passed in.
        /// </summary>
        private void NavigateToSearchPage(string searchTerm)
        {
            // Deselect all other items in NavigationListView
            foreach (NavigationItem item in NavigationListView.Items)
            {
                item.IsActive = (item.Key == "Search");
            }

            // Navigate to the Search page
            MainFrame.Navigate(Search.Instance);

            // Pass the search term to the Search page
            Search.Instance.PerformSearch(searchTerm);
        }
    }
}
