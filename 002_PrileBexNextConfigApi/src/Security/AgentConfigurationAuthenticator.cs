using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Extensions;
using PrileBex.Next.Shared.Security;

namespace PrileBex.Next.ConfigApi.Security;

/// <summary>
/// Settings of section "AgentAuthentication". AgentKeys maps each registered agent id to its
/// credential.
/// </summary>
public sealed class AgentAuthenticationOptions
{
    public const string SectionName = "AgentAuthentication";

    public bool Enabled { get; set; } = true;
    public bool AllowLoopbackAdministration { get; set; } = true;
    public int TimestampToleranceSeconds { get; set; } = 300;
    public Dictionary<string, string> AgentKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record AgentRequestAuthorization(bool Allowed, int StatusCode, string Reason, string? AgentId = null);

/// <summary>
/// Tells agent requests, signed with the X-PrileBex-* headers (AgentRequestSignature), from
/// operator requests without them. A signed request passes with a registered key, a timestamp
/// inside the window and a nonce not seen before, and only for the agent's own id. An operator
/// request passes when a sign-in layer identified the operator, or from loopback when
/// AllowLoopbackAdministration is set.
/// </summary>
public sealed partial class AgentConfigurationAuthenticator
{
    public const string AgentIdHeader = "X-PrileBex-Agent-Id";
    public const string TimestampHeader = "X-PrileBex-Timestamp";
    public const string NonceHeader = "X-PrileBex-Nonce";
    public const string SignatureHeader = "X-PrileBex-Signature";

    /// <summary>
    /// The credential of demonstration installs; a key equal to it must be replaced.
    /// </summary>
    public const string DemoCredential = "prilebex-demo-agent-key";

    private readonly ConcurrentDictionary<string, DateTimeOffset> _seenNonces = new(StringComparer.Ordinal);
    private readonly TimeProvider _timeProvider;

