using System.Text.Json;
using Microsoft.Extensions.Options;
using PrileBex.Next.Agent.Worker.Options;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.Agent.Worker.Services;

/// <summary>
/// The agent's files in the data folder: sync state, the last configuration and the telemetry
/// outbox, one atomically written file per batch in "outbox". Unreadable files are quarantined
/// beside the original and left out.
/// </summary>
public sealed class LocalStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _statePath;
    private readonly string _configurationPath;
    private readonly string _outboxDirectory;
    private readonly AgentRuntimeOptions _options;
    private readonly ILogger<LocalStateStore> _logger;

    public LocalStateStore(PersistentStorageLayout storage, IOptions<AgentRuntimeOptions> optionsAccessor, ILogger<LocalStateStore> logger)
    {
        _statePath = Path.Combine(storage.DataDirectory, "agent-state.json");
        _configurationPath = Path.Combine(storage.DataDirectory, "agent-configuration.json");
        _outboxDirectory = Path.Combine(storage.DataDirectory, "outbox");
        _options = optionsAccessor.Value;
        _logger = logger;
    }

    /// <summary>
    /// Without a stored state the agent starts at version 0 with MinValue dates ("never").
    /// </summary>
    public Task<AgentSyncState> LoadAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Read<AgentSyncState>(_statePath)
            ?? new AgentSyncState(_options.AgentId, 0, DateTimeOffset.MinValue, DateTimeOffset.MinValue));

    public Task<AgentConfigurationResponse?> LoadConfigurationAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Read<AgentConfigurationResponse>(_configurationPath));

    /// <summary>
    /// The configuration is written before the state, so a stored version never names a
    /// configuration that is not on disk.
    /// </summary>
    public Task SaveConfigurationAsync(AgentConfigurationResponse configuration, AgentSyncState state, CancellationToken cancellationToken)
    {
        DurableFileStore.WriteJsonAtomically(_configurationPath, configuration, JsonOptions);
        DurableFileStore.WriteJsonAtomically(_statePath, state, JsonOptions);
        return Task.CompletedTask;
    }

    public Task SaveStateAsync(AgentSyncState state, CancellationToken cancellationToken)
    {
        DurableFileStore.WriteJsonAtomically(_statePath, state, JsonOptions);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the number of batches waiting, this one included.
    /// </summary>
    public Task<int> EnqueueTelemetryAsync(TelemetryBatch batch, CancellationToken cancellationToken)
    {
        DurableFileStore.WriteJsonAtomically(BatchPath(batch.BatchId!), batch, JsonOptions);
        return Task.FromResult(PendingFiles().Length);
    }

    public Task<IReadOnlyList<TelemetryBatch>> LoadPendingTelemetryAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<TelemetryBatch> batches = PendingFiles()
            .Select(Read<TelemetryBatch>)
            .OfType<TelemetryBatch>()
            .ToArray();
        return Task.FromResult(batches);
    }

    /// <summary>
    /// Returns the number of batches still waiting.
    /// </summary>
    public Task<int> RemovePendingTelemetryAsync(string? batchId, CancellationToken cancellationToken)
    {
        File.Delete(BatchPath(batchId!));
        return Task.FromResult(PendingFiles().Length);
    }

    public async Task<TelemetryOutboxStatus> GetOutboxStatusAsync(CancellationToken cancellationToken)
    {
        var pending = await LoadPendingTelemetryAsync(cancellationToken);
        var files = PendingFiles();
        var corrupted = Directory.Exists(_outboxDirectory)
            ? Directory.GetFiles(_outboxDirectory, "*.corrupt-*").Length
            : 0;
        return new TelemetryOutboxStatus(
            pending.Count,
            _options.OutboxCapacityBatches,
            files.Sum(file => new FileInfo(file).Length),
            pending.Count == 0 ? null : pending.Min(batch => batch.CollectedAtUtc),
            corrupted);
    }

    private string BatchPath(string batchId) => Path.Combine(_outboxDirectory, $"{batchId}.json");

    private string[] PendingFiles() => Directory.Exists(_outboxDirectory)
        ? Directory.GetFiles(_outboxDirectory, "*.json")
        : [];

    private T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions)
                ?? throw new JsonException("File vuoto.");
        }
        catch (JsonException exception)
        {
            var quarantined = DurableFileStore.QuarantineCorruptFile(path);
            _logger.LogWarning(exception, "File locale illeggibile {Path} spostato in {Quarantine}.", path, quarantined);
            return null;
        }
    }
}
