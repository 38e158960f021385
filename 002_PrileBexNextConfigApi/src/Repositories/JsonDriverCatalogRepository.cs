/*
 * Keeps the device driver catalogue both in memory and in a JSON file, and seeds it from a
 * built-in list of definitions. On construction it reads the file. Stored content that passes the
 * shape and validation checks and is not older than the built-ins is used as it is. Older content
 * is backed up, merged with the built-ins and written back, and content that cannot be used is
 * quarantined and replaced by the built-ins. Each built-in definition gets standard codes,
 * catalogue metadata and a capability summary before validation, while installed definitions are
 * only re-validated. One lock guards the current list: readers copy or search it, and Install
 * replaces it whole after writing it to disk.
 */
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;
using System.Text.Json;

namespace PrileBex.Next.ConfigApi.Repositories;

/// <summary>
/// The only instance state is _dataPath, _lock and _drivers. The static helpers below build and
/// annotate definitions without reading or writing that state, which lets LoadDrivers call
/// CreateDefaultDrivers while the constructor is still running.
/// </summary>
public sealed class JsonDriverCatalogRepository : IMutableDriverCatalogRepository
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read, and
    /// WriteIndented keeps the file readable. The same instance serves deserialisation in
    /// LoadDrivers and writing in Persist, so what Persist writes reads back with the same naming
    /// rules.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Written into the catalogue metadata of every built-in definition and into the parameters of
    /// the two SmaCore2Driver entries and the energy meter entry. LoadDrivers passes it to IsOlder
    /// together with the stored version to decide whether the built-ins must be merged in, so
    /// changing it changes what happens on the next start.
    /// </summary>
    private const string BuiltInCatalogVersion = "2026.08.04.4";
    /// <summary>
    /// Path of the catalogue file. Its directory also receives the pre-upgrade backups made by
    /// BackupBeforeBuiltInUpgrade.
    /// </summary>
    private readonly string _dataPath;
    /// <summary>
    /// Guards every read of _drivers and every swap of it. In Install it also covers the write to
    /// disk, so two installs cannot interleave their writes and swaps.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Never changed in place: the constructor and Install assign a whole new array. Code inside
    /// the lock therefore always sees one complete catalogue.
    /// </summary>
    private IReadOnlyList<DeviceDriverDefinition> _drivers;

    /// <summary>
    /// Resolves data/drivers.json under the application base directory, so each deployment folder
    /// keeps its own catalogue file.
    /// </summary>
    public JsonDriverCatalogRepository() : this(Path.Combine(AppContext.BaseDirectory, "data", "drivers.json"))
    {
    }

    /// <summary>
    /// Loads eagerly, so creating the repository can create the data directory, write the file,
    /// copy a backup or quarantine the existing file. Any failure there other than a JSON parse
    /// error surfaces from the constructor.
    /// </summary>
    public JsonDriverCatalogRepository(string dataPath)
    {
        _dataPath = dataPath;
        // Assigned without the lock because no other thread can see the instance before the
        // constructor returns.
        _drivers = LoadDrivers();
    }

    /// <summary>
    /// Reported from the loaded definitions, not from BuiltInCatalogVersion, so a stored catalogue
    /// that is not older keeps reporting its own version.
    /// </summary>
    public string CatalogVersion
    {
        get
        {
            lock (_lock)
            {
                // Takes the first non-blank Catalog.CatalogVersion in list order. For entries with
                // Catalog null, then "" and then "x.y", the result is "x.y"; if no entry has one,
                // the result is "legacy". After an upgrade the built-ins come first in the list,
                // so the built-in version wins.
                return _drivers.Select(item => item.Catalog?.CatalogVersion)
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "legacy";
            }
        }
    }

    public IReadOnlyCollection<DeviceDriverDefinition> GetDrivers()
    {
        // Returns a new array on each call. Callers get a snapshot that a later Install does not
        // change, and they cannot write into the shared array; the definition records themselves
        // are shared.
        lock (_lock) return _drivers.ToArray();
    }

    public DeviceDriverDefinition GetDriver(string driverId)
    {
        lock (_lock)
        {
            // DriverId is compared ignoring case. If two entries differ only in case, the first
            // one in list order is returned.
            var driver = _drivers.FirstOrDefault(x =>
                string.Equals(x.DriverId, driverId, StringComparison.OrdinalIgnoreCase));
            // Never returns null: an unknown id throws KeyNotFoundException with an Italian
            // message, which callers must be ready to catch.
            return driver ?? throw new KeyNotFoundException($"Driver '{driverId}' non trovato.");
        }
    }

    public void Install(IReadOnlyList<DeviceDriverDefinition> drivers)
    {
        // An empty list is rejected before any validation, so neither the file nor the in-memory
        // catalogue changes.
        if (drivers.Count == 0) throw new InvalidDataException("Il catalogo non contiene driver.");
        // Validation is always recomputed, and any Validation the caller supplied is dropped.
        // Install does not call AddStandardSemantics, so standard codes, catalogue metadata and
        // capabilities stay exactly as supplied.
        var normalized = drivers.Select(AttachValidation).ToArray();
        // A single blocked definition rejects the whole install. Validation runs before the lock
        // is taken because it touches no shared state, which keeps the lock held only for the
        // write and the swap.
        if (normalized.Any(item => item.Validation?.Status == "blocked"))
            throw new InvalidDataException("Il catalogo contiene definizioni driver bloccate.");
        // The file is written before the reference is swapped, both under the lock, so overlapping
        // installs leave the same catalogue on disk and in memory. If the write throws, memory
        // keeps the previous catalogue and never holds one that is not on disk.
        lock (_lock)
        {
            Persist(normalized);
            _drivers = normalized;
        }
    }

    /// <summary>
    /// Runs once, from the constructor, and returns one of three lists: the stored file as read,
    /// the stored file merged with newer built-ins, or the built-ins alone. Only the last two write
    /// the file.
    /// </summary>
    private IReadOnlyList<DeviceDriverDefinition> LoadDrivers()
    {
        // Creates the directory before any write, backup or quarantine; nothing happens if it
        // already exists. The null-forgiving operator assumes _dataPath has a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(_dataPath)!);
        // The built-ins are built on every start, because they serve both as the merge source for
        // an upgrade and as the fallback when the file is missing or rejected.
        var builtInDrivers = CreateDefaultDrivers();
        if (File.Exists(_dataPath))
        {
            try
            {
                // The stream is disposed when the try block ends, before QuarantineCorruptFile or
                // Persist touch the same path below.
                using var input = File.OpenRead(_dataPath);
                // A JSON literal null deserialises to null rather than throwing, and the pattern
                // check on the next line catches it. Malformed JSON throws JsonException instead.
                var stored = JsonSerializer.Deserialize<List<DeviceDriverDefinition>>(input, JsonOptions);
                // Every entry must carry a Commands list, a Catalog with a non-blank
                // DefinitionVersion, and a Capabilities summary. An empty list or null also fails.
                // If any entry fails a check, the whole file is treated like a parse error and
                // quarantined, even when the other entries are usable.
                if (stored is { Count: > 0 } &&
                    stored.All(x => x.Commands is not null) &&
                    stored.All(x => x.Catalog is not null &&
                        !string.IsNullOrWhiteSpace(x.Catalog.DefinitionVersion) &&
                        x.Capabilities is not null))
                {
                    // Stored Validation values are not trusted; each entry is validated again.
                    var normalized = stored.Select(AttachValidation).ToArray();
                    // One blocked entry sends the whole file to quarantine; blocked entries are
                    // not dropped one by one.
                    if (normalized.All(item => item.Validation?.Status != "blocked"))
                    {
                        // Like CatalogVersion, this takes the first non-blank version in list
                        // order, and may be null if no entry has one.
                        var storedVersion = normalized.Select(item => item.Catalog?.CatalogVersion)
                            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                        // When IsOlder reports false, the stored list is returned as it is and
                        // nothing is written, so a start with an up-to-date file leaves it
                        // untouched.
                        if (!DriverCatalogVersionComparer.IsOlder(storedVersion, BuiltInCatalogVersion))
                            return normalized;

                        // The merge runs before the backup and the write. If the merge throws, the
                        // stored file is left as it was.
                        var upgraded = MergeBuiltInUpgrade(builtInDrivers, normalized);
                        // The backup is copied before Persist overwrites the file, so the copy
                        // holds the pre-upgrade content. If the copy fails, the exception leaves
                        // LoadDrivers before anything is written.
                        BackupBeforeBuiltInUpgrade(storedVersion);
                        Persist(upgraded);
                        return upgraded;
                    }
                }
            }
            catch (JsonException)
            {
            }
            // Reached when the file exists but holds unparseable JSON, fails the shape checks, or
            // contains a blocked entry. Other exceptions, such as I/O errors, are not caught and
            // never get here.
            DurableFileStore.QuarantineCorruptFile(_dataPath);
        }
        // Reached on a first start with no file, or after quarantine, so the data path always ends
        // up holding the built-in catalogue.
        Persist(builtInDrivers);
        return builtInDrivers;
    }

    /// <summary>
    /// A built-in definition replaces any stored one with the same DriverId, ignoring case. Drivers
    /// found only in storage are appended in their stored order. Example: built-ins {a, b} and
    /// stored {B, c} give a and b from the built-ins, then c.
    /// </summary>
    private static IReadOnlyList<DeviceDriverDefinition> MergeBuiltInUpgrade(
        IReadOnlyList<DeviceDriverDefinition> builtInDrivers,
        IReadOnlyList<DeviceDriverDefinition> storedDrivers)
    {
        // The set ignores case, so a stored "B" counts as the built-in "b" and is dropped.
        var builtInIds = builtInDrivers.Select(driver => driver.DriverId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The built-ins come first, so CatalogVersion and the stored-version lookup in LoadDrivers
        // read the built-in version on the next start. Every result entry is validated again.
        return builtInDrivers.Concat(storedDrivers.Where(driver => !builtInIds.Contains(driver.DriverId)))
            .Select(AttachValidation).ToArray();
    }

    /// <summary>
    /// Keeps a copy of the file as it was before a built-in upgrade, next to the original.
    /// </summary>
    private void BackupBeforeBuiltInUpgrade(string? storedVersion)
    {
        // Keeps letters, digits, '-' and '.' and turns any other character into '-'. For example
        // "1.2/3" becomes "1.2-3", and a null version becomes "legacy", so the value cannot add
        // path separators to the file name.
        var safeVersion = string.Concat((storedVersion ?? "legacy").Select(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.' ? character : '-'));
        var directory = Path.GetDirectoryName(_dataPath)!;
        var fileName = Path.GetFileNameWithoutExtension(_dataPath);
        // With data path drivers.json and version "1.2/3", the backup is named
        // drivers.pre-upgrade-1.2-3- followed by a UTC timestamp down to milliseconds, then .json.
        var backupPath = Path.Combine(directory,
            $"{fileName}.pre-upgrade-{safeVersion}-{DateTime.UtcNow:yyyyMMddHHmmssfff}.json");
        // overwrite is false, so an existing file with the same name throws IOException. That
        // exception leaves the constructor before Persist runs, and the stored file stays as it
        // was.
        File.Copy(_dataPath, backupPath, overwrite: false);
    }

    private void Persist(IReadOnlyList<DeviceDriverDefinition> drivers)
    {
        // Every write of the catalogue, from Install or from LoadDrivers, goes through this one
        // call with the shared serializer options.
        DurableFileStore.WriteJsonAtomically(_dataPath, drivers, JsonOptions);
    }

    /// <summary>
    /// The order is fixed: AddStandardSemantics runs before AttachValidation, so the validator sees
    /// the standard codes, the catalogue metadata and the capabilities. The array order here is the
    /// order of the built-ins in every merged catalogue.
    /// </summary>
    private static IReadOnlyList<DeviceDriverDefinition> CreateDefaultDrivers() => new[]
    {
        SmaCore2Driver("sma-core2-v1", "1.00.xx.R", 42893, 43181),
        SmaCore2Driver("sma-core2-v1-01", "1.01.xx.R", 42917, 43205),
        SmaEnergyMeterDriver(),
        SunSpecInverter("fronius-symo-v1", "Fronius", "Symo / Eco / Primo", "fronius-sunspec-v1"),
        SunSpecInverter("solaredge-sunspec-v1", "SolarEdge", "SetApp / SunSpec inverter", "solaredge-sunspec-v1"),
        SunSpecInverter("abb-pvs-sunspec-v1", "ABB / Fimer", "PVS string inverter", "abb-pvs-sunspec-v1"),
        SunSpecInverter("sma-sunspec-v1", "SMA", "SunSpec compatible inverter", "sma-sunspec-v1"),
        SunSpecInverter("sungrow-sunspec-v1", "Sungrow", "SG / CX series SunSpec profile", "sungrow-sunspec-v1"),
        SunSpecInverter("huawei-sun2000-template-v1", "Huawei", "SUN2000 / SmartLogger template", "huawei-sun2000-template-v1"),
        SunSpecInverter("goodwe-sunspec-template-v1", "GoodWe", "ET / HT / SMT template", "goodwe-sunspec-template-v1"),
        SunSpecInverter("growatt-sunspec-template-v1", "Growatt", "MID / MAX template", "growatt-sunspec-template-v1"),
        SunSpecInverter("kostal-sunspec-template-v1", "Kostal", "PIKO / Plenticore template", "kostal-sunspec-template-v1"),
        SunSpecInverter("ingeteam-sunspec-template-v1", "Ingeteam", "INGECON SUN template", "ingeteam-sunspec-template-v1"),
        SunSpecInverter("delta-sunspec-template-v1", "Delta", "RPI / M series template", "delta-sunspec-template-v1"),
        MeterDriver("janitza-umg96rm-v1", "Janitza", "UMG 96RM / UMG 96-PA", "janitza-umg96rm-v1"),
        MeterDriver("schneider-pm5000-v1", "Schneider Electric", "PowerLogic PM5000", "schneider-pm5000-v1"),
        MeterDriver("socomec-dirisel-v1", "Socomec", "DIRIS A / Digiware", "socomec-dirisel-v1"),
        MeterDriver("carlo-gavazzi-em24-v1", "Carlo Gavazzi", "EM24 / EM340", "carlo-gavazzi-em24-v1"),
        MeterDriver("lovato-dmgedm-v1", "Lovato", "DMG / EDM series", "lovato-dmgedm-v1"),
        WeatherDriver("lufft-ws-v1", "Lufft", "WS series weather station", "lufft-ws-v1"),
        WeatherDriver("vaisala-wxt-v1", "Vaisala", "WXT530 / WXT536", "vaisala-wxt-v1"),
        WeatherDriver("davis-vantage-pro2-template-v1", "Davis", "Vantage Pro2 template", "davis-vantage-pro2-template-v1"),
        WeatherDriver("comet-t7511-template-v1", "Comet", "T7511 / Modbus meteo template", "comet-t7511-template-v1"),
        IrradianceDriver("kippzonen-smp-v1", "Kipp & Zonen", "SMP / CMP pyranometer", "kippzonen-smp-v1"),
        IrradianceDriver("hukseflux-sr30-v1", "Hukseflux", "SR30 / SR20 pyranometer", "hukseflux-sr30-v1"),
        IrradianceDriver("apogee-sp-v1", "Apogee", "SP series pyranometer", "apogee-sp-v1"),
        IrradianceDriver("secondary-cell-modbus-v1", "Generic", "Reference cell / solarimeter Modbus", "secondary-cell-modbus-v1"),
        CombinerDriver("weidmuller-pv-combiner-v1", "Weidmuller", "PV string monitoring combiner", "weidmuller-pv-combiner-v1"),
        CombinerDriver("phoenix-contact-stringcomb-v1", "Phoenix Contact", "String combiner monitor", "phoenix-contact-stringcomb-v1"),
        CombinerDriver("gpm-stringbox-v1", "GPM", "String box template", "gpm-stringbox-v1"),
        CombinerDriver("generic-string-combiner-v1", "Generic", "Quadro di campo Modbus", "generic-string-combiner-v1"),
        ModbusDriver(
            "meter-generic-v1", "Generic", "Modbus production meter", "meter", "meter-generic-v1", 502, 1,
            new[]
            {
                Register("grid_export", 1200, 2, "int32", 0.1m, "kW"),
                Register("grid_import", 1202, 2, "int32", 0.1m, "kW")
            },
            new Dictionary<string, string> { ["role"] = "production-meter" }),
        AuroraDriver("aurora-string-legacy-v1", "Aurora string inverter", "Inverter Aurora", "78",
            "0 0 0 0 0 0", "5 0 0 0 0 0"),
        AuroraDriver("aurora-central-legacy-v1", "Aurora Central", "Inverter Aurora Central", "68",
            "1 0 0 0 0 0", "6 0 0 0 0 0"),
        KacoDriver("kaco-00-02-legacy-v1", "00 / 02", "Inverter Kaco - 00 / 02", "0"),
        KacoDriver("kaco-000xi-master-legacy-v1", "000xi Master", "Inverter Kaco - 000xi Master", "0"),
        KacoDriver("kaco-000xi-slave-legacy-v1", "000xi Slave", "Inverter Kaco - 000xi Slave", "numero modulo"),
        KacoDriver("kaco-xp-old-legacy-v1", "XP old", "Inverter Kaco - XP(old)", "0"),
        KacoDriver("kaco-xp-ethernet-legacy-v1", "XP Ethernet", "Inverter Kaco Xp Ethernet", "0", "tcp-ip", 502),
        KacoDriver("kaco-tl3-tr3-xp-legacy-v1", "TL3/TR3/XP", "Inverter Kaco - TL3 / TR3 / XP", "0"),
        KacoDriver("kaco-02-xp-legacy-v1", "02 / XP", "Inverter Kaco - 02 / XP", "9"),
        EmersonDriver()
    }.Select(AddStandardSemantics).Select(AttachValidation).ToArray();

    /// <summary>
    /// Produces a copy whose Validation comes only from DriverDefinitionValidator. Both Install and
    /// LoadDrivers rely on this to reject blocked definitions.
    /// </summary>
    private static DeviceDriverDefinition AttachValidation(DeviceDriverDefinition driver)
    {
        // Clears any previous Validation first, so the validator never sees a stale result and the
        // same definition always validates from the same input.
        var withoutValidation = driver with { Validation = null };
        return withoutValidation with { Validation = DriverDefinitionValidator.Validate(withoutValidation) };
    }

    /// <summary>
    /// Used only for the built-ins. It fills in standard codes, then derives catalogue metadata and
    /// capabilities from the result.
    /// </summary>
    private static DeviceDriverDefinition AddStandardSemantics(DeviceDriverDefinition driver)
    {
        // Each register's StandardCode is recomputed from the driver's DeviceType and the register
        // Code. Any existing StandardCode is overwritten, and codes that are not mapped get "".
        var registers = driver.Registers.Select(register => register with
        {
            StandardCode = StandardCodeFor(driver.DeviceType, register.Code)
        }).ToArray();
        // Commands get the same treatment. For the command-only drivers built by AuroraDriver,
        // KacoDriver and EmersonDriver, this is the only source of their standard codes.
        var commands = driver.Commands.Select(command => command with
        {
            StandardCode = StandardCodeFor(driver.DeviceType, command.Code)
        }).ToArray();
        // The enriched copy is built first so that BuildCatalogMetadata fingerprints the
        // definition with its standard codes already in place.
        var enriched = driver with { Registers = registers, Commands = commands };
        // Catalog and Capabilities are set together from the same enriched registers and commands,
        // so they agree with each other.
        return enriched with
        {
            Catalog = BuildCatalogMetadata(enriched),
            Capabilities = BuildCapabilitySummary(registers, commands)
        };
    }

    /// <summary>
    /// Derives status and lifecycle only from Parameters. The catalogVersion parameter is not read
    /// here; the version always comes from BuiltInCatalogVersion.
    /// </summary>
    private static DriverCatalogMetadata BuildCatalogMetadata(DeviceDriverDefinition driver)
    {
        // A missing sourceType becomes "unknown". This is the case for meter-generic-v1, whose
        // parameters hold only role plus the MergeDefaults keys.
        var sourceType = driver.Parameters.GetValueOrDefault("sourceType", "unknown");
        // Both flags compare ignoring case, so "TRUE" or "Verified" count. Any other value, or a
        // missing key, counts as false.
        var needsVerification = string.Equals(
            driver.Parameters.GetValueOrDefault("needsRegisterVerification"), "true", StringComparison.OrdinalIgnoreCase);
        var explicitlyVerified = string.Equals(
            driver.Parameters.GetValueOrDefault("catalogStatus"), "verified", StringComparison.OrdinalIgnoreCase);
        // Traces: SmaCore2Driver sets catalogStatus verified without needsRegisterVerification, so
        // it is "verified". A driver with sourceType manufacturer-pics would also be "verified"
        // even with needsRegisterVerification true. SunSpecInverter (common-profile, needs true)
        // and every legacy-extracted driver get "field-validation-required".
        var status = explicitlyVerified && !needsVerification
            ? "verified"
            : sourceType.Equals("manufacturer-pics", StringComparison.OrdinalIgnoreCase)
                ? "verified"
                : "field-validation-required";
        // Verified always means "stable". Otherwise legacy-extracted gives "legacy", template or
        // needsRegisterVerification gives "beta" (for example SunSpecInverter and MeterDriver),
        // and meter-generic-v1 with sourceType "unknown" falls through to "alpha". The legacy
        // check comes before the template check.
        var lifecycle = status == "verified"
            ? "stable"
            : sourceType.Contains("legacy", StringComparison.OrdinalIgnoreCase)
                ? "legacy"
                : sourceType.Contains("template", StringComparison.OrdinalIgnoreCase) ||
                  needsVerification
                    ? "beta"
                    : "alpha";

        // firmwareFamily and manualReference become empty strings when they are absent, as for
        // every template driver. The fingerprint is taken from the enriched driver this method
        // receives.
        return new DriverCatalogMetadata(
            BuiltInCatalogVersion,
            lifecycle,
            status,
            sourceType,
            driver.Parameters.GetValueOrDefault("firmwareFamily", ""),
            driver.Parameters.GetValueOrDefault("manualReference", ""),
            null,
            DriverDefinitionFingerprint.Compute(driver));
    }

    /// <summary>
    /// Summarises what a definition exposes. The result is stored as Capabilities, which
    /// LoadDrivers later requires to be non-null for every stored entry.
    /// </summary>
    private static DriverCapabilitySummary BuildCapabilitySummary(
        IReadOnlyList<RegisterDefinition> registers,
        IReadOnlyList<DeviceCommandDefinition> commands)
    {
        // StandardCodeFor returns "" for unmapped codes, and the blank filter drops them. Distinct
        // and sorted ignoring case, a SunSpecInverter driver yields inverter_temperature,
        // operating_state, pv_ac_power, pv_dc_power, pv_energy_total.
        var standardCodes = registers.Select(register => register.StandardCode)
            .Concat(commands.Select(command => command.StandardCode))
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(code => code, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Categories come from registers only. The template drivers pass no category, so
        // Register's default "" leaves their list empty, while the energy meter yields energy,
        // identification, phase-l1, phase-l2, phase-l3, power.
        var categories = registers.Select(register => register.Category)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Counts codes shaped string_*_current: SmaCore2Driver's string_01_current …
        // string_24_current give 24. CombinerDriver's string_current_01 ends in digits and does
        // not match, so those drivers report 0.
        var stringCount = registers.Count(register =>
            register.Code.StartsWith("string_", StringComparison.OrdinalIgnoreCase) &&
            register.Code.EndsWith("_current", StringComparison.OrdinalIgnoreCase));
        // Removes the "_current" suffix and counts distinct prefixes. SmaCore2Driver's
        // mppt_01_current … mppt_12_current give 12. mppt_current_scale_factor does not end in
        // _current, so it is not counted.
        var mpptCount = registers
            .Where(register =>
                register.Code.StartsWith("mppt_", StringComparison.OrdinalIgnoreCase) &&
                register.Code.EndsWith("_current", StringComparison.OrdinalIgnoreCase))
            .Select(register => register.Code[..^"_current".Length])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        return new DriverCapabilitySummary(standardCodes, categories, registers.Count, commands.Count, mpptCount, stringCount);
    }

    /// <summary>
    /// Maps a vendor measurement code to a shared code, or to "" when there is no mapping.
    /// </summary>
    private static string StandardCodeFor(string deviceType, string measurementCode)
    {
        // Trimming and lowercasing let " Grid_Power " match. deviceType is not normalised, so the
        // guarded cases need it to equal "inverter" exactly.
        var code = measurementCode.Trim().ToLowerInvariant();
        // A when clause guards the whole or-pattern before it, so grid_power maps to pv_ac_power
        // only for inverters and to "" for any other type. Cases without a guard, such as
        // frequency to grid_frequency, apply to every device type. ac_frequency or irradiance_poa
        // match nothing and give "".
        return code switch
        {
            "grid_power" or "ac_power" when deviceType == "inverter" => "pv_ac_power",
            "dc_power" => "pv_dc_power",
            "total_energy" or "energy_total" or "lifetime_active_energy" when deviceType == "inverter" => "pv_energy_total",
            "temperature" or "cabinet_temperature" or "heatsink_temperature" when deviceType == "inverter" => "inverter_temperature",
            "operating_state" or "device_status" or "status" when deviceType == "inverter" => "operating_state",
            "frequency" => "grid_frequency",
            "grid_import" or "active_power_import" => "grid_import_power",
            "grid_export" or "active_power_export" => "grid_export_power",
            "active_energy_import" or "energy_import" => "grid_import_energy",
            "active_energy_export" or "energy_export" => "grid_export_energy",
            "power_factor" => "power_factor",
            "irradiance" or "plane_of_array_irradiance" or "solar_irradiance" => "irradiance",
            "ambient_temperature" or "air_temperature" => "ambient_temperature",
            "module_temperature" or "panel_temperature" => "module_temperature",
            "wind_speed" => "wind_speed",
            _ => ""
        };
    }

    /// <summary>
    /// Calls the constructor directly rather than ModbusDriver, which would fix the transport to
    /// modbus-tcp. Here the transport is sma-speedwire-udp on port 9522 with unit id 0 and no
    /// commands, and MergeDefaults is applied by hand. Addresses repeat: 1 serves both
    /// active_power_import (length 4) and active_energy_import (length 8), and all four
    /// identification entries use 0, so entries are told apart by code, not by address.
    /// </summary>
    private static DeviceDriverDefinition SmaEnergyMeterDriver() =>
        new(
            "sma-energy-meter-speedwire-v1", "SMA", "Energy Meter (EMETER-20)", "network-analyzer",
            "sma-energy-meter-speedwire-v1", "sma-speedwire-udp", 9522, 0,
            new[]
            {
                Register("susy_id", 0, 2, "uint16", 1m, "", "Identificativo hardware SMA (SUSy ID)",
                    "identification"),
                Register("serial_number", 0, 4, "uint32", 1m, "", "Numero di serie SMA Energy Meter",
                    "identification"),
                Register("software_version", 0, 4, "string", 1m, "", "Versione software del contatore",
                    "identification"),
                Register("meter_timestamp_ms", 0, 4, "uint32", 1m, "ms",
                    "Contatore tempo interno con overflow", "identification"),
                Register("active_power_import", 1, 4, "obis32", 0.1m, "W", "Potenza attiva assorbita dalla rete", "power"),
                Register("active_power_export", 2, 4, "obis32", 0.1m, "W", "Potenza attiva immessa in rete", "power"),
                Register("reactive_power_positive", 3, 4, "obis32", 0.1m, "var", "Potenza reattiva positiva", "power"),
                Register("reactive_power_negative", 4, 4, "obis32", 0.1m, "var", "Potenza reattiva negativa", "power"),
                Register("apparent_power_positive", 9, 4, "obis32", 0.1m, "VA", "Potenza apparente positiva", "power"),
                Register("apparent_power_negative", 10, 4, "obis32", 0.1m, "VA", "Potenza apparente negativa", "power"),
                Register("power_factor", 13, 4, "obis32", 0.001m, "", "Fattore di potenza totale", "power"),
                Register("frequency", 14, 4, "obis32", 0.001m, "Hz", "Frequenza di rete", "power"),
                Register("active_energy_import", 1, 8, "obis64", 0.0000000149011611938477m, "kWh",
                    "Energia attiva assorbita dalla rete", "energy"),
                Register("active_energy_export", 2, 8, "obis64", 0.0000000149011611938477m, "kWh",
                    "Energia attiva immessa in rete", "energy"),
                Register("reactive_energy_positive", 3, 8, "obis64", 0.0000000149011611938477m, "kvarh",
                    "Energia reattiva positiva", "energy"),
                Register("reactive_energy_negative", 4, 8, "obis64", 0.0000000149011611938477m, "kvarh",
                    "Energia reattiva negativa", "energy"),
                Register("apparent_energy_positive", 9, 8, "obis64", 0.0000000149011611938477m, "kVAh",
                    "Energia apparente positiva", "energy"),
                Register("apparent_energy_negative", 10, 8, "obis64", 0.0000000149011611938477m, "kVAh",
                    "Energia apparente negativa", "energy"),
                Register(
                    "active_power_import_l1", 21, 4, "obis32", 0.1m, "W",
                    "Potenza attiva assorbita fase L1", "phase-l1"),
                Register(
                    "active_power_export_l1", 22, 4, "obis32", 0.1m, "W",
                    "Potenza attiva immessa fase L1", "phase-l1"),
                Register(
                    "reactive_power_positive_l1", 23, 4, "obis32", 0.1m, "var",
                    "Potenza reattiva positiva fase L1", "phase-l1"),
                Register(
                    "reactive_power_negative_l1", 24, 4, "obis32", 0.1m, "var",
                    "Potenza reattiva negativa fase L1", "phase-l1"),
                Register(
                    "apparent_power_positive_l1", 29, 4, "obis32", 0.1m, "VA",
                    "Potenza apparente positiva fase L1", "phase-l1"),
                Register(
                    "apparent_power_negative_l1", 30, 4, "obis32", 0.1m, "VA",
                    "Potenza apparente negativa fase L1", "phase-l1"),
                Register(
                    "current_l1", 31, 4, "obis32", 0.001m, "A",
                    "Corrente fase L1", "phase-l1"),
                Register(
                    "voltage_l1", 32, 4, "obis32", 0.001m, "V",
                    "Tensione fase L1", "phase-l1"),
                Register(
                    "power_factor_l1", 33, 4, "obis32", 0.001m, "",
                    "Fattore di potenza fase L1", "phase-l1"),
                Register(
                    "active_energy_import_l1", 21, 8, "obis64", 0.0000000149011611938477m, "kWh",
                    "Energia attiva assorbita fase L1", "phase-l1"),
                Register(
                    "active_energy_export_l1", 22, 8, "obis64", 0.0000000149011611938477m, "kWh",
                    "Energia attiva immessa fase L1", "phase-l1"),
                Register(
                    "active_power_import_l2", 41, 4, "obis32", 0.1m, "W",
                    "Potenza attiva assorbita fase L2", "phase-l2"),
                Register(
                    "active_power_export_l2", 42, 4, "obis32", 0.1m, "W",
                    "Potenza attiva immessa fase L2", "phase-l2"),
                Register(
                    "reactive_power_positive_l2", 43, 4, "obis32", 0.1m, "var",
                    "Potenza reattiva positiva fase L2", "phase-l2"),
                Register(
                    "reactive_power_negative_l2", 44, 4, "obis32", 0.1m, "var",
                    "Potenza reattiva negativa fase L2", "phase-l2"),
                Register(
                    "apparent_power_positive_l2", 49, 4, "obis32", 0.1m, "VA",
                    "Potenza apparente positiva fase L2", "phase-l2"),
                Register(
                    "apparent_power_negative_l2", 50, 4, "obis32", 0.1m, "VA",
                    "Potenza apparente negativa fase L2", "phase-l2"),
                Register(
                    "current_l2", 51, 4, "obis32", 0.001m, "A",
                    "Corrente fase L2", "phase-l2"),
                Register(
                    "voltage_l2", 52, 4, "obis32", 0.001m, "V",
                    "Tensione fase L2", "phase-l2"),
                Register(
                    "power_factor_l2", 53, 4, "obis32", 0.001m, "",
                    "Fattore di potenza fase L2", "phase-l2"),
                Register(
                    "active_energy_import_l2", 41, 8, "obis64", 0.0000000149011611938477m, "kWh",
                    "Energia attiva assorbita fase L2", "phase-l2"),
                Register(
                    "active_energy_export_l2", 42, 8, "obis64", 0.0000000149011611938477m, "kWh",
                    "Energia attiva immessa fase L2", "phase-l2"),
                Register(
                    "active_power_import_l3", 61, 4, "obis32", 0.1m, "W",
                    "Potenza attiva assorbita fase L3", "phase-l3"),
                Register(
                    "active_power_export_l3", 62, 4, "obis32", 0.1m, "W",
                    "Potenza attiva immessa fase L3", "phase-l3"),
                Register(
                    "reactive_power_positive_l3", 63, 4, "obis32", 0.1m, "var",
                    "Potenza reattiva positiva fase L3", "phase-l3"),
                Register(
                    "reactive_power_negative_l3", 64, 4, "obis32", 0.1m, "var",
                    "Potenza reattiva negativa fase L3", "phase-l3"),
                Register(
                    "apparent_power_positive_l3", 69, 4, "obis32", 0.1m, "VA",
                    "Potenza apparente positiva fase L3", "phase-l3"),
                Register(
                    "apparent_power_negative_l3", 70, 4, "obis32", 0.1m, "VA",
                    "Potenza apparente negativa fase L3", "phase-l3"),
                Register(
                    "current_l3", 71, 4, "obis32", 0.001m, "A",
                    "Corrente fase L3", "phase-l3"),
                Register(
                    "voltage_l3", 72, 4, "obis32", 0.001m, "V",
                    "Tensione fase L3", "phase-l3"),
                Register(
                    "power_factor_l3", 73, 4, "obis32", 0.001m, "",
                    "Fattore di potenza fase L3", "phase-l3"),
                Register(
                    "active_energy_import_l3", 61, 8, "obis64", 0.0000000149011611938477m, "kWh",
                    "Energia attiva assorbita fase L3", "phase-l3"),
                Register(
                    "active_energy_export_l3", 62, 8, "obis64", 0.0000000149011611938477m, "kWh",
                    "Energia attiva immessa fase L3", "phase-l3")
            },
            Array.Empty<DeviceCommandDefinition>(),
            MergeDefaults(new Dictionary<string, string>
            {
                ["catalogVersion"] = BuiltInCatalogVersion,
                ["catalogStatus"] = "verified",
                ["protocol"] = "SMA Energy Meter Protocol",
                ["protocolId"] = "0x6069",
                ["multicastGroup"] = "239.12.255.254",
                ["manualReference"] = "EMETER-Protocol-TI-en-10",
                ["manualRevision"] = "1.0",
                ["sourceType"] = "manufacturer-protocol",
                ["hostUsage"] = "sender-ip-filter",
                ["role"] = "grid-meter"
            }));

    /// <summary>
    /// SMA Sunny Tripower CORE2 Solid State Interface: the public SunSpec PICS/model documents and the
    /// legacy SMA/CORE2/SMA_CORE2_Command.vb implementation both use 40xxx addresses as 1-based PDU
    /// addresses. PrileBex Modbus entries are zero-based, hence the -1 offset documented in parameters.
    /// </summary>
    private static DeviceDriverDefinition SmaCore2Driver(
        string driverId,
        string firmwareFamily,
        int faultCodeAddress,
        int firstStringCurrentAddress)
    {
        // One dictionary instance is shared by mppt_global_event and by all twelve per-input event
        // registers added in the loop, so changing a label here changes it for each of them.
        var mpptEvents = new Dictionary<string, string>
        {
            ["bit0"] = "Guasto a terra",
            ["bit1"] = "Sovratensione ingresso DC",
            ["bit2"] = "Riservato SunSpec (bit 2)",
            ["bit3"] = "Sezionatore DC aperto",
            ["bit4"] = "Riservato SunSpec (bit 4)",
            ["bit5"] = "Armadio aperto",
            ["bit6"] = "Arresto manuale",
            ["bit7"] = "Sovratemperatura",
            ["bit8"] = "Riservato SunSpec (bit 8)",
            ["bit9"] = "Riservato SunSpec (bit 9)",
            ["bit10"] = "Riservato SunSpec (bit 10)",
            ["bit11"] = "Riservato SunSpec (bit 11)",
            ["bit12"] = "Fusibile interrotto",
            ["bit13"] = "Sottotemperatura",
            ["bit14"] = "Perdita di memoria",
            ["bit15"] = "Rilevamento arco elettrico",
            ["bit16"] = "Riservato SunSpec (bit 16)",
            ["bit17"] = "Riservato SunSpec (bit 17)",
            ["bit18"] = "Riservato SunSpec (bit 18)",
            ["bit19"] = "Riservato SunSpec (bit 19)",
            ["bit20"] = "Test MPPT fallito",
            ["bit21"] = "Sottotensione ingresso DC",
            ["bit22"] = "Sovracorrente ingresso DC"
        };
        // Where scaleFactorCode is set, it names a sunssf register elsewhere in this list; for
        // example, grid_power points at grid_power_scale_factor at 40086. The scale argument keeps
        // its default of 1 for those entries. Lengths such as 16 for manufacturer count register
        // units, not characters.
        var registers = new List<RegisterDefinition>
        {
            Register("manufacturer", 40005, 16, "string", description: "Produttore", category: "identification"),
            Register("model", 40021, 16, "string", description: "Modello del dispositivo", category: "identification"),
            Register("options", 40037, 8, "string", description: "Opzioni del modello", category: "identification"),
            Register("firmware_version", 40045, 8, "string", description: "Versione firmware", category: "identification"),
            Register("serial_number", 40053, 16, "string", description: "Numero di serie", category: "identification"),
            Register("device_address", 40069, 1, "uint16", description: "Indirizzo SunSpec del dispositivo", category: "identification"),
            Register("grid_current", 40073, 1, "uint16", unit: "A", description: "Corrente AC totale", category: "ac", scaleFactorCode: "grid_current_scale_factor"),
            Register("grid_current_l1", 40074, 1, "uint16", unit: "A", description: "Corrente AC fase L1", category: "ac", scaleFactorCode: "grid_current_scale_factor"),
            Register("grid_current_l2", 40075, 1, "uint16", unit: "A", description: "Corrente AC fase L2", category: "ac", scaleFactorCode: "grid_current_scale_factor"),
            Register("grid_current_l3", 40076, 1, "uint16", unit: "A", description: "Corrente AC fase L3", category: "ac", scaleFactorCode: "grid_current_scale_factor"),
            Register("grid_current_scale_factor", 40077, 1, "sunssf", description: "Fattore di scala delle correnti AC", category: "scale-factors"),
            Register("grid_voltage_l1_l2", 40078, 1, "uint16", unit: "V", description: "Tensione concatenata L1-L2", category: "ac", scaleFactorCode: "grid_voltage_scale_factor"),
            Register("grid_voltage_l2_l3", 40079, 1, "uint16", unit: "V", description: "Tensione concatenata L2-L3", category: "ac", scaleFactorCode: "grid_voltage_scale_factor"),
            Register("grid_voltage_l3_l1", 40080, 1, "uint16", unit: "V", description: "Tensione concatenata L3-L1", category: "ac", scaleFactorCode: "grid_voltage_scale_factor"),
            Register("grid_voltage_l1_n", 40081, 1, "uint16", unit: "V", description: "Tensione L1-N", category: "ac", scaleFactorCode: "grid_voltage_scale_factor"),
            Register("grid_voltage_l2_n", 40082, 1, "uint16", unit: "V", description: "Tensione L2-N", category: "ac", scaleFactorCode: "grid_voltage_scale_factor"),
            Register("grid_voltage_l3_n", 40083, 1, "uint16", unit: "V", description: "Tensione L3-N", category: "ac", scaleFactorCode: "grid_voltage_scale_factor"),
            Register("grid_voltage_scale_factor", 40084, 1, "sunssf", description: "Fattore di scala delle tensioni AC", category: "scale-factors"),
            Register("grid_power", 40085, 1, "int16", unit: "W", description: "Potenza attiva AC", category: "ac", scaleFactorCode: "grid_power_scale_factor"),
            Register("grid_power_scale_factor", 40086, 1, "sunssf", description: "Fattore di scala della potenza attiva", category: "scale-factors"),
            Register("frequency", 40087, 1, "uint16", unit: "Hz", description: "Frequenza di rete", category: "ac", scaleFactorCode: "frequency_scale_factor"),
            Register("frequency_scale_factor", 40088, 1, "sunssf", description: "Fattore di scala della frequenza", category: "scale-factors"),
            Register("apparent_power", 40089, 1, "int16", unit: "VA", description: "Potenza apparente AC", category: "ac", scaleFactorCode: "apparent_power_scale_factor"),
            Register("apparent_power_scale_factor", 40090, 1, "sunssf", description: "Fattore di scala della potenza apparente", category: "scale-factors"),
            Register("reactive_power", 40091, 1, "int16", unit: "var", description: "Potenza reattiva AC", category: "ac", scaleFactorCode: "reactive_power_scale_factor"),
            Register("reactive_power_scale_factor", 40092, 1, "sunssf", description: "Fattore di scala della potenza reattiva", category: "scale-factors"),
            Register("power_factor", 40093, 1, "int16", description: "Fattore di potenza", category: "ac", scaleFactorCode: "power_factor_scale_factor"),
            Register("power_factor_scale_factor", 40094, 1, "sunssf", description: "Fattore di scala del fattore di potenza", category: "scale-factors"),
            Register("total_energy", 40095, 2, "acc32", unit: "Wh", description: "Energia attiva totale", category: "energy", scaleFactorCode: "total_energy_scale_factor"),
            Register("total_energy_scale_factor", 40097, 1, "sunssf", description: "Fattore di scala dell'energia", category: "scale-factors"),
            Register("dc_current", 40098, 1, "uint16", unit: "A", description: "Corrente DC totale", category: "dc", scaleFactorCode: "dc_current_scale_factor"),
            Register("dc_current_scale_factor", 40099, 1, "sunssf", description: "Fattore di scala della corrente DC", category: "scale-factors"),
            Register("dc_voltage", 40100, 1, "uint16", unit: "V", description: "Tensione DC totale", category: "dc", scaleFactorCode: "dc_voltage_scale_factor"),
            Register("dc_voltage_scale_factor", 40101, 1, "sunssf", description: "Fattore di scala della tensione DC", category: "scale-factors"),
            Register("dc_power", 40102, 1, "int16", unit: "W", description: "Potenza DC totale", category: "dc", scaleFactorCode: "dc_power_scale_factor"),
            Register("dc_power_scale_factor", 40103, 1, "sunssf", description: "Fattore di scala della potenza DC", category: "scale-factors"),
            Register("cabinet_temperature", 40104, 1, "int16", unit: "°C", description: "Temperatura armadio", category: "temperature", scaleFactorCode: "temperature_scale_factor"),
            Register("temperature_scale_factor", 40108, 1, "sunssf", description: "Fattore di scala della temperatura", category: "scale-factors"),
            Register("operating_state", 40109, 1, "enum16", description: "Stato operativo dell'inverter", category: "status", valueMap: new Dictionary<string,string>
            {
                ["1"]="Spento", ["2"]="Riposo", ["3"]="Avviamento", ["4"]="MPPT", ["5"]="Limitato",
                ["6"]="Spegnimento", ["7"]="Guasto", ["8"]="Standby"
            }),
            Register("event_1", 40111, 2, "bitfield32", description: "Eventi principali, incluso lo stato fusibili stringa", category: "alarms", valueMap: new Dictionary<string,string>
            {
                ["bit0"]="Guasto a terra", ["bit1"]="Sovratensione DC", ["bit2"]="Sezionatore AC aperto",
                ["bit3"]="Sezionatore DC aperto", ["bit4"]="Disconnessione rete", ["bit5"]="Armadio aperto",
                ["bit6"]="Arresto manuale", ["bit7"]="Sovratemperatura", ["bit8"]="Frequenza sopra limite",
                ["bit9"]="Frequenza sotto limite", ["bit10"]="Tensione AC sopra limite", ["bit11"]="Tensione AC sotto limite",
                ["bit12"]="Fusibile stringa interrotto", ["bit13"]="Sottotemperatura", ["bit14"]="Errore memoria o comunicazione interno",
                ["bit15"]="Test hardware fallito"
            }),
            Register("event_2", 40113, 2, "bitfield32", description: "Secondo campo eventi SunSpec", category: "alarms"),
            Register("der_type", 40125, 1, "enum16", description: "Tipo di risorsa energetica", category: "ratings"),
            Register("rated_active_power", 40126, 1, "uint16", unit: "W", description: "Potenza attiva nominale", category: "ratings", scaleFactorCode: "rated_active_power_scale_factor"),
            Register("rated_active_power_scale_factor", 40127, 1, "sunssf", description: "Fattore di scala della potenza nominale", category: "scale-factors"),
            Register("rated_apparent_power", 40128, 1, "uint16", unit: "VA", description: "Potenza apparente nominale", category: "ratings", scaleFactorCode: "rated_apparent_power_scale_factor"),
            Register("rated_apparent_power_scale_factor", 40129, 1, "sunssf", description: "Fattore di scala della potenza apparente nominale", category: "scale-factors"),
            Register("rated_reactive_power_q1", 40130, 1, "int16", unit: "var", description: "Potenza reattiva nominale Q1", category: "ratings", scaleFactorCode: "rated_reactive_power_scale_factor"),
            Register("rated_reactive_power_q2", 40131, 1, "int16", unit: "var", description: "Potenza reattiva nominale Q2", category: "ratings", scaleFactorCode: "rated_reactive_power_scale_factor"),
            Register("rated_reactive_power_q3", 40132, 1, "int16", unit: "var", description: "Potenza reattiva nominale Q3", category: "ratings", scaleFactorCode: "rated_reactive_power_scale_factor"),
            Register("rated_reactive_power_q4", 40133, 1, "int16", unit: "var", description: "Potenza reattiva nominale Q4", category: "ratings", scaleFactorCode: "rated_reactive_power_scale_factor"),
            Register("rated_reactive_power_scale_factor", 40134, 1, "sunssf", description: "Fattore di scala della potenza reattiva nominale", category: "scale-factors"),
            Register("rated_current", 40135, 1, "uint16", unit: "A", description: "Corrente AC nominale", category: "ratings", scaleFactorCode: "rated_current_scale_factor"),
            Register("rated_current_scale_factor", 40136, 1, "sunssf", description: "Fattore di scala della corrente nominale", category: "scale-factors"),
            Register("rated_power_factor_q1", 40137, 1, "int16", description: "Fattore di potenza nominale Q1", category: "ratings", scaleFactorCode: "rated_power_factor_scale_factor"),
            Register("rated_power_factor_q2", 40138, 1, "int16", description: "Fattore di potenza nominale Q2", category: "ratings", scaleFactorCode: "rated_power_factor_scale_factor"),
            Register("rated_power_factor_q3", 40139, 1, "int16", description: "Fattore di potenza nominale Q3", category: "ratings", scaleFactorCode: "rated_power_factor_scale_factor"),
            Register("rated_power_factor_q4", 40140, 1, "int16", description: "Fattore di potenza nominale Q4", category: "ratings", scaleFactorCode: "rated_power_factor_scale_factor"),
            Register("rated_power_factor_scale_factor", 40141, 1, "sunssf", description: "Fattore di scala del fattore di potenza nominale", category: "scale-factors"),
            Register("active_power_limit_max", 40153, 1, "uint16", unit: "W", description: "Limite massimo di potenza attiva", category: "configuration", scaleFactorCode: "active_power_limit_scale_factor"),
            Register("reference_voltage", 40154, 1, "uint16", unit: "V", description: "Tensione di riferimento", category: "configuration", scaleFactorCode: "reference_voltage_scale_factor"),
            Register("reference_voltage_offset", 40155, 1, "int16", unit: "V", description: "Offset della tensione di riferimento", category: "configuration", scaleFactorCode: "reference_voltage_offset_scale_factor"),
            Register("apparent_power_limit_max", 40158, 1, "uint16", unit: "VA", description: "Limite massimo di potenza apparente", category: "configuration", scaleFactorCode: "apparent_power_limit_scale_factor"),
            Register("active_power_gradient", 40163, 1, "uint16", unit: "%/s", description: "Gradiente della potenza attiva", category: "configuration", scaleFactorCode: "active_power_gradient_scale_factor"),
            Register("maximum_ramp_rate", 40170, 1, "uint16", unit: "%/s", description: "Rampa massima", category: "configuration", scaleFactorCode: "maximum_ramp_rate_scale_factor"),
            Register("nominal_grid_frequency", 40171, 1, "uint16", unit: "Hz", description: "Frequenza nominale di rete", category: "configuration", scaleFactorCode: "nominal_grid_frequency_scale_factor"),
            Register("active_power_limit_scale_factor", 40173, 1, "sunssf", description: "Fattore di scala del limite di potenza attiva", category: "scale-factors"),
            Register("reference_voltage_scale_factor", 40174, 1, "sunssf", description: "Fattore di scala della tensione di riferimento", category: "scale-factors"),
            Register("reference_voltage_offset_scale_factor", 40175, 1, "sunssf", description: "Fattore di scala dell'offset di tensione", category: "scale-factors"),
            Register("apparent_power_limit_scale_factor", 40177, 1, "sunssf", description: "Fattore di scala del limite di potenza apparente", category: "scale-factors"),
            Register("active_power_gradient_scale_factor", 40179, 1, "sunssf", description: "Fattore di scala del gradiente di potenza", category: "scale-factors"),
            Register("maximum_ramp_rate_scale_factor", 40181, 1, "sunssf", description: "Fattore di scala della rampa massima", category: "scale-factors"),
            Register("nominal_grid_frequency_scale_factor", 40182, 1, "sunssf", description: "Fattore di scala della frequenza nominale", category: "scale-factors"),
            Register("pv_connection_status", 40185, 1, "bitfield16", description: "Stato della connessione fotovoltaica", category: "status", valueMap: new Dictionary<string,string>
            {
                ["bit0"]="Connesso", ["bit1"]="Disponibile", ["bit2"]="In esercizio", ["bit3"]="Test"
            }),
            Register("grid_connection_status", 40187, 1, "bitfield16", description: "Stato della connessione alla rete", category: "status"),
            Register("lifetime_active_energy", 40188, 4, "acc64", unit: "Wh", description: "Energia attiva prodotta totale", category: "energy"),
            Register("time_source", 40220, 4, "string", description: "Sorgente dell'orologio", category: "configuration"),
            Register("device_time", 40224, 2, "uint32", unit: "s", description: "Tempo del dispositivo", category: "configuration"),
            Register("insulation_resistance", 40227, 1, "uint16", unit: "Ω", description: "Resistenza di isolamento", category: "status", scaleFactorCode: "insulation_resistance_scale_factor"),
            Register("insulation_resistance_scale_factor", 40228, 1, "sunssf", description: "Fattore di scala della resistenza di isolamento", category: "scale-factors"),
            Register("connection_control", 40233, 1, "enum16", description: "Stato del comando di connessione", category: "controls", valueMap: new Dictionary<string,string>{["0"]="Disconnesso",["1"]="Connesso"}),
            Register("active_power_limit_percent", 40234, 1, "uint16", unit: "%", description: "Limite di potenza attiva", category: "controls", scaleFactorCode: "active_power_limit_percent_scale_factor"),
            Register("active_power_limit_revert_time", 40236, 1, "uint16", unit: "s", description: "Tempo di ripristino del limite di potenza", category: "controls"),
            Register("active_power_limit_enabled", 40238, 1, "enum16", description: "Abilitazione limite di potenza attiva", category: "controls", valueMap: new Dictionary<string,string>{["0"]="Disabilitato",["1"]="Abilitato"}),
            Register("power_factor_setpoint", 40239, 1, "int16", description: "Setpoint del fattore di potenza", category: "controls", scaleFactorCode: "power_factor_setpoint_scale_factor"),
            Register("power_factor_revert_time", 40241, 1, "uint16", unit: "s", description: "Tempo di ripristino del fattore di potenza", category: "controls"),
            Register("power_factor_control_enabled", 40243, 1, "enum16", description: "Abilitazione controllo del fattore di potenza", category: "controls", valueMap: new Dictionary<string,string>{["0"]="Disabilitato",["1"]="Abilitato"}),
            Register("reactive_power_percent_of_max", 40245, 1, "int16", unit: "%", description: "Potenza reattiva percentuale del massimo", category: "controls", scaleFactorCode: "reactive_power_percent_scale_factor"),
            Register("reactive_power_revert_time", 40248, 1, "uint16", unit: "s", description: "Tempo di ripristino della potenza reattiva", category: "controls"),
            Register("reactive_power_control_enabled", 40251, 1, "enum16", description: "Abilitazione controllo della potenza reattiva", category: "controls", valueMap: new Dictionary<string,string>{["0"]="Disabilitato",["1"]="Abilitato"}),
            Register("active_power_limit_percent_scale_factor", 40252, 1, "sunssf", description: "Fattore di scala del limite percentuale", category: "scale-factors"),
            Register("power_factor_setpoint_scale_factor", 40253, 1, "sunssf", description: "Fattore di scala del setpoint del fattore di potenza", category: "scale-factors"),
            Register("reactive_power_percent_scale_factor", 40254, 1, "sunssf", description: "Fattore di scala della potenza reattiva percentuale", category: "scale-factors"),
            Register("mppt_current_scale_factor", 41307, 1, "sunssf", description: "Fattore di scala delle correnti MPPT", category: "scale-factors"),
            Register("mppt_voltage_scale_factor", 41308, 1, "sunssf", description: "Fattore di scala delle tensioni MPPT", category: "scale-factors"),
            Register("mppt_power_scale_factor", 41309, 1, "sunssf", description: "Fattore di scala delle potenze MPPT", category: "scale-factors"),
            Register("mppt_global_event", 41311, 2, "bitfield32", description: "Eventi globali degli ingressi MPPT", category: "alarms", valueMap: mpptEvents),
            Register("mppt_input_count", 41313, 1, "count", description: "Numero di ingressi MPPT configurati", category: "strings")
        };
        // Adds five registers for each of the twelve inputs, in input order, after the fixed list.
        for (var index = 1; index <= 12; index++)
        {
            // Blocks are 20 addresses apart: input 1 starts at 41315 and input 12 at 41315 + 11 ×
            // 20 = 41535.
            var mpptAddress = 41315 + ((index - 1) * 20);
            // The two-digit suffix gives mppt_01 … mppt_12. This keeps the codes sortable and
            // matches the mppt_*_current shape that BuildCapabilitySummary counts.
            var suffix = index.ToString("00");
            registers.Add(Register($"mppt_{suffix}_id", mpptAddress, 1, "uint16", description: $"Identificativo ingresso MPPT {index}", category: "strings"));
            // Offsets inside a block are fixed. For input 1 the current is at 41324, the voltage
            // at 41325, the power at 41326, and the two-unit event at 41333.
            registers.Add(Register($"mppt_{suffix}_current", mpptAddress + 9, 1, "uint16", unit: "A", description: $"Corrente ingresso MPPT {index}", category: "strings", scaleFactorCode: "mppt_current_scale_factor"));
            registers.Add(Register($"mppt_{suffix}_voltage", mpptAddress + 10, 1, "uint16", unit: "V", description: $"Tensione ingresso MPPT {index}", category: "strings", scaleFactorCode: "mppt_voltage_scale_factor"));
            registers.Add(Register($"mppt_{suffix}_power", mpptAddress + 11, 1, "uint16", unit: "W", description: $"Potenza ingresso MPPT {index}", category: "strings", scaleFactorCode: "mppt_power_scale_factor"));
            registers.Add(Register($"mppt_{suffix}_event", mpptAddress + 18, 2, "bitfield32", description: $"Eventi lato DC ingresso MPPT {index}", category: "alarms", valueMap: mpptEvents));
        }
        // The fault-code address comes from the caller and is one of the two places where the
        // firmware families differ: 42893 for sma-core2-v1 and 42917 for sma-core2-v1-01.
        registers.Add(Register(
            "sma_fault_code", faultCodeAddress, 2, "uint32",
            description: "Codice guasto SMA specifico", category: "alarms"));
        for (var index = 1; index <= 24; index++)
        {
            // Each string current is a two-unit uint32 scaled by 0.01 A, placed every 4 addresses.
            // For sma-core2-v1, string 1 is at 43181 and string 24 at 43181 + 23 × 4 = 43273; for
            // sma-core2-v1-01 the block starts at 43205.
            registers.Add(Register(
                $"string_{index:00}_current", firstStringCurrentAddress + ((index - 1) * 4), 2, "uint32",
                0.01m, "A", $"Corrente stringa {index}", "strings"));
        }

        // The driver id also serves as the protocol profile code. catalogStatus verified without
        // needsRegisterVerification makes BuildCatalogMetadata mark these drivers verified and
        // stable. firmwareFamily appears both in the model text and in the metadata.
        return ModbusDriver(
            driverId, "SMA", $"Sunny Tripower Core2 · firmware {firmwareFamily}",
            "inverter", driverId, 502, 1, registers,
            new Dictionary<string, string>
            {
                ["catalogVersion"] = BuiltInCatalogVersion,
                ["catalogStatus"] = "verified",
                ["firmwareFamily"] = firmwareFamily,
                ["legacyProtocolName"] = "SMA - CORE2 Modbus TCP",
                ["legacySource"] = "SMA/CORE2/SMA_CORE2_Command.vb",
                ["manualReference"] = "CORE2_STP_110-60_Sunspec_Modbus_Model_PICS_Overview_V12",
                ["manualRevision"] = "V12",
                ["modbusAddressOffset"] = "-1",
                ["sourceType"] = "manufacturer-pics"
            });
    }

    /// <summary>
    /// Every brand gets the same eight registers; only the id, brand, model and profile code
    /// change. With needsRegisterVerification true, these drivers end up field-validation-required
    /// and beta. Only ac_frequency has a scale other than 1.
    /// </summary>
    private static DeviceDriverDefinition SunSpecInverter(
        string driverId,
        string brand,
        string model,
        string profileCode) => ModbusDriver(
        driverId,
        brand,
        model,
        "inverter",
        profileCode,
        502,
        1,
        new[]
        {
            Register("ac_current", 40187, 1, "int16", unit: "A"),
            Register("ac_voltage", 40193, 1, "int16", unit: "V"),
            Register("ac_power", 40201, 1, "int16", unit: "W"),
            Register("ac_frequency", 40203, 1, "uint16", 0.01m, "Hz"),
            Register("energy_total", 40207, 2, "uint32", unit: "Wh"),
            Register("dc_power", 40209, 1, "int16", unit: "W"),
            Register("temperature", 40219, 1, "int16", unit: "C"),
            Register("operating_state", 40231, 1, "uint16")
        },
        new Dictionary<string, string>
        {
            ["standard"] = "SunSpec Modbus",
            ["sourceType"] = "common-profile",
            ["needsRegisterVerification"] = "true"
        });

    /// <summary>
    /// Twelve two-unit float32 registers at consecutive addresses from 30001 to 30023, with device
    /// type network-analyzer. power_factor, frequency, energy_import and energy_export get standard
    /// codes; the voltage, current and total power codes get none. As template drivers they end up
    /// beta.
    /// </summary>
    private static DeviceDriverDefinition MeterDriver(string driverId, string brand, string model, string profileCode) =>
        ModbusDriver(driverId, brand, model, "network-analyzer", profileCode, 502, 1, new[]
        {
            Register("voltage_l1", 30001, 2, "float32", unit: "V"),
            Register("voltage_l2", 30003, 2, "float32", unit: "V"),
            Register("voltage_l3", 30005, 2, "float32", unit: "V"),
            Register("current_l1", 30007, 2, "float32", unit: "A"),
            Register("current_l2", 30009, 2, "float32", unit: "A"),
            Register("current_l3", 30011, 2, "float32", unit: "A"),
            Register("active_power_total", 30013, 2, "float32", unit: "kW"),
            Register("reactive_power_total", 30015, 2, "float32", unit: "kvar"),
            Register("power_factor", 30017, 2, "float32"),
            Register("frequency", 30019, 2, "float32", unit: "Hz"),
            Register("energy_import", 30021, 2, "float32", unit: "kWh"),
            Register("energy_export", 30023, 2, "float32", unit: "kWh")
        }, new Dictionary<string, string>
            { ["sourceType"] = "template", ["needsRegisterVerification"] = "true" });

    /// <summary>
    /// Six single-unit registers at 30001–30006, mostly scaled by 0.1. Only ambient_temperature and
    /// wind_speed receive standard codes.
    /// </summary>
    private static DeviceDriverDefinition WeatherDriver(string driverId, string brand, string model, string profileCode) =>
        ModbusDriver(driverId, brand, model, "weather-station", profileCode, 502, 1, new[]
        {
            Register("ambient_temperature", 30001, 1, "int16", 0.1m, "C"),
            Register("relative_humidity", 30002, 1, "uint16", 0.1m, "%"),
            Register("wind_speed", 30003, 1, "uint16", 0.1m, "m/s"),
            Register("wind_direction", 30004, 1, "uint16", unit: "deg"),
            Register("pressure", 30005, 1, "uint16", 0.1m, "hPa"),
            Register("rain", 30006, 1, "uint16", 0.1m, "mm")
        }, new Dictionary<string, string>
            { ["sourceType"] = "template", ["needsRegisterVerification"] = "true" });

    /// <summary>
    /// Five single-unit registers at 30001–30005 with device type solarimeter. Only
    /// module_temperature receives a standard code; irradiance_poa and irradiance_ghi do not match
    /// any case in StandardCodeFor.
    /// </summary>
    private static DeviceDriverDefinition IrradianceDriver(string driverId, string brand, string model, string profileCode) =>
        ModbusDriver(driverId, brand, model, "solarimeter", profileCode, 502, 1, new[]
        {
            Register("irradiance_poa", 30001, 1, "uint16", unit: "W/m2"),
            Register("irradiance_ghi", 30002, 1, "uint16", unit: "W/m2"),
            Register("module_temperature", 30003, 1, "int16", 0.1m, "C"),
            Register("cell_temperature", 30004, 1, "int16", 0.1m, "C"),
            Register("sensor_status", 30005, 1, "uint16")
        }, new Dictionary<string, string>
            { ["sourceType"] = "template", ["needsRegisterVerification"] = "true" });

    /// <summary>
    /// Eight string currents at 30001–30008 in steps of 0.01 A, then dc_voltage at 30020 and three
    /// status or temperature registers at 30030–30032. cabinet_temperature gets no standard code
    /// here because that case applies only to inverters.
    /// </summary>
    private static DeviceDriverDefinition CombinerDriver(string driverId, string brand, string model, string profileCode) =>
        ModbusDriver(driverId, brand, model, "string-combiner", profileCode, 502, 1, new[]
        {
            Register("string_current_01", 30001, 1, "uint16", 0.01m, "A"),
            Register("string_current_02", 30002, 1, "uint16", 0.01m, "A"),
            Register("string_current_03", 30003, 1, "uint16", 0.01m, "A"),
            Register("string_current_04", 30004, 1, "uint16", 0.01m, "A"),
            Register("string_current_05", 30005, 1, "uint16", 0.01m, "A"),
            Register("string_current_06", 30006, 1, "uint16", 0.01m, "A"),
            Register("string_current_07", 30007, 1, "uint16", 0.01m, "A"),
            Register("string_current_08", 30008, 1, "uint16", 0.01m, "A"),
            Register("dc_voltage", 30020, 1, "uint16", 0.1m, "V"),
            Register("surge_protection_status", 30030, 1, "uint16"),
            Register("breaker_status", 30031, 1, "uint16"),
            Register("cabinet_temperature", 30032, 1, "int16", 0.1m, "C")
        }, new Dictionary<string, string>
            { ["sourceType"] = "template", ["needsRegisterVerification"] = "true" });

    /// <summary>
    /// Built with the constructor rather than ModbusDriver, so the transport is rs485, 19200 and 2
    /// fill the default port and unit id positions, and the parameters skip MergeDefaults. Without
    /// it they get no timezone or pollingProfile entries and use a case-sensitive dictionary.
    /// legacy-extracted makes these drivers field-validation-required with lifecycle legacy.
    /// </summary>
    private static DeviceDriverDefinition AuroraDriver(
        string driverId,
        string model,
        string legacyProtocolName,
        string energyCommand,
        string dailyParameters,
        string totalParameters)
    {
        // Four commands share the fixed command string "59" and differ only in parameter text.
        // Daily and total energy use the caller's command string with the caller's parameter
        // strings, for example "78" with "0 0 0 0 0 0" for aurora-string-legacy-v1.
        return new DeviceDriverDefinition(
            driverId,
            "Power-One / ABB / Fimer",
            model,
            "inverter",
            driverId,
            "rs485",
            19200,
            2,
            Array.Empty<RegisterDefinition>(),
            new[]
            {
                Command("grid_voltage", "Grid Voltage", "59", "1 0 0 0 0 0", "V"),
                Command("grid_current", "Grid Current", "59", "2 0 0 0 0 0", "A"),
                Command("grid_power", "Grid Power", "59", "3 0 0 0 0 0", "kW"),
                Command("daily_energy", "Daily Energy", energyCommand, dailyParameters, "kWh"),
                Command("total_energy", "Total Energy", energyCommand, totalParameters, "kWh"),
                Command("temperature", "Inverter Temperature", "59", "21 0 0 0 0 0", "C")
            },
            new Dictionary<string, string>
            {
                ["legacyProtocolName"] = legacyProtocolName,
                ["legacySource"] = "Aurora/Aurora_Command.vb",
                ["legacyCommandDefinitionsFound"] = "127",
                ["sourceType"] = "legacy-extracted",
                ["addressField"] = "indirizzo485oIP"
            });
    }

    /// <summary>
    /// Each Kaco entry has a single standard_request command, which maps to no standard code, so
    /// its capability summary lists no standard codes. The transport defaults to rs485 on port 0;
    /// only the XP Ethernet entry passes tcp-ip and 502. The parameters skip MergeDefaults, as in
    /// AuroraDriver.
    /// </summary>
    private static DeviceDriverDefinition KacoDriver(
        string driverId,
        string model,
        string legacyProtocolName,
        string command,
        string transport = "rs485",
        int defaultPort = 0)
    {
        return new DeviceDriverDefinition(
            driverId,
            "Kaco",
            model,
            "inverter",
            driverId,
            transport,
            defaultPort,
            1,
            Array.Empty<RegisterDefinition>(),
            new[] { Command("standard_request", "Richiesta standard", command, "nessuno", "") },
            new Dictionary<string, string>
            {
                ["legacyProtocolName"] = legacyProtocolName,
                ["legacySource"] = "Kaco/Kaco_Command.vb",
                ["legacyCommandDefinitionsFound"] = "5",
                ["sourceType"] = "legacy-extracted",
                ["addressField"] = "indirizzo485oIP"
            });
    }

    /// <summary>
    /// The transport is modbus-tcp but the driver has no registers, only eight commands. Read as an
    /// inverter, grid_power, total_energy, temperature and frequency receive standard codes, while
    /// grid_current, grid_voltage, dc_voltage and dc_current do not. Unlike the Aurora and Kaco
    /// entries, its parameters have no addressField.
    /// </summary>
    private static DeviceDriverDefinition EmersonDriver()
    {
        return new DeviceDriverDefinition(
            "emerson-unidrive-spv2-v1",
            "Emerson",
            "Unidrive SPV 2",
            "inverter",
            "emerson-unidrive-spv2-v1",
            "modbus-tcp",
            502,
            1,
            Array.Empty<RegisterDefinition>(),
            new[]
            {
                Command("grid_current", "RMS of Current at incomer", "#160.08", "nessuno", "A"),
                Command("grid_voltage", "RMS of actual AC voltage at incomer", "#160.11", "nessuno", "V"),
                Command("frequency", "Average of actual frequency at incomer", "#160.12", "nessuno", "Hz"),
                Command("grid_power", "Actual power at incomer", "#160.13", "nessuno", "kW"),
                Command("total_energy", "Absolute amount of energy fed to mains", "#160.17", "nessuno", "kWh"),
                Command("dc_voltage", "Actual DC voltage", "#160.19", "nessuno", "V"),
                Command("dc_current", "Actual DC Current", "#160.22", "nessuno", "A"),
                Command("temperature", "Actual ambient temperature measured in control cabinet", "#160.24", "nessuno", "C")
            },
            new Dictionary<string, string>
            {
                ["legacyProtocolName"] = "Emerson unidrive SPV 2 - Modbus TCP",
                ["legacySource"] = "Emerson/Emerson_Command.vb",
                ["legacyCommandDefinitionsFound"] = "27",
                ["sourceType"] = "legacy-extracted"
            });
    }

    /// <summary>
    /// Fixes the transport to modbus-tcp and leaves the commands empty for every register-based
    /// driver. Its parameters always pass through MergeDefaults.
    /// </summary>
    private static DeviceDriverDefinition ModbusDriver(
        string driverId,
        string brand,
        string model,
        string deviceType,
        string protocolProfileCode,
        int defaultPort,
        int defaultUnitId,
        IReadOnlyList<RegisterDefinition> registers,
        IReadOnlyDictionary<string, string> parameters)
    {
        return new DeviceDriverDefinition(
            driverId,
            brand,
            model,
            deviceType,
            protocolProfileCode,
            "modbus-tcp",
            defaultPort,
            defaultUnitId,
            registers,
            Array.Empty<DeviceCommandDefinition>(),
            MergeDefaults(parameters));
    }

    /// <summary>
    /// Defaults are a scale of 1, empty unit, description and category, no value map and no
    /// scale-factor link, so most template entries pass only code, address, length and type.
    /// </summary>
    private static RegisterDefinition Register(
        string code,
        int address,
        int length,
        string dataType,
        decimal scale = 1m,
        string unit = "",
        string description = "",
        string category = "",
        IReadOnlyDictionary<string, string>? valueMap = null,
        string scaleFactorCode = "")
    {
        // The boolean after unit is always true for every register built here.
        return new RegisterDefinition(code, address, length, dataType, scale, unit, true, description, category, valueMap,
            ScaleFactorCode: scaleFactorCode);
    }

    /// <summary>
    /// Every command built here has its last boolean argument set to true; codes and units come
    /// straight from the caller.
    /// </summary>
    private static DeviceCommandDefinition Command(
        string code,
        string description,
        string command,
        string parameters,
        string unit)
    {
        return new DeviceCommandDefinition(code, description, command, parameters, unit, true);
    }

    /// <summary>
    /// Copies the parameters into a dictionary that ignores case, then sets timezone and
    /// pollingProfile. Indexer assignment overwrites, so a supplied "Timezone" or "pollingprofile"
    /// value is replaced by these defaults, and a duplicate key differing only in case in the input
    /// would throw while copying.
    /// </summary>
    private static IReadOnlyDictionary<string, string> MergeDefaults(IReadOnlyDictionary<string, string> parameters)
    {
        return new Dictionary<string, string>(parameters, StringComparer.OrdinalIgnoreCase)
        {
            ["timezone"] = "Europe/Rome",
            ["pollingProfile"] = "standard"
        };
    }
}
