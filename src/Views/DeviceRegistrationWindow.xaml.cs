/*
 * Collects pharmacy details plus a server URL and API key, then registers the device with the
 * cloud service. The constructor pre-fills the URL from the cloud sync settings, falling back to
 * the update server's base URL and then to a built-in default, and pre-fills any saved key. On
 * Register, the handler validates input and saves the settings with sync enabled before sending
 * the request. On success it starts cloud sync and closes with a true result; on failure it shows
 * the error and lets the user retry.
 */
using System;
using System.Windows;
using OBRENEX.Config;
using OBRENEX.Helpers;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class DeviceRegistrationWindow : Window
    {
        /// <summary>
        /// Set to true only after RegisterAsync returns without throwing, so callers can read it
        /// once the dialog has closed.
        /// </summary>
        public bool RegistrationSucceeded { get; private set; }

        public DeviceRegistrationWindow()
        {
            InitializeComponent();

            var config = CloudSyncConfig.Instance;
            ApiUrlBox.Text = config.ApiBaseUrl ?? "";
            if (string.IsNullOrWhiteSpace(ApiUrlBox.Text))
            {
                // Any exception while reading the update settings is swallowed so the window still
                // opens; the box stays empty and the next fallback fills it.
                try
                {
                    var updateConfig = AppUpdateConfig.Instance;
                    if (!string.IsNullOrWhiteSpace(updateConfig?.UpdateServerBaseUrl))
                        ApiUrlBox.Text = updateConfig.UpdateServerBaseUrl.Trim().TrimEnd('/');
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(ApiUrlBox.Text))
            {
                ApiUrlBox.Text = ApiUrlResolver.ResolveBaseUrl(null, "https://pos.example");
            }

            // The stored key is copied in only when one exists; otherwise the password box stays
            // blank.
            if (!string.IsNullOrEmpty(config.ApiKey))
                ApiKeyBox.Password = config.ApiKey;
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorMessage.Text = "";

            var pharmacyName = PharmacyNameBox.Text.Trim();
            var ownerName = OwnerNameBox.Text.Trim();
            var phone = PhoneBox.Text.Trim();
            var city = CityBox.Text.Trim();
            var licenseKey = LicenseKeyBox.Text.Trim();
            var apiUrl = ApiUrlBox.Text.Trim().TrimEnd('/');
            var apiKey = ApiKeyBox.Password;

            // The license key is not checked and may be passed on as an empty string.
            if (string.IsNullOrEmpty(pharmacyName) || string.IsNullOrEmpty(ownerName)
                || string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(city))
            {
                ErrorMessage.Text = "Please fill all required pharmacy fields.";
                return;
            }

            if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(apiKey))
            {
                ErrorMessage.Text = "Server URL and API key are required.";
                return;
            }

            // Settings are saved, with sync enabled, before the request is sent, so they stay
            // saved even if registration then fails.
            var config = CloudSyncConfig.Instance;
            config.ApiBaseUrl = Helpers.ApiUrlResolver.Normalize(apiUrl);
            config.ApiKey = apiKey;
            config.Enabled = true;
            config.Save();

            // Disabling the button while the request is awaited keeps further clicks from starting
            // a second registration.
            RegisterButton.IsEnabled = false;
            RegisterButton.Content = "Registering...";

            try
            {
                await DeviceRegistrationService.Instance.RegisterAsync(
                    pharmacyName, ownerName, phone, city, licenseKey);

                RegistrationSucceeded = true;
                DeviceCloudSyncService.Instance.Start();

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The button's state and label are restored so the user can correct input and try
                // again.
                ErrorMessage.Text = ex.Message;
                RegisterButton.IsEnabled = true;
                RegisterButton.Content = "Register & continue";
            }
        }
    }
}
