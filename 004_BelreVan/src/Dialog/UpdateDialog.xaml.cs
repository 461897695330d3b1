/*
 * Offers an update: shows the title and message, and Download hands the link to Process.Start and
 * then closes, while Later only closes.
 */
using System.Diagnostics;
using System.Windows;
using BelreVan.Util;

namespace BelreVan.Dialog
{
    public partial class UpdateDialog : Window
    {
        /// <summary>
        /// Dashboard passes the link from the check_updates answer.
        /// </summary>
        private readonly string _link;

        public UpdateDialog(string title, string message, string link)
        {
            InitializeComponent();
            DialogManager.SetWindowPosition(this, true);
            _link = link;
            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(_link);
            Close();
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
