/*
 * Maps the update manifest's snake_case JSON keys onto properties through JsonPropertyName, with
 * only version declared non-nullable.
 */
using System.Text.Json.Serialization;

namespace OBRENEX.Config
{
    /// <summary>JSON shape of the update manifest.</summary>
    public class UpdateManifestDto
    {
        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("download_url")]
        public string? DownloadUrl { get; set; }

        [JsonPropertyName("release_notes")]
        public string? ReleaseNotes { get; set; }
    }
}
