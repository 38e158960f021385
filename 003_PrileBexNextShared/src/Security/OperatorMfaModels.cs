/*
 * Immutable result records for operator MFA enrollment and completion, plus a message-only
 * exception type.
 */
namespace PrileBex.Next.Shared.Security;

public sealed record OperatorMfaEnrollment(
    string Secret,
    string OtpAuthUri,
    string EnrollmentToken,
    DateTimeOffset ExpiresAtUtc);

public sealed record OperatorMfaCompletion(
    OperatorSession Session,
    IReadOnlyList<string> RecoveryCodes);

/// <summary>
/// Adds no data beyond the base Exception, so callers can tell it apart only by its type.
/// </summary>
public sealed class OperatorAccessConflictException : Exception
{
    public OperatorAccessConflictException(string message) : base(message)
    {
    }
}
