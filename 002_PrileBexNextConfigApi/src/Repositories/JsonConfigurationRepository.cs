/*
 * Keeps agent configurations in one JSON file, with a folder of checksummed, versioned revision
 * files per agent and a JSON file of activation states beside it. The constructor loads or
 * recovers the configurations, writes a baseline revision for each current version and then
 * rebuilds the activations, in that order because activation loading looks for revision files.
 * Saves and restores normalize the configuration against the driver catalog, raise the version,
 * write a revision, rewrite the primary file and only then replace the in-memory copy. A saved
 * version stays a draft until ActivateConfiguration marks it active, and GetActiveConfiguration
 * serves either the in-memory draft or the stored revision.
 */
using System.Text.Json;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.ConfigApi.Repositories;

public sealed class JsonConfigurationRepository : IConfigurationRepository
{
    /// <summary>
    /// These options also produce the bytes hashed in CreateRevision and RevisionChecksumIsValid,
    /// so changing them can make existing revision files fail validation and be quarantined.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _dataPath;
    /// <summary>
    /// Revision files sit next to the data file, in one subfolder per agent named by
    /// GetRevisionFolder.
    /// </summary>
    private readonly string _revisionRoot;
    private readonly string _activationPath;
    /// <summary>
    /// The initial agent and plant ids are read only by CreateDefaultConfiguration, when no data
    /// file exists yet.
    /// </summary>
    private readonly string _initialAgentId;
    private readonly string _initialPlantId;
    /// <summary>
    /// Every public method takes this lock; nested calls such as GetActiveConfiguration to
    /// GetActivationStatus to GetConfiguration re-enter it on the same thread, which C# lock
    /// allows.
    /// </summary>
    private readonly object _lock = new();
    private readonly IDriverCatalogRepository _driverCatalog;
    /// <summary>
    /// Draft configuration per agent, keyed case-insensitively on every path that builds or refills
    /// it.
    /// </summary>
    private readonly Dictionary<string, AgentConfigurationResponse> _configurations;
    /// <summary>
    /// Activation state per agent, rebuilt by LoadActivations and rewritten to disk whenever it
    /// changes.
    /// </summary>
    private readonly Dictionary<string, ConfigurationActivationStatus> _activations;

    /// <summary>
    /// Defaults the data file to data/configurations.json under the application base directory.
    /// </summary>
    public JsonConfigurationRepository(IDriverCatalogRepository driverCatalog)
        : this(driverCatalog, Path.Combine(AppContext.BaseDirectory, "data", "configurations.json"))
    {
    }

    public JsonConfigurationRepository(IDriverCatalogRepository driverCatalog, string dataPath)
        : this(driverCatalog, dataPath, "agent-demo-001", "plant-new-001")
    {
    }

    public JsonConfigurationRepository(
        IDriverCatalogRepository driverCatalog,
        string dataPath,
        string initialAgentId,
        string initialPlantId)
    {
        _driverCatalog = driverCatalog;
        _dataPath = dataPath;
        // The stored ids are the values returned by the InstallationIdentity helpers, computed
        // before any file is touched.
        _initialAgentId = InstallationIdentity.RequireAgentId(initialAgentId);
        _initialPlantId = InstallationIdentity.RequirePlantId(initialPlantId);
        // The revision folder and the activation file share the data file's directory.
        _revisionRoot = Path.Combine(Path.GetDirectoryName(_dataPath) ?? AppContext.BaseDirectory, "configuration-revisions");
        _activationPath = Path.Combine(Path.GetDirectoryName(_dataPath) ?? AppContext.BaseDirectory, "configuration-activations.json");
        // Configurations must be loaded first, since both following steps iterate _configurations.
        _configurations = LoadConfigurations();
        // Baselines come before activations so LoadActivations can find a revision file for at
        // least each agent's current draft version.
        EnsureBaselineRevisions();
        _activations = LoadActivations();
    }

    /// <summary>
    /// Rebuilds one activation entry per configured agent from the stored file; stored entries for
    /// agents no longer configured are dropped, and a file that fails to parse is quarantined and
    /// treated as absent.
    /// </summary>
    private Dictionary<string, ConfigurationActivationStatus> LoadActivations()
    {
        Dictionary<string, ConfigurationActivationStatus>? loaded = null;
        if (File.Exists(_activationPath))
        {
            try
            {
                using var stream = File.OpenRead(_activationPath);
                loaded = JsonSerializer.Deserialize<Dictionary<string, ConfigurationActivationStatus>>(stream, JsonOptions);
            }
            catch (JsonException)
            {
                DurableFileStore.QuarantineCorruptFile(_activationPath);
            }
        }

        // The rebuilt map is case-insensitive, unlike the freshly deserialized one.
        var result = new Dictionary<string, ConfigurationActivationStatus>(StringComparer.OrdinalIgnoreCase);
        foreach (var configuration in _configurations)
        {
            // The deserialized dictionary uses the default comparer, so this lookup only matches
            // an agent id with the exact same casing.
            ConfigurationActivationStatus? stored = loaded?.GetValueOrDefault(configuration.Key);
            var activeVersion = stored?.ActiveVersion ?? configuration.Value.Version;
            // Example: draft version 5 with stored active version 3 whose version-00000003.json is
            // missing, so the active version falls back to 5 and no changes are pending.
            if (!File.Exists(GetRevisionPath(configuration.Key, activeVersion)))
            {
                activeVersion = configuration.Value.Version;
            }

            // DraftVersion is always the current draft version, and HasPendingChanges is true only
            // when the active version differs from it.
            result[configuration.Key] = new ConfigurationActivationStatus(
                configuration.Key,
                configuration.Value.Version,
                activeVersion,
                activeVersion != configuration.Value.Version,
                stored?.ActivatedAtUtc ?? configuration.Value.UpdatedAtUtc,
                stored?.ActivatedBy ?? "system");
        }

        // Writing back at once keeps the file in step with memory and replaces a quarantined or
        // stale file.
        SaveJsonAtomically(_activationPath, result);
        return result;
    }

