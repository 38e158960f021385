namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Represents a configured plant returned by the portal API.
/// </summary>
public sealed record ConfiguredPlantSummary(
    string AgentId,
    string PlantId,
    int ConfigurationVersion,
    DateTimeOffset UpdatedAtUtc,
    int DeviceCount,
    string PlantProfile,
    string TimeZoneId);
