/*
 * Extracts update packages, copies directory trees, and takes an IIS site offline and back online.
 */
namespace SmartAutoUpdateApi.interfaces;

public interface IFileOperationService
{
    void ExtractPackage(string packagePath, string destinationFolder, string extension);    
    void CopyDirectory(string sourceDir, string destinationDir, bool isBackup);
    Task SetAppOfflineAsync(string iisSiteDirectory);
    Task SetAppOnlineAsync(string iisSiteDirectory);
}
