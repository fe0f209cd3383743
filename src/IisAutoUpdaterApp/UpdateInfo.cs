/*
 * Maps the update metadata JSON by its camelCase names; UpdaterOrchestrator parses Version as
 * System.Version and appends PathDownload to DownloadBaseUrl.
 */
using System.Text.Json.Serialization;

namespace IisAutoUpdaterApp
{
    public class UpdateInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("pathDownload")]
        public string PathDownload { get; set; } = string.Empty;
    }
}
