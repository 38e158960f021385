// Stand-in for the operator sign-in service, which is not rebuilt here. Loaded into the Config API
// only when its start command sets OperatorSignInStandIn:Assembly to this project's assembly, it
// reads the header "X-Operator: username; role; plant-1,plant-2" and places that OperatorIdentity on
// the request (HttpContext.Items[typeof(OperatorIdentity)]), as the real sign-in would, so that
// GetOperatorIdentity() and the plant scope checks run. Without the header there is no identity.
using Microsoft.AspNetCore.Http;
using PrileBex.Next.Shared.Security;

namespace PrileBex.Next.Stubs;

public static class OperatorSignInStandIn
{
    public const string Header = "X-Operator";

    public static Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        if (context.Request.Headers[Header].ToString() is { Length: > 0 } value)
        {
            var parts = value.Split(';', StringSplitOptions.TrimEntries);
            var now = DateTimeOffset.UtcNow;
            context.Items[typeof(OperatorIdentity)] = new OperatorIdentity(parts[0], parts.ElementAtOrDefault(1) ?? "", now, now.AddHours(8), 1,
                parts.ElementAtOrDefault(2)?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? []);
        }

        return next(context);
    }
}
