/*
 * Keeps agent configurations in memory with optimistic versioning, a revision history per agent
 * and an activation record that separates the active version from the latest draft. The
 * constructor seeds one demo agent with a baseline revision that is already active. Saves and
 * restores replace the draft, raise its version and append a revision snapshot with a checksum.
 * Activation pins the active version to the current draft after a version check, and
 * GetActiveConfiguration serves either the draft or the matching snapshot. All three dictionaries
 * match agent ids case-insensitively.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Repositories;

public sealed class InMemoryConfigurationRepository : IConfigurationRepository
{
    /// <summary>
    /// Holds only the latest draft per agent; older versions survive solely as snapshots in
    /// _revisions.
    /// </summary>
    private readonly Dictionary<string, AgentConfigurationResponse> _configurations;
    /// <summary>
    /// Revisions are appended in save order and never removed, so every version ever stored can
    /// later be activated or restored.
    /// </summary>
    private readonly Dictionary<string, List<ConfigurationRevision>> _revisions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stored DraftVersion and HasPendingChanges go stale after later saves; GetActivationStatus
    /// recomputes them on each read.
    /// </summary>
    private readonly Dictionary<string, ConfigurationActivationStatus> _activations = new(StringComparer.OrdinalIgnoreCase);

    public InMemoryConfigurationRepository()
    {
        var defaultDraft = new AgentConfigurationResponse(
            AgentId: "agent-demo-001",
            PlantId: "plant-rimini-001",
            Version: 1,
            UpdatedAtUtc: DateTimeOffset.UtcNow,
            Polling: new PollingSettings(60, 250, 3000),
            Devices: Array.Empty<DeviceConfiguration>(),
            Metadata: new Dictionary<string, string>()
            {
                ["configurationMode"] = "guided-setup",
                ["commissioningState"] = "not-configured",
                ["displayName"] = "Nuovo impianto",
                ["timezone"] = "Europe/Rome"
            },
            CalculatedMeasurements: Array.Empty<CalculatedMeasurementDefinition>());

        _configurations = new(StringComparer.OrdinalIgnoreCase)
        {
            [defaultDraft.AgentId] = defaultDraft
        };
        // Recording the baseline lets GetRevision still find version 1 while it stays active after
        // newer drafts are saved.
        AddRevision(defaultDraft, "baseline", "system", "Configurazione iniziale");
        _activations[defaultDraft.AgentId] = new ConfigurationActivationStatus(
            defaultDraft.AgentId,
            ActiveVersion: defaultDraft.Version,
            DraftVersion: defaultDraft.Version,
            HasPendingChanges: false,
            ActivatedAtUtc: defaultDraft.UpdatedAtUtc,
            ActivatedBy: "system");
    }

    /// <summary>
    /// Returns the latest draft/effective configuration for an Agent.
    /// </summary>
    public AgentConfigurationResponse GetConfiguration(string agentId)
    {
        if (_configurations.TryGetValue(agentId, out var configuration))
        {
            return configuration;
        }

        throw new KeyNotFoundException($"Configurazione Agent '{agentId}' non trovata.");
    }

    public IReadOnlyCollection<string> GetKnownAgents()
        => _configurations.Keys.ToArray();

    public AgentConfigurationResponse GetActiveConfiguration(string agentId)
    {
        var state = GetActivationStatus(agentId);
        // Matching versions return the draft itself; otherwise the snapshot is read, e.g. active 2
        // with draft 4 returns revision 2.
        return state.ActiveVersion == state.DraftVersion
            ? GetConfiguration(agentId)
            : GetRevision(agentId, state.ActiveVersion).Configuration;
    }

    public ConfigurationActivationStatus GetActivationStatus(string agentId)
    {
        // Unknown agents throw KeyNotFoundException here, before the activation lookup.
        var draft = GetConfiguration(agentId);
        // With no activation record, the current draft is treated as active.
        var state = _activations.GetValueOrDefault(agentId) ?? new ConfigurationActivationStatus(
            agentId, draft.Version, draft.Version, false, draft.UpdatedAtUtc, "system");
        // Example: active 3 and draft 5 give DraftVersion 5 and HasPendingChanges true.
        return state with { DraftVersion = draft.Version, HasPendingChanges = state.ActiveVersion != draft.Version };
    }

    public ConfigurationActivationStatus ActivateConfiguration(string agentId, int expectedVersion, string actor, string reason)
    {
        var draft = GetConfiguration(agentId);
        // The caller must pass the draft version it last read, so activating a draft that changed
        // since then fails with a conflict.
        if (draft.Version != expectedVersion)
        {
            throw new ConfigurationVersionConflictException(agentId, draft.Version, expectedVersion);
        }

        // A blank actor is recorded as "local-console"; otherwise it is trimmed.
        var status = new ConfigurationActivationStatus(
            agentId, draft.Version, draft.Version, false, DateTimeOffset.UtcNow,
            string.IsNullOrWhiteSpace(actor) ? "local-console" : actor.Trim());
        _activations[agentId] = status;
        return status;
    }

    /// <summary>
    /// Stores a full configuration version. The version provided by the caller must match the
    /// stored one (optimistic concurrency); the saved configuration receives the next version.
    /// </summary>
    public AgentConfigurationResponse SaveConfiguration(string agentId, AgentConfigurationResponse configuration, string actor = "local-console", string reason = "Aggiornamento configurazione")
    {
        // The version check applies only to existing agents; a new agent is accepted whatever
        // version it carries.
        if (_configurations.TryGetValue(agentId, out var existing) && existing.Version != configuration.Version)
        {
            throw new ConfigurationVersionConflictException(agentId, existing.Version, configuration.Version);
        }

        // Example: stored version 5 gives 6, and a new agent gets 1. An existing agent keeps its
        // stored id casing.
        var versioned = configuration with
        {
            AgentId = existing?.AgentId ?? agentId,
            Version = Math.Max((existing?.Version ?? 0) + 1, 1),
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
        _configurations[agentId] = versioned;
        AddRevision(versioned, "save", actor, reason);
        // A new agent starts active on its first version; later saves stay drafts until activated.
        if (existing is null) _activations[agentId] = GetActivationStatus(agentId);
        return versioned;
    }

    /// <summary>
    /// Newest first, with take clamped to 1–200: take 0 yields one entry, take 500 at most 200, and
    /// an unknown agent yields none.
    /// </summary>
    public IReadOnlyCollection<ConfigurationRevisionSummary> GetRevisions(string agentId, int take)
        => _revisions.GetValueOrDefault(agentId, [])
            .OrderByDescending(revision => revision.Summary.Version)
            .Take(Math.Clamp(take, 1, 200))
            .Select(revision => revision.Summary)
            .ToArray();

    /// <summary>
    /// A missing version throws KeyNotFoundException with no message.
    /// </summary>
    public ConfigurationRevision GetRevision(string agentId, int version)
        => _revisions.GetValueOrDefault(agentId, []).FirstOrDefault(revision => revision.Summary.Version == version)
            ?? throw new KeyNotFoundException();

    public AgentConfigurationResponse RestoreRevision(string agentId, int version, string actor, string reason)
    {
        var source = GetRevision(agentId, version).Configuration;
        var current = GetConfiguration(agentId);
        // The old snapshot becomes a new draft numbered after the current one, e.g. restoring 2
        // over draft 5 gives version 6. Activation is untouched, so the restore stays pending
        // until activated.
        var restored = source with { Version = current.Version + 1, UpdatedAtUtc = DateTimeOffset.UtcNow };
        _configurations[agentId] = restored;
        AddRevision(restored, "restore", actor, reason);
        return restored;
    }

    private void AddRevision(AgentConfigurationResponse configuration, string changeType, string actor, string reason)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(configuration);
        // The checksum is lowercase hex SHA-256 over the UTF-8 JSON of the whole configuration,
        // including Version and UpdatedAtUtc, so identical content saved twice hashes differently.
        var checksum = Convert.ToHexString(SHA256.HashData(json)).ToLowerInvariant();
        var summary = new ConfigurationRevisionSummary(
            configuration.AgentId, configuration.Version, configuration.UpdatedAtUtc,
            changeType, actor, reason, checksum, configuration.Devices.Count,
            configuration.CalculatedMeasurements?.Count ?? 0, new[] { changeType == "restore" ? "Ripristino configurazione." : "Aggiornamento configurazione." });
        // The revision list is created on the agent's first revision.
        if (!_revisions.TryGetValue(configuration.AgentId, out var list))
        {
            list = [];
            _revisions[configuration.AgentId] = list;
        }
        list.Add(new ConfigurationRevision(summary, configuration));
    }
}
