/*
 * Tests UpdaterOrchestrator.RunUpdatesAsync for one configured app with a mocked API client and
 * email service. The deploy test pairs it with the real FileOperationService over a temporary site
 * directory, so the download callback writes a real ZIP that is then deployed. The other two use a
 * bare file-service mock and check that an equal remote version skips the download and that a
 * network error on the version check yields an error email.
 */
using System.IO.Compression;
using IisAutoUpdaterApp;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Moq;
using SmartAutoUpdateApi.configuracao;
using SmartAutoUpdateApi.interfaces;
using SmartAutoUpdateApi.service;
using Xunit;

namespace SmartAutoUpdateApi.unitTest
{
    public class UpdaterOrchestratorDeployTests
    {
        private readonly Mock<IUpdateApiClient> _apiClient = new();
        private readonly Mock<IEmailService> _emailService = new();
        private readonly AppConfigModel _app = new()
        {
            Name = "Deploy" + Guid.NewGuid().ToString("N"),
            VersionEndpoint = "http://site/version",
            UpdateMetadataEndpoint = "http://api/metadata",
            IisSiteDirectory = Directory.CreateTempSubdirectory().FullName
        };

        private UpdaterOrchestrator CreateOrchestrator(IFileOperationService fileService)
        {
            var options = Options.Create(new AppConfigurationOptions { DownloadBaseUrl = "http://api", Applications = { _app } });
            return new UpdaterOrchestrator(NullLogger<UpdaterOrchestrator>.Instance, options, _apiClient.Object, fileService, _emailService.Object);
        }

        private void SetupVersions(string remoteVersion)
        {
            _apiClient.Setup(a => a.GetCurrentVersionAsync(_app.VersionEndpoint)).ReturnsAsync(new Version(1, 0, 0, 0));
            _apiClient.Setup(a => a.GetUpdateMetadataAsync(_app.UpdateMetadataEndpoint))
                      .ReturnsAsync(new UpdateInfo { Version = remoteVersion, PathDownload = "/pacotes/site.zip" });
        }

        [Fact]
        public async Task RunUpdatesAsync_VersaoNova_ImplantaMantendoAppSettingsEEnviaSucesso()
        {
            // Site files before the update: production settings that must survive and a v1 page
            // that must be replaced.
            File.WriteAllText(Path.Combine(_app.IisSiteDirectory, "appsettings.json"), "producao");
            File.WriteAllText(Path.Combine(_app.IisSiteDirectory, "index.html"), "v1");
            SetupVersions("2.0.0.0");
            _apiClient.Setup(a => a.DownloadPackageAsync("http://api/pacotes/site.zip", It.IsAny<string>()))
                      .Returns<string, string>((_, path) =>
                      {
                          // Writes the ZIP at whatever path the orchestrator passed, holding a new
                          // page and development settings that the deploy must not apply.
                          using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
                          foreach (var (name, text) in new[] { ("index.html", "v2"), ("appsettings.json", "desenvolvimento") })
                          {
                              using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                              writer.Write(text);
                          }
                          return Task.CompletedTask;
                      });

            await CreateOrchestrator(new FileOperationService(NullLogger<FileOperationService>.Instance)).RunUpdatesAsync();

            Assert.Equal("v2", File.ReadAllText(Path.Combine(_app.IisSiteDirectory, "index.html")));
            // The package's appsettings.json is not applied, so the production file stays, and
            // app_offline.htm is gone once the deploy finishes.
            Assert.Equal("producao", File.ReadAllText(Path.Combine(_app.IisSiteDirectory, "appsettings.json")));
            Assert.False(File.Exists(Path.Combine(_app.IisSiteDirectory, "app_offline.htm")));
            _emailService.Verify(e => e.SendEmail(It.Is<string>(s => s.StartsWith("[SUCESSO]")), It.IsAny<string>()), Times.Once);
        }

        [Fact]
        public async Task RunUpdatesAsync_VersaoRemotaNaoEhMaisNova_NaoBaixa()
        {
            SetupVersions("1.0.0.0");

            await CreateOrchestrator(Mock.Of<IFileOperationService>()).RunUpdatesAsync();

            _apiClient.Verify(a => a.DownloadPackageAsync(It.IsAny<string>(), It.IsAny<string>()), Times.Never);
        }

        [Fact]
        public async Task RunUpdatesAsync_FalhaDeRedeNaVersao_EnviaEmailDeErro()
        {
            // The thrown HttpRequestException must be caught inside RunUpdatesAsync, since the
            // await below completes and the error email is then checked.
            _apiClient.Setup(a => a.GetCurrentVersionAsync(It.IsAny<string>())).ThrowsAsync(new HttpRequestException("recusada"));

            await CreateOrchestrator(Mock.Of<IFileOperationService>()).RunUpdatesAsync();

            // The subject must match exactly, with the generated app name after the version-check
            // label.
            _emailService.Verify(e => e.SendEmail($"[ERRO] Check de Versão - {_app.Name}", It.IsAny<string>()), Times.Once);
        }
    }
}
