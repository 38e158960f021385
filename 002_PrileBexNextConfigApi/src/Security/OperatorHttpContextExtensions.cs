using PrileBex.Next.Shared.Security;

namespace PrileBex.Next.ConfigApi.Security;

/// <summary>
/// Reads the operator that the sign-in layer has placed on the request, in
/// <c>HttpContext.Items[IdentityItemKey]</c>. A request without one is local administration.
/// </summary>
public static class OperatorHttpContextExtensions
{
    public static readonly object IdentityItemKey = typeof(OperatorIdentity);

    public static OperatorIdentity? GetOperatorIdentity(this HttpContext context) =>
        context.Items.TryGetValue(IdentityItemKey, out var identity) ? identity as OperatorIdentity : null;

    /// <summary>
    /// The signed-in operator's name wins over the name the client sent.
    /// </summary>
    public static string GetOperatorUsername(this HttpContext context, string fallback) =>
        context.GetOperatorIdentity()?.Username is { Length: > 0 } username ? username : fallback;
}
