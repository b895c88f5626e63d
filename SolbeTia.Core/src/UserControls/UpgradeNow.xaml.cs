/*
 * Clicking the control's border opens the product web page in the default browser, and a message
 * box appears if the launch fails.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolbeTia.Core.UserControls
{
    /// <summary>
    /// Interaction logic for UpgradeNow.xaml
    /// </summary>
    public partial class UpgradeNow : UserControl
    {
        public UpgradeNow()
        {
            InitializeComponent();
        }

        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string url = "https://product-site.example";

            try
            {
                // UseShellExecute lets the system choose the handler for the address; any
                // exception is caught and replaced by one generic message.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
                System.Windows.MessageBox.Show("Unable to open the link.");
            }
        }
    }
}
