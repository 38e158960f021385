/*
 * Keeps a persisted queue of remote commands that operators create for agents, and that agents
 * claim, run and report back on. Every public call takes one lock, first runs Reconcile to expire
 * overdue commands and requeue or fail those whose lease ran out, then changes the in-memory
 * dictionary and rewrites the whole JSON file. A command moves from queued to running on Claim,
 * and from running to succeeded or failed on Complete. Cancel, expiry or exhausted attempts also
 * end it. Statuses in FinalStatuses never change again, and Prune may drop them once the store is
 * full.
 */
using System.Text.Json;
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.ConfigApi.Services;

public sealed class AgentRemoteCommandService
{
    /// <summary>
    /// Cap on commands kept in memory and on disk. Only Create enforces it, through Prune.
    /// </summary>
    private const int MaximumStoredCommands = 5000;
    /// <summary>
    /// How long a claimed command stays running before Reconcile treats the agent as lost and
    /// requeues or fails the command.
    /// </summary>
    private static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Terminal statuses, compared without regard to case. Reconcile and Cancel skip these
    /// commands, Prune may delete only these, and the duplicate check in Create ignores them.
    /// </summary>
    private static readonly HashSet<string> FinalStatuses = new(["succeeded", "failed", "expired", "cancelled"], StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// The command types Create accepts. The check in Create compares against CommandType exactly,
    /// after lowercasing the request, so each entry here must be lowercase.
    /// </summary>
    public static IReadOnlyList<AgentRemoteCommandCapability> Capabilities { get; } = new[]
    {
        new AgentRemoteCommandCapability("sync-configuration", "Sincronizza configurazione", "Richiede all'Agent di scaricare immediatamente la configurazione corrente.", true, 30),
        new AgentRemoteCommandCapability("collect-diagnostics", "Raccogli diagnostica Agent", "Restituisce versione, sistema operativo, stato locale, coda e dispositivi senza includere credenziali.", true, 60),
        new AgentRemoteCommandCapability("restart-agent", "Riavvia Agent", "Riavvia in modo controllato il servizio di acquisizione locale. La coda dati persistente non viene cancellata.", false, 10),
        new AgentRemoteCommandCapability("detect-devices", "Rileva dispositivi sul campo", "Fa eseguire all'Agent dell'impianto una scansione RS485 Aurora in sola lettura e restituisce modelli, seriali e driver compatibili.", true, 15)
    };

    private readonly IConfigurationRepository _configurations;
    private readonly string _dataPath;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Guards _commands and every Persist call, so reads, state changes and file writes never
    /// interleave.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by CommandId, ignoring case. Create swaps in a new dictionary, while the other methods
    /// change entries in place.
    /// </summary>
    private Dictionary<string, AgentRemoteCommand> _commands;

    public AgentRemoteCommandService(IConfigurationRepository configurations)
        : this(configurations, Path.Combine(AppContext.BaseDirectory, "data", "agent-remote-commands.json")) { }

    public AgentRemoteCommandService(IConfigurationRepository configurations, string dataPath, TimeProvider? timeProvider = null)
    {
        _configurations = configurations;
        _dataPath = dataPath;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The file is read only here. Later edits to it by other processes are not seen, and the
        // next Persist overwrites them.
        _commands = Load();
    }

    public AgentRemoteCommand Create(AgentRemoteCommandCreateRequest request)
    {
        // Validation runs before the lock, so bad input is rejected without touching shared state.
        var agentId = Required(request.AgentId, "Agent ID", 128);
        if (!_configurations.GetKnownAgents().Contains(agentId, StringComparer.OrdinalIgnoreCase))
            throw new KeyNotFoundException($"Agent '{agentId}' non configurato.");

        // Lowercased so that "Sync-Configuration" matches the lowercase capability ids.
        var commandType = Required(request.CommandType, "Tipo comando", 80).ToLowerInvariant();
        if (!Capabilities.Any(item => item.CommandType == commandType))
            throw new ArgumentException($"Comando remoto '{commandType}' non supportato.", nameof(request));

        var reason = Required(request.Reason, "Motivazione", 500);
        if (reason.Length < 5)
            throw new ArgumentException("La motivazione deve contenere almeno 5 caratteri.", nameof(request));

        var requestedBy = Required(request.RequestedBy, "Richiedente", 100);
        // Null parameters become an empty map. Only detect-devices accepts a non-empty one.
        var parameters = SanitizeDictionary(request.Parameters, 20, 64, 1000, "parametri");
        ValidateCommandParameters(commandType, parameters);
        var now = _timeProvider.GetUtcNow();
        // A NotBeforeUtc in the past is accepted, and the command can then be claimed at once.
        var notBeforeUtc = request.NotBeforeUtc ?? now;
        // Out-of-range values are clamped instead of rejected, so 0 gives 1 minute and 5000 gives
        // 1440. Expiry counts from now, not from notBeforeUtc.
        var expirationMinutes = Math.Clamp(request.ExpirationMinutes, 1, 1440);
        var expiresAtUtc = now.AddMinutes(expirationMinutes);
        // Example: NotBeforeUtc 90 minutes ahead with ExpirationMinutes 60 gives an expiry 60
        // minutes ahead, which is before the start, so the request is refused.
        if (notBeforeUtc >= expiresAtUtc)
            throw new ArgumentException("La pianificazione deve precedere la scadenza del comando.", nameof(request));

        lock (_lock)
        {
            // Reconcile runs first so that a command which just expired is final and no longer
            // blocks the duplicate check.
            Reconcile(now);
            // At most one non-final command of each type may exist per agent. A second request
            // conflicts until the first one ends.
            var duplicate = _commands.Values.FirstOrDefault(item =>
                string.Equals(item.AgentId, agentId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.CommandType, commandType, StringComparison.OrdinalIgnoreCase)
                && !FinalStatuses.Contains(item.Status));
            if (duplicate is not null)
                throw new AgentRemoteCommandConflictException($"Esiste già un comando '{commandType}' attivo per {agentId}: {duplicate.CommandId}.");

            // The id joins the creation time to the second with a hyphen-free GUID, so ids created
            // in the same second still differ.
            var commandId = $"cmd-{now:yyyyMMddHHmmss}-{Guid.NewGuid():N}";
            var command = new AgentRemoteCommand(
                commandId,
                agentId,
                commandType,
                "queued",
                now,
                notBeforeUtc,
                expiresAtUtc,
                now,
                requestedBy,
                reason,
                parameters,
                0,
                Math.Clamp(request.MaxAttempts, 1, 5),
                null,
                null,
                null,
                null,
                null,
                [new AgentRemoteCommandEvent(now, "queued", "Comando accodato: " + reason, requestedBy)],
                null);
            // Adds to a copy, so if Prune throws because the store is full, _commands and the file
            // stay as they were.
            var updated = new Dictionary<string, AgentRemoteCommand>(_commands, StringComparer.OrdinalIgnoreCase)
            {
                [commandId] = command
            };
            _commands = Prune(updated);
            Persist();
            return command;
        }
    }

    public AgentRemoteCommand? Claim(string agentId, AgentRemoteCommandClaimRequest request)
    {
        agentId = Required(agentId, "Agent ID", 128);
        var version = Required(request.AgentVersion, "Versione Agent", 120);
        // Command types the agent says it supports. A queued command whose type is missing here is
        // never given to this agent.
        var capabilities = new HashSet<string>((request.Capabilities ?? []).Where(item => !string.IsNullOrWhiteSpace(item)), StringComparer.OrdinalIgnoreCase);
        lock (_lock)
        {
            var now = _timeProvider.GetUtcNow();
            Reconcile(now);
            // Picks the oldest eligible command by CreatedAtUtc: queued, for this agent, past
            // NotBeforeUtc, not yet expired, and of a supported type. Only one command is handed
            // out per call.
            var command = _commands.Values
                .Where(item => item.Status == "queued"
                               && string.Equals(item.AgentId, agentId, StringComparison.OrdinalIgnoreCase)
                               && item.NotBeforeUtc <= now
                               && item.ExpiresAtUtc > now
                               && capabilities.Contains(item.CommandType))
                .OrderBy(item => item.CreatedAtUtc)
                .FirstOrDefault();
            // Null means nothing is ready yet. This is a normal answer, not an error.
            if (command is null) return null;

            // Attempts is raised on every claim. When the lease runs out, Reconcile compares it
            // with MaxAttempts to decide between a retry and a failure.
            var claimed = command with
            {
                Status = "running",
                Attempts = command.Attempts + 1,
                ClaimedAtUtc = now,
                LeaseExpiresAtUtc = now.Add(LeaseDuration),
                UpdatedAtUtc = now,
                Events = AppendEvent(command, new AgentRemoteCommandEvent(
                    now,
                    "claimed",
                    $"Comando acquisito dall'Agent {version} (tentativo {command.Attempts + 1}/{command.MaxAttempts}).",
                    agentId))
            };
            _commands[command.CommandId] = claimed;
            Persist();
            return claimed;
        }
    }

    public AgentRemoteCommand Complete(string agentId, string commandId, AgentRemoteCommandCompleteRequest request)
    {
        agentId = Required(agentId, "Agent ID", 128);
        commandId = Required(commandId, "Command ID", 160);
        var version = Required(request.AgentVersion, "Versione Agent", 120);
        var result = SanitizeDictionary(request.Result, 50, 80, 2000, "risultato");
        // The discovery report is checked against its size limits here. Whether it belongs to a
        // detection command can only be checked inside the lock, once the stored command has been
        // found.
        var discoveryResult = ValidateDiscoveryResult(commandId, request.DiscoveryResult);
        // The error text is trimmed and cut to 2000 characters, and a blank error becomes null.
        var error = string.IsNullOrWhiteSpace(request.Error)
            ? null
            : request.Error.Trim().Substring(0, Math.Min(request.Error.Trim().Length, 2000));
        if (!request.Succeeded && string.IsNullOrWhiteSpace(error))
            throw new ArgumentException("Un comando fallito deve includere il motivo dell'errore.", nameof(request));

        lock (_lock)
        {
            var now = _timeProvider.GetUtcNow();
            Reconcile(now);
            // A command reported by a different agent is treated as not found, so an agent cannot
            // complete another agent's command.
            if (!_commands.TryGetValue(commandId, out var command) || !string.Equals(command.AgentId, agentId, StringComparison.OrdinalIgnoreCase))
                throw new KeyNotFoundException($"Comando '{commandId}' non trovato per l'Agent '{agentId}'.");
            var detectionCommand = string.Equals(command.CommandType, "detect-devices", StringComparison.OrdinalIgnoreCase);
            if (discoveryResult is not null && !detectionCommand)
                throw new ArgumentException("Un rapporto dispositivi può completare soltanto un comando di rilevazione.");
            if (request.Succeeded && detectionCommand && discoveryResult is null)
                throw new ArgumentException("Il comando di rilevazione completato deve includere il rapporto dispositivi.");
            // A repeat completion of an already finished command returns the stored record
            // unchanged. The report checks above still apply to it.
            if (command.Status is "succeeded" or "failed") return command;
            // Queued, expired and cancelled commands cannot be completed. This includes a command
            // whose lease ran out and was requeued by Reconcile before the report came in.
            if (command.Status != "running") throw new AgentRemoteCommandConflictException($"Il comando '{commandId}' è nello stato '{command.Status}' e non può essere completato.");

            var status = request.Succeeded ? "succeeded" : "failed";
            // Clearing the lease stops Reconcile from touching this command again.
            var updated = command with
            {
                Status = status,
                UpdatedAtUtc = now,
                CompletedAtUtc = now,
                LeaseExpiresAtUtc = null,
                Result = result,
                DiscoveryResult = discoveryResult,
                Error = error,
                Events = AppendEvent(command, new AgentRemoteCommandEvent(
                    now,
                    status,
                    request.Succeeded ? $"Comando completato dall'Agent {version}." : $"Comando fallito sull'Agent {version}: {error}",
                    agentId))
            };
            _commands[commandId] = updated;
            Persist();
            return updated;
        }
    }

    public AgentRemoteCommand Cancel(string commandId, string actor, string reason)
    {
        commandId = Required(commandId, "Command ID", 160);
        actor = Required(actor, "Operatore", 100);
        reason = Required(reason, "Motivazione", 500);
        lock (_lock)
        {
            var now = _timeProvider.GetUtcNow();
            Reconcile(now);
            if (!_commands.TryGetValue(commandId, out var command))
                throw new KeyNotFoundException($"Comando '{commandId}' non trovato.");
            // Only queued or running commands can be cancelled. The reason is stored as Error and
            // recorded in the event log.
            if (FinalStatuses.Contains(command.Status))
                throw new AgentRemoteCommandConflictException($"Il comando è già concluso nello stato '{command.Status}'.");
            var updated = command with
            {
                Status = "cancelled",
                UpdatedAtUtc = now,
                CompletedAtUtc = now,
                LeaseExpiresAtUtc = null,
                Error = reason,
                Events = AppendEvent(command, new AgentRemoteCommandEvent(now, "cancelled", reason, actor))
            };
            _commands[commandId] = updated;
            Persist();
            return updated;
        }
    }

    public IReadOnlyList<AgentRemoteCommand> GetCommands(
        string? agentId,
        string? status,
        int take,
        IReadOnlyCollection<string>? allowedAgentIds = null)
    {
        lock (_lock)
        {
            Reconcile(_timeProvider.GetUtcNow());
            // Filters by agent, allowed agents and status, all ignoring case. Active commands come
            // first because false sorts before true, then the most recently updated. take is
            // clamped, so 0 gives 1 and 1000 gives 500.
            return _commands.Values
                .Where(item => string.IsNullOrWhiteSpace(agentId) || string.Equals(item.AgentId, agentId, StringComparison.OrdinalIgnoreCase))
                .Where(item => allowedAgentIds is null || allowedAgentIds.Contains(item.AgentId, StringComparer.OrdinalIgnoreCase))
                .Where(item => string.IsNullOrWhiteSpace(status) || string.Equals(item.Status, status, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => FinalStatuses.Contains(item.Status))
                .ThenByDescending(item => item.UpdatedAtUtc)
                .Take(Math.Clamp(take, 1, 500))
                .ToArray();
        }
    }

    /// <summary>
    /// Runs Reconcile first, so the returned status already reflects expiry and lease loss.
    /// </summary>
    public AgentRemoteCommand GetCommand(string commandId)
    {
        lock (_lock)
        {
            Reconcile(_timeProvider.GetUtcNow());
            return _commands.TryGetValue(commandId, out var command)
                ? command
                : throw new KeyNotFoundException($"Comando '{commandId}' non trovato.");
        }
    }

    public AgentRemoteCommandSummary GetSummary(
        string? agentId = null,
        IReadOnlyCollection<string>? allowedAgentIds = null)
    {
        lock (_lock)
        {
            var now = _timeProvider.GetUtcNow();
            Reconcile(now);
            var commands = _commands.Values
                .Where(item => string.IsNullOrWhiteSpace(agentId) || string.Equals(item.AgentId, agentId, StringComparison.OrdinalIgnoreCase))
                .Where(item => allowedAgentIds is null || allowedAgentIds.Contains(item.AgentId, StringComparer.OrdinalIgnoreCase))
                .ToArray();
            // The last argument is the newest UpdatedAtUtc among the matching commands, or null
            // when none match.
            return new AgentRemoteCommandSummary(
                commands.Count(item => item.Status == "queued"),
                commands.Count(item => item.Status == "running"),
                commands.Count(item => item.Status == "succeeded"),
                commands.Count(item => item.Status == "failed"),
                commands.Count(item => item.Status == "expired"),
                commands.Count(item => item.Status == "cancelled"),
                now,
                commands.Length == 0 ? null : commands.Max(item => item.UpdatedAtUtc));
        }
    }

    /// <summary>
    /// Applies time-based transitions to commands that are not final and saves only if something
    /// changed. Every public method calls it under the lock before it reads or writes.
    /// </summary>
    private void Reconcile(DateTimeOffset now)
    {
        var changed = false;
        // Iterates over a snapshot because entries are replaced during the loop.
        foreach (var command in _commands.Values.ToArray())
        {
            if (FinalStatuses.Contains(command.Status)) continue;
            AgentRemoteCommand? updated = null;
            // Expiry is checked before lease loss, so a running command past its ExpiresAtUtc
            // becomes expired, not requeued.
            if (command.ExpiresAtUtc <= now)
            {
                updated = command with
                {
                    Status = "expired",
                    UpdatedAtUtc = now,
                    CompletedAtUtc = now,
                    LeaseExpiresAtUtc = null,
                    Error = "Il comando non è stato completato entro la scadenza.",
                    Events = AppendEvent(command, new AgentRemoteCommandEvent(now, "expired", "Scadenza del comando raggiunta.", "server"))
                };
            }
            else if (command.Status == "running" && command.LeaseExpiresAtUtc is { } lease && lease <= now)
            {
                // Example: with MaxAttempts 3, a lease lost after the second claim requeues the
                // command, while one lost after the third claim marks it failed.
                var failed = command.Attempts >= command.MaxAttempts;
                updated = command with
                {
                    Status = failed ? "failed" : "queued",
                    UpdatedAtUtc = now,
                    CompletedAtUtc = failed ? now : null,
                    ClaimedAtUtc = failed ? command.ClaimedAtUtc : null,
                    LeaseExpiresAtUtc = null,
                    Error = failed ? "Numero massimo di tentativi raggiunto dopo la perdita del lease." : null,
                    Events = AppendEvent(command, new AgentRemoteCommandEvent(
                        now,
                        failed ? "failed" : "retry",
                        failed ? "Lease scaduto e tentativi esauriti." : "Lease scaduto: comando nuovamente disponibile.",
                        "server"))
                };
            }
            if (updated is null) continue;
            _commands[command.CommandId] = updated;
            changed = true;
        }
        if (changed) Persist();
    }

    /// <summary>
    /// Builds the dictionary from the JSON array on disk. A missing file gives an empty store.
    /// </summary>
    private Dictionary<string, AgentRemoteCommand> Load()
    {
        if (!File.Exists(_dataPath)) return new Dictionary<string, AgentRemoteCommand>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var stream = File.OpenRead(_dataPath);
            var items = JsonSerializer.Deserialize<List<AgentRemoteCommand>>(stream, JsonOptions) ?? [];
            // Entries without an id are dropped. When ids repeat, ignoring case, the later entry
            // in the file wins.
            return items.Where(item => !string.IsNullOrWhiteSpace(item.CommandId))
                .GroupBy(item => item.CommandId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            // An unreadable file is copied aside under a timestamped name and the service starts
            // empty. The next Persist then overwrites the original.
            var backupPath = $"{_dataPath}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
            File.Copy(_dataPath, backupPath, overwrite: false);
            return new Dictionary<string, AgentRemoteCommand>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Rewrites the entire store. It writes a unique temporary file in the same directory, flushes
    /// it to disk, then moves it over the data file, so a crash mid-write never leaves a
    /// half-written data file.
    /// </summary>
    private void Persist()
    {
        var directory = Path.GetDirectoryName(_dataPath) ?? AppContext.BaseDirectory;
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(_dataPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // Commands are saved in creation order, which keeps the file order stable between
                // writes.
                JsonSerializer.Serialize(stream, _commands.Values.OrderBy(item => item.CreatedAtUtc).ToArray(), JsonOptions);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, _dataPath, overwrite: true);
        }
        finally
        {
            // Removes the temporary file only if the move did not happen, for example after a
            // serialization or move failure.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static Dictionary<string, AgentRemoteCommand> Prune(Dictionary<string, AgentRemoteCommand> source)
    {
        // Example: at 5001 entries one command must go, and the final-status command with the
        // oldest UpdatedAtUtc is removed. Active commands are never removed.
        if (source.Count <= MaximumStoredCommands) return source;
        var toRemove = source.Count - MaximumStoredCommands;
        foreach (var command in source.Values
                     .Where(command => FinalStatuses.Contains(command.Status))
                     .OrderBy(command => command.UpdatedAtUtc)
                     .Take(toRemove)
                     .ToArray())
        {
            source.Remove(command.CommandId);
        }
        // If too few final commands exist to free space, the new command is refused and the
        // caller's copy is discarded.
        if (source.Count > MaximumStoredCommands)
            throw new InvalidOperationException("Archivio comandi remoto saturo: attendere o annullare i comandi attivi.");
        return source;
    }

    /// <summary>
    /// Keeps only the newest 100 events, so long retry histories lose their oldest entries. A null
    /// event list is treated as empty.
    /// </summary>
    private static IReadOnlyList<AgentRemoteCommandEvent> AppendEvent(AgentRemoteCommand command, AgentRemoteCommandEvent commandEvent)
        => (command.Events ?? []).Append(commandEvent).TakeLast(100).ToArray();

    private static void ValidateCommandParameters(string commandType, IReadOnlyDictionary<string, string> parameters)
    {
        // Every type except detect-devices must arrive with no parameters at all.
        if (!string.Equals(commandType, "detect-devices", StringComparison.OrdinalIgnoreCase))
        {
            if (parameters.Count > 0) throw new ArgumentException($"Il comando '{commandType}' non accetta parametri.");
            return;
        }

        var allowed = new HashSet<string>(
            ["portNames", "baudRate", "startAddress", "endAddress", "responseTimeoutMs"],
            StringComparer.OrdinalIgnoreCase);
        var unknown = parameters.Keys.Where(key => !allowed.Contains(key)).ToArray();
        if (unknown.Length > 0)
            throw new ArgumentException("Parametri di rilevazione non riconosciuti: " + string.Join(", ", unknown) + ".");

        // Missing or blank values fall back to the defaults: addresses 1 to 63, the protocol's
        // default baud rate, and 350 ms per address.
        var start = ReadInteger(parameters, "startAddress", 1);
        var end = ReadInteger(parameters, "endAddress", 63);
        var baudRate = ReadInteger(parameters, "baudRate", AuroraProtocol.DefaultBaudRate);
        var timeout = ReadInteger(parameters, "responseTimeoutMs", 350);
        // Example: startAddress 10 with endAddress 5 is rejected even though both are within 1–63.
        if (start is < 1 or > 63 || end is < 1 or > 63 || start > end)
            throw new ArgumentException("L'intervallo Aurora deve essere compreso tra 1 e 63.");
        if (baudRate is < 1200 or > 115200)
            throw new ArgumentException("Baud rate non valido per la rilevazione seriale.");
        if (timeout is < 100 or > 3000)
            throw new ArgumentException("Il timeout per indirizzo deve essere compreso tra 100 e 3000 ms.");
        // Port names are a comma-separated list, with blanks and spaces removed, so "A, ,B" counts
        // as two ports. No list means an empty array, which passes.
        var ports = (parameters.GetValueOrDefault("portNames") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (ports.Length > 8 || ports.Any(port => port.Length > 64))
            throw new ArgumentException("È possibile analizzare al massimo 8 porte seriali valide.");
    }

    /// <summary>
    /// Checks the size and bounds of an agent's device report, including the time order, and
    /// returns it unchanged when it is valid. A null report passes through as null.
    /// </summary>
    private static SerialDiscoveryResponse? ValidateDiscoveryResult(string commandId, SerialDiscoveryResponse? report)
    {
        if (report is null) return null;
        var invalid = report.CompletedAtUtc < report.StartedAtUtc
                      || report.ScannedPorts.Count > 8
                      || report.ScannedAddressCount is < 0 or > 504;
        invalid |= report.Devices.Count > 256 || report.Issues.Count > 64;
        if (invalid) throw new ArgumentException($"Il rapporto di rilevazione del comando '{commandId}' supera i limiti ammessi.");
        if (report.Devices.Any(device =>
                string.IsNullOrWhiteSpace(device.PortName)
                || device.PortName.Length > 64
                || device.Address is < 1 or > 63
                || string.IsNullOrWhiteSpace(device.DriverId)
                || device.DriverId.Length > 128))
        {
            throw new ArgumentException("Il rapporto di rilevazione contiene un dispositivo non valido.");
        }

        return report;
    }

    /// <summary>
    /// A blank value counts as missing and gives the fallback. Text that is present but not an
    /// integer throws instead of falling back.
    /// </summary>
    private static int ReadInteger(IReadOnlyDictionary<string, string> parameters, string key, int fallback)
    {
        if (!parameters.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw)) return fallback;
        if (!int.TryParse(raw, out var value)) throw new ArgumentException($"Il parametro '{key}' deve essere numerico.");
        return value;
    }

    /// <summary>
    /// Copies a caller's string map into one with trimmed keys, ignoring case. Keys that differ
    /// only in case or surrounding spaces merge, and the last one wins. A null map becomes empty.
    /// </summary>
    private static IReadOnlyDictionary<string, string> SanitizeDictionary(
        IReadOnlyDictionary<string, string>? source,
        int maximumItems,
        int maximumKeyLength,
        int maximumValueLength,
        string label)
    {
        if (source is null) return new Dictionary<string, string>();
        if (source.Count > maximumItems) throw new ArgumentException($"Troppi {label}: massimo {maximumItems}.");
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in source)
        {
            var key = Required(item.Key, "Chiave " + label, maximumKeyLength);
            // Values may be empty, and null values become empty strings.
            var value = item.Value?.Trim() ?? "";
            if (value.Length > maximumValueLength)
                throw new ArgumentException($"Il valore '{key}' supera {maximumValueLength} caratteri.");
            result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// Trims the value and enforces a length of 1 to maximumLength. Null, empty and all-whitespace
    /// input all throw the same message, and callers receive the trimmed string.
    /// </summary>
    private static string Required(string? value, string label, int maximumLength)
    {
        var normalized = value?.Trim() ?? "";
        if (normalized.Length == 0 || normalized.Length > maximumLength)
            throw new ArgumentException($"{label} obbligatorio e lungo al massimo {maximumLength} caratteri.");
        return normalized;
    }
}
