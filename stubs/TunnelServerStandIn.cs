// STAND-IN for the client web tunnel server, which is another server that is not part of this
// project. It listens on 127.0.0.1 and forwards "/agents/{agentId}/{path}" to the agent whose tunnel
// client is connected (long polling on "api/client-web-tunnel/agents/{agentId}/next", answers on
// ".../responses/{requestId}", both signed with the agent key), then returns the agent's response.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Threading.Channels;
using PrileBex.Next.Shared.Security;

namespace PrileBex.Next.Stubs;

public sealed class TunnelServerStandIn
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan PollHold = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(30);
    private readonly IReadOnlyDictionary<string, string> _agentKeys;
    private readonly ConcurrentDictionary<string, Channel<TunnelRequest>> _queues = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<TunnelResponse>> _pending = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastPoll = new(StringComparer.Ordinal);

    /// <param name="agentKeys">agent id → credential used to check the agent's signatures.</param>
    public TunnelServerStandIn(IReadOnlyDictionary<string, string> agentKeys) => _agentKeys = agentKeys;

    public bool IsAgentConnected(string agentId) =>
        _lastPoll.TryGetValue(agentId, out var seen) && DateTimeOffset.UtcNow - seen < PollHold + TimeSpan.FromSeconds(10);

    /// <summary>
    /// Usage: tunnel-server --port 5095 AGENT_ID=KEY [AGENT_ID=KEY ...]; serves until cancelled.
    /// </summary>
    public static async Task<int> RunAsync(string[] options, CancellationToken cancellationToken)
    {
        var keys = StandInOptions.Entries(options).ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
        await new TunnelServerStandIn(keys).ServeAsync(StandInOptions.GetInt(options, "--port", 5095), cancellationToken);
        return 0;
    }

    public async Task ServeAsync(int port, CancellationToken cancellationToken)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Stand-in server tunnel in ascolto su http://127.0.0.1:{port}/");
        using var registration = cancellationToken.Register(listener.Stop);
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context, cancellationToken), cancellationToken);
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        var response = context.Response;
        try
        {
            var segments = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
            using var buffer = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(buffer, cancellationToken);
            var body = buffer.ToArray();
            if (segments is ["api", "client-web-tunnel", "agents", var agentId, ..])
            {
                if (!IsSigned(context.Request, Uri.UnescapeDataString(agentId), body))
                {
                    response.StatusCode = 401;
                }
                else if (segments is [.., "next"])
                {
                    await NextAsync(Uri.UnescapeDataString(agentId), response, cancellationToken);
                }
                else if (segments is [.., "responses", var requestId] &&
                    _pending.TryRemove(Uri.UnescapeDataString(requestId), out var waiting))
                {
                    waiting.TrySetResult(JsonSerializer.Deserialize<TunnelResponse>(body, JsonOptions)!);
                    response.StatusCode = 204;
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            else if (segments is ["agents", var target, ..])
            {
                var path = string.Join('/', segments.Skip(2)) + context.Request.Url.Query;
                await ForwardAsync(Uri.UnescapeDataString(target), "/" + path, context.Request, body, response, cancellationToken);
            }
            else
            {
                response.StatusCode = 404;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.Error.WriteLine($"Stand-in server tunnel: {ex.Message}");
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    private bool IsSigned(HttpListenerRequest request, string agentId, byte[] body) =>
        request.Headers["X-PrileBex-Agent-Id"] == agentId &&
        _agentKeys.TryGetValue(agentId, out var key) &&
        long.TryParse(request.Headers["X-PrileBex-Timestamp"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var timestamp) &&
        AgentRequestSignature.Verify(request.Headers["X-PrileBex-Signature"] ?? "", key, agentId, timestamp, request.Headers["X-PrileBex-Nonce"] ?? "",
            request.HttpMethod, request.Url!.PathAndQuery, request.HttpMethod == "GET" ? null : body);

    private async Task NextAsync(string agentId, HttpListenerResponse response, CancellationToken cancellationToken)
    {
        _lastPoll[agentId] = DateTimeOffset.UtcNow;
        var queue = _queues.GetOrAdd(agentId, _ => Channel.CreateUnbounded<TunnelRequest>());
        using var hold = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        hold.CancelAfter(PollHold);
        try
        {
            var request = await queue.Reader.ReadAsync(hold.Token);
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions), cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            response.StatusCode = 204;
        }
        finally
        {
            _lastPoll[agentId] = DateTimeOffset.UtcNow;
        }
    }

    private async Task ForwardAsync(string agentId, string pathAndQuery, HttpListenerRequest request, byte[] body, HttpListenerResponse response, CancellationToken cancellationToken)
    {
        if (!IsAgentConnected(agentId))
        {
            response.StatusCode = 502;
            return;
        }

        var headers = request.Headers.AllKeys.Where(key => key is not null)
            .ToDictionary(key => key!, key => request.Headers.GetValues(key!) ?? [], StringComparer.OrdinalIgnoreCase);
        var tunnelRequest = new TunnelRequest(Guid.NewGuid().ToString("N"), request.HttpMethod, pathAndQuery, headers, body.Length > 0 ? Convert.ToBase64String(body) : null);
        var waiting = new TaskCompletionSource<TunnelResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[tunnelRequest.RequestId] = waiting;
        await _queues.GetOrAdd(agentId, _ => Channel.CreateUnbounded<TunnelRequest>()).Writer.WriteAsync(tunnelRequest, cancellationToken);
        try
        {
            var answer = await waiting.Task.WaitAsync(ResponseTimeout, cancellationToken);
            response.StatusCode = answer.StatusCode;
            foreach (var (name, values) in answer.Headers)
            {
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    response.ContentType = values.FirstOrDefault();
                }
            }

            await response.OutputStream.WriteAsync(Convert.FromBase64String(answer.Body), cancellationToken);
        }
        catch (TimeoutException)
        {
            _pending.TryRemove(tunnelRequest.RequestId, out _);
            response.StatusCode = 504;
        }
    }

    private sealed record TunnelRequest(string RequestId, string Method, string PathAndQuery, IReadOnlyDictionary<string, string[]>? Headers, string? Body);

    private sealed record TunnelResponse(int StatusCode, IReadOnlyDictionary<string, string[]> Headers, string Body);
}
