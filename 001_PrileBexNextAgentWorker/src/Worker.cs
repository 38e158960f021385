/*
 * Runs the agent's main loop until the host stops it. Each pass loads the saved state and
 * configuration, tries to refresh the configuration from the Config API (keeping the local copy if
 * that fails), and handles at most one claimed remote command. It then flushes queued telemetry,
 * reads every configured device into a new batch, queues that batch, and tries to upload it in the
 * same pass if the server answered. Every batch is written to the local queue before any upload,
 * so a failed send leaves it on disk for a later pass. At the end of each pass the pending count,
 * upload failures and timestamps are saved, then the loop waits `LoopDelaySeconds`.
 */
using System.Globalization;
using PrileBex.Next.Agent.Worker.Options;
using PrileBex.Next.Agent.Worker.Services;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;
using Microsoft.Extensions.Options;

namespace PrileBex.Next.Agent.Worker;

public sealed class Worker : BackgroundService
{
    private readonly AgentRuntimeOptions _options;
    private readonly ILogger<Worker> _logger;
    private readonly ConfigurationApiClient _configurationApiClient;
    private readonly AgentRemoteCommandClient _remoteCommandClient;
    private readonly TelemetryApiClient _telemetryApiClient;
    private readonly LocalStateStore _localStateStore;
    private readonly DeviceReader _deviceReader;
    private readonly SerialDeviceDiscoveryScanner _serialDiscoveryScanner;
    private readonly TelemetryProcessor _telemetryProcessor;
    private readonly DeviceCapabilityStateStore _capabilityStateStore;
    private readonly AgentRestartCoordinator _restartCoordinator;
    /// <summary>
    /// Used only to locate the data directory, for its free-space figure and the diagnostics path.
    /// </summary>
    private readonly PersistentStorageLayout _persistentStorage;
    /// <summary>
    /// Read only by the diagnostics command, which reports its state and whether legacy data was
    /// kept.
    /// </summary>
    private readonly PersistentStorageMigrationReport _storageMigration;

