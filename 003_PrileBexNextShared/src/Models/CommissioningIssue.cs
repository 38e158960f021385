/*
 * Immutable record for one commissioning issue; BlocksActivation is false unless a caller passes
 * true.
 */
namespace PrileBex.Next.Shared.Models;

public sealed record CommissioningIssue(
    string Severity,
    string Code,
    string Message,
    string SuggestedAction,
    string InterfaceId,
    IReadOnlyList<string> DeviceIds,
    bool BlocksActivation = false);
