using System;
using System.Windows;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    /// <summary>
    /// First-run wizard: registers the business (local row with its trial licence, then the
    /// server when reachable), then the owner account in UserRegistrationWindow. Cloud device
    /// registration (DeviceRegistrationWindow) can be done from the second step.
    /// </summary>
    public partial class RegistrationWindow : Window
    {
        // The business row and the owner account share this uuid, so the owner's login finds the
        // business's licence.
        private readonly string _userUuid = Guid.NewGuid().ToString();

        public RegistrationWindow()
        {
            InitializeComponent();
        }

        private async void RegisterBusinessButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorMessage.Text = "";

            var businessName = BusinessNameBox.Text.Trim();
            var ownerName = OwnerNameBox.Text.Trim();
            var phone = PhoneBox.Text.Trim();
            var city = CityBox.Text.Trim();

            if (string.IsNullOrEmpty(businessName) || string.IsNullOrEmpty(ownerName)
                || string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(city))
            {
                ErrorMessage.Text = "Please fill all required business fields.";
                return;
            }

            RegisterBusinessButton.IsEnabled = false;
            RegisterBusinessButton.Content = "Registering...";

            // A server that refuses or cannot be reached leaves the local row and its trial
            // licence in place; the result is still a success then.
            var result = await RegistrationSyncService.Instance.RegisterBottlePosAsync(
                businessName, ownerName, phone, city, null, _userUuid);

            if (!result.Success)
            {
                ErrorMessage.Text = result.Message;
                RegisterBusinessButton.IsEnabled = true;
                RegisterBusinessButton.Content = "Register & continue";
                return;
            }

            BusinessStatusText.Text = $"{result.Message}. License: {result.LicenseType}, valid until {result.LicenseExpiry}.";
            BusinessPanel.Visibility = Visibility.Collapsed;
            OwnerPanel.Visibility = Visibility.Visible;
        }

        private void CreateOwnerButton_Click(object sender, RoutedEventArgs e)
        {
            var ownerWindow = new UserRegistrationWindow(_userUuid);
            ownerWindow.Owner = this;
            ownerWindow.PhoneTextBox.Text = PhoneBox.Text.Trim();
            if (ownerWindow.ShowDialog() == true)
            {
                CreateOwnerButton.IsEnabled = false;
                FinishButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The business details already entered are filled in; the server URL and API key are
        /// asked there.
        /// </summary>
        private void DeviceRegistrationButton_Click(object sender, RoutedEventArgs e)
        {
            var deviceWindow = new DeviceRegistrationWindow();
            deviceWindow.Owner = this;
            deviceWindow.PharmacyNameBox.Text = BusinessNameBox.Text.Trim();
            deviceWindow.OwnerNameBox.Text = OwnerNameBox.Text.Trim();
            deviceWindow.PhoneBox.Text = PhoneBox.Text.Trim();
            deviceWindow.CityBox.Text = CityBox.Text.Trim();
            if (deviceWindow.ShowDialog() == true)
            {
                DeviceRegistrationButton.IsEnabled = false;
            }
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
