using System.Windows;
using BelreVan.Util;

namespace BelreVan.Dialog
{
    public partial class DisconnectDialog : Window
    {
        public DisconnectDialog(string title, string message)
        {
            InitializeComponent();
            DialogManager.SetWindowPosition(this, true);
            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
