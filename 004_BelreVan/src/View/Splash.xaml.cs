/*
 * Runs once the splash page has loaded. With saved credentials, it signs in again, builds
 * AppData.CurrentSession, loads the server list and the shadow server in turn, and goes to
 * Dashboard. Without credentials, or on a rejected or failed sign-in, it goes to Login. The work
 * runs as a task kept in Initialization.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelreVan.Model;
using BelreVan.Service;
using BelreVan.Util;

namespace BelreVan.View
{
    /// <summary>
    /// Interaction logic for Splash.xaml
    /// </summary>
    public partial class Splash : Page
    {
        public Splash()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded handlers return void, so the task is kept in Initialization, and any
            // exception from the sign-in ends up in that task rather than being thrown here.
            Initialization = this.InitializeAsync();
        }

        public Task Initialization { get; private set; }

        private async Task InitializeAsync()
        {
            // Task.Delay(1) completes asynchronously, so Page_Loaded returns before PreLogin
            // starts.
            await Task.Delay(1);
            await PreLogin();
        }

        private async Task PreLogin()
        {
            // Both saved values are required; if either is null, no request is sent.
            if (AppData.SavedEmail == null || AppData.SavedPassword == null)
            {
                NavigationService.Navigate(new Login());
                return;
            }
            string email = AppData.SavedEmail;
            string password = AppData.SavedPassword;

            var response = await DravirioAPI.GetAuthentication(email, password);

            // A null response is treated as no connectivity: a dialog is shown and then Login
            // opens.
            if (response != null)
            {
                // Error codes 0 and 3 are both accepted; any other code goes to Login without a
                // message.
                if (response.error_code == 3 || response.error_code == 0)
                {
                    AppData.CurrentSession = new Session() { Email = email, Password = password, ExpiryDate = response.expiry_date, ExpiryDateInHours = response.expiry_date_in_hours, ExpiryDateInDays = response.expiry_date_in_days, PlanName = response.plan_Name, PlanKey = response.plan_key };
                    // The two loads run in sequence before navigating. If either fails, it only
                    // shows a dialog, the old AppData value stays, and Dashboard still opens.
                    await LoadServerData(email, password);
                    await LoadShadowServerData(email, password);
                    NavigationService.Navigate(new Dashboard());
                }
                else
                {
                    NavigationService.Navigate(new Login());
                }
            }
            else
            {
                DialogManager.ShowDialog("No internet connection", "Please check your network connection", MessageType.Error);
                NavigationService.Navigate(new Login());
            }
        }

        private async Task LoadServerData(string email, string password)
        {
            var serverList = await DravirioAPI.GetServerList(email, password);

            if (serverList != null)
            {
                AppData.Servers = serverList;
            }
            else
            {
                DialogManager.ShowDialog("No internet connection", "Please check your network connection", MessageType.Error);
            }
        }

        private async Task LoadShadowServerData(string email, string password)
        {
            var shadowServerList = await DravirioAPI.GetShadowServerList(email, password);

            if (shadowServerList != null)
            {
                // Only the first entry is kept; an empty list leaves no shadow server.
                AppData.ShadowServer = shadowServerList.FirstOrDefault();
            }
            else
            {
                DialogManager.ShowDialog("No internet connection", "Please check your network connection", MessageType.Error);
            }
        }
    }
}
