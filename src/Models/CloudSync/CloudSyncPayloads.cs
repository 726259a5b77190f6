/*
 * JSON request bodies for cloud sync: one sends a device token as device_token, the other an
 * integer as id.
 */
using System.Text.Json.Serialization;

namespace OBRENEX.Models.CloudSync
{
    public class RegisterDevicePayload
    {
        [JsonPropertyName("device_token")]
        public string? DeviceToken { get; set; }
    }

    public class RegisterPharmacyPayload
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
    }
}
