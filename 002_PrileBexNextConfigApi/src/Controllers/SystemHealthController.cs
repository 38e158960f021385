/*
 * Serves three read-only health endpoints for the configuration service: a cheap probe, a software
 * probe that summarises the driver catalogue and deployments, and a full health report. Each one
 * inspects persistent storage first and takes its readiness from that result. The two probes
 * answer 503 with the same body when storage is not ready, while the full report always answers
 * 200 and carries its verdict in a status string. The full report narrows agents, driver
 * deployments and remote-command counts to what the calling operator may access, then flattens
 * everything into a string dictionary of details.
 */
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.ConfigApi.Security;
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;
using Microsoft.AspNetCore.Mvc;

namespace PrileBex.Next.ConfigApi.Controllers;

[ApiController]
[Route("api/system/health")]
public sealed class SystemHealthController : ControllerBase
{
    /// <summary>
    /// Static readonly, so it is set once when the type is initialised and shared by every request,
    /// even though ASP.NET Core creates a new controller per request; all three endpoints report it
    /// as the start time.
    /// </summary>
    private static readonly DateTimeOffset StartedAtUtc = DateTimeOffset.UtcNow;
    private readonly IConfigurationRepository _configurationRepository;
    private readonly IDriverCatalogRepository _driverCatalogRepository;
    private readonly AgentConfigurationAuthenticator _agentAuthenticator;
    private readonly DataBackupService _backupService;
    private readonly AutomaticBackupCoordinator _automaticBackup;
    private readonly PersistentStorageLayout _persistentStorage;
    private readonly PersistentStorageHealthInspector _storageHealthInspector;
    private readonly PersistentStorageMigrationReport _storageMigration;
    private readonly DriverDeploymentService _driverDeploymentService;
    private readonly CommissioningService _commissioningService;
    private readonly AgentRemoteCommandService _remoteCommandService;
    private readonly OperatorPlantAccess _plantAccess;

    public SystemHealthController(
        IConfigurationRepository configurationRepository,
        IDriverCatalogRepository driverCatalogRepository,
        AgentConfigurationAuthenticator agentAuthenticator,
        DataBackupService backupService,
        AutomaticBackupCoordinator automaticBackup,
        PersistentStorageLayout persistentStorage,
        PersistentStorageHealthInspector storageHealthInspector,
        PersistentStorageMigrationReport storageMigration,
        DriverDeploymentService driverDeploymentService,
        CommissioningService commissioningService,
        AgentRemoteCommandService remoteCommandService,
        OperatorPlantAccess plantAccess)
    {
        _configurationRepository = configurationRepository;
        _driverCatalogRepository = driverCatalogRepository;
        _agentAuthenticator = agentAuthenticator;
        _backupService = backupService;
        _automaticBackup = automaticBackup;
        _persistentStorage = persistentStorage;
        _storageHealthInspector = storageHealthInspector;
        _storageMigration = storageMigration;
        _driverDeploymentService = driverDeploymentService;
        _commissioningService = commissioningService;
        _remoteCommandService = remoteCommandService;
        _plantAccess = plantAccess;
    }

