/*
 * Window for replacing the embedded cover art of the audio file bound as its DataContext. When the
 * DataContext is an Mp3Tag, the change button opens a file picker, writes the chosen image into
 * the file with TagLib and saves it. Only after a successful save does it mark the model as having
 * cover art and show the new image in the preview. The close button simply closes the window.
 */
using SolbeTia.Core.DataModels;
using PureWPF.Helpers;
using PureWPF.Resources;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using TagLib;

namespace SolbeTia.Core.UserControls
{
    public partial class CoverViewer : Window
    {
        public CoverViewer()
        {
            InitializeComponent();
        }

        private void btnChange_Click(object sender, RoutedEventArgs e)
        {
            // If the window is not bound to an Mp3Tag, the click does nothing and no message is
            // shown.
            if (DataContext is Mp3Tag selectedFile)
            {
                var openFileDialog = new OpenFileDialog
                {
                    Title = Strings.SelectCover,
                    Filter = "Image Files (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png|All Files (*.*)|*.*",
                    Multiselect = false
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    string coverImagePath = openFileDialog.FileName;

                    try
                    {
                        // Save the selected cover image to the Mp3Tag file
                        var file = TagLib.File.Create(selectedFile.FullPath);
                        Picture coverPicture = new Picture(coverImagePath)
                        {
                            Type = PictureType.FrontCover,
                            Description = "Cover Art",
                            MimeType = Picture.GetMimeFromExtension(coverImagePath)
                        };

                        // Assigning a one-element array replaces every picture already in the tag,
                        // not only an earlier front cover.
                        file.Tag.Pictures = new IPicture[] { coverPicture };
                        file.Save();

                        // The flag and preview change only after Save succeeds. On failure they
                        // stay as they were and the error is shown and logged.
                        selectedFile.HasCoverArt = true;
                        MessageService.Instance.ShowNotification(Strings.CoverUpdated);
                        imgCover.Source = new BitmapImage(new Uri(coverImagePath));
                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading, tagging or saving the file lands here,
                        // including an error thrown by TagLib for an unsupported audio format.
                        MessageService.Instance.ShowNotification($"{Strings.FailedUpdateCover} {ex.Message}");
                        MessageService.Instance.LogMessage("Failed to update cover art: " + ex.Message);
                    }
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
