using System.Windows;
using System.Windows.Controls;

namespace SolbeTia.Core.UserControls
{
    /// <summary>
    /// Interaction logic for DownloadItem.xaml
    /// </summary>
    public partial class DownloadItem : UserControl
    {
        /// <summary>
        /// Only loads its markup, which is an empty grid.
        /// </summary>
        public DownloadItem()
        {
            InitializeComponent();
        }
    }
}
