/*
 * Produces a short, repeatable fingerprint of a driver definition by serializing its identifying
 * fields, registers, commands and parameters to JSON and hashing the bytes with SHA-256.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Services;

public static class DriverDefinitionFingerprint
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static string Compute(DeviceDriverDefinition driver)
    {
        // The catalogVersion parameter is left out, so changing only that value keeps the
        // fingerprint; the other keys are sorted case-insensitively so the serialized order
        // follows the key names rather than the source order.
        var normalizedParameters = driver.Parameters
            .Where(item => !string.Equals(item.Key, "catalogVersion", StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);

        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            driver.DriverId,
            driver.Brand,
            driver.Model,
            driver.DeviceType,
            driver.ProtocolProfileCode,
            driver.Transport,
            driver.DefaultPort,
            driver.DefaultUnitId,
            driver.Registers,
            driver.Commands,
            Parameters = normalizedParameters
        }, JsonOptions);

        // Only the first 16 lowercase hex characters, that is 64 bits of the hash, are kept.
        return Convert.ToHexStringLower(SHA256.HashData(bytes))[..16];
    }
}
