/*
 * Holds one application's update settings, which UpdaterOrchestrator reads per application; every
 * string defaults to empty, not null.
 */
namespace IisAutoUpdaterApp
{
    public class AppConfigModel
    {
        public string Name { get; set; } = string.Empty;
        public string VersionEndpoint { get; set; } = string.Empty;
        public string UpdateMetadataEndpoint { get; set; } = string.Empty;
        public string IisSiteDirectory { get; set; } = string.Empty;
        public string ExtractSubfolder { get; set; } = string.Empty;
    }
}
