/*
 * Runs the sign-in page. The fields are filled from remembered credentials, or from temporary ones
 * kept when the user left for the preference page. Clicking the login button or pressing Enter
 * runs AttemptLogin, one at a time, guarded by _loginInProgress and shown with a wait cursor.
 * AttemptLogin validates the form, authenticates through DravirioAPI, stores a Session and the
 * server lists in AppData and navigates to the dashboard, or else shows an error dialog. The login
 * button is enabled only while the form passes the same checks AttemptLogin makes.
 */
using System;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelreVan.Model;
using BelreVan.Service;
using BelreVan.Util;
using System.Diagnostics;
using NLog;
using System.Collections.Generic;

namespace BelreVan.View
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : Page
    {
        private readonly StringToVisibilityConverter _converter = new StringToVisibilityConverter();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Login()
        {
            InitializeComponent();
            // Remembered credentials load first. A non-empty temporary password then replaces both
            // fields, the email included, so values typed before going to the preference page come
            // back when a Login page is built again.
            Email.Text = AppData.SavedEmail;
            PasswordBox.Password = AppData.SavedPassword;

            if (AppData.TempPassword != null && AppData.TempPassword != "")
            {
                PasswordBox.Password = AppData.TempPassword;
                Email.Text = AppData.TempEmail;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.HideToTray();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.HideToTaskbar();
        }

        private void ArrowButton_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the typed values in AppData so the constructor can put them back into a new
            // Login page.
            AppData.TempPassword = PasswordBox.Password;
            AppData.TempEmail = Email.Text;
            NavigationService.Navigate(new Preference());
        }

        // Set while a sign-in runs, so a click or Enter meanwhile starts no second one.
        private bool _loginInProgress;

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before the await, and this handler runs on the UI thread, so a
            // second click while a sign-in is pending returns here.
            if (_loginInProgress) return;
            _loginInProgress = true;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                await AttemptLogin();
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
            finally
            {
                // AttemptLogin also clears the cursor before its dialogs. Clearing it here covers
                // success, silent returns and exceptions.
                Mouse.OverrideCursor = null;
                _loginInProgress = false;
            }
        }

        private void ForgotAccountButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://app.vpnprovider.example/profile");
        }

        private void CreateAccountButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://app.vpnprovider.example/sign-up");
        }

        private async System.Threading.Tasks.Task AttemptLogin()
        {
            // Blank fields return without a message. The button is disabled in that case, but
            // Enter can still reach this point.
            if (string.IsNullOrWhiteSpace(Email.Text) || string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                return;
            }

            if (!Validators.IsEmailValid(Email.Text))
            {
                // The wait cursor is cleared before the dialog appears instead of waiting for the
                // caller's finally; every dialog branch below does the same.
                Mouse.OverrideCursor = null;
                DialogManager.ShowDialog("Incorrect credentials", "Please check your email or password", MessageType.Error);
                return;
            }
            // A null result is treated as a network failure. Otherwise error_code picks the
            // branch: 0 or 3 signs in, 4 shows the account-not-activated dialog and any other code
            // is reported as wrong credentials.
            Authentication authentication = await DravirioAPI.GetAuthentication(Email.Text, PasswordBox.Password);
            if (authentication != null)
            {
                if (authentication.error_code == 3 || authentication.error_code == 0)
                {
                    // With remember-me unchecked, any stored credentials are cleared, so an
                    // earlier remembered login is forgotten as well.
                    if (RememberMeCheckBox.IsChecked == true)
                    {
                        AppData.SavedEmail = Email.Text;
                        AppData.SavedPassword = PasswordBox.Password;
                    }
                    else {
                        AppData.SavedEmail = null;
                        AppData.SavedPassword = null;
                    }

                    // A new Session replaces any earlier one before the server lists are fetched
                    // with its credentials.
                    AppData.CurrentSession = new Session();
                    AppData.CurrentSession.Email = Email.Text;
                    AppData.CurrentSession.Password = PasswordBox.Password;
                    AppData.CurrentSession.ExpiryDate = authentication.expiry_date;
                    AppData.CurrentSession.ExpiryDateInHours = authentication.expiry_date_in_hours;
                    AppData.CurrentSession.ExpiryDateInDays = authentication.expiry_date_in_days;
                    AppData.CurrentSession.PlanName = authentication.plan_Name;
                    AppData.CurrentSession.PlanKey = authentication.plan_key;

                    // A null list from either fetch shows the network dialog and stays on this
                    // page. The session, and AppData.Servers if the first fetch worked, stay set.
                    List<Server> servers = await DravirioAPI.GetServerList(AppData.CurrentSession.Email, AppData.CurrentSession.Password);
                    if (servers != null)
                    {
                        AppData.Servers = servers;
                        List<ShadowServer> shadowServers = await DravirioAPI.GetShadowServerList(AppData.CurrentSession.Email, AppData.CurrentSession.Password);
                        if (shadowServers != null) {
                            // Only the first shadow server is kept; an empty list leaves none.
                            AppData.ShadowServer = shadowServers.FirstOrDefault();
                            NavigationService.Navigate(new Dashboard());
                        }
                        else
                        {
                            Mouse.OverrideCursor = null;
                            DialogManager.ShowDialog("No internet connection", "Please check your network connection", MessageType.Error);
                        }
                    }
                    else
                    {
                        Mouse.OverrideCursor = null;
                        DialogManager.ShowDialog("No internet connection", "Please check your network connection", MessageType.Error);
                    }
                }
                else if(authentication.error_code == 4)
				{
                    Mouse.OverrideCursor = null;
                    DialogManager.ShowDialog("Invalid Activation", "Your account is not activated yet.Please check your email to activate your account", MessageType.Error);
                }
                else
                {
                    Mouse.OverrideCursor = null;
                    DialogManager.ShowDialog("Incorrect credentials", "Please check your email or password", MessageType.Error);
                }
            }
            else
            {
                Mouse.OverrideCursor = null;
                DialogManager.ShowDialog("No internet connection", "Please check your network connection", MessageType.Error);
            }
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            RefreshLoginButton();
            try
            {
                // Conversion errors are logged and leave the watermark's visibility unchanged.
                PasswordWatermark.Visibility = (Visibility)_converter.Convert(PasswordBox.SecurePassword, null, null, null);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to get PasswordWatermark visibility");
            }
        }

        private void OnEmailChanged(object sender, TextChangedEventArgs e)
        {
            RefreshLoginButton();
        }

        private void RefreshLoginButton()
        {
            // Uses the same checks as AttemptLogin, and the button colour follows the same flag:
            // green when the form is valid, gray otherwise.
            bool isValidForm = !string.IsNullOrWhiteSpace(Email.Text) && !string.IsNullOrWhiteSpace(PasswordBox.Password) && Validators.IsEmailValid(Email.Text);
            LoginButton.IsEnabled = isValidForm;
            LoginButtonText.Background = isValidForm ? (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#7aab00") : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
        }

        private async void Grid_KeyUpAsync(object sender, KeyEventArgs e)
        {
            // Enter anywhere in the grid triggers login, even while the button is disabled, unless
            // a sign-in already runs.
            if (e.Key == Key.Return && !_loginInProgress)
            {
                _loginInProgress = true;
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    await AttemptLogin();
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                    _loginInProgress = false;
                }
            }
        }

        /// <summary>
        /// Each time this page loads, the tray icon switches to the logged-out image and text and
        /// its settings menu item is disabled.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            TrayIcon.DisableSettingMenuItem();
            TrayIcon.ChangeState("logo_gray.ico", "You're logged out from BelreVan", false, false);
        }
    }
}
