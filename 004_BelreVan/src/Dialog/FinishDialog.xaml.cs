using System.ComponentModel;
using System.Windows;
using BelreVan.Util;

namespace BelreVan.Dialog
{
    public partial class FinishDialog : Window
    {
        public FinishDialog()
        {
            InitializeComponent();
            DialogManager.SetWindowPosition(this, true);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // DialogManager shows this one instance again, and a closed window cannot be shown.
            e.Cancel = true;
            Hide();
        }
    }
}
