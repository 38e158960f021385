using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PrileBex.Next.Shared.Security;

namespace PrileBex.Next.Agent.Worker.Services;

/// <summary>
/// Outbound client web tunnel. It asks the tunnel server (long polling) for the HTTP requests sent
/// to this agent, relays each one to the local web application and posts the response back. Every
/// call to the server is signed with the agent credential, like the other agent requests.
/// </summary>
public sealed class ClientWebTunnelClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan FirstReconnectDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaximumReconnectDelay = TimeSpan.FromSeconds(30);
    // Hop-by-hop headers and those that the HTTP stack sets itself are not relayed.
    private static readonly HashSet<string> SkippedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Connection", "Keep-Alive", "Transfer-Encoding", "Content-Length", "Upgrade", "Proxy-Connection", "TE", "Trailer",
    };

    private readonly string _agentId;
    private readonly Uri _serverBaseUrl;
    private readonly string? _credential;
    private readonly Uri _localBaseUrl;
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;

    public ClientWebTunnelClient(string agentId, string serverBaseUrl, string? credential, Uri localBaseUrl, HttpClient httpClient, ILogger logger)
    {
        _agentId = agentId;
        _serverBaseUrl = new Uri(serverBaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
        _credential = credential;
        _localBaseUrl = localBaseUrl;
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Runs until the token is cancelled. A lost connection is retried with a delay that doubles
    /// up to 30 seconds and starts again from one second once the server answers.
    /// </summary>
    public async Task RunWithReconnectAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_credential))
        {
            _logger.LogError("Tunnel web client non avviato: credenziale dell'agente '{AgentId}' mancante.", _agentId);
            return;
        }

        var delay = FirstReconnectDelay;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var request = await PollAsync(cancellationToken);
                delay = FirstReconnectDelay;
                if (request is not null)
                {
                    var response = await RelayAsync(request, cancellationToken);
                    using var posted = await SendSignedAsync(HttpMethod.Post, $"responses/{Uri.EscapeDataString(request.RequestId)}", JsonSerializer.SerializeToUtf8Bytes(response, JsonOptions), cancellationToken);
                    posted.EnsureSuccessStatusCode();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or TaskCanceledException)
            {
                _logger.LogWarning("Tunnel web client: server {Server} non raggiungibile ({Message}); nuovo tentativo tra {Seconds} s.", _serverBaseUrl, ex.Message, delay.TotalSeconds);
                try
                {
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaximumReconnectDelay.Ticks));
            }
        }
    }

    /// <summary>
    /// 204 means that no request arrived while the server held the poll open.
    /// </summary>
    private async Task<TunnelRequest?> PollAsync(CancellationToken cancellationToken)
    {
        using var response = await SendSignedAsync(HttpMethod.Get, "next", null, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Il server del tunnel ha rifiutato l'agente ({(int)response.StatusCode}).", null, response.StatusCode);
        }

        return await response.Content.ReadFromJsonAsync<TunnelRequest>(JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("Richiesta del tunnel vuota.");
    }

    /// <summary>
    /// The path is appended to the local base URL as text, so a relayed request can never reach
    /// another host. A local application that does not answer gives 502 to the remote client.
    /// </summary>
    private async Task<TunnelResponse> RelayAsync(TunnelRequest request, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), new Uri(_localBaseUrl.AbsoluteUri + request.PathAndQuery.TrimStart('/')));
        if (request.Body is { Length: > 0 } body)
        {
            message.Content = new ByteArrayContent(Convert.FromBase64String(body));
        }

        foreach (var (name, values) in request.Headers ?? new Dictionary<string, string[]>())
        {
            if (!SkippedHeaders.Contains(name) && !message.Headers.TryAddWithoutValidation(name, values))
            {
                message.Content?.Headers.TryAddWithoutValidation(name, values);
            }
        }

        try
        {
            using var response = await _httpClient.SendAsync(message, cancellationToken);
            var headers = response.Headers.Concat(response.Content.Headers)
                .Where(header => !SkippedHeaders.Contains(header.Key))
                .ToDictionary(header => header.Key, header => header.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
            var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            return new TunnelResponse((int)response.StatusCode, headers, Convert.ToBase64String(content));
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning("Tunnel web client: applicazione locale {Local} non raggiungibile ({Message}).", _localBaseUrl, ex.Message);
            return new TunnelResponse((int)HttpStatusCode.BadGateway, new Dictionary<string, string[]>(), Convert.ToBase64String("Applicazione locale non raggiungibile."u8));
        }
    }

    private Task<HttpResponseMessage> SendSignedAsync(HttpMethod method, string relativePath, byte[]? body, CancellationToken cancellationToken)
    {
        var uri = new Uri(_serverBaseUrl, $"api/client-web-tunnel/agents/{Uri.EscapeDataString(_agentId)}/{relativePath}");
        var request = new HttpRequestMessage(method, uri);
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        AgentRequestSignature.AddHeaders(request, _credential!, _agentId, body);
        return SendAndDisposeAsync(request, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAndDisposeAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using (request)
        {
            return await _httpClient.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// A request received by the tunnel server for this agent; Body is base64.
    /// </summary>
    public sealed record TunnelRequest(string RequestId, string Method, string PathAndQuery, IReadOnlyDictionary<string, string[]>? Headers, string? Body);

    public sealed record TunnelResponse(int StatusCode, IReadOnlyDictionary<string, string[]> Headers, string Body);
}
