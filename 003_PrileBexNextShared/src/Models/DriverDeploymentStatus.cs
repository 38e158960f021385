namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Central comparison result for one edge device.
/// </summary>
public sealed record DriverDeploymentStatus(
    string AgentId,
    string PlantId,
    string DeviceId,
    string DisplayName,
    string DriverId,
    string DriverName,
    string Status,
    string InstalledCatalogVersion,
    string AvailableCatalogVersion,
    string InstalledDefinitionVersion,
    string AvailableDefinitionVersion,
    string ReleaseStage,
    string CompatibilityStatus,
    bool CanRefresh,
    IReadOnlyList<string> Messages,
    int AddedMeasurementCount = 0,
    int RemovedMeasurementCount = 0,
    int ChangedMeasurementCount = 0,
    IReadOnlyList<DriverDefinitionChange>? Changes = null);