    /// <summary>
    /// Returns the in-memory draft, not necessarily the active version; unknown agents raise
    /// KeyNotFoundException.
    /// </summary>
    public AgentConfigurationResponse GetConfiguration(string agentId)
    {
        lock (_lock)
        {
            if (_configurations.TryGetValue(agentId, out var config))
            {
                return config;
            }

            throw new KeyNotFoundException($"Configurazione Agent '{agentId}' non trovata.");
        }
    }

    /// <summary>
    /// Returns a copied array so callers can enumerate it after the lock is released.
    /// </summary>
    public IReadOnlyCollection<string> GetKnownAgents()
    {
        lock (_lock)
        {
            return _configurations.Keys.ToArray();
        }
    }

    /// <summary>
    /// When active and draft versions match, the draft comes from memory; otherwise the revision
    /// file is read and validated on each call, and a missing or invalid file raises
    /// KeyNotFoundException.
    /// </summary>
    public AgentConfigurationResponse GetActiveConfiguration(string agentId)
    {
        lock (_lock)
        {
            var status = GetActivationStatus(agentId);
            return status.ActiveVersion == status.DraftVersion
                ? GetConfiguration(agentId)
                : GetRevision(agentId, status.ActiveVersion).Configuration;
        }
    }

    /// <summary>
    /// Recomputes DraftVersion and HasPendingChanges against the current draft, because the stored
    /// entry may predate later saves. Example: stored active 3 and draft now 4 give DraftVersion 4
    /// with pending changes. An agent with no entry is reported as active on its draft; an unknown
    /// agent throws from GetConfiguration first.
    /// </summary>
    public ConfigurationActivationStatus GetActivationStatus(string agentId)
    {
        lock (_lock)
        {
            var draft = GetConfiguration(agentId);
            if (!_activations.TryGetValue(agentId, out var status))
            {
                status = new ConfigurationActivationStatus(agentId, draft.Version, draft.Version, false, draft.UpdatedAtUtc, "system");
            }

            return status with { DraftVersion = draft.Version, HasPendingChanges = status.ActiveVersion != draft.Version };
        }
    }

    /// <summary>
    /// Always activates the current draft; the caller passes the draft version it reviewed, and any
    /// later save makes the versions differ and raises a conflict.
    /// </summary>
    public ConfigurationActivationStatus ActivateConfiguration(
        string agentId,
        int expectedVersion,
        string actor,
        string reason)
    {
        lock (_lock)
        {
            var current = GetConfiguration(agentId);
            if (current.Version != expectedVersion)
            {
                throw new ConfigurationVersionConflictException(agentId, current.Version, expectedVersion);
            }

            var status = new ConfigurationActivationStatus(
                agentId,
                current.Version,
                current.Version,
                false,
                DateTimeOffset.UtcNow,
                string.IsNullOrWhiteSpace(actor) ? "local-console" : actor.Trim());
            _activations[agentId] = status;
            // The whole activation map is rewritten, not just this agent's entry.
            SaveJsonAtomically(_activationPath, _activations);
            return status;
        }
    }

    /// <summary>
    /// Uses optimistic concurrency: the incoming configuration must carry the version it was based
    /// on, and it is stored as that version plus one. Example: stored version 4 and incoming 4 give
    /// version 5, while incoming 3 raises ConfigurationVersionConflictException. A new agent
    /// accepts any incoming version and is stored as version 1.
    /// </summary>
    public AgentConfigurationResponse SaveConfiguration(
        string agentId,
        AgentConfigurationResponse configuration,
        string actor = "local-console",
        string reason = "Aggiornamento configurazione")
    {
        lock (_lock)
        {
            _configurations.TryGetValue(agentId, out var previous);
            if (previous is not null && configuration.Version != previous.Version)
            {
                throw new ConfigurationVersionConflictException(
                    agentId,
                    previous.Version,
                    configuration.Version);
            }

            // AgentId always comes from the stored entry, or from the agentId argument for a new
            // agent, never from the request body, so the stored casing survives a request with
            // different casing.
            var updated = NormalizeConfiguration(configuration) with
            {
                AgentId = previous?.AgentId ?? agentId,
                Version = Math.Max((previous?.Version ?? 0) + 1, 1),
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };

            // Runs before the activation update, so a failed commit leaves activations untouched.
            CommitConfiguration(agentId, previous, updated, "save", actor, reason);
            // A new agent starts active on its first version, as every agent without an
            // activation does at load; later saves stay drafts until ActivateConfiguration.
            if (previous is null)
            {
                _activations[agentId] = GetActivationStatus(agentId);
                SaveJsonAtomically(_activationPath, _activations);
            }

            return updated;
        }
    }

