/*
 * Keeps a history of device read tests for each agent and device pair, stored as a JSON list, and
 * works out each device's current commissioning state from it. Record and RecordFailure build a
 * record and pass it to Append, which adds it under a lock, trims that pair's history to the
 * newest fifty and rewrites the whole file. Evaluate takes the newest record for the pair and
 * compares its stored fingerprint with a SHA-256 hash of the current configuration, so any
 * configuration change makes the result stale. A passed result older than the validity window
 * counts as expired. GetSummary runs Evaluate for each device and puts the most urgent states
 * first. The record list is loaded once in the constructor and is shared state guarded by _lock.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.ConfigApi.Services;

public sealed class DeviceVerificationService
{
    /// <summary>
    /// Caps both the records Append keeps for each agent and device pair and the count GetHistory
    /// will return.
    /// </summary>
    private const int MaxHistoryPerDevice = 50;
    /// <summary>
    /// ComputeFingerprint also serializes with these options, so changing them changes every
    /// computed fingerprint and marks every stored record stale.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _dataPath;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _validity;
    /// <summary>
    /// Guards _records on every read and write after construction. Load runs in the constructor,
    /// before the instance is shared, so it does not take the lock.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<DeviceVerificationRecord> _records;

    public DeviceVerificationService()
        : this(Path.Combine(AppContext.BaseDirectory, "data", "device-verifications.json"))
    {
    }

    public DeviceVerificationService(string dataPath)
        : this(dataPath, new DeviceVerificationOptions())
    {
    }

    public DeviceVerificationService(
        string dataPath,
        DeviceVerificationOptions options,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Accepts 1 to 720 hours and throws before any field is set.
        if (options.ValidityHours is < 1 or > 720)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "ValidityHours deve essere compreso tra 1 e 720.");
        }

        _dataPath = dataPath;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _validity = TimeSpan.FromHours(options.ValidityHours);
        // The file is read only here. Persist writes it back but nothing rereads it, so edits made
        // to the file while the instance is alive are neither seen nor kept.
        _records = Load();
    }

    public DeviceVerificationRecord Record(
        string agentId,
        DeviceConfiguration device,
        DeviceTestResponse response)
    {
        // Status and counts cover only required measurements. The raw response totals are kept in
        // the last two record fields as diagnostic counts.
        var evaluation = EvaluateTest(device, response);
        var resultStatus = evaluation.Status;
        // For example, a passed evaluation with 2 optional failures takes the first arm, and one
        // with 0 takes the second.
        var message = resultStatus switch
        {
            "passed" when evaluation.OptionalFailureCount > 0 =>
                $"Collaudo essenziale superato; {evaluation.OptionalFailureCount} dati opzionali non disponibili.",
            "passed" => $"Collaudo essenziale superato: {evaluation.SuccessCount} valori necessari disponibili.",
            "partial" => $"Collaudo incompleto: {evaluation.SuccessCount} valori necessari disponibili, {evaluation.FailureCount} non disponibili.",
            _ => "Il dispositivo non ha restituito valori utilizzabili."
        };

        // The fingerprint is taken when the test is recorded, so Evaluate can later tell whether
        // the configuration changed after this test.
        return Append(new DeviceVerificationRecord(
            Guid.NewGuid().ToString("N"),
            agentId,
            device.DeviceId,
            ComputeFingerprint(device),
            resultStatus,
            response.StartedAtUtc,
            response.CompletedAtUtc,
            response.DurationMs,
            evaluation.SuccessCount,
            evaluation.FailureCount,
            message,
            evaluation.OptionalFailureCount,
            response.SuccessCount,
            response.FailureCount));
    }

    public DeviceVerificationRecord RecordFailure(
        string agentId,
        DeviceConfiguration device,
        DateTimeOffset startedAtUtc,
        DateTimeOffset completedAtUtc,
        long durationMs,
        string message)
    {
        // Records a test that produced no readings. The failure count is registers plus commands
        // with a floor of 1, so 3 registers and 0 commands give 3, and an empty device gives 1.
        return Append(new DeviceVerificationRecord(
            Guid.NewGuid().ToString("N"),
            agentId,
            device.DeviceId,
            ComputeFingerprint(device),
            "failed",
            startedAtUtc,
            completedAtUtc,
            durationMs,
            0,
            Math.Max(1, device.Registers.Count + device.Commands.Count),
            message,
            0,
            0,
            Math.Max(1, device.Registers.Count + device.Commands.Count)));
    }

    public DeviceVerificationStatus Evaluate(string agentId, DeviceConfiguration device)
    {
        var fingerprint = ComputeFingerprint(device);
        DeviceVerificationRecord? latest;
        lock (_lock)
        {
            // Picks the newest record by completion time, matching agent and device ids without
            // regard to case.
            latest = _records
                .Where(item => string.Equals(item.AgentId, agentId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.DeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.CompletedAtUtc)
                .FirstOrDefault();
        }

        if (latest is null)
        {
            return new DeviceVerificationStatus(
                agentId,
                device.DeviceId,
                "not-tested",
                "not-tested",
                false,
                null,
                null,
                0,
                0,
                "Test di lettura non ancora eseguito.",
                null,
                fingerprint);
        }

        // Both values are lowercase hex SHA-256 digests from ComputeFingerprint, so they are
        // compared as bytes.
        var isCurrent = CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(latest.DeviceFingerprint),
            Convert.FromHexString(fingerprint));
        // Only a current passed result can expire, and partial or failed results keep their status
        // however old they are. With 24 hours of validity, a pass completed 25 hours ago is
        // expired.
        var isExpired = isCurrent
            && latest.ResultStatus == "passed"
            && latest.CompletedAtUtc < _timeProvider.GetUtcNow() - _validity;
        // A changed configuration reports stale even when the old result would also have expired.
        var state = !isCurrent ? "stale" : isExpired ? "expired" : latest.ResultStatus;
        // The boolean is true whenever the fingerprint matches and the result has not expired,
        // whatever the stored status is.
        return new DeviceVerificationStatus(
            agentId,
            device.DeviceId,
            state,
            latest.ResultStatus,
            isCurrent && !isExpired,
            latest.CompletedAtUtc,
            latest.DurationMs,
            latest.SuccessCount,
            latest.FailureCount,
            !isCurrent
                ? "Driver, collegamento o mappa dati sono cambiati dopo l'ultimo test."
                : isExpired
                    ? $"Collaudo scaduto: è trascorso più di {_validity.TotalHours:0} ore dall'ultima verifica."
                    : latest.Message,
            latest.DeviceFingerprint,
            fingerprint,
            latest.OptionalFailureCount,
            latest.DiagnosticSuccessCount,
            latest.DiagnosticFailureCount);
    }

    public DeviceVerificationSummary GetSummary(
        string agentId,
        IReadOnlyList<DeviceConfiguration> devices)
    {
        // Sorts by VerificationPriority and then by device id ignoring case. Stale and expired
        // share a rank, so ties between them are ordered by id.
        var items = devices
            .Select(device => Evaluate(agentId, device))
            .OrderBy(item => VerificationPriority(item.Status))
            .ThenBy(item => item.DeviceId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Each status is counted separately. A status not listed here counts only in the total.
        return new DeviceVerificationSummary(
            agentId,
            items.Length,
            items.Count(item => item.Status == "passed"),
            items.Count(item => item.Status == "partial"),
            items.Count(item => item.Status == "failed"),
            items.Count(item => item.Status == "stale"),
            items.Count(item => item.Status == "not-tested"),
            _timeProvider.GetUtcNow(),
            items,
            items.Count(item => item.Status == "expired"));
    }

    /// <summary>
    /// The take value is clamped to 1..50, so 0 returns one record and 100 returns at most fifty.
    /// </summary>
    public IReadOnlyList<DeviceVerificationRecord> GetHistory(
        string agentId,
        string deviceId,
        int take = 20)
    {
        lock (_lock)
        {
            return _records
                .Where(item => string.Equals(item.AgentId, agentId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.CompletedAtUtc)
                .Take(Math.Clamp(take, 1, MaxHistoryPerDevice))
                .ToArray();
        }
    }

    /// <summary>
    /// Registers, commands and parameters are sorted case-insensitively by code or key, and
    /// standard mappings by standard code, before hashing. Reordering these lists therefore leaves
    /// the hash unchanged, while editing any listed field changes it. Null standard mappings are
    /// dropped, and a null mapping list hashes the same as an empty one.
    /// </summary>
    public static string ComputeFingerprint(DeviceConfiguration device)
    {
        var payload = new
        {
            device.DeviceId,
            device.DeviceType,
            device.DriverId,
            device.DriverDefinitionVersion,
            device.ProtocolProfileCode,
            device.DeviceModel,
            device.FirmwareVersion,
            device.Connection,
            Registers = device.Registers
                .OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
                .Select(item => new { item.Code, item.Address, item.Length, item.DataType, item.Scale, item.Unit, item.Enabled, item.StandardCode, item.ScaleFactorCode }),
            Commands = device.Commands
                .OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
                .Select(item => new { item.Code, item.Command, item.Parameters, item.Unit, item.Enabled, item.StandardCode }),
            Parameters = device.Parameters.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase),
            StandardMeasurements = (device.StandardMeasurements ?? Array.Empty<StandardMeasurementMapping>())
                .Where(item => item is not null)
                .OrderBy(item => item.StandardCode, StringComparer.OrdinalIgnoreCase)
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        // The result is always 64 lowercase hex characters, the form Evaluate decodes back to
        // bytes.
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Sets RequiredForCommissioning on each read result from the same required-code set that
    /// EvaluateTest uses.
    /// </summary>
    public static IReadOnlyList<ModbusRegisterReadResult> ClassifyResults(
        DeviceConfiguration device,
        IReadOnlyList<ModbusRegisterReadResult> results)
    {
        var criticalCodes = CriticalMeasurementCodes(device);
        return results.Select(item => item with { RequiredForCommissioning = criticalCodes.Contains(item.Code) }).ToArray();
    }

    private sealed record TestEvaluation(
        string Status,
        int SuccessCount,
        int FailureCount,
        int OptionalFailureCount);

    private static TestEvaluation EvaluateTest(
        DeviceConfiguration device,
        DeviceTestResponse response)
    {
        // Without per-register results, the response totals decide the status. For example, 5
        // successes and 0 failures give passed, 5 and 2 give partial, and 0 successes give failed.
        if (response.Registers.Count == 0)
        {
            var fallbackStatus = response.SuccessCount > 0 && response.FailureCount == 0
                ? "passed"
                : response.SuccessCount > 0 ? "partial" : "failed";
            return new TestEvaluation(fallbackStatus, response.SuccessCount, response.FailureCount, 0);
        }

        var criticalCodes = CriticalMeasurementCodes(device);
        // A code counts as read if any of its entries succeeded, so a repeated code with one
        // success counts once as a success.
        var results = response.Registers
            .GroupBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Any(item => item.Success), StringComparer.OrdinalIgnoreCase);
        var criticalSuccesses = criticalCodes.Count(code => results.TryGetValue(code, out var success) && success);
        var criticalFailures = criticalCodes.Count - criticalSuccesses;
        // Counts individual failed entries outside the required set, so a repeated optional code
        // that failed twice counts twice.
        var diagnosticFailures = response.Registers.Count(item => !item.Success && !criticalCodes.Contains(item.Code));
        // No successful reading at all means failed, even when nothing is required, and the
        // failure count is raised to at least 1.
        if (response.SuccessCount == 0)
        {
            return new TestEvaluation("failed", 0, Math.Max(1, criticalFailures), diagnosticFailures);
        }

        if (criticalFailures > 0)
        {
            return new TestEvaluation("partial", criticalSuccesses, criticalFailures, diagnosticFailures);
        }

        // With no required codes, the raw success count stands in for the required count.
        return new TestEvaluation(
            "passed",
            criticalCodes.Count > 0 ? criticalSuccesses : response.SuccessCount,
            0,
            diagnosticFailures);
    }

    /// <summary>
    /// Builds the required set from four sources: enabled required registers, and enabled mappings
    /// whose standard the registry marks as required for the device. It also takes the current,
    /// voltage and power codes of enabled strings measured by this device, then the scale factor
    /// codes of those registers. Register codes must be unique ignoring case, or the dictionary
    /// built below throws.
    /// </summary>
    private static HashSet<string> CriticalMeasurementCodes(DeviceConfiguration device)
    {
        var codes = device.Registers
            .Where(item => item.Enabled && item.Required)
            .Select(item => item.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var requiredStandards = StandardMeasurementRegistry
            .RequiredForDevice(device)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var mapping in device.StandardMeasurements ?? Array.Empty<StandardMeasurementMapping>())
        {
            if (mapping.Enabled
                && requiredStandards.Contains(mapping.StandardCode)
                && !string.IsNullOrWhiteSpace(mapping.MeasurementCode))
            {
                codes.Add(mapping.MeasurementCode);
            }
        }

        // A string with no measuring device id counts as measured by this device, and a string
        // assigned to another device is skipped.
        foreach (var stringConfiguration in (device.Strings ?? Array.Empty<PvStringConfiguration>()).Where(item => item.Enabled))
        {
            if (!string.IsNullOrWhiteSpace(stringConfiguration.MeasurementDeviceId)
                && !string.Equals(stringConfiguration.MeasurementDeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(stringConfiguration.CurrentMeasurementCode))
            {
                codes.Add(stringConfiguration.CurrentMeasurementCode);
            }

            if (!string.IsNullOrWhiteSpace(stringConfiguration.VoltageMeasurementCode))
            {
                codes.Add(stringConfiguration.VoltageMeasurementCode);
            }

            if (!string.IsNullOrWhiteSpace(stringConfiguration.PowerMeasurementCode))
            {
                codes.Add(stringConfiguration.PowerMeasurementCode);
            }
        }

        // A measured scale factor is part of the acquired value. If the value is
        // required, its factor can never be treated as an optional diagnostic.
        var registersByCode = device.Registers.ToDictionary(item => item.Code, StringComparer.OrdinalIgnoreCase);
        // Loops over a snapshot because codes grows inside the loop. Scale factors added here are
        // not expanded again, so only one level is followed.
        foreach (var code in codes.ToArray())
        {
            if (registersByCode.TryGetValue(code, out var register)
                && !string.IsNullOrWhiteSpace(register.ScaleFactorCode))
            {
                codes.Add(register.ScaleFactorCode);
            }
        }

        return codes;
    }

    private DeviceVerificationRecord Append(DeviceVerificationRecord record)
    {
        lock (_lock)
        {
            _records.Add(record);
            // Keeps the newest fifty records for this pair by completion time. A new record with
            // an older completion time than fifty others is removed again at once.
            var obsolete = _records
                .Where(item => string.Equals(item.AgentId, record.AgentId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.DeviceId, record.DeviceId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.CompletedAtUtc)
                .Skip(MaxHistoryPerDevice)
                .ToArray();
            foreach (var item in obsolete)
            {
                _records.Remove(item);
            }

            // Writing inside the lock orders concurrent saves, and each write contains the full
            // current list.
            Persist();
            return record;
        }
    }

    /// <summary>
    /// A missing file gives an empty history. Invalid JSON, or JSON null, moves the file aside
    /// through the quarantine call and also starts empty. Other exceptions, such as I/O errors,
    /// escape the constructor.
    /// </summary>
    private List<DeviceVerificationRecord> Load()
    {
        if (!File.Exists(_dataPath))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<DeviceVerificationRecord>>(
                File.ReadAllText(_dataPath),
                JsonOptions) ?? throw new JsonException("Lo storico collaudi non contiene un elenco valido.");
        }
        catch (JsonException)
        {
            DurableFileStore.QuarantineCorruptFile(_dataPath);
            return [];
        }
    }

    private void Persist()
    {
        // Rewrites the whole list on every append, not just the new record.
        DurableFileStore.WriteJsonAtomically(_dataPath, _records, JsonOptions);
    }

    /// <summary>
    /// A lower number sorts earlier. Passed and any unrecognised status share the last rank.
    /// </summary>
    private static int VerificationPriority(string status)
    {
        return status switch
        {
            "failed" => 0,
            "stale" => 1,
            "expired" => 1,
            "not-tested" => 2,
            "partial" => 3,
            _ => 4
        };
    }
}
