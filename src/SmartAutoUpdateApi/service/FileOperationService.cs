using System.IO.Compression;
using Polly;
using Polly.Retry;
using SharpCompress.Archives;
using SharpCompress.Common;
using SmartAutoUpdateApi.interfaces;

namespace SmartAutoUpdateApi.service;

public class FileOperationService : IFileOperationService
{
    private readonly ILogger<FileOperationService> _logger;
    private readonly RetryPolicy _fileIoRetryPolicy;

    /// <summary>
    /// One attempt plus up to three retries makes four tries and at most 12 s of blocking sleep.
    /// </summary>
    public FileOperationService(ILogger<FileOperationService> logger)
    {
        _logger = logger;

        // Política de Retry: tenta 3 vezes esperando 2, 4 e 6 segundos.
        // Crucial caso o Windows Defender escaneie o arquivo recém baixado ou a pasta do log fique presa por alguns milissegundos.
        _fileIoRetryPolicy = Policy
            .Handle<IOException>()
            .Or<UnauthorizedAccessException>()
            .WaitAndRetry(3, attempt => TimeSpan.FromSeconds(attempt * 2),
                (exception, timeSpan, retryCount, context) =>
                {
                    // retryCount runs 1 to 3, matching the fixed total in the message.
                    _logger.LogWarning("I/O bloqueado (Tentativa {RetryCount}/3). Aguardando {Time}s. Erro: {Message}", 
                        retryCount, timeSpan.TotalSeconds, exception.Message);
                });
    }

    public void ExtractPackage(string packagePath, string destinationFolder, string extension)
    {
        // FileNotFoundException derives from IOException, so a missing package is retried before
        // failing, while ArgumentException and NotSupportedException fail at once. Files left by a
        // failed try are overwritten on the next.
        _fileIoRetryPolicy.Execute(() =>
        {
            if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
                throw new FileNotFoundException("Pacote para extração não encontrado.", packagePath);

            if (string.IsNullOrWhiteSpace(destinationFolder))
                throw new ArgumentException("destinationFolder não pode ser vazio.", nameof(destinationFolder));

            _logger.LogInformation("Iniciando extração do formato {Extension} para a pasta temporária...", extension);

            // The comparison is case-sensitive, so ".ZIP" ends in NotSupportedException.
            if (extension == ".zip")
            {
                // A extração nativa .NET para ZIP é extremamente rápida e estável.
                ZipFile.ExtractToDirectory(packagePath, destinationFolder, overwriteFiles: true);
            }
            else if (extension == ".rar")
            {
                // Processamento nativo via SharpCompress, garantindo compatibilidade com Linux (em formato Docker) e Windows.
                using (var archive = ArchiveFactory.OpenArchive(packagePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Directory entries are skipped and ExtractFullPath rebuilds folders from
                        // file paths, so empty folders are not recreated.
                        if (!entry.IsDirectory)
                        {
                            entry.WriteToDirectory(destinationFolder, new ExtractionOptions()
                            {
                                ExtractFullPath = true,
                                Overwrite = true
                            });
                        }
                    }
                }
            }
            else
            {
                throw new NotSupportedException($"O formato de arquivo '{extension}' não é suportado pelo atualizador.");
            }

            _logger.LogInformation("Extração do pacote concluída com sucesso.");
        });
    }

    public void CopyDirectory(string sourceDir, string destinationDir, bool isBackup)
    {
        var dir = new DirectoryInfo(sourceDir);
        
        _fileIoRetryPolicy.Execute(() => 
        {
            if (!Directory.Exists(destinationDir)) 
                Directory.CreateDirectory(destinationDir);
        });

        // Listing the source is outside the retry, so a missing sourceDir throws here.
        foreach (FileInfo file in dir.GetFiles())
        {
            // 1. Salvaguarda sagrada: Evita bloqueios durante o processamento do App Pool
            if (file.Name.Equals("app_offline.htm", StringComparison.OrdinalIgnoreCase))
                continue;
                
            // 2. Proteção estrutural: 
            // Se NÃO for operação de backup E o arquivo for appsettings.json, ignora a cópia!
            // Isso mantém as configurações de conexão de produção intactas contra as definições da IDE.
            if (!isBackup && file.Name.Equals("appsettings.json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string targetPath = Path.Combine(destinationDir, file.Name);
            // Each file is retried on its own; one that still fails stops the walk with earlier
            // files already copied.
            _fileIoRetryPolicy.Execute(() => file.CopyTo(targetPath, overwrite: true));
        }

        // isBackup is passed down, so both skips apply at every depth.
        foreach (DirectoryInfo subDir in dir.GetDirectories())
        {
            string nextTargetSubDir = Path.Combine(destinationDir, subDir.Name);
            CopyDirectory(subDir.FullName, nextTargetSubDir, isBackup);
        }
    }
    public async Task SetAppOfflineAsync(string iisSiteDirectory)
    {
        // CopyDirectory skips this name, so a deploy never replaces the marker. The write itself
        // is not retried, and the 5 s wait is fixed.
        string offlineFilePath = Path.Combine(iisSiteDirectory, "app_offline.htm");
        string offlineContent = "<html><body><h1>Atualizando...</h1></body></html>";

        // Remove a trava do IIS para podermos substituir os binários .dll em tempo de execução
        await File.WriteAllTextAsync(offlineFilePath, offlineContent);

        // Delay protetor: Dá tempo do Windows soltar os file handles da aplicação
        await Task.Delay(5000);
    }

    public async Task SetAppOnlineAsync(string iisSiteDirectory)
    {
        string offlineFilePath = Path.Combine(iisSiteDirectory, "app_offline.htm");

        // This runs synchronously despite the Task signature, so retry waits block the caller. A
        // missing marker makes it a no-op.
        _fileIoRetryPolicy.Execute(() =>
        {
            if (File.Exists(offlineFilePath))
            {
                // Retirar o arquivo instrui o IIS a recarregar o worker process com a DLL nova.
                File.Delete(offlineFilePath);
            }
        });
    }
}
