using System.Text.Json;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.Agent.Worker.Services;

/// <summary>
/// Remembers optional registers and commands that keep failing, per device, in
/// "device-capabilities.json". After <see cref="FailuresBeforeSuspension"/> failures in a row an
/// optional code is suspended: it is left out of the reads and probed once every
/// <see cref="ProbeInterval"/> until it answers again. Required registers are always read.
/// </summary>
public sealed class DeviceCapabilityStateStore
{
    public const int FailuresBeforeSuspension = 3;
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromHours(1);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    private readonly Dictionary<string, OptionalCodeState> _states;

    public DeviceCapabilityStateStore(PersistentStorageLayout storage, ILogger<DeviceCapabilityStateStore> logger)
    {
        _path = Path.Combine(storage.DataDirectory, "device-capabilities.json");
        try
        {
            _states = File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, OptionalCodeState>>(File.ReadAllText(_path), JsonOptions) ?? []
                : [];
        }
        catch (JsonException exception)
        {
            logger.LogWarning(exception, "Stato capacità dispositivi illeggibile, spostato in {Path}.",
                DurableFileStore.QuarantineCorruptFile(_path));
            _states = [];
        }
    }

    /// <summary>
    /// The device to read without its suspended optional codes; those whose probe time has come
    /// stay in and are listed in ProbeCodes.
    /// </summary>
    public DeviceCapabilityReadPlan CreateReadPlan(DeviceConfiguration device, DateTimeOffset now)
    {
        var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var probes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in OptionalCodes(device))
        {
            if (_states.TryGetValue(Key(device.DeviceId, code), out var state) && state.SuspendedUntilUtc is { } until)
            {
                (until > now ? skipped : probes).Add(code);
            }
        }

        var planned = device with
        {
            Registers = device.Registers.Where(register => !skipped.Contains(register.Code)).ToArray(),
            Commands = device.Commands.Where(command => !skipped.Contains(command.Code)).ToArray()
        };
        return new DeviceCapabilityReadPlan(planned, probes, skipped.Count);
    }

    /// <summary>
    /// Records the outcome of the optional codes. A failure that suspends a code, or a failed
    /// probe, is quiet: the suspension is reported once as a state issue instead.
    /// </summary>
    public DeviceCapabilityAssessment Assess(DeviceCapabilityReadPlan plan, IReadOnlyList<ModbusRegisterReadResult> results, DateTimeOffset now)
    {
        // A device that answered nothing says nothing about its optional codes.
        if (!results.Any(result => result.Success))
        {
            return new DeviceCapabilityAssessment(new HashSet<string>(), []);
        }

        var deviceId = plan.Device.DeviceId;
        var quiet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var issues = new List<TelemetryQualityIssue>();
        var optional = OptionalCodes(plan.Device).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var outcome in results.Where(result => optional.Contains(result.Code))
                     .GroupBy(result => result.Code, StringComparer.OrdinalIgnoreCase))
        {
            var key = Key(deviceId, outcome.Key);
            if (outcome.Any(result => result.Success))
            {
                changed |= _states.Remove(key);
                continue;
            }

            var state = _states.GetValueOrDefault(key) ?? new OptionalCodeState(deviceId, outcome.Key, 0, null, "");
            state = state with { ConsecutiveFailures = state.ConsecutiveFailures + 1, LastError = outcome.First().Error ?? "" };
            if (plan.ProbeCodes.Contains(outcome.Key) || state.ConsecutiveFailures >= FailuresBeforeSuspension)
            {
                quiet.Add(outcome.Key);
                if (!plan.ProbeCodes.Contains(outcome.Key))
                {
                    issues.Add(new TelemetryQualityIssue("info", "optional_register_suspended",
                        $"Lettura opzionale '{outcome.Key}' sospesa dopo {state.ConsecutiveFailures} errori consecutivi; nuovo tentativo alle {now + ProbeInterval:O}.",
                        deviceId, outcome.Key));
                }

                state = state with { SuspendedUntilUtc = now + ProbeInterval };
            }

            _states[key] = state;
            changed = true;
        }

        if (changed)
        {
            DurableFileStore.WriteJsonAtomically(_path, _states, JsonOptions);
        }
        return new DeviceCapabilityAssessment(quiet, issues);
    }

    public DeviceCapabilityStateStatus GetStatus(DateTimeOffset now)
    {
        var suspended = _states.Values.Where(state => state.SuspendedUntilUtc is not null).ToArray();
        var folder = Path.GetDirectoryName(_path)!;
        return new DeviceCapabilityStateStatus(
            _states.Count,
            suspended.Length,
            suspended.Length == 0 ? null : suspended.Min(state => state.SuspendedUntilUtc),
            suspended.Select(state => $"{state.DeviceId}/{state.Code}").ToArray(),
            Directory.Exists(folder) ? Directory.GetFiles(folder, "device-capabilities.json.corrupt-*").Length : 0);
    }

    private static IEnumerable<string> OptionalCodes(DeviceConfiguration device) =>
        device.Registers.Where(register => !register.Required).Select(register => register.Code)
            .Concat(device.Commands.Select(command => command.Code));

    private static string Key(string deviceId, string code) => $"{deviceId}/{code}".ToUpperInvariant();

    private sealed record OptionalCodeState(
        string DeviceId,
        string Code,
        int ConsecutiveFailures,
        DateTimeOffset? SuspendedUntilUtc,
        string LastError);
}
