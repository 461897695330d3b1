/*
 * Builds the server list view from AppData.MakeServers, turning each entry into a ServerData row
 * with its click state, plan label, feature icons and flag path. It then selects the row that
 * matches AppData.SelectedServerId. A click stores the clicked id in AppData.SelectedServerId.
 * Enabled rows then go to Home and drop this page from back history. Disabled rows open the plans
 * page, unless they are the "All" or "Recently Used" header rows.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using BelreVan.Model;

namespace BelreVan.View
{
    /// <summary>
    /// Interaction logic for Servers.xaml
    /// </summary>
    public partial class Servers : Page
    {
        /// <summary>
        /// Filled once by the constructor and then bound as the list view's ItemsSource.
        /// </summary>
        private readonly List<ServerData> _serverDataList = new List<ServerData>();

        public Servers()
        {
            InitializeComponent();
            BindServerList();
        }

        private void BindServerList()
        {
            // MakeServers is called twice, once here and once for the loop.
            if (AppData.MakeServers() == null)
                return;

            foreach (var s in AppData.MakeServers())
            {
                ServerData data = new ServerData();
                data.id = s.id;
                data.serverName = s.name;
                data.itembgColor = "#00FFFFFF";
                data.serverNameColor = "LightGray";
                // Disabled servers get a border and a label. The label is UPGRADE for the
                // free-plan key in both states; otherwise it is PURCHASE when the subscription has
                // expired and Extend when it has not.
                if (s.enabled)
                {
                    data.borderThickness = 0;
                    data.isEnabled = true;
                }
                else
                {
                    if (AppData.SubscriptionExpired)
                    {
                        if (AppData.CurrentSession.PlanKey.Equals("free-plan"))
                        {
                            data.accountStatus = "UPGRADE";
                        }
                        else
                        {
                            data.accountStatus = "PURCHASE";
                        }
                    }
                    else
                    {
                        if (AppData.CurrentSession.PlanKey.Equals("free-plan"))
                        {
                            data.accountStatus = "UPGRADE";
                        }
                        else
                        {
                            data.accountStatus = "Extend";
                        }
                    }
                    data.borderThickness = 1;
                    data.isEnabled = false;
                }

                // These name checks run after the enabled logic and override it, so "Auto" stays
                // clickable and unlabeled even when its server is disabled.
                if (s.name.Equals("Auto"))
                {
                    data.accountStatus = "";
                    data.borderThickness = 0;
                    data.isEnabled = true;
                }

                // The "Recently Used" and "All" entries are shown as unclickable headers with
                // their own name color; the click handler returns early for them.
                if (s.name.Equals("Recently Used") || s.name.Equals("All"))
                {
                    data.accountStatus = "";
                    data.borderThickness = 0;
                    data.isEnabled = false;
                    data.itembgColor = "#00FFFFFF";
                    data.serverNameColor = "#5e7f0d";
                }

                // With no types list, the three image fields are not assigned.
                if (s.types != null)
                {
                    var hasP2P = s.types.Contains("P2P");
                    var hasStreaming = s.types.Contains("Streaming");
                    var hasStealth = s.types.Contains("Stealth");

                    data.ptpImage = hasP2P ? "/Image/ptp.png" : string.Empty;
                    data.streamingImage = hasStreaming ? "/Image/streaming.png" : string.Empty;
                    data.shadowImage = hasStealth ? "/Image/stealth.png" : string.Empty;
                }

                // The lowered country code names the flag image: for example, "US" gives
                // "/Image/Flag/flag_us.png". A null code concatenates as empty, giving
                // "flag_.png".
                data.flagName = "/Image/Flag/flag_" + s.country_code?.ToLower() + ".png";
                _serverDataList.Add(data);
            }

            ServerListView.ItemsSource = _serverDataList;

            // The first row whose id matches the saved id is selected.
            for (int i = 0; i < _serverDataList.Count; i++)
            {
                if (_serverDataList[i].id == AppData.SelectedServerId)
                {
                    ServerListView.SelectedIndex = i;
                    break;
                }
            }

            // With no match, the first row is selected instead.
            if (ServerListView.SelectedIndex == -1)
                ServerListView.SelectedIndex = 0;
        }

        private void ServerListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = sender as ListViewItem;
            var s = (ServerData)item.Content;

            // The id is saved before the enabled check, so clicking a disabled row also changes
            // the stored selection.
            AppData.SelectedServerId = s.id;
            item.IsSelected = false;

            if (s.isEnabled)
            {
                // Navigation finishes later, so the Servers page is removed from history once Home
                // has loaded; then Back from Home skips it.
                var navigationService = NavigationService;
                void RemoveServersEntry(object o, NavigationEventArgs args)
                {
                    // The handler detaches itself first, so it removes only one back entry, for
                    // this single navigation.
                    navigationService.LoadCompleted -= RemoveServersEntry;
                    navigationService.RemoveBackEntry();
                }
                navigationService.LoadCompleted += RemoveServersEntry;
                navigationService.Navigate(new Home());
            }
            else
            {
                if (s.serverName.Equals("All") || s.serverName.Equals("Recently Used"))
                    return;
                Process.Start("https://app.vpnservice.example/plans");
            }
        }
    }
}
