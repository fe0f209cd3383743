using System.Text.Json;
using IisAutoUpdaterApp;
using SmartAutoUpdateApi.interfaces;

namespace SmartAutoUpdateApi.communication;

/// <summary>
/// GetStringAsync and GetStreamAsync throw on non-success status codes, so a failed call surfaces
/// as an exception, not as null.
/// </summary>
public class UpdateApiClient : IUpdateApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<UpdateApiClient> _logger;

    public UpdateApiClient(HttpClient httpClient, ILogger<UpdateApiClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<Version?> GetCurrentVersionAsync(string endpoint)
    {
        // A API retorna a versão pura (ex: "1.0.0.0"), então lidamos como string
        var versionString = await _httpClient.GetStringAsync(endpoint);
        // Throws on a body that is not a dotted version string, so null is never returned here.
        return new Version(versionString); 
    }

    public async Task<UpdateInfo?> GetUpdateMetadataAsync(string endpoint)
    {
        // Faz o parsing automático do JSON de volta pro Record UpdateInfo
        var content = await _httpClient.GetStringAsync(endpoint);
        // Returns null only when the body is the JSON literal null; malformed JSON throws.
        return JsonSerializer.Deserialize<UpdateInfo>(content);
    }

    public async Task DownloadPackageAsync(string url, string destinationPath)
    {
        _logger.LogInformation("Baixando pacote de: {Url}", url);
        
        // Download stream otimizado (não carrega o zip inteiro na RAM, processa por blocos)
        using var streamToReadFrom = await _httpClient.GetStreamAsync(url);
        // FileMode.Create truncates any earlier file at this path, and FileShare.None blocks other
        // access until disposal.
        using var streamToWriteTo = File.Open(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        
        await streamToReadFrom.CopyToAsync(streamToWriteTo);
    }
}
