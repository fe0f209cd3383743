using IisAutoUpdaterApp;
using Microsoft.Extensions.Options;
using Moq;
using SmartAutoUpdateApi.configuracao;
using SmartAutoUpdateApi.interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace SmartAutoUpdateApi.unitTest
{
    /// <summary>
    /// Drives the deploy path through RunUpdatesAsync using mocked I/O services.
    /// </summary>
    public class UpdaterOrchestratorTests
    {
        [Fact]
        public async Task ExecuteDeployWorkflowAsync_FalhaNaCopiaDoDeploy_DeveAcionarRollbackEEmailDeErro()
        {
            // 1. ARRANGE (Preparação de Tudo)
            var mockLogger = new Mock<ILogger<UpdaterOrchestrator>>();
            // Value is mocked with only Applications set. DownloadBaseUrl is therefore null, the
            // URL becomes "/file.zip", and the extension is .zip.
            var mockOptions = new Mock<IOptions<AppConfigurationOptions>>();
            var mockApiClient = new Mock<IUpdateApiClient>();
            var mockFileService = new Mock<IFileOperationService>();
            var mockEmailService = new Mock<IEmailService>();

            // Configura uma aplicação fake para ser processada
            var appConfig = new AppConfigModel
            {
                Name = "MeuSistemaFake",
                IisSiteDirectory = @"C:\Sites\Fake",
                VersionEndpoint = "http://fake.example/api/version",
                UpdateMetadataEndpoint = "http://fake.example/api/metadata"
            };
            mockOptions.Setup(o => o.Value).Returns(new AppConfigurationOptions { Applications = new List<AppConfigModel> { appConfig } });

            // Simula que a versão atual é 1.0.0 e a remota é 2.0.0 (Precisa de Update)
            mockApiClient.Setup(api => api.GetCurrentVersionAsync(It.IsAny<string>())).ReturnsAsync(new Version(1, 0, 0));
            // Remote 2.0.0 above current 1.0.0 forces the deploy path.
            mockApiClient.Setup(api => api.GetUpdateMetadataAsync(It.IsAny<string>())).ReturnsAsync(new UpdateInfo { Version = "2.0.0", PathDownload = "/file.zip" });

            // A MÁGICA: Simula que o download funciona, extração funciona, mas a CÓPIA DO DEPLOY FALHA com IOException
            mockFileService.Setup(f => f.CopyDirectory(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<bool>()))
                           .Callback<string, string, bool>((source, dest, isRollback) =>
                           {
                               // Backup and restore pass true and succeed, so backupTaken is
                               // already set when the deploy copy throws.
                               if (!isRollback) // Se não é o rollback, simula falha na copiada para o site novo!
                                   throw new IOException("O diretório do IIS está bloqueado ou em uso. Falha na cópia.");
                           });

            // Download, extraction and the offline/online calls are unconfigured mocks that
            // complete without doing anything. Only the Directory calls touch the real temp
            // folder.
            var orchestrator = new UpdaterOrchestrator(mockLogger.Object, mockOptions.Object, mockApiClient.Object, mockFileService.Object, mockEmailService.Object);

            // 2. ACT (Execução do Teste)
            // O fluxo do ExecuteDeployWorkflowAsync é disparado através do RunUpdatesAsync.
            await orchestrator.RunUpdatesAsync();

            // 3. ASSERT (Verificação / Auditoria)
            mockFileService.Verify(f => f.SetAppOfflineAsync(appConfig.IisSiteDirectory), Times.AtLeast(2)); // Offline no deploy e offline no rollback
            // The backup also copies with true, but into rollbackPath, so using the site directory
            // as destination matches only the restore.
            mockFileService.Verify(f => f.CopyDirectory(It.IsAny<string>(), appConfig.IisSiteDirectory, true), Times.Once); // O Rollback (true) DEVE ter sido acionado
            mockEmailService.Verify(e => e.SendEmail(It.Is<string>(s => s.Contains("[ROLLBACK]")), It.IsAny<string>()), Times.Once); // O email de ROLLBACK DEVE ter sido enviado
        }
    }
}
