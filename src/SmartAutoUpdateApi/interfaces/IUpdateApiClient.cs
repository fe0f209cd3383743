/*
 * Fetches a current version and update metadata from endpoints, and downloads a package to disk.
 */
using IisAutoUpdaterApp;

namespace SmartAutoUpdateApi.interfaces;

public interface IUpdateApiClient
{
    Task<Version?> GetCurrentVersionAsync(string endpoint);
    Task<UpdateInfo?> GetUpdateMetadataAsync(string endpoint);
    Task DownloadPackageAsync(string url, string destinationPath);
}
