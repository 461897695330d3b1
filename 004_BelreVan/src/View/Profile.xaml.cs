/*
 * Shows the signed-in account from AppData.CurrentSession: the email, the plan name, a colored
 * expiry date and a plan button whose label depends on the plan key and expiry state. It then
 * fills in this month's data usage from a server call. Init must run after CurrentSession is set,
 * since nearly every line reads it. SetDataUsage is not awaited, so the usage line appears after
 * the rest of the page; it also stores the response in AppData.DataUsage.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NLog;
using BelreVan.Service;
using BelreVan.Util;

namespace BelreVan.View
{
    /// <summary>
    /// Interaction logic for Profile.xaml
    /// </summary>
    public partial class Profile : Page
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Profile()
        {
            InitializeComponent();
            Init();
        }

        public void Init()
        {
            UserNameTextBlock.Text = AppData.CurrentSession.Email;
            PlanText.Text = "Plan: " + AppData.CurrentSession.PlanName;

            if (AppData.SubscriptionExpired)
            {
                // Setting Text clears any earlier inlines, so the label is rebuilt rather than
                // appended to if Init runs again.
                ExpireText.Text = "";
                ExpireText.Inlines.Add("Expired on: ");
                // The en-US culture fixes English month names whatever the system locale is; "dd"
                // pads single-digit days, so day 5 prints as 05.
                ExpireText.Inlines.Add(new Run(AppData.CurrentSession.ExpiryDate.Date.ToString("MMMM dd, yyyy", new CultureInfo("en-US")) + ".") { Foreground = new SolidColorBrush(Color.FromRgb(192, 97, 97)) });
                ExpireText.Foreground = new SolidColorBrush(Color.FromRgb(192, 97, 97));
                // The free-plan key always gets UPGRADE; only other plans get a label that differs
                // between the expired and active branches.
                if (AppData.CurrentSession.PlanKey.Equals("free-plan"))
                {
                    PlanButton.Content = "UPGRADE";
                }
                else
                {
                    PlanButton.Content = "PURCHASE SUBSCRIPTION";
                } 
            }
            else
            {
                ExpireText.Text = "";
                ExpireText.Inlines.Add("Expires on: ");
                ExpireText.Inlines.Add(new Run(AppData.CurrentSession.ExpiryDate.Date.ToString("MMMM dd, yyyy", new CultureInfo("en-US")) + ".") { Foreground = new SolidColorBrush(Color.FromRgb(122, 168, 0)) });
                ExpireText.Foreground = new SolidColorBrush(Color.FromRgb(122, 168, 0));
                if (AppData.CurrentSession.PlanKey.Equals("free-plan"))
                {
                    PlanButton.Content = "UPGRADE";
                }
                else
                {
                    PlanButton.Content = "EXTEND YOUR PLAN";
                }
            }
            // Not awaited: Init returns at once, and SetDataUsage catches its own exceptions
            // because an async void method has no task to report them through.
            SetDataUsage();
        }

        private async void SetDataUsage()
        {
            try
            {
                var dataUsageResponse = await DravirioAPI.GetDataUsage(AppData.CurrentSession.Email, AppData.CurrentSession.Password);

                // The response is stored before the check, so a null or error response also
                // replaces the previous AppData.DataUsage.
                AppData.DataUsage = dataUsageResponse;

                if (dataUsageResponse == null || dataUsageResponse.error)
                {
                    Logger.Error($"Failed to get data usage statistics. Error code {dataUsageResponse?.error_code}");
                    DataUsageText.Text = string.Empty;
                    return;
                }

                var formattedRadUsage = BytesCalculator.FormatWithCorrespondingSuffix(dataUsageResponse.rad_usage);
                // The total is the sum of rad_usage and total_usage; for example, 200 and 300 give
                // 500 before formatting.
                var formattedTotalUsage = BytesCalculator.FormatWithCorrespondingSuffix(dataUsageResponse.rad_usage + dataUsageResponse.total_usage);

                // A quota of zero or less means no limit, so usage is never flagged and the "out
                // of" part is skipped. With a quota of 100 and usage of 100, the >= test marks the
                // quota reached and every run uses the red brush.
                var isQuotaReached = dataUsageResponse.data_quota > 0 && dataUsageResponse.rad_usage >= dataUsageResponse.data_quota;
                var redBrush = new SolidColorBrush(Color.FromRgb(192, 97, 97));
                var whiteBrush = new SolidColorBrush(Colors.White);

                // Clears the previous text before the runs are appended, giving a line such as
                // "This month used A out of B. Total usage C".
                DataUsageText.Text = string.Empty;
                DataUsageText.Inlines.Add(new Run("This month used ")
                {
                    Foreground = isQuotaReached ? redBrush : whiteBrush
                });
                DataUsageText.Inlines.Add(new Run(formattedRadUsage)
                {
                    Foreground = isQuotaReached ? redBrush : whiteBrush
                });

                if (dataUsageResponse.data_quota > 0)
                {
                    var formattedDataQuota = BytesCalculator.FormatWithCorrespondingSuffix(dataUsageResponse.data_quota);

                    DataUsageText.Inlines.Add(new Run(" out of " + formattedDataQuota)
                    {
                        Foreground = isQuotaReached ? redBrush : whiteBrush
                    });
                }

                DataUsageText.Inlines.Add(new Run(". Total usage " + formattedTotalUsage)
                {
                    Foreground = isQuotaReached ? redBrush : whiteBrush
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get data usage statistics.");
            }
        }

        private void PricingButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://app.vpnservice.example/plans");
        }
    }
}
