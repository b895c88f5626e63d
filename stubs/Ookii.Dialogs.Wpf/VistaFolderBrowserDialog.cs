// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog, handing on to WPF's own OpenFolderDialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; }
        public bool UseDescriptionForTitle { get; set; }
        /// <summary>OpenFolderDialog always offers a new folder.</summary>
        public bool ShowNewFolderButton { get; set; }
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            var dialog = new OpenFolderDialog { InitialDirectory = SelectedPath };
            if (UseDescriptionForTitle)
                dialog.Title = Description;

            bool? result = dialog.ShowDialog();
            if (result == true)
                SelectedPath = dialog.FolderName;
            return result;
        }
    }
}
