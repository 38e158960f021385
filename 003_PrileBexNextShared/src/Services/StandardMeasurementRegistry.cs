/*
 * Holds a fixed catalog of standard plant measurements and answers questions about it. It reports
 * whether a code exists, which codes a device must or should provide, and whether a code suits a
 * device type or meter role. Code lookups go through a case-insensitive dictionary built from the
 * catalog. Profile queries trim and lowercase the type and role, collect codes in a set, and
 * return them in catalog order. Meter roles matter only when the type is "meter" or
 * "network-analyzer".
 */
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Shared.Services;

/// <summary>
/// Vocabolario condiviso e versionato delle misure standard dell'impianto.
/// </summary>
public static class StandardMeasurementRegistry
{
    public const string CatalogVersion = "2026.08.01.2";
    public static readonly DateTimeOffset PublishedAtUtc = new(2026, 8, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each entry follows the Definition parameter order: code, label, description, quantity, unit,
    /// scope, cumulative flag, compatible device types, candidate names and requiring device types.
    /// Candidate names repeat across entries: "active_power_total" appears under pv_ac_power,
    /// internal_consumption_power, sub_consumption_power and battery_power, and "temperature" under
    /// both inverter_temperature and ambient_temperature. A candidate alone therefore does not
    /// identify a code.
    /// </summary>
    public static IReadOnlyList<StandardMeasurementDefinition> Definitions { get; } =
    [
        Definition("pv_ac_power", "Potenza prodotta AC", "Potenza fotovoltaica disponibile dopo la conversione dell'inverter.", "power", "W", "production", false, ["inverter", "network-analyzer", "meter"], ["grid_power", "ac_power", "production_power", "active_power_total", "active_power_export", "active_power_import"], ["inverter"]),
        Definition("pv_dc_power", "Potenza fotovoltaica DC", "Potenza sul lato continuo, utile per calcolare il rendimento di conversione.", "power", "W", "production", false, ["inverter"], ["dc_power"], []),
        Definition("pv_energy_total", "Energia prodotta totale", "Contatore progressivo dell'energia fotovoltaica prodotta.", "energy", "kWh", "production", true, ["inverter", "network-analyzer", "meter"], ["total_energy", "energy_total", "lifetime_active_energy"], ["inverter"]),
        Definition("inverter_temperature", "Temperatura inverter", "Temperatura interna, del dissipatore o dell'armadio dell'inverter.", "temperature", "°C", "device", false, ["inverter"], ["temperature", "cabinet_temperature", "heatsink_temperature"], ["inverter"]),
        Definition("operating_state", "Stato operativo", "Stato corrente normalizzato del dispositivo.", "state", "", "device", false, ["inverter", "network-analyzer", "meter", "string-combiner", "battery"], ["operating_state", "device_status", "status"], ["inverter"]),
        Definition("grid_import_power", "Potenza prelevata", "Potenza istantanea assorbita dalla rete elettrica.", "power", "W", "grid", false, ["network-analyzer", "meter"], ["active_power_import", "grid_import"], []),
        Definition("grid_export_power", "Potenza immessa", "Potenza istantanea ceduta alla rete elettrica.", "power", "W", "grid", false, ["network-analyzer", "meter"], ["active_power_export", "grid_export"], []),
        Definition("grid_import_energy", "Energia prelevata", "Contatore progressivo dell'energia assorbita dalla rete.", "energy", "kWh", "grid", true, ["network-analyzer", "meter"], ["active_energy_import", "energy_import"], []),
        Definition("grid_export_energy", "Energia immessa", "Contatore progressivo dell'energia ceduta alla rete.", "energy", "kWh", "grid", true, ["network-analyzer", "meter"], ["active_energy_export", "energy_export"], []),
        Definition("internal_consumption_power", "Potenza consumata dall'utenza", "Potenza istantanea assorbita dai carichi generali dell'impianto, distinta dal prelievo di rete.", "power", "W", "consumption", false, ["network-analyzer", "meter"], ["consumption_power", "load_power", "active_power_total", "active_power_import"], []),
        Definition("internal_consumption_energy", "Energia consumata dall'utenza", "Contatore progressivo dell'energia assorbita dai carichi generali dell'impianto.", "energy", "kWh", "consumption", true, ["network-analyzer", "meter"], ["consumption_energy", "load_energy", "energy_import", "active_energy_import"], []),
        Definition("sub_consumption_power", "Potenza della sotto-utenza", "Potenza istantanea di una linea, reparto o carico interno; non rappresenta il consumo totale dell'impianto.", "power", "W", "sub-consumption", false, ["network-analyzer", "meter"], ["sub_consumption_power", "load_power", "active_power_total", "active_power_import"], []),
        Definition("sub_consumption_energy", "Energia della sotto-utenza", "Contatore progressivo di una linea, reparto o carico interno.", "energy", "kWh", "sub-consumption", true, ["network-analyzer", "meter"], ["sub_consumption_energy", "load_energy", "energy_import", "active_energy_import"], []),
        Definition("battery_power", "Potenza batteria", "Potenza istantanea dell'accumulo: positiva in scarica verso l'impianto, negativa in carica.", "power", "W", "storage", false, ["battery", "inverter", "network-analyzer", "meter"], ["battery_power", "storage_power", "bess_power", "active_power_total"], ["battery"]),
        Definition("battery_charge_power", "Potenza di carica batteria", "Potenza istantanea assorbita dall'accumulo, espressa come valore positivo.", "power", "W", "storage", false, ["battery", "inverter", "network-analyzer", "meter"], ["battery_charge_power", "storage_charge_power", "charge_power"], []),
        Definition("battery_discharge_power", "Potenza di scarica batteria", "Potenza istantanea erogata dall'accumulo, espressa come valore positivo.", "power", "W", "storage", false, ["battery", "inverter", "network-analyzer", "meter"], ["battery_discharge_power", "storage_discharge_power", "discharge_power"], []),
        Definition("battery_state_of_charge", "Stato di carica batteria", "Energia disponibile nell'accumulo rispetto alla capacita utile.", "percent", "%", "storage", false, ["battery", "inverter", "network-analyzer", "meter"], ["battery_state_of_charge", "state_of_charge", "soc"], []),
        Definition("battery_charge_energy", "Energia caricata in batteria", "Contatore progressivo dell'energia assorbita dall'accumulo.", "energy", "kWh", "storage", true, ["battery", "inverter", "network-analyzer", "meter"], ["battery_charge_energy", "storage_charge_energy", "charge_energy", "energy_import"], []),
        Definition("battery_discharge_energy", "Energia scaricata dalla batteria", "Contatore progressivo dell'energia erogata dall'accumulo.", "energy", "kWh", "storage", true, ["battery", "inverter", "network-analyzer", "meter"], ["battery_discharge_energy", "storage_discharge_energy", "discharge_energy", "energy_export"], []),
        Definition("battery_temperature", "Temperatura batteria", "Temperatura del pacco batteria o del sistema di accumulo.", "temperature", "°C", "storage", false, ["battery", "inverter"], ["battery_temperature", "storage_temperature", "cell_temperature"], []),
        Definition("power_factor", "Fattore di potenza", "Rapporto tra potenza attiva e apparente.", "ratio", "", "grid", false, ["inverter", "network-analyzer", "meter"], ["power_factor"], []),
        Definition("grid_frequency", "Frequenza di rete", "Frequenza elettrica misurata sul lato AC.", "frequency", "Hz", "grid", false, ["inverter", "network-analyzer", "meter"], ["frequency"], []),
        Definition("irradiance", "Irraggiamento", "Irraggiamento solare sul piano dei moduli.", "irradiance", "W/m²", "weather", false, ["weather-station", "solarimeter"], ["irradiance", "plane_of_array_irradiance", "solar_irradiance"], ["weather-station", "solarimeter"]),
        Definition("ambient_temperature", "Temperatura ambiente", "Temperatura dell'aria presso l'impianto.", "temperature", "°C", "weather", false, ["weather-station"], ["ambient_temperature", "air_temperature", "temperature"], []),
        Definition("module_temperature", "Temperatura moduli", "Temperatura rilevata sul modulo fotovoltaico.", "temperature", "°C", "weather", false, ["weather-station", "solarimeter"], ["module_temperature", "panel_temperature"], []),
        Definition("wind_speed", "Velocità del vento", "Velocità del vento presso l'impianto.", "speed", "m/s", "weather", false, ["weather-station"], ["wind_speed"], [])
    ];

    /// <summary>
    /// Static initializers run in textual order, so Definitions must stay declared above this
    /// field. Two codes that differ only in case would make ToDictionary throw during type
    /// initialization, leaving the whole class unusable.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, StandardMeasurementDefinition> ByCode =
        Definitions.ToDictionary(item => item.Code, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null or blank input returns false without a lookup. The lookup ignores case but does not
    /// trim, so a code with surrounding spaces is not found.
    /// </summary>
    public static bool Contains(string? code) =>
        !string.IsNullOrWhiteSpace(code) && ByCode.ContainsKey(code);

    /// <summary>
    /// Follows the same rules as Contains: case-insensitive and untrimmed, with null returned for
    /// blank or unknown codes.
    /// </summary>
    public static StandardMeasurementDefinition? Find(string? code) =>
        !string.IsNullOrWhiteSpace(code) && ByCode.TryGetValue(code, out var definition) ? definition : null;

    /// <summary>
    /// The type is matched case-insensitively but is not trimmed here. For example, "Inverter"
    /// yields pv_ac_power, pv_energy_total, inverter_temperature and operating_state, in catalog
    /// order.
    /// </summary>
    public static IReadOnlyList<string> RequiredForDeviceType(string? deviceType) =>
        string.IsNullOrWhiteSpace(deviceType)
            ? []
            : Definitions
                .Where(item => item.RequiredForDeviceTypes.Contains(deviceType!, StringComparer.OrdinalIgnoreCase))
                .Select(item => item.Code)
                .ToArray();

    /// <summary>
    /// The role is read from the "role" parameter. Missing Parameters or a missing key gives null,
    /// which normalizes to "" and adds no role codes.
    /// </summary>
    public static IReadOnlyList<string> RequiredForDevice(DeviceConfiguration device) =>
        RequiredForDeviceProfile(device.DeviceType, device.Parameters?.GetValueOrDefault("role"));

    public static IReadOnlyList<string> RequiredForDeviceProfile(string? deviceType, string? deviceRole)
    {
        var type = Normalize(deviceType);
        var role = Normalize(deviceRole);
        // For type "meter" with role "grid-meter", the type-based list is empty because no entry
        // requires "meter". The switch below then adds grid_import_power and grid_export_power.
        var required = RequiredForDeviceType(type).ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (IsMeterType(type))
        {
            // Roles match only after trimming and lowercasing, so " Grid-Meter " selects the grid
            // case. An unknown role adds nothing.
            switch (role)
            {
                case "production-meter":
                    required.Add("pv_ac_power");
                    break;
                case "grid-meter":
                    required.Add("grid_import_power");
                    required.Add("grid_export_power");
                    break;
                case "consumption-meter":
                    required.Add("internal_consumption_power");
                    break;
                case "sub-meter":
                    required.Add("sub_consumption_power");
                    break;
                case "battery-meter":
                    required.Add("battery_power");
                    break;
            }
        }

        // Filtering the catalog by the set returns codes in catalog order without duplicates,
        // whatever order they were added in.
        return Definitions.Where(item => required.Contains(item.Code)).Select(item => item.Code).ToArray();
    }

    public static IReadOnlyList<string> RecommendedForDevice(DeviceConfiguration device) =>
        RecommendedForDeviceProfile(device.DeviceType, device.Parameters?.GetValueOrDefault("role"));

    public static IReadOnlyList<string> RecommendedForDeviceProfile(string? deviceType, string? deviceRole)
    {
        var type = Normalize(deviceType);
        var role = Normalize(deviceRole);
        // Unlike the required list, nothing comes from the catalog's requiring device types.
        // Recommendations come only from the role switch and the battery check below.
        var recommended = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (IsMeterType(type))
        {
            switch (role)
            {
                case "production-meter":
                    recommended.Add("pv_energy_total");
                    break;
                case "grid-meter":
                    recommended.Add("grid_import_energy");
                    recommended.Add("grid_export_energy");
                    break;
                case "consumption-meter":
                    recommended.Add("internal_consumption_energy");
                    break;
                case "sub-meter":
                    recommended.Add("sub_consumption_energy");
                    break;
                case "battery-meter":
                    recommended.Add("battery_charge_energy");
                    recommended.Add("battery_discharge_energy");
                    break;
            }
        }

        // This applies whatever the role, because "battery" is not a meter type and the role
        // switch is skipped. Type "Battery" yields battery_state_of_charge, battery_charge_energy
        // and battery_discharge_energy.
        if (type == "battery")
        {
            recommended.Add("battery_state_of_charge");
            recommended.Add("battery_charge_energy");
            recommended.Add("battery_discharge_energy");
        }

        return Definitions.Where(item => recommended.Contains(item.Code)).Select(item => item.Code).ToArray();
    }

    public static bool IsRoleCompatible(string? deviceType, string? deviceRole, string? standardCode)
    {
        var type = Normalize(deviceType);
        var role = Normalize(deviceRole);
        var code = Normalize(standardCode);
        // A non-meter type, a blank role or a blank code counts as compatible. Restrictions apply
        // only to meter types that carry a role.
        if (!IsMeterType(type) || string.IsNullOrWhiteSpace(role) || string.IsNullOrWhiteSpace(code))
        {
            return true;
        }

        // Only codes tied to some meter role are restricted. Codes such as power_factor,
        // grid_frequency or operating_state, and codes missing from the catalog, pass for any
        // role.
        var constrained = code is
            "pv_ac_power" or "pv_energy_total" or
            "grid_import_power" or "grid_export_power" or "grid_import_energy" or "grid_export_energy" or
            "internal_consumption_power" or "internal_consumption_energy" or
            "sub_consumption_power" or "sub_consumption_energy" or
            "battery_power" or "battery_charge_power" or "battery_discharge_power" or
            "battery_state_of_charge" or "battery_charge_energy" or "battery_discharge_energy" or
            "battery_temperature";
        if (!constrained)
        {
            return true;
        }

        // A constrained code must belong to the meter's own role. For example, grid-meter with
        // pv_ac_power gives false, and an unrecognized role falls to true.
        return role switch
        {
            "production-meter" => code is "pv_ac_power" or "pv_energy_total",
            "grid-meter" => code is "grid_import_power" or "grid_export_power" or "grid_import_energy" or "grid_export_energy",
            "consumption-meter" => code is "internal_consumption_power" or "internal_consumption_energy",
            "sub-meter" => code is "sub_consumption_power" or "sub_consumption_energy",
            "battery-meter" => code is "battery_power" or "battery_charge_power" or "battery_discharge_power" or
                "battery_state_of_charge" or "battery_charge_energy" or "battery_discharge_energy" or "battery_temperature",
            _ => true
        };
    }

    /// <summary>
    /// Unlike IsRoleCompatible, an unknown code or a blank type returns false. For example, "meter"
    /// with "irradiance" is false because irradiance lists only weather-station and solarimeter.
    /// </summary>
    public static bool IsDeviceTypeCompatible(string? deviceType, string? standardCode)
    {
        var definition = Find(standardCode);
        var type = Normalize(deviceType);
        return definition is not null &&
            !string.IsNullOrWhiteSpace(type) &&
            definition.DeviceTypes.Contains(type, StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsMeterType(string? value) =>
        value is "meter" or "network-analyzer";

    /// <summary>
    /// Null becomes "", so the switches and IsMeterType never receive null.
    /// </summary>
    private static string Normalize(string? value) => value?.Trim().ToLowerInvariant() ?? "";

    /// <summary>
    /// The arguments are passed positionally to the StandardMeasurementDefinition constructor, so
    /// each catalog entry must keep this parameter order.
    /// </summary>
    private static StandardMeasurementDefinition Definition(
        string code,
        string label,
        string description,
        string quantity,
        string preferredUnit,
        string scope,
        bool cumulative,
        IReadOnlyList<string> deviceTypes,
        IReadOnlyList<string> candidates,
        IReadOnlyList<string> requiredForDeviceTypes) =>
        new(code, label, description, quantity, preferredUnit, scope, cumulative, deviceTypes, candidates, requiredForDeviceTypes);
}
