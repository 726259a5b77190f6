/*
 * Request and response shapes for registering a device; the request properties carry no JSON name
 * attributes, so their wire names depend on the serializer options used when sending.
 */
using System.Text.Json.Serialization;

namespace OBRENEX.Models.CloudSync
{
    /// <summary>
    /// Body of the device registration request; sent with snake_case names (device_id, pharmacy_name, ...).
    /// </summary>
    public class RegisterDeviceRequest
    {
        public string? DeviceId { get; set; }
        public string? PharmacyName { get; set; }
        public string? OwnerName { get; set; }
        public string? Phone { get; set; }
        public string? City { get; set; }
        public string? LicenseKey { get; set; }
        public string? PcName { get; set; }
        public string? WindowsUsername { get; set; }
        public string? OsVersion { get; set; }
        public string? SoftwareVersion { get; set; }
        public string? InstalledAt { get; set; }
    }

    public class RegisterDeviceResponse
    {
        /// <summary>
        /// Bound to the lowercase "device" and "pharmacy" keys; a key missing from the reply leaves
        /// its property null.
        /// </summary>
        [JsonPropertyName("device")]
        public RegisterDevicePayload? Device { get; set; }

        [JsonPropertyName("pharmacy")]
        public RegisterPharmacyPayload? Pharmacy { get; set; }
    }
}
