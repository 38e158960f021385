/*
 * Fetches this agent's active configuration from a remote configuration API with a signed GET
 * request. GetConfigurationAsync rejects any agent ID but the configured one, signs the method and
 * the path with query, plus a timestamp and a fresh nonce, and sends them as headers. A 304
 * response yields null, other failures throw, and a success is read as JSON.
 */
using System.Globalization;
using System.Net.Http.Json;
using PrileBex.Next.Agent.Worker.Options;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Security;
using Microsoft.Extensions.Options;

namespace PrileBex.Next.Agent.Worker.Services;

public sealed class ConfigurationApiClient
{
    private readonly HttpClient _httpClient;
    private readonly LocalAgentCredentialStore? _credentialStore;
    private readonly AgentRuntimeOptions _options;

    public ConfigurationApiClient(HttpClient httpClient, IOptions<AgentRuntimeOptions> optionsAccessor, LocalAgentCredentialStore? credentialStore = null)
    {
        _httpClient = httpClient;
        _credentialStore = credentialStore;
        _options = optionsAccessor.Value;
    }

    public async Task<AgentConfigurationResponse?> GetConfigurationAsync(string agentId, int currentVersion, CancellationToken cancellationToken)
    {
        // Ordinal comparison, so IDs that differ only in letter case are refused.
        if (!string.Equals(agentId, _options.AgentId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Il Worker '{_options.AgentId}' non può richiedere la configurazione di '{agentId}'.");
        }

        // The base URL must be absolute. Relative resolution drops the base's last path segment
        // unless the base ends with a slash.
        var endpoint = new Uri(new Uri(_options.ConfigApiBaseUrl, UriKind.Absolute), $"api/configuration/agents/{Uri.EscapeDataString(agentId)}?currentVersion={currentVersion}&active=true");
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = Guid.NewGuid().ToString("N");
        // The signature covers endpoint.PathAndQuery, so the URI must not change between signing
        // and sending.
        var signature = AgentRequestSignature.Create(ResolveCredential(), agentId, timestamp, nonce, HttpMethod.Get.Method, endpoint.PathAndQuery);
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        request.Headers.TryAddWithoutValidation("X-PrileBex-Agent-Id", agentId);
        request.Headers.TryAddWithoutValidation("X-PrileBex-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-PrileBex-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-PrileBex-Signature", signature);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // 304 means nothing newer than currentVersion, and callers receive null instead of a
        // response.
        if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"Config API ha rifiutato la sincronizzazione ({(int)response.StatusCode}): {body}", null, response.StatusCode);
        }

        return await response.Content.ReadFromJsonAsync<AgentConfigurationResponse>(cancellationToken);
    }

    private string ResolveCredential()
        => _credentialStore?.Resolve(_options.AgentId, _options.EffectiveAgentApiKey) ?? _options.EffectiveAgentApiKey;
}
