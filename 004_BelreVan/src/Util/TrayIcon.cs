using System;
using System.Drawing;
using System.Windows.Forms;
using BelreVan.View;
using WpfApplication = System.Windows.Application;

namespace BelreVan.Util
{
    /// <summary>
    /// The notification-area icon: its picture and tooltip follow the connection state, and its menu
    /// opens the window, connects, disconnects, opens the settings and exits.
    /// </summary>
    public static class TrayIcon
    {
        // NotifyIcon refuses a tooltip longer than this.
        const int MaxTooltipLength = 63;

        static readonly NotifyIcon NotifyIcon;
        static readonly ToolStripMenuItem ConnectMenuItem;
        static readonly ToolStripMenuItem DisconnectMenuItem;
        static readonly ToolStripMenuItem SettingMenuItem;

        static TrayIcon()
        {
            ConnectMenuItem = new ToolStripMenuItem("Connect", null, (s, e) => Dashboard?.Home.ConnectButton_Click(s, null));
            DisconnectMenuItem = new ToolStripMenuItem("Disconnect", null, (s, e) => Dashboard?.Home.DisconnectButton_Click(s, null));
            SettingMenuItem = new ToolStripMenuItem("Settings", null, (s, e) =>
            {
                WpfApplication.Current.ShowOnTop();
                Dashboard?.ShowSetting();
            });

            var menu = new ContextMenuStrip();
            menu.Items.Add("Open BelreVan", null, (s, e) => WpfApplication.Current.ShowOnTop());
            menu.Items.Add(ConnectMenuItem);
            menu.Items.Add(DisconnectMenuItem);
            menu.Items.Add(SettingMenuItem);
            menu.Items.Add(new ToolStripSeparator());
            // Closing the window only hides it, so this is the way out: Application_Exit cleans up.
            menu.Items.Add("Exit", null, (s, e) => WpfApplication.Current.Shutdown());

            NotifyIcon = new NotifyIcon { ContextMenuStrip = menu, Text = "BelreVan", Visible = true };
            NotifyIcon.DoubleClick += (s, e) => WpfApplication.Current.ShowOnTop();
        }

        /// <summary>The signed-in screen, when the main window shows it.</summary>
        static Dashboard Dashboard => (WpfApplication.Current.MainWindow as MainWindow)?.mainFrame.Content as Dashboard;

        public static void ChangeState(string icon, string tooltip, bool disconnectEnabled, bool connectEnabled)
        {
            var iconStream = WpfApplication.GetResourceStream(new Uri("pack://application:,,,/Image/" + icon)).Stream;
            NotifyIcon.Icon = new Icon(iconStream);
            NotifyIcon.Text = tooltip.Length > MaxTooltipLength ? tooltip.Substring(0, MaxTooltipLength) : tooltip;
            DisconnectMenuItem.Enabled = disconnectEnabled;
            ConnectMenuItem.Enabled = connectEnabled;
        }

        public static void EnableSettingMenuItem() => SettingMenuItem.Enabled = true;

        public static void DisableSettingMenuItem() => SettingMenuItem.Enabled = false;

        public static void Close()
        {
            NotifyIcon.Visible = false;
            NotifyIcon.Dispose();
        }
    }
}
