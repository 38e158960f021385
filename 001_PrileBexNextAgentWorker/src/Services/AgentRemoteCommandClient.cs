/*
 * Acts for one agent against the config API: the command client claims pending remote commands and
 * reports their outcome, and a background service opens a web tunnel to a server. Both command
 * calls go through SendSignedAsync, which serializes the payload once, signs those exact bytes
 * with agent id, timestamp, nonce, method and path, and posts them. EnsureSuccess then turns
 * refused statuses into exceptions carrying the response body. The tunnel service builds its
 * client from the same agent options and credential store, then hands control to its reconnect
 * loop.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PrileBex.Next.Agent.Worker.Options;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Security;

namespace PrileBex.Next.Agent.Worker.Services;

public sealed class AgentRemoteCommandClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the same options
    /// produce the signed bytes and read the responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly LocalAgentCredentialStore? _credentialStore;
    private readonly AgentRuntimeOptions _options;

    /// <summary>
    /// Falls back to "development" when the assembly carries no version; sent with every claim and
    /// completion.
    /// </summary>
    public static string AgentVersion { get; } = typeof(AgentRemoteCommandClient).Assembly.GetName().Version?.ToString() ?? "development";
    public static IReadOnlyList<string> Capabilities { get; } = ["sync-configuration", "collect-diagnostics", "restart-agent", "detect-devices"];

    public AgentRemoteCommandClient(HttpClient httpClient, IOptions<AgentRuntimeOptions> optionsAccessor, LocalAgentCredentialStore? credentialStore = null)
    {
        _httpClient = httpClient;
        _credentialStore = credentialStore;
        _options = optionsAccessor.Value;
    }

    public async Task<AgentRemoteCommand?> ClaimAsync(CancellationToken cancellationToken)
    {
        var request = new AgentRemoteCommandClaimRequest(AgentVersion, Capabilities);
        // NoContent is checked before EnsureSuccess because 204 counts as success yet has no
        // command body, so it means "nothing to run" and yields null.
        using var response = await SendSignedAsync($"api/agent-commands/agents/{Uri.EscapeDataString(_options.AgentId)}/claim", request, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return null;
        }

        await EnsureSuccess(response, "acquisizione comando", cancellationToken);
        return await response.Content.ReadFromJsonAsync<AgentRemoteCommand>(JsonOptions, cancellationToken);
    }

    public async Task<AgentRemoteCommand> CompleteAsync(string commandId, bool succeeded, IReadOnlyDictionary<string, string>? result, string? error, CancellationToken cancellationToken, SerialDiscoveryResponse? discoveryResult = null)
    {
        var request = new AgentRemoteCommandCompleteRequest(succeeded, AgentVersion, result, error, discoveryResult);
        using var response = await SendSignedAsync($"api/agent-commands/agents/{Uri.EscapeDataString(_options.AgentId)}/commands/{Uri.EscapeDataString(commandId)}/complete", request, cancellationToken);
        await EnsureSuccess(response, "completamento comando", cancellationToken);
        // Unlike ClaimAsync, an empty or JSON-null body here is treated as an error instead of
        // being returned as null.
        return await response.Content.ReadFromJsonAsync<AgentRemoteCommand>(JsonOptions, cancellationToken) ?? throw new InvalidDataException("Risposta comando remoto vuota.");
    }

    private async Task<HttpResponseMessage> SendSignedAsync<T>(string relativePath, T payload, CancellationToken cancellationToken)
    {
        var absoluteUri = new Uri(new Uri(_options.ConfigApiBaseUrl, UriKind.Absolute), relativePath);
        // Serialized once so the bytes that are signed are exactly the bytes sent.
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A fresh nonce and the current Unix-second timestamp make each signature distinct even
        // for identical payloads.
        var nonce = Guid.NewGuid().ToString("N");
        // The signature covers only the path and query of the resolved URI, not the host.
        var signature = AgentRequestSignature.Create(ResolveCredential(), _options.AgentId, timestamp, nonce, HttpMethod.Post.Method, absoluteUri.PathAndQuery, body);
        using var request = new HttpRequestMessage(HttpMethod.Post, absoluteUri)
        {
            Content = new ByteArrayContent(body)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.TryAddWithoutValidation("X-PrileBex-Agent-Id", _options.AgentId);
        // Invariant culture keeps the header digits identical to the timestamp that was signed.
        request.Headers.TryAddWithoutValidation("X-PrileBex-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-PrileBex-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-PrileBex-Signature", signature);
        // The request is disposed after sending; the response is handed to the caller, which
        // disposes it.
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// The store, when present, gets the configured key as input; a missing store or a null result
    /// falls back to that configured key.
    /// </summary>
    private string ResolveCredential() => _credentialStore?.Resolve(_options.AgentId, _options.EffectiveAgentApiKey) ?? _options.EffectiveAgentApiKey;

    private static async Task EnsureSuccess(HttpResponseMessage response, string action, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read only on failure so the exception message shows the server's reason.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        throw new HttpRequestException($"Config API ha rifiutato {action} ({(int)response.StatusCode}): {body}", null, response.StatusCode);
    }
}

public sealed class ClientWebTunnelWorker : BackgroundService
{
    private readonly AgentRuntimeOptions _options;
    private readonly LocalAgentCredentialStore _credentialStore;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ClientWebTunnelWorker> _logger;

    public ClientWebTunnelWorker(
        IOptions<AgentRuntimeOptions> optionsAccessor,
        LocalAgentCredentialStore credentialStore,
        IHttpClientFactory httpClientFactory,
        ILogger<ClientWebTunnelWorker> logger)
    {
        _credentialStore = credentialStore;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _options = optionsAccessor.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When disabled, the service ends at once and no tunnel is started.
        if (!_options.ClientWebTunnelEnabled)
        {
            _logger.LogInformation("Tunnel web client disabilitato.");
            return;
        }

        // A blank tunnel server URL falls back to the config API base.
        var serverBaseUrl = string.IsNullOrWhiteSpace(_options.ClientWebTunnelServerBaseUrl)
            ? _options.ConfigApiBaseUrl
            : _options.ClientWebTunnelServerBaseUrl;
        // The credential is resolved once at startup and passed in by value.
        var credential = _credentialStore.Resolve(_options.AgentId, _options.EffectiveAgentApiKey);
        var localBaseUrl = new Uri(_options.ClientWebTunnelLocalBaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
        var client = new ClientWebTunnelClient(
            _options.AgentId,
            serverBaseUrl,
            credential,
            localBaseUrl,
            _httpClientFactory.CreateClient("ClientWebTunnel"),
            _logger);
        // The service runs as long as this loop does; stoppingToken ends it.
        await client.RunWithReconnectAsync(stoppingToken);
    }
}
