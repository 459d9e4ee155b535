/*
 * Fetches the app release catalog (and the tenants) from an endpoint with an HTTP GET and deserializes it into
 * LearningHubReleaseCatalog, matching property names case-insensitively. The constructor fixes the
 * HttpClient and the access key for the lifetime of the instance; when no key is passed, it uses
 * ProvisionerKeyStore.Read.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Selriza.Provisioner.Core.Library;

public sealed class LearningHubLibraryClient
{
    public LearningHubLibraryClient(HttpClient? httpClient = null, string? apiKey = null)
    {
        // A supplied HttpClient is used as-is with its own timeout; only the client created here
        // gets the 15-second timeout.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _apiKey = apiKey ?? ProvisionerKeyStore.Read();
    }

    private readonly HttpClient _httpClient;
    private readonly string? _apiKey;

    public Task<LearningHubReleaseCatalog> GetReleasesAsync(
        string endpoint,
        CancellationToken cancellationToken = default)
        => GetAsync<LearningHubReleaseCatalog>(endpoint, "the app library", cancellationToken);

    /// <summary>The tenants this access key may set up headsets for.</summary>
    public Task<LearningHubTenantList> GetTenantsAsync(
        string endpoint,
        CancellationToken cancellationToken = default)
        => GetAsync<LearningHubTenantList>(endpoint, "the tenants", cancellationToken);

    private async Task<T> GetAsync<T>(
        string endpoint,
        string what,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        // A null or blank key sends no Authorization header, so the request goes out without
        // credentials.
        if (!string.IsNullOrWhiteSpace(_apiKey))
        {
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _apiKey);
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A 401 is thrown with StatusCode set, so callers can tell a rejected key apart from other
        // failures, which carry the status code only in the message text.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new HttpRequestException(
                ProvisionerApiKey.RejectedMessage,
                null,
                response.StatusCode);
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Learning Hub could not load {what} ({(int)response.StatusCode}).");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A JSON null body deserializes to null and is turned into InvalidOperationException here.
        return await System.Text.Json.JsonSerializer.DeserializeAsync<T>(
            stream,
            JsonOptions,
            cancellationToken)
            ?? throw new InvalidOperationException($"Learning Hub returned an empty answer for {what}.");
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
