using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PrileBex.Next.Agent.Worker.Options;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Security;

namespace PrileBex.Next.Agent.Worker.Services;

/// <summary>
/// Uploads one telemetry batch to the ingestion API as a signed POST to api/telemetry/batches.
/// Any refusal throws, so the batch stays in the outbox; a batch the server already holds counts
/// as delivered.
/// </summary>
public sealed class TelemetryApiClient
{
    /// <summary>
    /// No leading slash, so the path is added under the base path instead of replacing it.
    /// </summary>
    private const string BatchesPath = "api/telemetry/batches";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly LocalAgentCredentialStore? _credentialStore;
    private readonly AgentRuntimeOptions _options;

    /// <summary>
    /// Without a credential store the configured, trimmed key is always used.
    /// </summary>
    public TelemetryApiClient(HttpClient httpClient, IOptions<AgentRuntimeOptions> optionsAccessor, LocalAgentCredentialStore? credentialStore = null)
    {
        _httpClient = httpClient;
        _credentialStore = credentialStore;
        _options = optionsAccessor.Value;
    }

    public async Task<IngestionResult> SendTelemetryAsync(TelemetryBatch batch, CancellationToken cancellationToken)
    {
        var endpoint = new Uri(new Uri(_options.IngestionApiBaseUrl, UriKind.Absolute), BatchesPath);
        var body = JsonSerializer.SerializeToUtf8Bytes(batch, JsonOptions);
        // Resolve gives the stored credential for this agent or the configured key, and null only
        // when that key is blank; the ?? then passes the same blank key on.
        var credential = _credentialStore?.Resolve(_options.AgentId, _options.EffectiveAgentApiKey) ?? _options.EffectiveAgentApiKey;
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        AgentRequestSignature.AddHeaders(request, credential, _options.AgentId, body);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The server's text and status code go into the exception, so the caller can log why the
        // batch was refused.
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"Ingestion API ha rifiutato il batch {batch.BatchId} ({(int)response.StatusCode}): {text}", null, response.StatusCode);
        }

        // A success status with an empty or null JSON body is still an error.
        var result = await response.Content.ReadFromJsonAsync<IngestionResult>(JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("Risposta Ingestion API vuota.");
        // A 2xx answer with neither Accepted nor Duplicate set throws as well.
        return result.Accepted || result.Duplicate
            ? result
            : throw new InvalidDataException($"Ingestion API ha rifiutato il batch {batch.BatchId}: {result.Message}");
    }
}
