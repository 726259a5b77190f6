/*
 * Lets the user choose between running this install as the main server or as a LAN client, writes
 * the matching MySQL config, and reports the choice through its two properties and DialogResult.
 * Both choices turn on sync every 5 minutes on the default discovery port; they differ in the
 * server-mode and discovery flags and in whether the registration wizard opens.
 */
using System.Windows;
using OBRENEX.Views;

namespace OBRENEX.Views
{
    public partial class WelcomeWindow : Window
    {
        public bool IsMainServerSelected { get; private set; }
        public bool RegistrationWizardOpened { get; private set; }

        public WelcomeWindow()
        {
            InitializeComponent();
        }

        private void MainServerButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var mysql = Config.MySQLConfig.Instance;
                mysql.UseLanDiscovery = false;
                mysql.IsLanServerMode      = true;
                mysql.LanDiscoveryPort     = Config.MySQLConfig.DefaultDiscoveryPort;
                mysql.EnableSync           = true;
                mysql.SyncIntervalMinutes  = 5;
                // Save errors are swallowed, so the wizard still opens even when the settings were
                // not written.
                mysql.Save();
            }
            catch (System.Exception) { }

            IsMainServerSelected = true;
            RegistrationWizardOpened = true;
            RegistrationWindow wizard = new RegistrationWindow();
            wizard.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wizard.Owner = this;
            wizard.ShowDialog();

            // Closes with true only after the modal wizard has closed, whatever result the wizard
            // returns.
            DialogResult = true;
            Close();
        }

        private void LanServerButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var mysql = Config.MySQLConfig.Instance;
                mysql.UseLanDiscovery = true;
                mysql.IsLanServerMode = false;
                mysql.LanDiscoveryPort = Config.MySQLConfig.DefaultDiscoveryPort;
                mysql.EnableSync = true;
                mysql.SyncIntervalMinutes = 5;
                mysql.Save();
            }
            catch (System.Exception) { }

            IsMainServerSelected = false;
            RegistrationWizardOpened = false;
            // False here, together with IsMainServerSelected false, tells the caller that the LAN
            // client path was chosen and no wizard was shown.
            DialogResult = false;
            Close();
        }
    }
}
