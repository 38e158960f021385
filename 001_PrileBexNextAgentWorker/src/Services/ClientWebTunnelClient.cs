using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PrileBex.Next.Shared.Security;

namespace PrileBex.Next.Agent.Worker.Services;

/// <summary>
/// A request the tunnel server hands to the agent: path with query relative to the local base URL,
/// body in Base64.
/// </summary>
public sealed record ClientWebTunnelRequest(
    string RequestId,
    string Method,
    string Path,
    IReadOnlyDictionary<string, string> Headers,
    string BodyBase64);

public sealed record ClientWebTunnelResponse(
    int StatusCode,
    IReadOnlyDictionary<string, string> Headers,
    string BodyBase64);

/// <summary>
/// The agent side of the client web tunnel over plain HTTP: it polls the tunnel server with signed
/// requests (POST api/client-web-tunnel/agents/{agentId}/next; 204 means nothing waiting), relays
/// each request it gets to the local base URL and posts the answer back to
/// .../responses/{requestId}.
/// </summary>
public sealed class ClientWebTunnelClient(
    string agentId,
    string serverBaseUrl,
    string? credential,
    Uri localBaseUrl,
    HttpClient httpClient,
    ILogger logger)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    private readonly Uri _serverBaseUrl = new(serverBaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
    private readonly string _agentPath = $"api/client-web-tunnel/agents/{Uri.EscapeDataString(agentId)}/";

    public async Task RunWithReconnectAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                logger.LogInformation("Tunnel web client collegato a {Server}.", _serverBaseUrl);
                while (true)
                {
                    using var response = await SendSignedAsync(_agentPath + "next", [], cancellationToken);
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        continue;
                    }

                    response.EnsureSuccessStatusCode();
                    var request = await response.Content.ReadFromJsonAsync<ClientWebTunnelRequest>(JsonOptions, cancellationToken)
                        ?? throw new InvalidDataException("Richiesta tunnel vuota.");
                    var answer = await RelayAsync(request, cancellationToken);
                    using var posted = await SendSignedAsync(
                        _agentPath + $"responses/{Uri.EscapeDataString(request.RequestId)}",
                        JsonSerializer.SerializeToUtf8Bytes(answer, JsonOptions), cancellationToken);
                    posted.EnsureSuccessStatusCode();
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                logger.LogWarning(exception, "Tunnel web client interrotto; nuovo collegamento tra {Seconds} s.", ReconnectDelay.TotalSeconds);
            }

            await Task.Delay(ReconnectDelay, cancellationToken).ContinueWith(_ => { }, CancellationToken.None);
        }
    }

    private async Task<ClientWebTunnelResponse> RelayAsync(ClientWebTunnelRequest tunnelRequest, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(new HttpMethod(tunnelRequest.Method), new Uri(localBaseUrl, tunnelRequest.Path.TrimStart('/')));
        var body = Convert.FromBase64String(tunnelRequest.BodyBase64);
        if (body.Length > 0)
        {
            request.Content = new ByteArrayContent(body);
        }

        foreach (var (name, value) in tunnelRequest.Headers)
        {
            if (!request.Headers.TryAddWithoutValidation(name, value))
            {
                request.Content?.Headers.TryAddWithoutValidation(name, value);
            }
        }

        try
        {
            using var response = await httpClient.SendAsync(request, cancellationToken);
            var headers = response.Headers.Concat(response.Content.Headers)
                .ToDictionary(header => header.Key, header => string.Join(", ", header.Value), StringComparer.OrdinalIgnoreCase);
            return new ClientWebTunnelResponse((int)response.StatusCode, headers,
                Convert.ToBase64String(await response.Content.ReadAsByteArrayAsync(cancellationToken)));
        }
        catch (HttpRequestException exception)
        {
            logger.LogWarning(exception, "Servizio locale {Local} non raggiungibile dal tunnel.", localBaseUrl);
            return new ClientWebTunnelResponse(502, new Dictionary<string, string>(), Convert.ToBase64String("Servizio locale non raggiungibile."u8));
        }
    }

    private Task<HttpResponseMessage> SendSignedAsync(string relativePath, byte[] body, CancellationToken cancellationToken)
    {
        var uri = new Uri(_serverBaseUrl, relativePath);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = Guid.NewGuid().ToString("N");
        var signature = AgentRequestSignature.Create(credential ?? "", agentId, timestamp, nonce, HttpMethod.Post.Method, uri.PathAndQuery, body);
        var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.TryAddWithoutValidation("X-PrileBex-Agent-Id", agentId);
        request.Headers.TryAddWithoutValidation("X-PrileBex-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-PrileBex-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-PrileBex-Signature", signature);
        return httpClient.SendAsync(request, cancellationToken);
    }
}
