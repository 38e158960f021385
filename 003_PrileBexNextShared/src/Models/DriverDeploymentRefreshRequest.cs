namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Explicit operator request to replace a stale edge definition catalogue.
/// </summary>
public sealed record DriverDeploymentRefreshRequest(int ExpectedConfigurationVersion, string Reason, string Actor = "local-console");
