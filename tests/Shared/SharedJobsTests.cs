/*
 * Tests shared building blocks one at a time: telemetry unit normalisation, unit conversion,
 * Aurora framing, backup archives, atomic JSON writes, request signatures, license persistence and
 * legacy data migration. Each test that touches the disk works inside _folder. That folder is
 * created when the class is constructed and deleted recursively in Dispose. Because xUnit builds a
 * new instance for every test, each test starts with an empty folder and none of them sees files
 * left by another.
 */
using System.IO.Compression;
using System.Text.Json;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Security;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.Tests.Shared;

public sealed class SharedJobsTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory adds a random suffix to the prefix, so two instances never share a
    /// folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("prilebex-shared-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void TelemetryProcessorPublishesStandardValuesInTheirPreferredUnit()
    {
        var now = DateTimeOffset.UtcNow;
        // The inverter reads ac_power in kW and temperature in °C. The second mapping points the
        // °C register at the energy code pv_energy_total, which produces the mismatch that the
        // last assertion expects.
        var inverter = new DeviceConfiguration(
            "inv-1", "Inverter 1", "inverter", new DeviceConnectionSettings("modbus-tcp", "127.0.0.1", 502, 1), "generic",
            [new RegisterDefinition("ac_power", 0, 2, "float32", 1, "kW", true), new RegisterDefinition("temperature", 2, 1, "int16", 1, "°C", true)],
            [], new Dictionary<string, string>(),
            [new StandardMeasurementMapping("pv_ac_power", "ac_power"), new StandardMeasurementMapping("pv_energy_total", "temperature")]);
        var configuration = new AgentConfigurationResponse("agent-1", "plant-1", 1, now, new PollingSettings(60, 100, 3000), [inverter], new Dictionary<string, string>());

        var result = new TelemetryProcessor().Process(
            configuration,
            [new DeviceTelemetry("inv-1", [new MeasurementValue("ac_power", 2.5m, "kW", now), new MeasurementValue("temperature", 41m, "°C", now)])],
            now);

        var published = Assert.Single(result.Devices).Measurements;
        var power = Assert.Single(published, item => item.Code == "pv_ac_power");
        // The device reports 2.5 kW, and it is published as 2500 W. The standard value is
        // converted to the unit of the standard code, not kept in the device's unit.
        Assert.Equal(2500m, power.Value);
        Assert.Equal("W", power.Unit);
        // The incompatible mapping is not published as a value. It shows up as a quality issue
        // that carries the standard code.
        Assert.Contains(result.QualityIssues, issue => issue.Code == "standard_unit_mismatch" && issue.MeasurementCode == "pv_energy_total");
    }

    /// <summary>
    /// Rows traced: 1500 Wh to kWh gives 1.5. 1 MW to mW gives 1,000,000,000, so the case of the
    /// prefix matters. kW to kWh crosses from power to energy, so the conversion fails and
    /// converted stays 0. Identical units pass through unchanged.
    /// </summary>
    [Theory]
    [InlineData(1500, "Wh", "kWh", true, 1.5)]
    [InlineData(1, "MW", "mW", true, 1000000000)]
    [InlineData(1, "kW", "kWh", false, 0)]
    [InlineData(1, "W/m²", "W/m²", true, 1)]
    public void UnitConverterConvertsOnlyWithinOneQuantity(double value, string from, string to, bool expected, double result)
    {
        Assert.Equal(expected, MeasurementUnitConverter.TryConvert((decimal)value, from, to, out var converted));
        // A failed conversion must still leave converted at zero, which the kW to kWh row checks.
        Assert.Equal((decimal)result, converted);
        // AreCompatible must give the same answer as TryConvert on every row.
        Assert.Equal(expected, MeasurementUnitConverter.AreCompatible(from, to));
    }

    [Fact]
    public void AuroraFramesAreBuiltValidatedAndDecoded()
    {
        // CRC-16/X-25 of bytes 0-7, low byte first.
        Assert.Equal(new byte[] { 0x02, 0x3B, 0x01, 0, 0, 0, 0, 0, 0xFF, 0x2C }, AuroraProtocol.BuildRequest(2, 59, [1]));

        // Global state 6, 1234.5f big-endian, CRC.
        byte[] response = [0x00, 0x06, 0x44, 0x9A, 0x50, 0x00, 0xB8, 0x81];
        Assert.True(AuroraProtocol.TryValidateResponse(response, out var payload));
        Assert.Equal(1234.5f, AuroraProtocol.DecodeFloat(payload.AsSpan(2, 4)));

        // Flipping a single bit inside the payload must make the checksum check fail.
        response[3] ^= 1;
        Assert.False(AuroraProtocol.TryValidateResponse(response, out payload));
        // On failure the out payload is an empty array, not null and not the partial bytes.
        Assert.Empty(payload);
    }

    [Fact]
    public void BackupOfTheDataFolderValidatesAndATamperedOneDoesNot()
    {
        // The data folder holds a top-level JSON file, a nested revision file and a .tmp file.
        var data = Directory.CreateDirectory(Path.Combine(_folder, "data")).FullName;
        File.WriteAllText(Path.Combine(data, "configurations.json"), "{\"a\":1}");
        Directory.CreateDirectory(Path.Combine(data, "revisions"));
        File.WriteAllText(Path.Combine(data, "revisions", "1.json"), "{}");
        File.WriteAllText(Path.Combine(data, "half-written.tmp"), "x");
        var service = new DataBackupService("config-api", data);

        using var archive = new MemoryStream();
        service.CreateBackup(archive);
        archive.Position = 0;
        var report = service.Validate(archive);
        Assert.True(report.Valid, string.Join(" ", report.Errors));
        // Only the two JSON files are counted, so the .tmp file is left out of the count.
        Assert.Equal(2, report.FileCount);

        archive.Position = 0;
        // Update mode rewrites one entry in place, so the archive is still a readable zip and only
        // that entry's content differs. leaveOpen keeps the MemoryStream usable for the checks
        // that follow.
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Update, leaveOpen: true))
        {
            using var writer = new StreamWriter(zip.GetEntry("data/configurations.json")!.Open());
            writer.Write("{\"a\":2}");
        }

        archive.Position = 0;
        Assert.False(service.Validate(archive).Valid);
        archive.Position = 0;
        Assert.False(new DataBackupService("agent-worker", data).Validate(archive).Valid);
    }

    [Fact]
    public void DurableFileStoreWritesWholeFilesAndQuarantinesCorruptOnes()
    {
        var path = Path.Combine(_folder, "nested", "state.json");
        // The first write creates the missing nested directory. The second write replaces the
        // file, and the serialiser options write camelCase property names.
        DurableFileStore.WriteJsonAtomically(path, new { Version = 3 }, JsonSerializerOptions.Web);
        DurableFileStore.WriteJsonAtomically(path, new { Version = 4 }, JsonSerializerOptions.Web);
        Assert.Equal("{\"version\":4}", File.ReadAllText(path));
        // After two writes only one file exists in the directory, so no temporary file is left
        // beside the target.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));

        // Quarantine moves the file aside under a name containing .corrupt-. The health inspector
        // scans the whole test folder and counts exactly that one file as a recovery artifact.
        var quarantined = DurableFileStore.QuarantineCorruptFile(path);
        Assert.False(File.Exists(path));
        Assert.Contains(".corrupt-", quarantined);
        Assert.Equal(1, new PersistentStorageHealthInspector(_folder).Inspect().RecoveryArtifactCount);
    }

    [Fact]
    public void AgentRequestSignatureAcceptsItsOwnSignatureOnly()
    {
        byte[] body = [1, 2, 3];
        // The signature is built from the key, agent id, Unix timestamp, nonce, method, path with
        // query, and body. Each false assertion below changes one of these: the path, the body,
        // the key and the timestamp.
        var signature = AgentRequestSignature.Create("secret", "agent-1", 1_700_000_000, "n1", "POST", "/api/x?a=1", body);
        Assert.True(AgentRequestSignature.Verify(signature, "secret", "agent-1", 1_700_000_000, "n1", "POST", "/api/x?a=1", body));
        Assert.False(AgentRequestSignature.Verify(signature, "secret", "agent-1", 1_700_000_000, "n1", "POST", "/api/y?a=1", body));
        Assert.False(AgentRequestSignature.Verify(signature, "secret", "agent-1", 1_700_000_000, "n1", "POST", "/api/x?a=1", [1, 2, 4]));
        Assert.False(AgentRequestSignature.Verify(signature, "other", "agent-1", 1_700_000_000, "n1", "POST", "/api/x?a=1", body));
        Assert.False(AgentRequestSignature.Verify(signature, "secret", "agent-1", 1_700_000_001, "n1", "POST", "/api/x?a=1", body));
    }

    [Fact]
    public void SoftwareLicenseIsSavedAndLoadedButAnInvalidOneIsRefused()
    {
        var store = new SoftwareLicenseStore(Path.Combine(_folder, "license.json"));
        var registration = new SoftwareLicenseRegistration(SoftwareLicenseStore.CurrentSchemaVersion, "hw-1", "agent-1", "plant-1",
            "http://127.0.0.1:5000/", "http://127.0.0.1:5080/", "http://127.0.0.1:5090/", DateTimeOffset.UtcNow);
        store.Save(registration);
        // A new store opened on the same StatePath must read back a registration equal to the one
        // saved, which shows it is kept on disk and not only in memory.
        Assert.Equal(registration, new SoftwareLicenseStore(store.StatePath).Get());
        Assert.Equal("Archivio licenza non valido o non supportato.",
            Assert.Throws<InvalidDataException>(() => store.Save(registration with { ConfigApiBaseUrl = "not a url" })).Message);
    }

    [Fact]
    public void LegacyDataIsCopiedOnceAndPreserved()
    {
        var legacy = Directory.CreateDirectory(Path.Combine(_folder, "legacy")).FullName;
        File.WriteAllText(Path.Combine(legacy, "state.json"), "old");
        var layout = new PersistentStorageLayout("agent-worker", Path.Combine(_folder, "data"), legacy);

        // The first run copies the one legacy file. The new copy is then overwritten, so the
        // second run shows whether migration would copy over newer data.
        var first = layout.MigrateLegacyData();
        File.WriteAllText(Path.Combine(layout.DataDirectory, "state.json"), "new");
        var second = layout.MigrateLegacyData();

        Assert.Equal(("migrated", 1, true), (first.State, first.FileCount, first.LegacyDataPreserved));
        Assert.Equal("already-migrated", second.State);
        Assert.Equal("new", File.ReadAllText(Path.Combine(layout.DataDirectory, "state.json")));
        // Migration copies the legacy file and leaves the original in place.
        Assert.True(File.Exists(Path.Combine(legacy, "state.json")));
    }
}
