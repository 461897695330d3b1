using System.Windows;
using System.Windows.Controls;
using BelreVan.Service;
using BelreVan.Util;

namespace BelreVan.View
{
    /// <summary>
    /// The signed-in screen that Splash and Login open: it hosts Home, Profile and Setting, and
    /// starts what runs once the user is signed in.
    /// </summary>
    public partial class Dashboard : Page
    {
        private readonly Home _home = new Home();

        public Dashboard()
        {
            InitializeComponent();

            // The public IP shown on Home follows both tunnels' states from now on.
            IkeVpnState.AddStateListener(AppData.AppViewModel);
            OpenVpnState.AddStateListener(AppData.AppViewModel);

            // Runs after Home's own Loaded handler, which would otherwise reset a connect in progress.
            _home.Loaded += ConnectOnStart;
            DashboardFrame.Navigate(_home);

            CheckForUpdate();
        }

        /// <summary>The Home page on show, or the first one (the Servers page opens a new one).</summary>
        public Home Home => DashboardFrame.Content as Home ?? _home;

        public void ShowSetting()
        {
            DashboardFrame.Navigate(new Setting());
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Login turned the tray to signed out; once signed in its Settings item and, while no
            // tunnel is up, its Connect item are there again.
            TrayIcon.EnableSettingMenuItem();
            if (!IkeVpnState.IsVPNActive() && !OpenVpnState.IsVPNActive())
            {
                TrayIcon.ChangeState("logo_gray.ico", "BelreVan disconnected", false, true);
            }
        }

        private void ConnectOnStart(object sender, RoutedEventArgs e)
        {
            _home.Loaded -= ConnectOnStart;
            if (AppData.ConnectOnStart)
            {
                _home.ConnectButton_Click(this, e);
            }
        }

        private async void CheckForUpdate()
        {
            var session = AppData.CurrentSession;
            AppData.UpdateInfo = await DravirioAPI.GetUpdateInfo(session.Email, session.Password, "windows", Versioning.GetAppVersion());
            if (AppData.UpdateInfo is { update_available: true })
            {
                DialogManager.ShowUpdateDialog("Update available",
                    "BelreVan " + AppData.UpdateInfo.version + " is available.", AppData.UpdateInfo.link);
            }
        }

        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            DashboardFrame.Navigate(_home);
        }

        private void ProfileButton_Click(object sender, RoutedEventArgs e)
        {
            DashboardFrame.Navigate(new Profile());
        }

        private void SettingButton_Click(object sender, RoutedEventArgs e)
        {
            ShowSetting();
        }
    }
}
