/*
 * Runs one update pass over every configured application in turn: it reads the installed version
 * and the update metadata, compares them, and deploys when the remote version is higher. A deploy
 * downloads and extracts the package first, then backs up the IIS site folder, takes it offline,
 * copies the new files in and brings it back online. Failures are caught per application and
 * emailed, so one broken app does not stop the rest.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SmartAutoUpdateApi.configuracao;
using SmartAutoUpdateApi.interfaces;
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace IisAutoUpdaterApp
{
    public class UpdaterOrchestrator
    {
        private readonly ILogger<UpdaterOrchestrator> _logger;
        private readonly AppConfigurationOptions _appOptions;
        private readonly IUpdateApiClient _apiClient;
        private readonly IFileOperationService _fileService;
        private readonly IEmailService _emailService;

        public UpdaterOrchestrator(
            ILogger<UpdaterOrchestrator> logger,
            IOptions<AppConfigurationOptions> appOptions,
            IUpdateApiClient apiClient,
            IFileOperationService fileService,
            IEmailService emailService)
        {
            _logger = logger;
            _appOptions = appOptions.Value;
            _apiClient = apiClient;
            _fileService = fileService;
            _emailService = emailService;
        }

        public async Task RunUpdatesAsync()
        {
            // Applications are awaited one after another, so a slow download delays every later
            // app.
            foreach (var app in _appOptions.Applications)
            {
                Version? currentVersion = null;
                UpdateInfo? updateInfo = null;
                string friendlyErrorMessage = string.Empty;

                // These catches cover both HTTP calls, the version parse and compare, and anything
                // that escapes the deploy workflow's own handlers.
                try
                {
                    // ETAPA 1: Buscando Versão Atual
                    _logger.LogInformation("Consultando a versão atual para a aplicação {App}...", app.Name);
                    currentVersion = await _apiClient.GetCurrentVersionAsync(app.VersionEndpoint);

                    // ETAPA 2: Buscando Metadados de Atualização
                    _logger.LogInformation("Buscando metadados de atualização para {App}...", app.Name);
                    updateInfo = await _apiClient.GetUpdateMetadataAsync(app.UpdateMetadataEndpoint);

                    // ETAPA 3: Processando Download e Substituição
                    await ProcessSingleAppAsync(app, currentVersion, updateInfo);
                }
                catch (HttpRequestException httpEx)
                {
                    // StatusCode is null when no response arrived, which leaves the parentheses
                    // empty; the URL shown is always the version endpoint, whichever request
                    // failed.
                    friendlyErrorMessage = $"Falha de comunicação de rede. Não foi possível acessar o endpoint da API para verificar a versão.\n"
                                         + $"Detalhe técnico: O servidor demorou a responder ou recusou a conexão ({httpEx.StatusCode}).\n"
                                         + $"URL: {app.VersionEndpoint}";
                }
                catch (JsonException jsonEx)
                {
                    friendlyErrorMessage = "O servidor respondeu, mas o formato dos dados é inválido. Esperava-se um JSON contendo a versão, "
                                         + "mas a API retornou outro formato (possivelmente uma tela de erro 500 ou 404 do IIS).\n"
                                         + $"Detalhe técnico: {jsonEx.Message}";
                }
                catch (Exception ex)
                {
                    friendlyErrorMessage = "Ocorreu um erro crítico e inesperado ao tentar verificar a versão da aplicação.\n"
                                         + $"Detalhe técnico: {ex.Message}";
                }

                // Se a falha ocorreu na etapa de versão/metadados, notificamos aqui
                if (!string.IsNullOrEmpty(friendlyErrorMessage))
                {
                    _logger.LogError(friendlyErrorMessage);

                    // Only pre-deploy failures are mailed here; deploy outcomes are mailed inside
                    // ExecuteDeployWorkflowAsync, and an app that is already up to date sends
                    // nothing.
                    var htmlVersao = EmailTemplateBuilder.BuildNotification(
                        appName: app.Name,
                        status: "FALHA NA VERIFICAÇÃO",
                        versionInfo: "Desconhecida",
                        message: friendlyErrorMessage,
                        isError: true);

                    _emailService.SendEmail($"[ERRO] Check de Versão - {app.Name}", htmlVersao);
                }
                currentVersion = null;
            }
        }

        private async Task ProcessSingleAppAsync(AppConfigModel app, Version currentVersion, UpdateInfo updateInfo)
        {
            // Null metadata ends this app's pass with no log or email.
            if (updateInfo == null) return;

            // Strings like '2' or 'v2.0' throw here and reach the general catch in
            // RunUpdatesAsync.
            var remoteVersion = new Version(updateInfo.Version);

            // Example: current 1.0.0 with remote '2.0.0' deploys, while remote '1.0.0' returns.
            // Missing parts count as lower, so current 1.0 against remote '1.0.0' still deploys.
            if (remoteVersion <= currentVersion)
            {
                return;
            }

            // This is plain concatenation, so exactly one side should carry the joining slash.
            var downloadUrl = _appOptions.DownloadBaseUrl + updateInfo.PathDownload;
            await ExecuteDeployWorkflowAsync(app, downloadUrl, currentVersion, updateInfo.Version);
        }

        private async Task ExecuteDeployWorkflowAsync(AppConfigModel app, string downloadUrl, Version currentVersion, string newVersion)
        {
            // The per-app work folder is wiped at the start of each deploy, not at its end, so the
            // last package and backup stay on disk until the next deploy.
            var workPath = Path.Combine(Path.GetTempPath(), $"UpdateSystem_{app.Name}");
            var rollbackPath = Path.Combine(workPath, "rollback");
            var newVersionPath = Path.Combine(workPath, "new_version");

            // The extension is lowercased, so '/file.ZIP' gives '.zip'; with no dot it falls back
            // to '.rar', which is used in the package file name and passed to ExtractPackage.
            var fileExtension = Path.GetExtension(downloadUrl).ToLower();
            if (string.IsNullOrEmpty(fileExtension)) fileExtension = ".rar";

            var packagePath = Path.Combine(workPath, "package" + fileExtension);
            // This flag chooses the catch: it becomes true only after the backup copy returns, so
            // failures in download, extraction or the backup itself leave the site untouched and
            // skip rollback.
            var backupTaken = false;

            try
            {
                if (Directory.Exists(workPath))
                    Directory.Delete(workPath, true);

                Directory.CreateDirectory(rollbackPath);
                Directory.CreateDirectory(newVersionPath);

                await _apiClient.DownloadPackageAsync(downloadUrl, packagePath);
                _fileService.ExtractPackage(packagePath, newVersionPath, fileExtension);

                // Backup and restore pass true; only the deploy copy passes false.
                _fileService.CopyDirectory(app.IisSiteDirectory, rollbackPath, true);
                backupTaken = true;
                // From here on, including this call, any failure takes the rollback path.
                await _fileService.SetAppOfflineAsync(app.IisSiteDirectory);

                _fileService.CopyDirectory(newVersionPath, app.IisSiteDirectory, false);
                await _fileService.SetAppOnlineAsync(app.IisSiteDirectory);

                // SUCESSO: Notifica deploy bem-sucedido
                var successMsg = "A nova versão foi baixada, extraída e implantada com sucesso no IIS. Zero-Downtime concluído.";
                var emailSuccess = EmailTemplateBuilder.BuildNotification(app.Name, "SUCESSO (DEPLOY CONCLUÍDO)", $"Atualizada de {currentVersion} para {newVersion}", successMsg, isError: false);
                // SendEmail logs its own errors instead of throwing, so a mail failure cannot roll
                // back a finished deploy.
                _emailService.SendEmail($"[SUCESSO] Atualização - {app.Name}", emailSuccess);
            }
            catch (Exception ex) when (!backupTaken)
            {
                // FALHA ANTES DO BACKUP: o site não foi alterado, não há o que restaurar; notifica erro
                _logger.LogWarning("Atualização de {AppName} interrompida antes do backup devido a erro: {Message}", app.Name, ex.Message);

                var emailFalha = EmailTemplateBuilder.BuildNotification(app.Name, "FALHA NA ATUALIZAÇÃO", newVersion, $"A atualização falhou antes do backup (download, extração ou cópia de segurança) e o site não foi alterado; nenhum rollback foi necessário.\nErro original: {ex.Message}", isError: true);
                _emailService.SendEmail($"[ERRO] Atualização - {app.Name}", emailFalha);
            }
            catch (Exception ex)
            {
                // FALHA NO DEPLOY: Rollback e notifica erro
                var rollbackMessage = $"A implantação falhou durante a cópia dos arquivos e o ROLLBACK foi acionado. A aplicação anterior foi restaurada.\nErro original: {ex.Message}";
                _logger.LogWarning("Iniciando Rollback de {AppName} devido a erro: {Message}", app.Name, ex.Message);

                // If any rollback step throws, the exception leaves this method, and
                // RunUpdatesAsync reports it through its version-check catches instead of sending
                // a rollback email.
                await _fileService.SetAppOfflineAsync(app.IisSiteDirectory);
                _fileService.CopyDirectory(rollbackPath, app.IisSiteDirectory, true);
                await _fileService.SetAppOnlineAsync(app.IisSiteDirectory);

                var emailRollback = EmailTemplateBuilder.BuildNotification(app.Name, "ROLLBACK EXECUTADO", newVersion, rollbackMessage, isError: true);
                _emailService.SendEmail($"[ROLLBACK] Falha Crítica - {app.Name}", emailRollback);
            }
        }
    }
}
