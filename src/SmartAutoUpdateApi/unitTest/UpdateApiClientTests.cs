/*
 * Drives UpdateApiClient through a fake HTTP handler to check its three calls: parsing a version
 * string, deserializing update metadata, and saving a downloaded package to disk.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using SmartAutoUpdateApi.communication;
using Xunit;

namespace SmartAutoUpdateApi.unitTest
{
    public class UpdateApiClientTests
    {
        /// <summary>
        /// Answers every request with 200 and the body mapped to its URI path, ignoring the host;
        /// an unmapped path throws KeyNotFoundException from the dictionary.
        /// </summary>
        private class AnsweringHandler(Dictionary<string, string> answers) : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answers[request.RequestUri!.AbsolutePath]) });
        }

        [Fact]
        public async Task Client_LeVersaoMetadadosEPacote()
        {
            var handler = new AnsweringHandler(new()
            {
                ["/version"] = "1.0.0.0",
                ["/metadata"] = "{\"name\":\"Site\",\"version\":\"2.0.0.0\",\"pathDownload\":\"/site.zip\"}",
                ["/site.zip"] = "conteudo do pacote"
            });
            var client = new UpdateApiClient(new HttpClient(handler), NullLogger<UpdateApiClient>.Instance);
            var packagePath = Path.GetTempFileName();

            // The hosts differ between calls, but only the paths /version, /metadata and /site.zip
            // select the answers.
            var version = await client.GetCurrentVersionAsync("http://site/version");
            var info = await client.GetUpdateMetadataAsync("http://api/metadata");
            await client.DownloadPackageAsync("http://api/site.zip", packagePath);

            Assert.Equal(new Version(1, 0, 0, 0), version);
            // The metadata JSON uses camelCase keys, and this tuple check shows they land in Name,
            // Version and PathDownload.
            Assert.Equal(("Site", "2.0.0.0", "/site.zip"), (info!.Name, info.Version, info.PathDownload));
            Assert.Equal("conteudo do pacote", File.ReadAllText(packagePath));
        }
    }
}
