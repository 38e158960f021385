/*
 * Decides whether a device's driver needs an on-site check of its register map and, if so, whether
 * the device's recorded confirmation still holds. IsRequired sets the requirement, and Evaluate
 * then runs its checks in a fixed order, returning the first failing reason through Missing. A
 * confirmation counts only while the model, firmware and driver definition version it recorded
 * still match the current values.
 */
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Services;

/// <summary>
/// Gate servizio: i driver non certificati oppure non stable sono letture a rischio,
/// perciò richiedono che l'operatore confermi sul campo modello/firmware e fonte.
/// Il check non promuove certificazione, support contract né release channel.
/// </summary>
public static class DriverFieldValidation
{
    /// <summary>
    /// A null Catalog fails both comparisons, so the check is required; for example, status
    /// "Verified" with stage "beta" still requires it.
    /// </summary>
    public static bool IsRequired(DeviceDriverDefinition driver) => !string.Equals(driver.Catalog?.ValidationStatus, "verified", StringComparison.OrdinalIgnoreCase)
        || !string.Equals(driver.Catalog?.ReleaseStage, "stable", StringComparison.OrdinalIgnoreCase)
        || string.Equals(driver.Parameters.GetValueOrDefault("needsRegisterVerification"), "true", StringComparison.OrdinalIgnoreCase);

    public static DriverFieldValidationAssessment Evaluate(
        DeviceConfiguration device,
        DeviceDriverDefinition driver,
        DateTimeOffset? nowUtc = null)
    {
        if (!IsRequired(driver)) return new(false, true, "Mappa verificata dal catalogo.");
        if (string.IsNullOrWhiteSpace(device.DeviceModel))
            return Missing("Indicare il modello esatto riportato sulla targhetta.");
        if (string.IsNullOrWhiteSpace(device.FirmwareVersion))
            return Missing("Indicare la versione firmware letta dal dispositivo.");
        // The reference is measured after trimming, so "  p.12  " counts as 4 characters and is
        // rejected.
        if (string.IsNullOrWhiteSpace(device.DriverFieldValidationReference) || device.DriverFieldValidationReference.Trim().Length < 8)
            return Missing("Indicare manuale, revisione e pagina usati per verificare la mappa.");
        if (device.DriverFieldValidatedAtUtc is null)
            return Missing("Confermare esplicitamente la verifica sul campo.");
        // The snapshot taken at confirmation is compared trimmed and case-insensitively, so
        // editing the model or firmware afterwards voids the confirmation.
        if (!string.Equals(device.DriverFieldValidatedDeviceModel?.Trim(), device.DeviceModel?.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(device.DriverFieldValidatedFirmwareVersion?.Trim(), device.FirmwareVersion?.Trim(), StringComparison.OrdinalIgnoreCase))
            return Missing("Modello o firmware sono cambiati dopo la conferma: ripetere la verifica.");
        var definitionVersion = driver.Catalog?.DefinitionVersion?.Trim() ?? "";
        // An empty catalog version always fails this check.
        if (string.IsNullOrWhiteSpace(definitionVersion)
            || !string.Equals(device.DriverDefinitionVersion, definitionVersion, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(device.DriverFieldValidatedDefinitionVersion, definitionVersion, StringComparison.OrdinalIgnoreCase))
            return Missing("La conferma appartiene a una versione precedente del driver: ripetere la verifica.");

        // nowUtc lets callers fix the clock; otherwise the current UTC time is used.
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        // Up to five minutes of clock skew into the future is tolerated; past dates have no limit.
        if (device.DriverFieldValidatedAtUtc > now.AddMinutes(5))
            return Missing("La data della conferma non è valida: verificare l'orologio del sistema.");
        // Reached only after every check passes, so Value cannot be null here.
        return new(
            true,
            true,
            $"Confermata il {device.DriverFieldValidatedAtUtc.Value:O} con riferimento '{device.DriverFieldValidationReference.Trim()}'.");
    }

    private static DriverFieldValidationAssessment Missing(string reason) => new(true, false, reason);
}
