/*
 * Code-behind for the main window: it positions the window, opens the splash page in its frame,
 * lets a left-button press drag the window, and hides it to the tray instead of closing.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using BelreVan.Util;
using BelreVan.View;

namespace BelreVan
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            DialogManager.SetWindowPosition(this, false);
            mainFrame.Navigate(new Splash());
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow = this;
        }

        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // Cancelling keeps the window alive, so closing it never exits the application from
            // here.
            e.Cancel = true;
            Application.Current.HideToTray();
        }
    }
}
