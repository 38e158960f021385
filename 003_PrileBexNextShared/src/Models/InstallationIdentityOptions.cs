/*
 * Mutable installation identity settings; each string property starts with a default value, and
 * both timestamps stay null until set.
 */
namespace PrileBex.Next.Shared.Models;

public sealed class InstallationIdentityOptions
{
    public const string SectionName = "Installation";

    public string AgentId { get; set; } = "agent-local-001";

    public string PlantId { get; set; } = "plant-new-001";

    public string ReleaseId { get; set; } = string.Empty;

    public string PreviousReleaseId { get; set; } = string.Empty;

    public string UpgradeBackupStatus { get; set; } = "unknown";

    public DateTimeOffset? InstalledAtUtc { get; set; }

    public DateTimeOffset? LastUpgradeBackupUtc { get; set; }
}