    /// <summary>
    /// Reads and validates every revision file of the agent, quarantining invalid ones as a side
    /// effect, and returns summaries with the highest versions first. The count is clamped to 1
    /// through 200, so take 0 gives 1 and take 500 gives 200; a missing folder gives an empty
    /// result.
    /// </summary>
    public IReadOnlyCollection<ConfigurationRevisionSummary> GetRevisions(string agentId, int take)
    {
        lock (_lock)
        {
            var folder = GetRevisionFolder(agentId);
            if (!Directory.Exists(folder))
            {
                return Array.Empty<ConfigurationRevisionSummary>();
            }

            // The directory listing is complete before any file is read, so whatever ReadRevision
            // does to a corrupt file happens after enumeration.
            return Directory.EnumerateFiles(folder, "version-*.json", SearchOption.TopDirectoryOnly)
                .ToArray()
                .Select(ReadRevision)
                .Where(revision => revision is not null)
                .Select(revision => revision!)
                .OrderByDescending(revision => revision.Summary.Version)
                .Select(revision => revision.Summary)
                .Take(Math.Clamp(take, 1, 200))
                .ToArray();
        }
    }

    /// <summary>
    /// A missing file and a file that fails ReadRevision's checks give the same
    /// KeyNotFoundException.
    /// </summary>
    public ConfigurationRevision GetRevision(string agentId, int version)
    {
        lock (_lock)
        {
            var path = GetRevisionPath(agentId, version);
            return File.Exists(path) ? ReadRevision(path)
                ?? throw new KeyNotFoundException($"Versione {version} della configurazione '{agentId}' non trovata.") :
                throw new KeyNotFoundException($"Versione {version} della configurazione '{agentId}' non trovata.");
        }
    }

    /// <summary>
    /// Restoring creates a new version with the old content rather than rewinding: with current
    /// version 7, restoring 3 yields version 8 holding version 3's devices, re-normalized against
    /// today's catalog. The result is a draft like any save, and the revision is looked up before
    /// the agent, so an unknown agent without that revision reports the missing version.
    /// </summary>
    public AgentConfigurationResponse RestoreRevision(string agentId, int version, string actor, string reason)
    {
        lock (_lock)
        {
            var revision = GetRevision(agentId, version);
            if (!_configurations.TryGetValue(agentId, out var previous))
            {
                throw new KeyNotFoundException($"Configurazione '{agentId}' non trovata.");
            }

            var restored = NormalizeConfiguration(revision.Configuration) with
            {
                AgentId = previous.AgentId,
                Version = previous.Version + 1,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };

            // A blank reason is replaced by a text naming the restored version.
            CommitConfiguration(agentId, previous, restored, "restore", actor, string.IsNullOrWhiteSpace(reason) ? $"Ripristino versione {version}" : reason);
            return restored;
        }
    }

    /// <summary>
    /// Carica le configurazioni salvate su disco.
    /// Se il file non esiste, crea una configurazione iniziale.
    /// </summary>
    private Dictionary<string, AgentConfigurationResponse> LoadConfigurations()
    {
        // The data directory is created first so the atomic writes below, and the sibling revision
        // and activation paths, have a parent.
        Directory.CreateDirectory(Path.GetDirectoryName(_dataPath)!);
        if (File.Exists(_dataPath))
        {
            try
            {
                Dictionary<string, AgentConfigurationResponse>? loaded;
                using (var stream = File.OpenRead(_dataPath))
                {
                    loaded = JsonSerializer.Deserialize<Dictionary<string, AgentConfigurationResponse>>(stream, JsonOptions);
                }

                // A null or empty map is treated like unparsable JSON, so it goes through
                // quarantine and recovery.
                if (loaded is null || loaded.Count == 0)
                {
                    throw new JsonException("Il file configurazioni non contiene configurazioni valide.");
                }

                // Every load re-normalizes each configuration and rewrites the file, so a driver
                // catalog change is applied, and versions raised, at startup.
                var migratedPrimary = NormalizeRecoveredConfigurations(loaded);
                SaveJsonAtomically(_dataPath, migratedPrimary);
                return migratedPrimary;
            }
            catch (JsonException ex)
            {
                // The unreadable file is quarantined, then the newest valid revision of each agent
                // becomes the new primary file; with nothing to recover, construction fails with
                // InvalidDataException naming the path QuarantineCorruptFile returned.
                var quarantinedPath = DurableFileStore.QuarantineCorruptFile(_dataPath);
                var recovered = RecoverConfigurationsFromRevisions();
                if (recovered.Count > 0)
                {
                    SaveJsonAtomically(_dataPath, recovered);
                    return recovered;
                }

                throw new InvalidDataException(
                    $"Il file configurazioni e danneggiato e non esistono revisioni valide per il recupero. Copia conservata in '{quarantinedPath}'.",
                    ex);
            }
        }

        // With no data file at all, one default agent with the initial ids and version 1 is
        // created and saved.
        var demo = CreateDefaultConfiguration();
        var configurations = new Dictionary<string, AgentConfigurationResponse>(StringComparer.OrdinalIgnoreCase) { [demo.AgentId] = demo };

        SaveJsonAtomically(_dataPath, configurations);
        return configurations;
    }

