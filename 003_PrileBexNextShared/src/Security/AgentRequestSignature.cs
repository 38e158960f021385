using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PrileBex.Next.Shared.Security;

/// <summary>
/// HMAC-SHA256 signature of an agent request. It covers agent id, Unix-seconds timestamp, nonce,
/// method, path with query and the SHA-256 of the body, so none of them can be changed or
/// replayed under another nonce without the agent's credential.
/// </summary>
public static class AgentRequestSignature
{
    public static string Create(string credential, string agentId, long unixSeconds, string nonce, string method, string pathAndQuery, byte[]? body = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(credential);
        var canonical = string.Join('\n',
            agentId,
            unixSeconds.ToString(CultureInfo.InvariantCulture),
            nonce,
            method.ToUpperInvariant(),
            pathAndQuery,
            Convert.ToHexString(SHA256.HashData(body ?? [])));
        return Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(credential), Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Adds the agent headers to a request with an absolute URI, signed with a fresh timestamp and
    /// nonce; body must be the exact bytes that are sent.
    /// </summary>
    public static void AddHeaders(HttpRequestMessage request, string credential, string agentId, byte[]? body = null)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = Guid.NewGuid().ToString("N");
        request.Headers.TryAddWithoutValidation("X-PrileBex-Agent-Id", agentId);
        request.Headers.TryAddWithoutValidation("X-PrileBex-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-PrileBex-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-PrileBex-Signature",
            Create(credential, agentId, timestamp, nonce, request.Method.Method, request.RequestUri!.PathAndQuery, body));
    }

    /// <summary>
    /// Compares in constant time; a missing or malformed signature is simply not valid.
    /// </summary>
    public static bool Verify(string signature, string credential, string agentId, long unixSeconds, string nonce, string method, string pathAndQuery, byte[]? body = null)
    {
        if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrEmpty(credential))
        {
            return false;
        }

        var expected = Encoding.ASCII.GetBytes(Create(credential, agentId, unixSeconds, nonce, method, pathAndQuery, body));
        return CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(signature.Trim()));
    }
}
