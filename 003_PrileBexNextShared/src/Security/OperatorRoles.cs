namespace PrileBex.Next.Shared.Security;

/// <summary>
/// Operator roles. Only the administrator sees every plant; the other roles see the plants
/// listed on their account.
/// </summary>
public static class OperatorRoles
{
    public const string Administrator = "admin";

    public static bool HasGlobalPlantAccess(string role) =>
        string.Equals(role?.Trim(), Administrator, StringComparison.OrdinalIgnoreCase);
}