    /// <summary>
    /// Recupera la configurazione corrente da tutti i backup di revisione salvati su disco
    /// quando configurations.json e illeggibile. Viene scelta la versione piu alta per ogni Agent.
    /// </summary>
    private Dictionary<string, AgentConfigurationResponse> RecoverConfigurationsFromRevisions()
    {
        if (!Directory.Exists(_revisionRoot))
        {
            return new Dictionary<string, AgentConfigurationResponse>(StringComparer.OrdinalIgnoreCase);
        }

        // Scans all agent folders and groups by the agent id stored inside each revision, not by
        // folder name. The highest version wins, ties going to the newer CreatedAtUtc. Example: if
        // valid versions 3 and 5 exist, 5 is used; if 5 fails its checksum, it is quarantined and
        // 3 is used.
        var recovered = Directory.EnumerateFiles(_revisionRoot, "version-*.json", SearchOption.AllDirectories)
            .ToArray()
            .Select(ReadRevision)
            .Where(revision => revision is not null)
            .Select(revision => revision!)
            .GroupBy(revision => revision.Summary.AgentId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(revision => revision.Summary.Version)
                .ThenByDescending(revision => revision.Summary.CreatedAtUtc)
                .First())
            .ToDictionary(
                revision => revision.Summary.AgentId,
                revision => revision.Configuration,
                StringComparer.OrdinalIgnoreCase);

        // Recovered configurations are migrated the same way as a normally loaded file.
        return NormalizeRecoveredConfigurations(recovered);
    }

