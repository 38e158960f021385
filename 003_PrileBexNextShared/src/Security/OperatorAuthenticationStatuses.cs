/*
 * Fixed strings naming each operator authentication outcome; two of them cover the Mfa step.
 */
namespace PrileBex.Next.Shared.Security;

public static class OperatorAuthenticationStatuses
{
    public const string Succeeded = "succeeded";
    public const string InvalidCredentials = "invalid-credentials";
    public const string MfaRequired = "mfa-required";
    public const string MfaInvalid = "mfa-invalid";
}
