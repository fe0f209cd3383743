/*
 * Holds a download base URL and per-application settings, both empty by default.
 */
using IisAutoUpdaterApp;

namespace SmartAutoUpdateApi.configuracao;

public class AppConfigurationOptions
{
    public string DownloadBaseUrl { get; set; } = string.Empty;
    public List<AppConfigModel> Applications { get; set; } = new();
}