    public Worker(
        ILogger<Worker> logger,
        IOptions<AgentRuntimeOptions> optionsAccessor,
        ConfigurationApiClient configurationApiClient,
        AgentRemoteCommandClient remoteCommandClient,
        TelemetryApiClient telemetryApiClient,
        LocalStateStore localStateStore,
        DeviceReader deviceReader,
        SerialDeviceDiscoveryScanner serialDiscoveryScanner,
        TelemetryProcessor telemetryProcessor,
        DeviceCapabilityStateStore capabilityStateStore,
        AgentRestartCoordinator restartCoordinator,
        PersistentStorageLayout persistentStorage,
        PersistentStorageMigrationReport storageMigration)
    {
        _logger = logger;
        _configurationApiClient = configurationApiClient;
        _remoteCommandClient = remoteCommandClient;
        _telemetryApiClient = telemetryApiClient;
        _localStateStore = localStateStore;
        _deviceReader = deviceReader;
        _serialDiscoveryScanner = serialDiscoveryScanner;
        _telemetryProcessor = telemetryProcessor;
        _capabilityStateStore = capabilityStateStore;
        _restartCoordinator = restartCoordinator;
        _persistentStorage = persistentStorage;
        _storageMigration = storageMigration;
        // `IOptions<T>.Value` is read once here, so `AgentId` and `LoopDelaySeconds` stay fixed
        // for the worker's lifetime.
        _options = optionsAccessor.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("PrileBex.Next Agent avviato per agentId {AgentId}", _options.AgentId);

        // The outer catch also swallows a cancellation thrown inside the pass, but the
        // `Task.Delay` below then throws on the cancelled token, which ends the method.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // State and configuration are reloaded from disk on every pass, so values saved by
                // the previous pass or a command handler are the starting point.
                var localState = await _localStateStore.LoadAsync(stoppingToken);
                // Null when nothing has been saved yet; in that case the pass sends no telemetry
                // unless the API supplies a configuration.
                AgentConfigurationResponse? activeConfiguration = await _localStateStore.LoadConfigurationAsync(stoppingToken);
                OutboxFlushResult outboxResult;

                try
                {
                    // The stored version goes to the API; a null reply leaves the locally loaded
                    // configuration in place and saves nothing.
                    var latestConfiguration = await _configurationApiClient.GetConfigurationAsync(
                        _options.AgentId, localState.ConfigurationVersion, stoppingToken);

                    if (latestConfiguration is not null)
                    {
                        activeConfiguration = latestConfiguration;
                        _logger.LogInformation(
                            "Configurazione sincronizzata: versione {Version}, dispositivi {DeviceCount}",
                            activeConfiguration.Version, activeConfiguration.Devices.Count);

                        localState = localState with
                        {
                            ConfigurationVersion = activeConfiguration.Version,
                            LastConfigSyncUtc = DateTimeOffset.UtcNow
                        };

                        // The configuration and the state carrying its version are saved together,
                        // so the stored version matches the stored configuration.
                        await _localStateStore.SaveConfigurationAsync(activeConfiguration, localState, stoppingToken);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure except cancellation is logged, and the pass continues with the
                    // last saved configuration.
                    _logger.LogWarning(
                        ex,
                        "Config API non raggiungibile: uso la configurazione locale versione {Version}.",
                        localState.ConfigurationVersion);
                }

                (activeConfiguration, localState) = await ProcessRemoteCommandAsync(
                    activeConfiguration, localState, stoppingToken);

                // Drains older batches before the devices are read. Its `ServerAvailable` flag
                // decides below whether a second flush is tried. When there is no configuration,
                // its result alone feeds the final state.
                outboxResult = await FlushPendingTelemetryAsync(stoppingToken);

                // A handled `restart-agent` command returns a null configuration, so this pass
                // reads no devices and queues nothing before the restart.
                if (activeConfiguration is not null)
                {
                    TelemetryBatch telemetryBatch = await BuildTelemetryBatchAsync(activeConfiguration, stoppingToken);

                    // An empty batch is still queued and sent below, and it then serves only as a
                    // heartbeat carrying the agent version.
                    if (telemetryBatch.Devices.Count == 0 && (telemetryBatch.QualityIssues?.Count ?? 0) == 0)
                    {
                        _logger.LogInformation(
                            "Nessuna misura configurata: invio heartbeat Agent {AgentVersion}.",
                            telemetryBatch.AgentVersion);
                    }

                    var pendingCount = await _localStateStore.EnqueueTelemetryAsync(telemetryBatch, stoppingToken);
                    _logger.LogInformation(
                        "Batch {BatchId} salvato nella coda locale. In attesa: {PendingCount}.",
                        telemetryBatch.BatchId, pendingCount);

                    // `PendingCount` is replaced with the count after queueing. For example, a
                    // failed first flush leaving 3 batches plus this one saves 4 pending, and the
                    // failure counter goes up by one.
                    outboxResult = outboxResult with { PendingCount = pendingCount };
                    // The second flush runs only if the first one reached the end of the queue, so
                    // the new batch is normally uploaded in the same pass.
                    if (outboxResult.ServerAvailable)
                    {
                        // Prova a smaltire la coda nello stesso ciclo.
                        outboxResult = await FlushPendingTelemetryAsync(stoppingToken);
                    }
                }
                else
                {
                    _logger.LogWarning("Nessuna configurazione disponibile: sync rimandato.");
                }

                // The state is reloaded rather than reusing `localState`, so whatever the store
                // saved during configuration sync or command handling is the base for this write.
                var latestState = await _localStateStore.LoadAsync(stoppingToken);
                // An empty queue also counts as server available, which resets the failure counter
                // to 0. A pass that uploaded nothing keeps the previous upload time.
                latestState = latestState with
                {
                    LastTelemetryUploadUtc = outboxResult.LastUploadUtc ?? latestState.LastTelemetryUploadUtc,
                    PendingTelemetryBatches = outboxResult.PendingCount,
                    ConsecutiveUploadFailures = outboxResult.ServerAvailable
                        ? 0
                        : latestState.ConsecutiveUploadFailures + 1,
                    LastSuccessfulCycleUtc = DateTimeOffset.UtcNow
                };
                await _localStateStore.SaveStateAsync(latestState, stoppingToken);
            }
            catch (Exception ex)
            {
                // A failed pass is only logged, so `LastSuccessfulCycleUtc` is not advanced. The
                // loop then waits and tries again.
                _logger.LogError(ex, "Errore nel ciclo principale dell'agente.");
            }

            // A value of zero gives no pause between passes.
            await Task.Delay(TimeSpan.FromSeconds(_options.LoopDelaySeconds), stoppingToken);
        }
    }

    /// <summary>
    /// Claims at most one command per call. A claim failure or an empty claim returns the inputs
    /// unchanged, so the data pass always continues. The returned configuration and state replace
    /// the caller's copies.
    /// </summary>
    private async Task<(AgentConfigurationResponse? Configuration, AgentSyncState LocalState)> ProcessRemoteCommandAsync(
        AgentConfigurationResponse? configuration, AgentSyncState localState, CancellationToken cancellationToken)
    {
        AgentRemoteCommand? command;
        try
        {
            command = await _remoteCommandClient.ClaimAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Canale comandi remoti non raggiungibile; il ciclo dati continua.");
            return (configuration, localState);
        }

        if (command is null) return (configuration, localState);

        _logger.LogInformation("Comando remoto {CommandId} acquisito: {CommandType}.",
            command.CommandId, command.CommandType);

        // The restart is scheduled only after success has been reported, so completion reaches the
        // server before the agent stops.
        bool restartRequested = false;
        try
        {
            SerialDiscoveryResponse? discoveryResult = null;
            IReadOnlyDictionary<string, string> result;

            switch (command.CommandType)
            {
                case "sync-configuration":
                    var previousVersion = localState.ConfigurationVersion;
                    // Passes -1 instead of the stored version. Here a null reply is treated as an
                    // error and reported as a failed command, not as "no change".
                    var synchronized = await _configurationApiClient.GetConfigurationAsync(
                        _options.AgentId, -1, cancellationToken)
                        ?? throw new InvalidDataException("La Config API non ha restituito la configurazione richiesta.");

                    configuration = synchronized;
                    localState = localState with
                    {
                        ConfigurationVersion = synchronized.Version,
                        LastConfigSyncUtc = DateTimeOffset.UtcNow
                    };
                    await _localStateStore.SaveConfigurationAsync(synchronized, localState, cancellationToken);

                    // All values are strings. For example, a previous version of 4 and a new
                    // version of 5 give `configurationChanged` = "true".
                    result = new Dictionary<string, string>
                    {
                        ["previousConfigurationVersion"] = previousVersion.ToString(),
                        ["configurationVersion"] = synchronized.Version.ToString(),
                        ["configurationChanged"] = (previousVersion != synchronized.Version).ToString().ToLowerInvariant(),
                        ["deviceCount"] = synchronized.Devices.Count.ToString(),
                        ["plantId"] = synchronized.PlantId,
                        ["completedAtUtc"] = DateTimeOffset.UtcNow.ToString("O")
                    };
                    break;
                case "collect-diagnostics":
                    result = await CollectDiagnosticsAsync(configuration, localState, cancellationToken);
                    break;
                case "restart-agent":
                    result = _restartCoordinator.CreateResult();
                    restartRequested = true;
                    break;
                case "detect-devices":
                    (result, discoveryResult) = await DetectDevicesAsync(command, configuration, cancellationToken);
                    break;
                default:
                    // Unknown command types land in the catch below and are reported as failed,
                    // with this message as the error.
                    throw new NotSupportedException($"Comando remoto '{command.CommandType}' non supportato dall'Agent.");
            }

            // `discoveryResult` is non-null only for `detect-devices`; the other commands report
            // just the dictionary.
            await _remoteCommandClient.CompleteAsync(command.CommandId, succeeded: true, result, error: null,
                cancellationToken, discoveryResult);
            _logger.LogInformation("Comando remoto {CommandId} completato correttamente.", command.CommandId);

            if (restartRequested)
            {
                _restartCoordinator.ScheduleRestart();
                // A null configuration tells the caller to skip device reads for the rest of this
                // pass.
                configuration = null;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Comando remoto {CommandId} fallito.", command.CommandId);
            // A failure to report the failure is logged and swallowed, so the data pass still
            // runs.
            try
            {
                await _remoteCommandClient.CompleteAsync(command.CommandId, succeeded: false, null, exception.Message,
                    cancellationToken);
            }
            catch (Exception reportException) when (reportException is not OperationCanceledException)
            {
                _logger.LogWarning(reportException,
                    "Impossibile notificare il fallimento del comando {CommandId}; il lease ne consentirà il recupero.",
                    command.CommandId);
            }
        }

        return (configuration, localState);
    }

    /// <summary>
    /// Builds a scan request from the command parameters and runs the serial scan against the
    /// configured devices. It returns both a summary dictionary and the full scan result.
    /// </summary>
    private async Task<(IReadOnlyDictionary<string, string> Result, SerialDiscoveryResponse Discovery)> DetectDevicesAsync(
        AgentRemoteCommand command,
        AgentConfigurationResponse? configuration,
        CancellationToken cancellationToken)
    {
        // `portNames` is split on commas, trimmed and stripped of empty entries, and at most 8
        // ports are kept. For example, "COM3, ,COM4" gives COM3 and COM4. An empty list becomes
        // null in the request.
        var requestedPorts = command.Parameters.GetValueOrDefault("portNames", string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(8)
            .ToArray();
        // Missing or unparsable parameters fall back to the Aurora default baud rate, addresses 1
        // to 63 and a 350 ms timeout. No range check is done here.
        var request = new SerialDiscoveryRequest(
            AgentId: _options.AgentId,
            PortNames: requestedPorts.Length > 0 ? requestedPorts : null,
            BaudRate: ReadCommandInteger(command, "baudRate", AuroraProtocol.DefaultBaudRate),
            StartAddress: ReadCommandInteger(command, "startAddress", 1),
            EndAddress: ReadCommandInteger(command, "endAddress", 63),
            ResponseTimeoutMs: ReadCommandInteger(command, "responseTimeoutMs", 350));

        // The configured devices are passed to the scanner, and it marks matches as
        // `AlreadyConfigured`. With no configuration, an empty list is passed.
        var discovery = await _serialDiscoveryScanner.ScanAsync(
            request, configuration?.Devices ?? [], cancellationToken);
        var duration = discovery.CompletedAtUtc - discovery.StartedAtUtc;

        // `availableDevices` counts only devices not already configured. The duration is rounded
        // to 0.1 s with invariant culture, so 12.34 s becomes "12.3".
        var result = new Dictionary<string, string>
        {
            ["foundDevices"] = discovery.Devices.Count.ToString(),
            ["availableDevices"] = discovery.Devices.Count(device => !device.AlreadyConfigured).ToString(),
            ["scannedPorts"] = discovery.ScannedPorts.Count.ToString(),
            ["scannedAddresses"] = discovery.ScannedAddressCount.ToString(),
            ["issues"] = discovery.Issues.Count.ToString(),
            ["durationSeconds"] = Math.Round(duration.TotalSeconds, 1).ToString(CultureInfo.InvariantCulture),
            ["completedAtUtc"] = discovery.CompletedAtUtc.ToString("O")
        };

        return (result, discovery);
    }

    /// <summary>
    /// A missing key, an empty string or non-numeric text all yield the fallback.
    /// </summary>
    private static int ReadCommandInteger(AgentRemoteCommand command, string key, int fallback) =>
        command.Parameters.TryGetValue(key, out var value) && int.TryParse(value, out var parsed)
            ? parsed
            : fallback;

    /// <summary>
    /// Gathers runtime, storage, outbox and register-capability figures as plain strings for the
    /// diagnostics command. Only the free disk space can be unavailable.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> CollectDiagnosticsAsync(
        AgentConfigurationResponse? configuration, AgentSyncState localState, CancellationToken cancellationToken)
    {
        var pending = await _localStateStore.LoadPendingTelemetryAsync(cancellationToken);
        var outbox = await _localStateStore.GetOutboxStatusAsync(cancellationToken);
        // Clamped to at least 1 second so the day estimates below never use zero or a negative
        // interval.
        var intervalSeconds = Math.Max(1, _options.LoopDelaySeconds);
        // Assumes one batch per pass. For example, a capacity of 10000 batches at 60 s per pass
        // gives 10000 × 60 / 86400 ≈ 6.94 days, reported as "6.9".
        var capacityDays = (decimal)outbox.CapacityBatches * intervalSeconds / 86_400m;
        // Free slots are clamped at 0 when the queue holds more batches than its capacity. For
        // example, with 2800 pending, 7200 × 60 / 86400 = 5.0 days.
        var remainingDays = (decimal)Math.Max(0, outbox.CapacityBatches - outbox.PendingBatches) * intervalSeconds / 86_400m;
        var capabilityStatus = _capabilityStateStore.GetStatus(DateTimeOffset.UtcNow);

        var dataDirectory = _persistentStorage.DataDirectory;
        // A relative path gives an empty root, so the free-space field keeps its "non disponibile"
        // text.
        var dataRoot = Path.GetPathRoot(dataDirectory);
        var freeDiskMiB = "non disponibile";
        if (!string.IsNullOrWhiteSpace(dataRoot))
        {
            try
            {
                // Integer division by 1024 twice truncates bytes to whole MiB. Only `IOException`
                // is caught here.
                freeDiskMiB = (new DriveInfo(dataRoot).AvailableFreeSpace / 1024L / 1024L).ToString();
            }
            catch (IOException) { }
        }

        // Utilization is guarded against zero capacity. Otherwise, 2500 pending of 8000 gives
        // 31.25, which `Math.Round` rounds half-to-even to "31.2".
        return new Dictionary<string, string>
        {
            ["agentVersion"] = AgentRemoteCommandClient.AgentVersion,
            ["agentId"] = _options.AgentId,
            ["machineName"] = Environment.MachineName,
            ["operatingSystem"] = Environment.OSVersion.ToString(),
            ["runtimeVersion"] = Environment.Version.ToString(),
            ["processArchitecture"] = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            ["configurationVersion"] = localState.ConfigurationVersion.ToString(),
            ["persistentStorage"] = "user-local-data",
            ["persistentStoragePath"] = _persistentStorage.DataDirectory,
            ["storageMigration"] = _storageMigration.State,
            ["legacyDataPreserved"] = _storageMigration.LegacyDataPreserved.ToString().ToLowerInvariant(),
            ["plantId"] = configuration?.PlantId ?? "non configurato",
            ["deviceCount"] = (configuration?.Devices.Count ?? 0).ToString(),
            ["pendingTelemetryBatches"] = pending.Count.ToString(),
            ["pendingTelemetryCapacity"] = outbox.CapacityBatches.ToString(),
            ["pendingTelemetryUtilizationPercent"] = outbox.CapacityBatches <= 0
                ? "0"
                : Math.Round((decimal)outbox.PendingBatches * 100 / outbox.CapacityBatches, 1)
                    .ToString(CultureInfo.InvariantCulture),
            ["pendingTelemetryStorageMiB"] = Math.Round(outbox.StorageBytes / 1024m / 1024m, 2)
                .ToString(CultureInfo.InvariantCulture),
            ["outboxCapacityDays"] = Math.Round(capacityDays, 1)
                .ToString(CultureInfo.InvariantCulture),
            ["outboxRemainingDays"] = Math.Round(remainingDays, 1)
                .ToString(CultureInfo.InvariantCulture),
            ["oldestPendingTelemetryUtc"] = outbox.OldestPendingUtc?.ToString("O") ?? "nessuno",
            ["outboxStorageMode"] = outbox.StorageMode,
            ["outboxCorruptedFiles"] = outbox.CorruptedFiles.ToString(),

            ["adaptiveOptionalReads"] = "enabled",
            ["trackedOptionalRegisterFailures"] = capabilityStatus.TrackedOptionalRegisters.ToString(),
            ["suspendedOptionalRegisters"] = capabilityStatus.SuspendedOptionalRegisters.ToString(),
            ["nextOptionalRegisterRetryUtc"] = capabilityStatus.NextRetryUtc?.ToString("O") ?? "nessuno",
            ["suspendedOptionalRegisterList"] = capabilityStatus.SuspendedCodes.Count == 0
                ? "nessuno"
                : string.Join(", ", capabilityStatus.SuspendedCodes),
            ["capabilityStateRecoveredFiles"] = capabilityStatus.RecoveredCorruptFiles.ToString(),
            ["consecutiveUploadFailures"] = localState.ConsecutiveUploadFailures.ToString(),
            ["lastConfigurationSyncUtc"] = FormatDiagnosticDate(localState.LastConfigSyncUtc),
            ["lastTelemetryUploadUtc"] = FormatDiagnosticDate(localState.LastTelemetryUploadUtc),
            ["lastSuccessfulCycleUtc"] = localState.LastSuccessfulCycleUtc?.ToString("O") ?? "mai",
            ["freeDiskMiB"] = freeDiskMiB,
            ["collectedAtUtc"] = DateTimeOffset.UtcNow.ToString("O")
        };
    }

    /// <summary>
    /// `DateTimeOffset.MinValue` marks a time that was never set, so it is shown as "mai".
    /// `LastSuccessfulCycleUtc` is nullable and handled with `??` instead.
    /// </summary>
    private static string FormatDiagnosticDate(DateTimeOffset value) =>
        value == DateTimeOffset.MinValue ? "mai" : value.ToString("O");

    /// <summary>
    /// Sends queued batches oldest first by `CollectedAtUtc` and stops at the first failure, so a
    /// newer batch never goes out ahead of an older one that failed. A batch leaves the queue only
    /// after its send returns. The remaining count comes from the store after each removal.
    /// </summary>
    private async Task<OutboxFlushResult> FlushPendingTelemetryAsync(CancellationToken cancellationToken)
    {
        var pending = await _localStateStore.LoadPendingTelemetryAsync(cancellationToken);
        var orderedPending = pending
            .OrderBy(batch => batch.CollectedAtUtc)
            .ToArray();

        var remaining = orderedPending.Length;
        DateTimeOffset? lastUploadUtc = null;

        foreach (var batch in orderedPending)
        {
            try
            {
                var result = await _telemetryApiClient.SendTelemetryAsync(batch, cancellationToken);
                remaining = await _localStateStore.RemovePendingTelemetryAsync(batch.BatchId, cancellationToken);
                lastUploadUtc = DateTimeOffset.UtcNow;
                _logger.LogInformation(
                    "Batch {BatchId} consegnato: {Measurements} misure, esito {Message}. Coda: {PendingCount}.",
                    batch.BatchId, result.MeasurementsReceived, result.Message, remaining);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex,
                    "Ingestion API non raggiungibile: {PendingCount} batch restano protetti nella coda locale.",
                    remaining);
                return new OutboxFlushResult(false, remaining, lastUploadUtc);
            }
        }

        return new OutboxFlushResult(true, remaining, lastUploadUtc);
    }

    /// <summary>
    /// `ServerAvailable` is false only when a send or removal threw; an empty queue counts as
    /// available.
    /// </summary>
    private sealed record OutboxFlushResult(bool ServerAvailable, int PendingCount, DateTimeOffset? LastUploadUtc);

    /// <summary>
    /// Reads each configured device in turn and turns the readings into one batch. A failing or
    /// silent device becomes a quality issue instead of stopping the others. The readings then go
    /// through the telemetry processor before the batch is built.
    /// </summary>
    private async Task<TelemetryBatch> BuildTelemetryBatchAsync(
        AgentConfigurationResponse configuration,
        CancellationToken cancellationToken)
    {
        var deviceTelemetry = new List<DeviceTelemetry>();
        var acquisitionIssues = new List<TelemetryQualityIssue>();

        foreach (var device in configuration.Devices)
        {
            try
            {
                // The connection timeout comes from the configuration's polling settings, not from
                // the agent options.
                var deviceOutcome = await _deviceReader.ReadAsync(
                    device, configuration.Polling.ConnectionTimeoutMs, cancellationToken);
                acquisitionIssues.AddRange(deviceOutcome.Issues);

                if (deviceOutcome.Measurements.Count == 0)
                {
                    _logger.LogWarning("Il dispositivo {DeviceId} non ha restituito misure valide.", device.DeviceId);

                    // `device_no_measurements` is added only when the reader reported no
                    // error-severity issue, so each silent device carries at most one error of its
                    // own.
                    if (!deviceOutcome.Issues.Any(issue =>
                            string.Equals(issue.Severity, "error", StringComparison.OrdinalIgnoreCase)))
                    {
                        acquisitionIssues.Add(new TelemetryQualityIssue(
                            "error",
                            "device_no_measurements",
                            "Il dispositivo non ha restituito misure valide nell'ultimo ciclo.",
                            device.DeviceId));
                    }
                    // A device with no measurements is left out of the device list passed to the
                    // processor.
                    continue;
                }

                _logger.LogInformation(
                    "Dispositivo {DeviceId} interrogato: {MeasurementCount} misure reali.",
                    device.DeviceId, deviceOutcome.Measurements.Count);

                deviceTelemetry.Add(new DeviceTelemetry(device.DeviceId, deviceOutcome.Measurements));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(
                    ex,
                    "Interrogazione del dispositivo {DeviceId} ({Host}:{Port}) fallita.",
                    device.DeviceId, device.Connection.Host, device.Connection.Port);

                acquisitionIssues.Add(new TelemetryQualityIssue(
                    "error",
                    "device_read_failed",
                    $"Comunicazione con il dispositivo fallita: {ex.Message}",
                    device.DeviceId));
            }
        }

        // One timestamp covers the whole batch and is taken after all reads finish. The outbox
        // later orders batches by this value.
        var collectedAtUtc = DateTimeOffset.UtcNow;
        // The processor's device list becomes the batch content, and its issues are merged with
        // the acquisition issues.
        var processingResult = _telemetryProcessor.Process(configuration, deviceTelemetry, collectedAtUtc);

        // Duplicates are removed case-insensitively by severity, code, device and measurement,
        // keeping the first occurrence. Acquisition issues come first, so they win over processor
        // issues. The message is not part of the key.
        var qualityIssues = acquisitionIssues
            .Concat(processingResult.QualityIssues)
            .GroupBy(issue => (
                Severity: issue.Severity.ToUpperInvariant(),
                Code: issue.Code.ToUpperInvariant(),
                DeviceId: issue.DeviceId?.ToUpperInvariant(),
                MeasurementCode: issue.MeasurementCode?.ToUpperInvariant()))
            .Select(group => group.First())
            .ToArray();

        // Issues whose severity is neither warning nor error are counted only in the informational
        // log branch.
        var warningCount = qualityIssues.Count(issue =>
            string.Equals(issue.Severity, "warning", StringComparison.OrdinalIgnoreCase));
        var errorCount = qualityIssues.Count(issue =>
            string.Equals(issue.Severity, "error", StringComparison.OrdinalIgnoreCase));

        if (warningCount > 0 || errorCount > 0)
        {
            _logger.LogWarning(
                "Controllo telemetria: {WarningCount} avvisi e {ErrorCount} errori.",
                warningCount, errorCount);
        }
        else if (qualityIssues.Length > 0)
        {
            _logger.LogInformation(
                "Controllo telemetria: {InformationCount} aggiornamenti informativi.",
                qualityIssues.Length);
        }

        // The batch ID is a new GUID in "N" format, 32 hex digits with no hyphens. The outbox uses
        // it to remove the batch after delivery.
        return new TelemetryBatch(
            configuration.AgentId,
            configuration.PlantId,
            collectedAtUtc,
            processingResult.Devices,
            qualityIssues,
            Guid.NewGuid().ToString("N"),
            AgentRemoteCommandClient.AgentVersion);
    }
}
