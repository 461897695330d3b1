/*
 * Lets the user choose between an automatic API server address and a manually typed IPv4 address,
 * both kept in AppData. When the page is built, Init copies the stored choice into the two radio
 * buttons. The Checked handlers swap the radio images. OKButton_Click validates a manual address,
 * writes AppData.ApiServerAddress and moves on to the Login page, while the close and minimize
 * buttons only hide the application window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelreVan.Util;

namespace BelreVan.View
{
    /// <summary>
    /// Interaction logic for Preference.xaml
    /// </summary>
    public partial class Preference : Page
    {
        public Preference()
        {
            InitializeComponent();
            Init();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.HideToTray();
        }
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.HideToTaskbar();
        }
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing it with true sends an unset radio state
            // to the automatic branch.
            if (ManualIPRadio.IsChecked == true)
            {
                string ipVersion = NetworkManager.CheckIpVersion(ManualIPTextBox.Text);
                // Only an "IPV4" result is accepted; any other result, such as an IPv6 address or
                // unparsable text, shows an error and returns, leaving the page and AppData
                // unchanged.
                if (ipVersion != "IPV4")
                {
                    DialogManager.ShowDialog("Invalid IP", "Please enter correct IP", MessageType.Error);
                    return;
                }
                NavigationService.Navigate(new Login());
                AppData.ApiServerAddress = ManualIPTextBox.Text;
            }
            else
            {
                // Automatic mode stores an empty address, so any text left in the manual box is
                // dropped.
                AppData.ApiServerAddress = "";
                NavigationService.Navigate(new Login());
            }
        }

        private void Auto_Checked(object sender, RoutedEventArgs e)
        {
            SetRadioContent(true);
        }

        private void ManualIP_Checked(object sender, RoutedEventArgs e)
        {
            SetRadioContent(false);
        }

        private void Init()
        {
            // Manual mode and its address are restored only when AppData reports the address as
            // explicitly configured; otherwise the text box keeps its default content.
            if (AppData.ApiServerAddressConfiguredExplicitly)
            { 
                AutoRadio.IsChecked = false;
                ManualIPRadio.IsChecked = true;
                ManualIPTextBox.Text = AppData.ApiServerAddress;
            }
            else
            {
                AutoRadio.IsChecked = true;
                ManualIPRadio.IsChecked = false;
            }
        }

        /// <summary>
        /// Content holds image paths, so the selected option gets the checked image and the other
        /// option gets the unchecked one.
        /// </summary>
        private void SetRadioContent(bool isAuto)
        {
            if (isAuto)
            {
                AutoRadio.Content = "/image/radio-checked.png";
                ManualIPRadio.Content = "/image/radio-uncheck.png";
            }
            else
            {
                ManualIPRadio.Content = "/image/radio-checked.png";
                AutoRadio.Content = "/image/radio-uncheck.png";
            }
        }

        public void ShowToolTip()
        {
            var tooltip = new System.Windows.Forms.ToolTip();
            tooltip.AutoPopDelay = 5000;
            tooltip.InitialDelay = 1000;
            tooltip.ReshowDelay = 500;
            tooltip.ShowAlways = true;
        }

        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            ShowToolTip();
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {

        }
    }
}