    /// <summary>
    /// NoStore with location None tells clients and proxies not to cache the answer, so every poll
    /// sees current readiness.
    /// </summary>
    [HttpGet("probe")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public ActionResult<ServiceProbeStatus> GetProbe()
    {
        var now = DateTimeOffset.UtcNow;
        // The inspector's cached result keeps the probe cheap; only storage readiness decides the
        // result.
        var storage = _storageHealthInspector.Inspect();
        var status = new ServiceProbeStatus(
            "config-api",
            storage.Ready ? "ready" : "degraded",
            storage.Ready,
            StartedAtUtc,
            now,
            typeof(SystemHealthController).Assembly.GetName().Version?.ToString() ?? "unknown");
        // The same body goes out with 200 or 503, so a caller reading a degraded answer still gets
        // the service name, times and version.
        return storage.Ready ? Ok(status) : StatusCode(StatusCodes.Status503ServiceUnavailable, status);
    }

    [HttpGet("software-probe")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public ActionResult<ConfigurationSoftwareProbeStatus> GetSoftwareProbe()
    {
        var now = DateTimeOffset.UtcNow;
        var storage = _storageHealthInspector.Inspect();
        // The catalogue is materialised once so that the definition count and the validation
        // reports below come from the same snapshot.
        var drivers = _driverCatalogRepository.GetDrivers().ToArray();
        // A validation already stored on the definition is reused; only definitions without one
        // are validated here.
        var driverReports = drivers.Select(driver => driver.Validation ?? DriverDefinitionValidator.Validate(driver)).ToArray();
        var deployments = _driverDeploymentService.GetSummary();
        // Keeps the highest catalogue version according to DriverCatalogVersionComparer, starting
        // from the empty string after blank versions are filtered out. If no driver carries a
        // version, the result stays empty and is reported as "non disponibile". The null-forgiving
        // operator is sound because the Where clause already removed null candidates.
        var catalogVersion = drivers
            .Select(driver => driver.Catalog?.CatalogVersion)
            .Where(version => !string.IsNullOrWhiteSpace(version))
            .Aggregate("", (current, candidate) => DriverCatalogVersionComparer.Compare(candidate, current) > 0 ? candidate! : current);
        // Only "passed", "warning" and "blocked" are counted, so a report with any other status is
        // in none of the three counts and their sum can fall below DriverDefinitionCount.
        var status = new ConfigurationSoftwareProbeStatus(
            Ready: storage.Ready,
            ServiceVersion: typeof(SystemHealthController).Assembly.GetName().Version?.ToString() ?? "unknown",
            CheckedAtUtc: now,
            DriverCatalogVersion: string.IsNullOrWhiteSpace(catalogVersion) ? "non disponibile" : catalogVersion,
            DriverDefinitionCount: drivers.Length,
            PassedDriverCount: driverReports.Count(report => report.Status == "passed"),
            WarningDriverCount: driverReports.Count(report => report.Status == "warning"),
            BlockedDriverCount: driverReports.Count(report => report.Status == "blocked"),
            DeployedDeviceCount: deployments.DeviceCount,
            deployments.Current,
            UpdateAvailableCount: deployments.UpdateAvailable,
            UntrackedDeploymentCount: deployments.Untracked,
            DeploymentAttentionCount: deployments.Attention);
        return storage.Ready ? Ok(status) : StatusCode(StatusCodes.Status503ServiceUnavailable, status);
    }

    /// <summary>
    /// Unlike the probes, this endpoint never answers 503; storage failure shows up only as the
    /// "error" status in the body.
    /// </summary>
    [HttpGet]
    public ActionResult<ServiceHealthStatus> GetHealth()
    {
        var now = DateTimeOffset.UtcNow;
        var storage = _storageHealthInspector.Inspect();
        var automaticBackup = _automaticBackup.GetStatus(now);
        // The operator identity drives both the agent filter below and the scope of the
        // remote-command summary.
        var operatorIdentity = HttpContext.GetOperatorIdentity();
        var authorizedAgents = _plantAccess.FilterAgents(
            operatorIdentity,
            _configurationRepository.GetKnownAgents());
        // Driver catalogue figures are not filtered by plant; every operator sees the same blocked
        // and warning counts.
        var driverReports = _driverCatalogRepository.GetDrivers()
            .Select(driver => driver.Validation ?? DriverDefinitionValidator.Validate(driver))
            .ToArray();
        var blockedDriverCount = driverReports.Count(report => report.Status == "blocked");
        var driverWarningCount = driverReports.Count(report => report.Status == "warning");
        var driverDeployments = _driverDeploymentService.GetSummary();
        // Deployment counts are rebuilt from the devices whose plant the caller may access instead
        // of being copied from the global summary. Both "attention" and "driver-missing" count as
        // attention. For example, visible devices with statuses current, driver-missing and
        // attention give DeviceCount 3, Current 1 and Attention 2.
        var authorizedDriverDevices = driverDeployments.Devices
            .Where(item => _plantAccess.CanAccessPlant(HttpContext, item.PlantId))
            .ToArray();
        var authorizedDriverDeployments = new DriverDeploymentSummary(
            authorizedDriverDevices.Length,
            authorizedDriverDevices.Count(item => item.Status == "current"),
            authorizedDriverDevices.Count(item => item.Status == "update-available"),
            authorizedDriverDevices.Count(item => item.Status == "untracked"),
            authorizedDriverDevices.Count(item => item.Status is "attention" or "driver-missing"),
            driverDeployments.CheckedAtUtc,
            authorizedDriverDevices);
        // Each accessible agent's stored configuration, from GetConfiguration and not the active
        // one, is analysed, and its counts are summed below.
        var commissioning = authorizedAgents
            .Select(agentId => _commissioningService.Analyze(_configurationRepository.GetConfiguration(agentId)))
            .ToArray();
        var commissioningErrors = commissioning.Sum(report => report.ErrorCount);
        var commissioningWarnings = commissioning.Sum(report => report.WarningCount);
        var verifiedDevices = commissioning.Sum(report => report.VerifiedDeviceCount);
        var expiredVerifications = commissioning.Sum(report => report.ExpiredVerificationCount);
        var configuredDevices = commissioning.Sum(report => report.DeviceCount);
        // This counts agents whose report is activation-ready, and the result is published as a
        // plant count.
        var activationReadyPlants = commissioning.Count(report => report.ActivationReady);
        // An operator limited to some plants gets the summary scoped to the agents those plants
        // allow. A missing identity or one with global plant access passes null instead.
        var remoteCommands = _remoteCommandService.GetSummary(
            null,
            operatorIdentity is { HasGlobalPlantAccess: false }
                ? _plantAccess.GetAccessibleAgents(operatorIdentity)
                : null);
        // Every value is a string: booleans are lower-cased, timestamps use the round-trip "O"
        // format, and absent optional values become "". Revisions are read with a take of 200 per
        // agent, so each agent adds at most 200 to the revision count. Free space uses integer
        // division twice, so 5,000,000 bytes becomes 4 MiB. The driver count calls GetDrivers
        // again and counts the whole catalogue.
        var details = new Dictionary<string, string>
        {
            ["agentCount"] = authorizedAgents.Count.ToString(),
            ["driverCount"] = _driverCatalogRepository.GetDrivers().Count.ToString(),
            ["configurationRevisionCount"] = authorizedAgents
                .Sum(agentId => _configurationRepository.GetRevisions(agentId, 200).Count)
                .ToString(),
            ["catalog"] = blockedDriverCount > 0 ? "blocked" : "validated",
            ["blockedDriverCount"] = blockedDriverCount.ToString(),
            ["driverWarningCount"] = driverWarningCount.ToString(),
            ["installedDriverCount"] = authorizedDriverDeployments.DeviceCount.ToString(),
            ["driverUpdateCount"] = authorizedDriverDeployments.UpdateAvailable.ToString(),
            ["untrackedDriverCount"] = authorizedDriverDeployments.Untracked.ToString(),
            ["driverDeploymentAttentionCount"] = authorizedDriverDeployments.Attention.ToString(),
            ["commissioningErrorCount"] = commissioningErrors.ToString(),
            ["commissioningWarningCount"] = commissioningWarnings.ToString(),
            ["verifiedDeviceCount"] = verifiedDevices.ToString(),
            ["expiredVerificationCount"] = expiredVerifications.ToString(),
            ["configuredDeviceCount"] = configuredDevices.ToString(),
            ["activationReadyPlantCount"] = activationReadyPlants.ToString(),
            ["remoteCommands"] = "available",
            ["queuedRemoteCommandCount"] = remoteCommands.Queued.ToString(),
            ["runningRemoteCommandCount"] = remoteCommands.Running.ToString(),
            ["failedRemoteCommandCount"] = remoteCommands.Failed.ToString(),
            ["expiredRemoteCommandCount"] = remoteCommands.Expired.ToString(),
            ["standardMeasurementCatalogVersion"] = StandardMeasurementRegistry.CatalogVersion,
            ["standardMeasurementCount"] = StandardMeasurementRegistry.Definitions.Count.ToString(),
            ["agentConfigurationAuthentication"] = _agentAuthenticator.Enabled ? "enabled" : "disabled",
            ["authorizedAgents"] = _agentAuthenticator.RegisteredAgentCount.ToString(),
            ["localAdministration"] = _agentAuthenticator.Options.AllowLoopbackAdministration ? "loopback-only" : "disabled",
            ["backup"] = "available",
            ["persistentStorage"] = "user-local-data",
            ["persistentStoragePath"] = _persistentStorage.DataDirectory,
            ["storageState"] = storage.State,
            ["storageWritable"] = storage.Writable.ToString().ToLowerInvariant(),
            ["storageFreeMiB"] = storage.FreeSpaceBytes is { } freeBytes ? (freeBytes / 1024 / 1024).ToString() : "",
            ["storageRecoveryArtifactCount"] = storage.RecoveryArtifactCount.ToString(),
            ["storageRejectedArtifactCount"] = storage.RejectedArtifactCount.ToString(),
            ["storageStaleTemporaryFileCount"] = storage.StaleTemporaryFileCount.ToString(),
            ["storageScanTruncated"] = storage.ScanTruncated.ToString().ToLowerInvariant(),
            ["storageCheckedAtUtc"] = storage.CheckedAtUtc.ToString("O"),
            ["storageError"] = storage.Error ?? "",
            ["storageMigration"] = _storageMigration.State,
            ["legacyDataPreserved"] = _storageMigration.LegacyDataPreserved.ToString().ToLowerInvariant(),
            ["pendingRestore"] = _backupService.PendingRestoreExists.ToString().ToLowerInvariant(),
            ["automaticBackup"] = automaticBackup.State,
            ["automaticBackupArchiveCount"] = automaticBackup.ArchiveCount.ToString(),
            ["automaticBackupLastUtc"] = automaticBackup.LastBackupUtc?.ToString("O") ?? "",
            ["automaticBackupNextUtc"] = automaticBackup.NextBackupUtc?.ToString("O") ?? "",
            ["automaticBackupError"] = automaticBackup.LastError ?? "",
            ["credentialStatus"] = _agentAuthenticator.CredentialMode
        };
        // A storage error yields "error". Otherwise any single warning condition yields "warning":
        // for example, healthy storage with one visible device whose update is available. The "is"
        // pattern applies only to the backup state, so a backup error counts as a warning and not
        // an error. A disabled authenticator or a demo credential also yields a warning.
        var status = storage.State == "error"
            ? "error"
            : storage.State == "warning" || blockedDriverCount > 0 || commissioningErrors > 0 || commissioningWarnings > 0 ||
              authorizedDriverDeployments.Attention > 0 || authorizedDriverDeployments.UpdateAvailable > 0 ||
              authorizedDriverDeployments.Untracked > 0 || automaticBackup.State is "error" or "due" ||
              !_agentAuthenticator.Enabled || _agentAuthenticator.UsesDemoCredential
                ? "warning"
                : "ok";
        return Ok(new ServiceHealthStatus("config-api", status, StartedAtUtc, now, details));
    }
}
