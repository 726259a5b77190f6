using System;
using System.Threading.Tasks;
using System.Windows;
using OBRENEX.Config;
using OBRENEX.Database;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    /// <summary>
    /// Sign-in: password, user state and the business licence must all pass before MainWindow
    /// opens. While the database has no user, the first-run button leads to the registration
    /// wizard through WelcomeWindow.
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly UserService userService = new UserService();

        public LoginWindow()
        {
            InitializeComponent();
            // The login window is the application's main window until a user signs in, however
            // it was opened (start-up, logout, or Back from ForgotPasswordWindow).
            System.Windows.Application.Current.MainWindow = this;

            // App hides and shows this window around the registration dialog, so the first-run
            // button is checked again each time the window becomes visible.
            IsVisibleChanged += (_, __) =>
            {
                if (IsVisible)
                    UpdateFirstRunButton();
            };
        }

        /// <summary>
        /// The button shows only when the database answers and holds no user; an unreachable or
        /// not yet initialized database leaves it hidden.
        /// </summary>
        private async void UpdateFirstRunButton()
        {
            bool noUser;
            try
            {
                noUser = await Task.Run(() => userService.GetAllUsers().Count == 0);
            }
            catch (Exception)
            {
                noUser = false;
            }

            FirstRunButton.Visibility = noUser ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var username = UsernameTextBox.Text.Trim();
            var password = PasswordBox.Password;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                ErrorMessage.Text = "Please enter username and password";
                return;
            }

            ErrorMessage.Text = "";
            LoginButton.IsEnabled = false;

            try
            {
                var user = await userService.AuthenticateUserAsync(username, password);
                if (user == null)
                {
                    ErrorMessage.Text = "Invalid username or password";
                    return;
                }

                var (canLogin, stateMessage, syncQueued) = await userService.ValidateUserLoginStateAsync(user);
                if (!canLogin)
                {
                    ErrorMessage.Text = stateMessage;
                    return;
                }

                // The licence of the user's business must be valid; its refusal stops the login.
                var (isValid, licenseMessage) = await new BottlePosLicenseValidator().ValidateBottlePosForLoginAsync(user.user_id, user.user_uuid);
                if (!isValid)
                {
                    ErrorMessage.Text = licenseMessage;
                    return;
                }

                if (syncQueued && !string.IsNullOrEmpty(stateMessage))
                {
                    MessageBox.Show(this, stateMessage, "Login", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                CurrentUser.Instance = user;
                AutoSyncManager.Instance.SetCurrentUser(user.Id);
                new AuditLogService().TryLogAction(
                    user.Id,
                    user.Username,
                    "Login",
                    "Authentication",
                    user.Id,
                    "User signed in",
                    "",
                    "",
                    "",
                    "Success"
                );

                var mainWindow = new MainWindow();
                System.Windows.Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
                Close();
            }
            catch (Exception ex)
            {
                ErrorMessage.Text = ex.Message;
            }
            finally
            {
                LoginButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// ForgotPasswordWindow's Back opens a new login window, so this one closes.
        /// </summary>
        private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            var forgotPasswordWindow = new ForgotPasswordWindow();
            System.Windows.Application.Current.MainWindow = forgotPasswordWindow;
            forgotPasswordWindow.Show();
            Close();
        }

        private void LicenseRecoveryButton_Click(object sender, RoutedEventArgs e)
        {
            var recoveryWindow = new LicenseRecoveryWindow();
            recoveryWindow.Owner = this;
            recoveryWindow.ShowDialog();
        }

        /// <summary>
        /// Main server runs the registration wizard inside WelcomeWindow. A LAN client must then
        /// reach the server's database, as App asks of it at start-up.
        /// </summary>
        private void FirstRunButton_Click(object sender, RoutedEventArgs e)
        {
            var welcome = new WelcomeWindow();
            welcome.Owner = this;
            if (welcome.ShowDialog() != true && MySQLConfig.Instance.UseLanDiscovery)
            {
                var cfgWindow = new MySQLConfigurationWindow();
                cfgWindow.Title = "LAN Connection Setup";
                cfgWindow.Owner = this;
                if (cfgWindow.ShowDialog() == true)
                {
                    try
                    {
                        DatabaseConfig.RefreshConnectionString();
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage.Text = ex.Message;
                    }
                }
            }

            UpdateFirstRunButton();
        }
    }
}
