/*
 * Registers this device with the server. It combines the owner's details with machine identifiers
 * into a request, sends it, and stores the returned device token and pharmacy id in the cloud-sync
 * config, which marks the device registered only when a token came back.
 */
using System;
using System.Threading.Tasks;
using OBRENEX.Config;
using OBRENEX.Helpers;
using OBRENEX.Models.CloudSync;

namespace OBRENEX.Services
{
    public class DeviceRegistrationService
    {
        public static DeviceRegistrationService Instance { get; } = new();

        public async Task RegisterAsync(
            string pharmacyName,
            string ownerName,
            string phone,
            string city,
            string licenseKey)
        {
            var cfg = CloudSyncConfig.Instance;
            // Checked before any request is made; the name, owner, phone and city arguments must
            // be non-null, because each one is trimmed.
            if (string.IsNullOrWhiteSpace(cfg.ApiBaseUrl) || string.IsNullOrWhiteSpace(cfg.ApiKey))
                throw new InvalidOperationException("Server URL and API key must be configured before registration.");

            var request = new RegisterDeviceRequest
            {
                DeviceId = cfg.DeviceId,
                PharmacyName = pharmacyName.Trim(),
                OwnerName = ownerName.Trim(),
                Phone = phone.Trim(),
                City = city.Trim(),
                LicenseKey = string.IsNullOrWhiteSpace(licenseKey) ? null : licenseKey.Trim(),
                PcName = DeviceFingerprintHelper.GetPcName(),
                WindowsUsername = DeviceFingerprintHelper.GetWindowsUsername(),
                OsVersion = DeviceFingerprintHelper.GetOsVersion(),
                SoftwareVersion = LaravelDeviceApiService.GetSoftwareVersion(),
                InstalledAt = DateTime.UtcNow.ToString("o")
            };

            var response = await LaravelDeviceApiService.Instance.RegisterDeviceAsync(request).ConfigureAwait(false);

            cfg.PharmacyName = pharmacyName.Trim();
            cfg.OwnerName = ownerName.Trim();
            cfg.Phone = phone.Trim();
            cfg.City = city.Trim();
            cfg.LicenseKey = licenseKey?.Trim() ?? "";
            cfg.DeviceToken = response.Device?.DeviceToken ?? "";
            cfg.UserId = response.Pharmacy?.Id ?? 0;
            cfg.IsRegistered = !string.IsNullOrEmpty(cfg.DeviceToken);
            cfg.RegisteredAt = DateTime.UtcNow;
            // Config is saved before the token check, so when no token comes back the entered
            // details persist with IsRegistered false and then the exception follows; if the
            // request itself throws, config stays unchanged.
            cfg.Save();

            if (!cfg.IsRegistered)
                throw new InvalidOperationException("Registration did not return a device token.");
        }
    }
}