    /// <summary>
    /// Applica sempre la normalizzazione corrente del catalogo driver alle configurazioni caricate da disco.
    /// </summary>
    private Dictionary<string, AgentConfigurationResponse> NormalizeRecoveredConfigurations(
        IReadOnlyDictionary<string, AgentConfigurationResponse> configurations)
    {
        // Keys stay as stored; only the values are migrated, and the result is case-insensitive.
        return configurations.ToDictionary(
            item => item.Key,
            item => MigrateConfiguration(item.Value),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Converte una configurazione salvata nel modello attuale del catalogo driver.
    /// Se la versione del catalogo cambia, la configurazione riceve una nuova versione.
    /// </summary>
    private AgentConfigurationResponse MigrateConfiguration(AgentConfigurationResponse configuration)
    {
        // Only a change in the driverCatalogVersion metadata raises the version; other
        // normalization changes keep it. Example: stored metadata "1.2" with the catalog now
        // giving "1.3" turns version 6 into 7 with a fresh timestamp. EnsureBaselineRevisions then
        // writes a revision for the raised version.
        var migrated = NormalizeConfiguration(configuration);

        var needsMigration =
            !string.Equals(
                configuration.Metadata.GetValueOrDefault("driverCatalogVersion"),
                migrated.Metadata.GetValueOrDefault("driverCatalogVersion"),
                StringComparison.Ordinal);

        if (!needsMigration)
        {
            return migrated;
        }

        return migrated with
        {
            Version = Math.Max(configuration.Version + 1, 1),
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Allinea i dispositivi al catalogo driver, preservando i parametri già presenti
    /// e aggiungendo soltanto quelli mancanti.
    /// </summary>
    private AgentConfigurationResponse NormalizeConfiguration(AgentConfigurationResponse configuration)
    {
        // Each device is matched to the first driver whose DriverId or ProtocolProfileCode equals
        // the device's ProtocolProfileCode, ignoring case.
        var drivers = _driverCatalog.GetDrivers();
        var devices = configuration.Devices.Select(device =>
        {
            var driver = drivers.FirstOrDefault(candidate =>
                string.Equals(candidate.DriverId, device.ProtocolProfileCode, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate.ProtocolProfileCode, device.ProtocolProfileCode, StringComparison.OrdinalIgnoreCase));
            // A device with no matching driver keeps everything except null measurement mappings
            // and strings, which come from embedded JSON parameters or become empty lists.
            if (driver is null)
            {
                return device with
                {
                    StandardMeasurements = device.StandardMeasurements
                        ?? ReadEmbeddedConfiguration<StandardMeasurementMapping>(device.Parameters, "plantStandardMeasurements")
                        ?? [],
                    Strings = device.Strings
                        ?? ReadEmbeddedConfiguration<PvStringConfiguration>(device.Parameters, "plantStrings")
                        ?? []
                };
            }

            // Device parameters win and the catalog only adds missing keys: a device port kept as
            // 502 stays 502 even if the catalog default differs.
            var parameters = new Dictionary<string, string>(device.Parameters, StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in driver.Parameters)
            {
                parameters.TryAdd(parameter.Key, parameter.Value);
            }

            // Precedence is the explicit list, then JSON embedded in the merged parameters (which
            // may now hold a catalog default), then mappings generated from the driver.
            var mappings = device.StandardMeasurements
                ?? ReadEmbeddedConfiguration<StandardMeasurementMapping>(parameters, "plantStandardMeasurements")
                ?? CreateDefaultStandardMeasurements(driver);
            var strings = device.Strings
                ?? ReadEmbeddedConfiguration<PvStringConfiguration>(parameters, "plantStrings")
                ?? [];

            // The catalog always sets DeviceType, Commands and register metadata, while DriverId
            // and DeviceModel are only filled when blank.
            return device with
            {
                DeviceType = driver.DeviceType,
                Registers = MergeRegisterSettings(driver.Registers, device.Registers),
                Commands = driver.Commands,
                Parameters = parameters,
                StandardMeasurements = mappings,
                Strings = strings,
                DriverId = string.IsNullOrWhiteSpace(device.DriverId) ? driver.DriverId : device.DriverId,
                DeviceModel = string.IsNullOrWhiteSpace(device.DeviceModel) ? driver.Model.Split("· firmware", StringSplitOptions.TrimEntries)[0] : device.DeviceModel
            };
        }).ToArray();

        // Distinct non-blank catalogVersion values are sorted ordinally and joined with "+", e.g.
        // "1.0" and "2.3" give "1.0+2.3", and none gives "unversioned"; MigrateConfiguration
        // compares exactly this string.
        var driverVersions = drivers
            .Select(driver => driver.Parameters.GetValueOrDefault("catalogVersion"))
            .Where(version => !string.IsNullOrWhiteSpace(version))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(version => version, StringComparer.Ordinal)
            .ToArray();

        var metadata = new Dictionary<string, string>(configuration.Metadata, StringComparer.OrdinalIgnoreCase)
        {
            ["driverCatalogVersion"] = driverVersions.Length == 0 ? "unversioned" : string.Join("+", driverVersions)
        };

        // Only a null list gets the default calculations; an empty list is kept empty, as in
        // CreateDefaultConfiguration.
        return configuration with
        {
            Devices = devices,
            Metadata = metadata,
            CalculatedMeasurements = configuration.CalculatedMeasurements ?? CreateDefaultCalculations()
        };
    }

    /// <summary>
    /// Usa i registri del catalogo conservando eventuali scelte pregresse di abilitazione,
    /// invio, obbligatorietà e limiti per ciascun codice. I metadati di profilo restano sempre quelli del catalogo.
    /// </summary>
    private static IReadOnlyList<RegisterDefinition> MergeRegisterSettings(
        IReadOnlyList<RegisterDefinition> driverRegisters,
        IReadOnlyList<RegisterDefinition> configuredRegisters)
    {
        // Configured register codes must be unique ignoring case, or ToDictionary throws
        // ArgumentException.
        var configuredByCode = configuredRegisters.ToDictionary(register => register.Code, StringComparer.OrdinalIgnoreCase);
        // The result follows the catalog's registers and order: configured registers unknown to
        // the catalog are dropped, and catalog registers never configured keep their catalog
        // settings.
        return driverRegisters.Select(driverRegister => configuredByCode.TryGetValue(driverRegister.Code, out var configured)
            ? driverRegister with
            {
                Enabled = configured.Enabled,
                SendToServer = configured.SendToServer,
                Required = configured.Required,
                MinimumValue = configured.MinimumValue,
                MaximumValue = configured.MaximumValue
            }
            : driverRegister).ToArray();
    }

    /// <summary>
    /// Genera le mappature standard partendo dai codici nativi dichiarati dal driver.
    /// A parità di codice standard prevale il primo codice nativo trovato.
    /// </summary>
    private static IReadOnlyList<StandardMeasurementMapping> CreateDefaultStandardMeasurements(DeviceDriverDefinition driver)
    {
        // Registers are listed before commands, so a register wins over a command with the same
        // standard code; the group key keeps the casing of its first occurrence, and every
        // generated mapping is enabled.
        return driver.Registers
            .Select(register => (Standard: register.StandardCode, Native: register.Code))
            .Concat(driver.Commands.Select(command => (Standard: command.StandardCode, Native: command.Code)))
            .Where(item => !string.IsNullOrWhiteSpace(item.Standard))
            .GroupBy(item => item.Standard!, StringComparer.OrdinalIgnoreCase)
            .Select(group => new StandardMeasurementMapping(group.Key, group.First().Native, true))
            .ToArray();
    }

    /// <summary>
    /// Legge una configurazione serializzata in JSON tra i parametri del dispositivo.
    /// Restituisce null se il valore è assente o non valido.
    /// </summary>
    private static IReadOnlyList<T>? ReadEmbeddedConfiguration<T>(
        IReadOnlyDictionary<string, string> parameters,
        string key)
    {
        // Returning null for a missing or blank value lets callers fall through to the next source
        // with ??.
        if (!parameters.TryGetValue(key, out var json) || string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Malformed JSON also yields null, and so does the literal JSON null.
            return JsonSerializer.Deserialize<IReadOnlyList<T>>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Salva una nuova revisione e, solo dopo il commit dell'archivio principale,
    /// aggiorna la copia in memoria della configurazione.
    /// </summary>
    private void CommitConfiguration(
        string agentId,
        AgentConfigurationResponse? previous,
        AgentConfigurationResponse current,
        string changeType,
        string actor,
        string reason)
    {
        // The order is revision file, then primary file from a copy, then memory. If writing the
        // primary file throws, memory still holds the previous version while the new revision file
        // already exists.
        var revision = CreateRevision(agentId, previous, current, changeType, actor, reason);
        PersistRevision(revision);
        var updatedPrimary = new Dictionary<string, AgentConfigurationResponse>(_configurations, StringComparer.OrdinalIgnoreCase)
        {
            [agentId] = current
        };
        SaveConfigurations(updatedPrimary);
        // The readonly dictionary is refilled in place, keeping its case-insensitive comparer.
        _configurations.Clear();
        foreach (var item in updatedPrimary)
        {
            _configurations[item.Key] = item.Value;
        }
    }

    /// <summary>
    /// Garantisce che la configurazione già presente prima del sistema di revisioni possa
    /// essere consultata e ripristinata.
    /// </summary>
    private void EnsureBaselineRevisions()
    {
        // Writes a baseline for each agent's current version when its file is missing, covering
        // configurations that predate revisions and versions raised by migration at load.
        foreach (var item in _configurations)
        {
            var revisionPath = GetRevisionPath(item.Key, item.Value.Version);
            if (!File.Exists(revisionPath))
            {
                PersistRevision(CreateRevision(item.Key, null, item.Value, "baseline", "system", "Importazione configurazione esistente"));
            }
        }
    }

    /// <summary>
    /// The checksum is the lowercase hexadecimal SHA-256 of the configuration serialized with
    /// JsonOptions. The summary takes its timestamp from the configuration's UpdatedAtUtc, and
    /// blank actor or reason get default texts.
    /// </summary>
    private static ConfigurationRevision CreateRevision(
        string agentId,
        AgentConfigurationResponse? previous,
        AgentConfigurationResponse current,
        string changeType,
        string actor,
        string reason)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(current, JsonOptions);
        var checksum = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload)).ToLowerInvariant();
        var summary = new ConfigurationRevisionSummary(
            agentId,
            current.Version,
            current.UpdatedAtUtc,
            changeType,
            string.IsNullOrWhiteSpace(actor) ? "local-console" : actor.Trim(),
            string.IsNullOrWhiteSpace(reason) ? "Aggiornamento configurazione" : reason.Trim(),
            checksum,
            current.Devices.Count,
            current.CalculatedMeasurements?.Count ?? 0,
            DescribeChanges(previous, current));
        return new ConfigurationRevision(summary, current);
    }

    /// <summary>
    /// Builds readable change lines for the summary. Devices are matched by id ignoring case, and
    /// duplicate ids make ToDictionary throw. A shared device counts as modified when its
    /// serialized JSON differs in any way, including list order.
    /// </summary>
    private static IReadOnlyList<string> DescribeChanges(AgentConfigurationResponse? previous, AgentConfigurationResponse current)
    {
        if (previous is null)
        {
            return [$"Configurazione iniziale con {current.Devices.Count} dispositivi."];
        }

        var changes = new List<string>();
        if (!string.Equals(previous.PlantId, current.PlantId, StringComparison.Ordinal))
        {
            changes.Add($"Modificato identificativo impianto: {previous.PlantId} → {current.PlantId}.");
        }

        var previousDevices = previous.Devices.ToDictionary(d => d.DeviceId, StringComparer.OrdinalIgnoreCase);
        var currentDevices = current.Devices.ToDictionary(d => d.DeviceId, StringComparer.OrdinalIgnoreCase);
        foreach (var id in currentDevices.Keys.Except(previousDevices.Keys, StringComparer.OrdinalIgnoreCase))
        {
            changes.Add($"Aggiunto dispositivo {id}.");
        }

        foreach (var id in previousDevices.Keys.Except(currentDevices.Keys, StringComparer.OrdinalIgnoreCase))
        {
            changes.Add($"Rimosso dispositivo {id}.");
        }

        foreach (var id in currentDevices.Keys.Intersect(previousDevices.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var before = JsonSerializer.Serialize(previousDevices[id], JsonOptions);
            var after = JsonSerializer.Serialize(currentDevices[id], JsonOptions);
            if (!string.Equals(before, after, StringComparison.Ordinal))
            {
                changes.Add($"Modificato dispositivo {id}.");
            }
        }

        if (previous.Polling != current.Polling)
        {
            changes.Add("Modificate le impostazioni di acquisizione.");
        }

        if (!DictionaryEquals(previous.Metadata, current.Metadata))
        {
            changes.Add("Modificati i metadati impianto.");
        }

        var beforeCalculations = JsonSerializer.Serialize(previous.CalculatedMeasurements ?? [], JsonOptions);
        var afterCalculations = JsonSerializer.Serialize(current.CalculatedMeasurements ?? [], JsonOptions);
        if (!string.Equals(beforeCalculations, afterCalculations, StringComparison.Ordinal))
        {
            changes.Add("Modificate formule o regole di controllo.");
        }

        // When nothing differs, a single line says the save had no functional changes.
        return changes.Count == 0 ? ["Salvataggio senza variazioni funzionali."] : changes;
    }

    private static bool DictionaryEquals(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    {
        // Equal when counts match and every left key is found in right with an ordinally equal
        // value; key lookup uses right's comparer.
        return left.Count == right.Count && left.All(pair => right.TryGetValue(pair.Key, out var value) && string.Equals(pair.Value, value, StringComparison.Ordinal));
    }

    private void PersistRevision(ConfigurationRevision revision)
    {
        // The path depends only on agent and version, so a revision with a different checksum
        // replaces the file of the same version, and an unreadable existing file is quarantined by
        // ReadRevision and then replaced.
        var path = GetRevisionPath(revision.Summary.AgentId, revision.Summary.Version);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Una revisione già salvata con lo stesso checksum non viene riscritta.
        if (File.Exists(path))
        {
            var existing = ReadRevision(path);
            if (existing?.Summary.Checksum == revision.Summary.Checksum)
            {
                return;
            }
        }

        SaveJsonAtomically(path, revision);
    }

    /// <summary>
    /// Returns null and quarantines the file when the JSON does not parse, the document is null or
    /// the integrity check fails; exceptions other than JsonException propagate.
    /// </summary>
    private static ConfigurationRevision? ReadRevision(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var revision = JsonSerializer.Deserialize<ConfigurationRevision>(stream, JsonOptions);
            if (revision is null || !RevisionChecksumIsValid(revision))
            {
                DurableFileStore.QuarantineCorruptFile(path);
                return null;
            }

            return revision;
        }
        catch (JsonException)
        {
            DurableFileStore.QuarantineCorruptFile(path);
            return null;
        }
    }

    private static bool RevisionChecksumIsValid(ConfigurationRevision revision)
    {
        // The agent id, compared ignoring case, and the version inside the configuration must
        // match the summary before the hash is checked.
        if (!string.Equals(revision.Summary.AgentId, revision.Configuration.AgentId, StringComparison.OrdinalIgnoreCase) ||
            revision.Summary.Version != revision.Configuration.Version)
        {
            return false;
        }

        // The configuration is re-serialized, so the check passes only when the round trip
        // reproduces the bytes hashed in CreateRevision.
        var payload = JsonSerializer.SerializeToUtf8Bytes(revision.Configuration, JsonOptions);
        var checksum = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload)).ToLowerInvariant();
        return string.Equals(checksum, revision.Summary.Checksum, StringComparison.OrdinalIgnoreCase);
    }

    private string GetRevisionFolder(string agentId)
    {
        // Each character other than a letter, digit, '-' or '_' becomes '_', e.g. "plant/01"
        // becomes "plant_01"; ids that become equal after this replacement share a folder.
        var safeAgentId = string.Concat(agentId.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_'));
        return Path.Combine(_revisionRoot, safeAgentId);
    }

    private string GetRevisionPath(string agentId, int version)
    {
        // Eight-digit zero padding makes names sort in version order, e.g. 42 gives
        // version-00000042.json; negative versions map to 0.
        return Path.Combine(GetRevisionFolder(agentId), $"version-{Math.Max(version, 0):D8}.json");
    }

    /// <summary>
    /// Salva la configurazione corrente in un unico file JSON.
    /// </summary>
    private void SaveConfigurations(IReadOnlyDictionary<string, AgentConfigurationResponse> configurations)
    {
        // The whole map is written each time, not just the changed agent.
        SaveJsonAtomically(_dataPath, configurations);
    }

    private static void SaveJsonAtomically<T>(string path, T value)
    {
        // Every file this class writes goes through DurableFileStore with the same JsonOptions.
        DurableFileStore.WriteJsonAtomically(path, value, JsonOptions);
    }

    private AgentConfigurationResponse CreateDefaultConfiguration()
    {
        // Builds the version-1 configuration for an empty installation, with no devices and an
        // empty calculation list.
        return new AgentConfigurationResponse(
            AgentId: _initialAgentId,
            PlantId: _initialPlantId,
            Version: 1,
            UpdatedAtUtc: DateTimeOffset.UtcNow,
            Polling: new PollingSettings(60, 250, 3000),
            Devices: [],
            Metadata: new Dictionary<string, string> { ["configurationMode"] = "guided-setup", ["commissioningState"] = "not-configured", ["displayName"] = "Nuovo impianto", ["timezone"] = "Europe/Rome" },
            CalculatedMeasurements: []);
    }

    /// <summary>
    /// Eight plant-level definitions, used only when a configuration's CalculatedMeasurements is
    /// null. The consumption formulas add production and import and use Factor -1 to subtract
    /// export, and the string-current definitions match codes with wildcards on inverter and
    /// string-combiner devices.
    /// </summary>
    private static IReadOnlyList<CalculatedMeasurementDefinition> CreateDefaultCalculations() =>
    [
        new CalculatedMeasurementDefinition(
            Code: "pv_active_power",
            Description: "Potenza fotovoltaica totale",
            Unit: "W",
            OutputDeviceId: "plant",
            Operation: "linear",
            Terms:
            [
                new MeasurementFormulaTerm(
                    ["grid_power", "ac_power"],
                    null,
                    ["inverter"],
                    Aggregation: "sum", Required: false)
            ],
            AlarmSeverity: "warning"),

        new CalculatedMeasurementDefinition(
            Code: "grid_import_power",
            Description: "Potenza prelevata dalla rete",
            Unit: "W",
            OutputDeviceId: "plant",
            Operation: "linear",
            Terms:
            [
                new MeasurementFormulaTerm(["active_power_import", "grid_import"], Aggregation: "sum", DeviceRole: "grid-meter", Required: false)
            ],
            AlarmSeverity: "warning"),

        new CalculatedMeasurementDefinition(
            Code: "grid_export_power",
            Description: "Potenza immessa in rete",
            Unit: "W",
            OutputDeviceId: "plant",
            Operation: "linear",
            Terms:
            [
                new MeasurementFormulaTerm(["active_power_export", "grid_export"], Aggregation: "sum", DeviceRole: "grid-meter", Required: false)
            ],
            AlarmSeverity: "warning"),

        new CalculatedMeasurementDefinition(
            Code: "internal_consumption_power",
            Description: "Consumo interno calcolato: produzione + prelievo - immissione",
            Unit: "W",
            OutputDeviceId: "plant",
            Operation: "linear",
            Terms:
            [
                new MeasurementFormulaTerm(["grid_power", "ac_power"], null, ["inverter"], Aggregation: "sum", Required: false),
                new MeasurementFormulaTerm(["active_power_import", "grid_import"], Aggregation: "sum", DeviceRole: "grid-meter", Required: false),
                new MeasurementFormulaTerm(["active_power_export", "grid_export"], Aggregation: "sum", DeviceRole: "grid-meter", Factor: -1m, Required: false)
            ],
            AlarmSeverity: "warning"),

        new CalculatedMeasurementDefinition(
            Code: "pv_energy_total",
            Description: "Energia fotovoltaica totale",
            Unit: "Wh",
            OutputDeviceId: "plant",
            Operation: "linear",
            Terms:
            [
                new MeasurementFormulaTerm(
                    ["total_energy", "energy_total", "lifetime_active_energy"],
                    null,
                    ["inverter"],
                    Aggregation: "sum", Required: false)
            ],
            AlarmSeverity: "warning"),

        new CalculatedMeasurementDefinition(
            Code: "internal_consumption_energy",
            Description: "Consumo interno cumulato: produzione + prelievo - immissione",
            Unit: "Wh",
            OutputDeviceId: "plant",
            Operation: "linear",
            Terms:
            [
                new MeasurementFormulaTerm(["total_energy", "energy_total", "lifetime_active_energy"], null, ["inverter"], Aggregation: "sum"),
                new MeasurementFormulaTerm(["active_energy_import", "energy_import"], Aggregation: "sum", DeviceRole: "grid-meter"),
                new MeasurementFormulaTerm(["active_energy_export", "energy_export"], Aggregation: "sum", DeviceRole: "grid-meter", Factor: -1m)
            ],
            AlarmSeverity: "warning"),

        new CalculatedMeasurementDefinition(
            Code: "string_current_total",
            Description: "Somma delle correnti di stringa disponibili",
            Unit: "A",
            OutputDeviceId: "plant",
            Operation: "sum",
            Terms:
            [
                new MeasurementFormulaTerm(
                    ["string_*_current", "string_current_*"],
                    null,
                    ["inverter", "string-combiner"],
                    Aggregation: "sum", Required: false)
            ],
            AlarmSeverity: "warning"),

        new CalculatedMeasurementDefinition(
            Code: "string_current_spread_percent",
            Description: "Scostamento relativo tra la stringa con corrente massima e minima",
            Unit: "%",
            OutputDeviceId: "plant",
            Operation: "relative-spread-percent",
            Terms:
            [
                new MeasurementFormulaTerm(
                    ["string_*_current", "string_current_*"],
                    null,
                    ["inverter", "string-combiner"],
                    Aggregation: "sum", Required: false)
            ],
            MinimumValue: 0m,
            MaximumValue: 20m,
            AlarmSeverity: "warning")
    ];
}
