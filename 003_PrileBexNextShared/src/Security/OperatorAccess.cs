/*
 * Immutable records for an operator's identity, session, access state, account listing, sign-in
 * outcome and second-factor status. Plant reach on identities and account summaries first asks
 * OperatorRoles.HasGlobalPlantAccess about the role.
 */
namespace PrileBex.Next.Shared.Security;

public sealed record OperatorIdentity(
    string Username,
    string Role,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    int SecurityVersion,
    IReadOnlyList<string>? PlantIds = null,
    bool MfaEnabled = false)
{
    public bool HasGlobalPlantAccess => OperatorRoles.HasGlobalPlantAccess(Role);

    /// <summary>
    /// Blank ids are refused. Otherwise a global-access role passes, or else the trimmed id must
    /// match a PlantIds entry ignoring case, so " plant-a " matches "PLANT-A". A null list denies.
    /// </summary>
    public bool CanAccessPlant(string plantId) =>
        !string.IsNullOrWhiteSpace(plantId) && (HasGlobalPlantAccess || (PlantIds?.Contains(plantId.Trim(), StringComparer.OrdinalIgnoreCase) ?? false));
}

public sealed record OperatorSession(string Token, OperatorIdentity Identity);

public sealed record OperatorAccessSnapshot(
    bool Enabled,
    bool Configured,
    OperatorIdentity? Identity);

public sealed record OperatorAccountSummary(
    string Username,
    string Role,
    bool Enabled,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<string>? PlantIds = null,
    bool MfaEnabled = false,
    int RecoveryCodesRemaining = 0)
{
    public bool AllPlants => OperatorRoles.HasGlobalPlantAccess(Role);
}

public sealed record OperatorAuthenticationResult(string Status, OperatorSession? Session = null)
{
    /// <summary>
    /// Success depends only on whether a session is present, never on the Status text.
    /// </summary>
    public bool Succeeded => Session is not null;
}

public sealed record OperatorMfaStatus(bool Enabled, int RecoveryCodesRemaining);
