/*
 * Keeps the settings page in step with AppData. The protocol combo box is rebuilt from a fixed
 * list, leaving out IKEv2 while shadowing is on, and four toggles mirror start-on-boot,
 * connect-on-start, kill switch and shadowing. Start-on-boot and connect-on-start are saved by
 * their toggles' Checked/UnChecked handlers. The kill switch and shadowing buttons write AppData
 * and start or stop the matching service themselves. Shadowing and protocol changes are refused
 * while the VPN for the current protocol is active.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BelreVan.Service;
using BelreVan.Util;

namespace BelreVan.View
{
    /// <summary>
    /// Interaction logic for Setting.xaml
    /// </summary>
    public partial class Setting : Page
    {
        /// <summary>
        /// Fixed order of the combo box items; IkeV2 is skipped while shadowing is enabled.
        /// </summary>
        private readonly List<string> _protocolList = new List<string> { Protocols.Auto, Protocols.IkeV2, Protocols.OpenVpnUdp, Protocols.OpenVpnTcp };

        public Setting()
        {
            InitializeComponent();
            UpdateProtocolCombobox();
            UpdateToggles();
        }

        public void UpdateProtocolCombobox()
        {
            // The selection handler is detached during the rebuild. Clear empties the selection,
            // after which the handler would cast a null SelectedItem, and setting SelectedItem
            // below would write AppData.Protocol back.
            ProtocolCombobox.SelectionChanged -= ProtocolCombobox_Selected;
            ProtocolCombobox.Items.Clear();
            foreach (var protocol in _protocolList)
            {
                if (AppData.ShadowingEnabled && protocol.Equals(Protocols.IkeV2))
                    continue;
                var comboBoxItem = new ComboBoxItem();
                comboBoxItem.Content = protocol;
                comboBoxItem.FontSize = 15;
                ProtocolCombobox.Items.Add(comboBoxItem);
                // If AppData.Protocol matches no listed item, such as IKEv2 while shadowing is on,
                // nothing is selected.
                if (protocol.Equals(AppData.Protocol))
                {
                    ProtocolCombobox.SelectedItem = comboBoxItem;
                }
            }
            ProtocolCombobox.SelectionChanged += ProtocolCombobox_Selected;
        }

        public void UpdateToggles()
        {
            StartOnBootToggle.IsChecked = AppData.StartOnBoot;
            ConnectOnStartToggle.IsChecked = AppData.ConnectOnStart;
            KillSwitchToggle.IsChecked = AppData.KillSwitchEnabled;
            ShadowingToggle.IsChecked = AppData.ShadowingEnabled;
        }

        private void StartOnBoot_Toggle_Checked(object sender, RoutedEventArgs e)
        {
            // GetValueOrDefault maps an unset toggle state to false.
            AppData.StartOnBoot = StartOnBootToggle.IsChecked.GetValueOrDefault();
        }

        private void StartOnBoot_Toggle_UnChecked(object sender, RoutedEventArgs e)
        {
            AppData.StartOnBoot = StartOnBootToggle.IsChecked.GetValueOrDefault();
        }

        private void ConnectOnStart_Toggle_Checked(object sender, RoutedEventArgs e)
        {
            AppData.ConnectOnStart = ConnectOnStartToggle.IsChecked.GetValueOrDefault();
        }

        private void ConnectOnStart_Toggle_UnChecked(object sender, RoutedEventArgs e)
        {
            AppData.ConnectOnStart = ConnectOnStartToggle.IsChecked.GetValueOrDefault();
        }

        private void StartOnBootButton_Click(object sender, RoutedEventArgs e)
        {
            // Only flips the toggle; AppData is written by the Checked/UnChecked handlers above.
            StartOnBootToggle.IsChecked = !StartOnBootToggle.IsChecked;
        }

        private void ProtocolCombobox_Selected(object sender, RoutedEventArgs e)
        {
            // Assumes the selection is a ComboBoxItem, which holds because UpdateProtocolCombobox
            // clears the items and adds only ComboBoxItems.
            AppData.Protocol = ((ComboBoxItem)ProtocolCombobox.SelectedItem).Content.ToString();
        }

        private void ConnectOnStartButton_Click(object sender, RoutedEventArgs e)
        {
            ConnectOnStartToggle.IsChecked = !ConnectOnStartToggle.IsChecked;
        }

        private void KillSwitchButton_Click(object sender, RoutedEventArgs e)
        {
            // The flipped value is saved first, and then the kill switch is enabled or disabled to
            // match it.
            KillSwitchToggle.IsChecked = !KillSwitchToggle.IsChecked;
            AppData.KillSwitchEnabled = KillSwitchToggle.IsChecked.GetValueOrDefault();
            if (AppData.KillSwitchEnabled)
            {
                KillSwitch.Enable();
            }
            else
            {
                KillSwitch.Disable();
            }
        }

        private void ShadowingButton_Click(object sender, RoutedEventArgs e)
        {
            // && binds tighter than ||, so this reads: IKEv2 selected and the IKE VPN active, or
            // either OpenVPN protocol selected and OpenVPN active.
            if (AppData.Protocol == Protocols.IkeV2 && IkeVpnState.IsVPNActive()
                || (AppData.Protocol == Protocols.OpenVpnUdp || AppData.Protocol == Protocols.OpenVpnTcp) && OpenVpnState.IsVPNActive())
            {
                DialogManager.ShowDisconnectDialog("VPN Connection Setting Change", "Please disconnect the VPN connection first before making changes to the VPN connection setting.");
                return;
            }

            ShadowingToggle.IsChecked = !ShadowingToggle.IsChecked;
            AppData.ShadowingEnabled = ShadowingToggle.IsChecked.GetValueOrDefault();

            // Turning shadowing on while IKEv2 is selected falls back to Auto, since the rebuilt
            // list no longer offers IKEv2; turning shadowing off leaves the protocol as it is.
            if (AppData.ShadowingEnabled && AppData.Protocol.Equals(Protocols.IkeV2))
            {
                AppData.Protocol = Protocols.Auto;
            }
            // Rebuilding adds or removes the IKEv2 item to match the new shadowing state.
            UpdateProtocolCombobox();

            if (AppData.ShadowingEnabled)
            {
                ShadowsocksService.Instance.StartShadowsocks();
            }
            else
            {
                ShadowsocksService.Instance.StopShadowsocks();
            }
        }

        private void ProtocolButton_Click(object sender, RoutedEventArgs e)
        {
            // Auto opens the list without a VPN check; IKEv2 and OpenVPN check their own
            // connection first; any other protocol value does nothing.
            if (AppData.Protocol == Protocols.Auto)
            {
                ProtocolCombobox.IsDropDownOpen = true;
                return;
            }

            if (AppData.Protocol == Protocols.IkeV2)
            {
                if (IkeVpnState.IsVPNActive())
                {
                    DialogManager.ShowDisconnectDialog("VPN Connection Setting Change", "Please disconnect the VPN connection first before making changes to the VPN connection setting.");
                    return;
                }

                ProtocolCombobox.IsDropDownOpen = true;
                return;
            }

            if (AppData.Protocol == Protocols.OpenVpnUdp || AppData.Protocol == Protocols.OpenVpnTcp)
            {
                if (OpenVpnState.IsVPNActive())
                {
                    DialogManager.ShowDisconnectDialog("VPN Connection Setting Change", "Please disconnect the VPN connection first before making changes to the VPN connection setting.");
                    return;
                }

                ProtocolCombobox.IsDropDownOpen = true;
            }
        }
    }
}