    public AgentConfigurationAuthenticator(AgentAuthenticationOptions options, TimeProvider? timeProvider = null)
    {
        Options = options;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public AgentAuthenticationOptions Options { get; }

    public bool Enabled => Options.Enabled;

    public int RegisteredAgentCount => Options.AgentKeys.Count(pair => !string.IsNullOrWhiteSpace(pair.Value));

    public bool UsesDemoCredential => Options.AgentKeys.Values.Any(key => string.Equals(key?.Trim(), DemoCredential, StringComparison.Ordinal));

    /// <summary>
    /// "disabled", "no-agent-keys", "demo-credential" or "per-agent-keys".
    /// </summary>
    public string CredentialMode => !Enabled ? "disabled" : RegisteredAgentCount == 0 ? "no-agent-keys" : UsesDemoCredential ? "demo-credential" : "per-agent-keys";

    public static bool IsAgentRequest(HttpContext context) =>
        context.Request.Headers.ContainsKey(AgentIdHeader) || context.Request.Headers.ContainsKey(SignatureHeader);

    /// <summary>
    /// Checks one request for agentId; body is the exact request body the agent signed (none for
    /// GET).
    /// </summary>
    public AgentRequestAuthorization Authorize(HttpContext context, string agentId, byte[]? body = null)
    {
        if (!Enabled)
        {
            return new(true, StatusCodes.Status200OK, "Autenticazione Agent disabilitata.");
        }

        if (!IsAgentRequest(context))
        {
            return AuthorizeOperator(context);
        }

        var headers = context.Request.Headers;
        var headerAgentId = headers[AgentIdHeader].ToString().Trim();
        var nonce = headers[NonceHeader].ToString().Trim();
        if (headerAgentId.Length == 0 || nonce.Length == 0
            || !long.TryParse(headers[TimestampHeader].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var timestamp))
        {
            return Refused(StatusCodes.Status401Unauthorized, "Intestazioni della firma Agent incomplete.");
        }

        if (!Options.AgentKeys.TryGetValue(headerAgentId, out var credential) || string.IsNullOrWhiteSpace(credential))
        {
            return Refused(StatusCodes.Status401Unauthorized, $"Agent '{headerAgentId}' non registrato.");
        }

        var now = _timeProvider.GetUtcNow();
        var window = TimeSpan.FromSeconds(Math.Max(1, Options.TimestampToleranceSeconds));
        if ((now - DateTimeOffset.FromUnixTimeSeconds(timestamp)).Duration() > window)
        {
            return Refused(StatusCodes.Status401Unauthorized, "Marca temporale della richiesta Agent fuori dalla finestra ammessa.");
        }

        if (!AgentRequestSignature.Verify(headers[SignatureHeader].ToString(), credential.Trim(), headerAgentId, timestamp, nonce,
                context.Request.Method, context.Request.GetEncodedPathAndQuery(), body))
        {
            return Refused(StatusCodes.Status401Unauthorized, "Firma della richiesta Agent non valida.");
        }

        // A nonce is remembered for twice the window, so a replay is refused for as long as its
        // timestamp could still be accepted.
        foreach (var expired in _seenNonces.Where(pair => pair.Value < now).Select(pair => pair.Key).ToArray())
        {
            _seenNonces.TryRemove(expired, out _);
        }

        if (!_seenNonces.TryAdd(headerAgentId.ToLowerInvariant() + "|" + nonce, now + window + window))
        {
            return Refused(StatusCodes.Status401Unauthorized, "Nonce della richiesta Agent già utilizzato.");
        }

        return string.Equals(headerAgentId, agentId, StringComparison.OrdinalIgnoreCase)
            ? new(true, StatusCodes.Status200OK, "Richiesta Agent firmata.", headerAgentId)
            : Refused(StatusCodes.Status403Forbidden, $"L'Agent '{headerAgentId}' non può accedere ai dati di '{agentId}'.");
    }

    /// <summary>
    /// Request guard for the whole API: operator requests are checked here, and so is the agent's
    /// signed read of its own configuration. Signed requests under api/agent-commands/agents/ go
    /// on to their controller, which checks them with the body; other signed requests are refused.
    /// </summary>
    public async Task GuardAsync(HttpContext context, RequestDelegate next)
    {
        var path = context.Request.Path.Value ?? "";
        var configurationRead = ConfigurationReadPath().Match(path);
        var result = !Enabled || !IsAgentRequest(context)
            ? Authorize(context, "")
            : HttpMethods.IsGet(context.Request.Method) && configurationRead.Success
                ? Authorize(context, Uri.UnescapeDataString(configurationRead.Groups[1].Value))
                : path.StartsWith("/api/agent-commands/agents/", StringComparison.OrdinalIgnoreCase)
                    ? new(true, StatusCodes.Status200OK, "Verifica demandata al controller.")
                    : Refused(StatusCodes.Status403Forbidden, "Un Agent può leggere soltanto la propria configurazione.");
        if (!result.Allowed)
        {
            await Results.Problem(title: "Richiesta non autorizzata", detail: result.Reason, statusCode: result.StatusCode).ExecuteAsync(context);
            return;
        }

        await next(context);
    }

    private AgentRequestAuthorization AuthorizeOperator(HttpContext context)
    {
        if (context.GetOperatorIdentity() is not null)
        {
            return new(true, StatusCodes.Status200OK, "Operatore autenticato.");
        }

        // A request without a network peer (in-process host, local socket) counts as loopback.
        var remote = context.Connection.RemoteIpAddress;
        return Options.AllowLoopbackAdministration && (remote is null || IPAddress.IsLoopback(remote))
            ? new(true, StatusCodes.Status200OK, "Amministrazione locale.")
            : Refused(StatusCodes.Status401Unauthorized, "Richiesta senza firma Agent né operatore autenticato.");
    }

    private static AgentRequestAuthorization Refused(int statusCode, string reason) => new(false, statusCode, reason);

    [GeneratedRegex("^/api/configuration/agents/([^/]+)/?$", RegexOptions.IgnoreCase)]
    private static partial Regex ConfigurationReadPath();
}
