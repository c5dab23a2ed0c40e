/*
 * Lists the files in the Gallery folder under the application's base directory whose extension is
 * one of ImageExtensions, and returns the one the user picks.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace Advance_Dimmer
{
    /// <summary>
    /// The "Pick Image" gallery: the image files of the Gallery folder beside the exe.
    /// </summary>
    public partial class SelectImageWindow : Window
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

        public string SelectedImagePath { get; private set; } = "";

        public SelectImageWindow()
        {
            InitializeComponent();
            string gallery = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Gallery");
            // The extension is lowercased, so ".PNG" matches too. If the Gallery folder doesn't
            // exist, Directory.GetFiles throws here.
            listImages.ItemsSource = Directory.GetFiles(gallery)
                .Where(file => ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()));
        }

        private void Button_OK(object sender, RoutedEventArgs e)
        {
            if (listImages.SelectedItem is string path)
            {
                SelectedImagePath = path;
                // Setting DialogResult closes the dialog; with nothing selected, OK does nothing
                // and SelectedImagePath stays empty.
                DialogResult = true;
            }
        }
    }
}
