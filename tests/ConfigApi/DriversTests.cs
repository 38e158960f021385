/*
 * Exercises the driver catalog endpoints of the Config API end to end, each test on its own
 * ConfigApiFactory host and HttpClient. The tests cover catalog reads and validation,
 * standard-measurement mapping suggestions, creating a device from a driver, deployment refresh
 * and signed catalog packages. Several tests also change the installed catalog directly through
 * the host's IMutableDriverCatalogRepository before calling the API, so the HTTP results reflect
 * that altered state. SaveDeviceFromDriver, Form, Tamper and Read are shared helpers. Read fails
 * the test with the status code and body whenever a response is not a success.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;
using static PrileBex.Next.Tests.ConfigApi.ConfigApiFactory;

namespace PrileBex.Next.Tests.ConfigApi;

public sealed class DriversTests
{
    /// <summary>
    /// AgentId comes from ConfigApiFactory through the static using, so this path always addresses
    /// the factory's agent configuration.
    /// </summary>
    private const string Agent = $"/api/configuration/agents/{AgentId}";
    private const string Packages = "/api/drivers/packages";

    [Fact]
    public async Task Reads_the_catalog_and_its_validation()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();

        // The whole catalog is kept so later assertions can compare counts against it and pick
        // drivers out by id.
        var drivers = (await client.GetFromJsonAsync<DeviceDriverDefinition[]>("/api/drivers"))!;
        Assert.Contains(drivers, item => item.DriverId == "fronius-symo-v1");
        // Lookup by id ignores case: the upper-case id resolves to the same Fronius driver.
        Assert.Equal("inverter", (await client.GetFromJsonAsync<DeviceDriverDefinition>("/api/drivers/FRONIUS-SYMO-V1"))!.DeviceType);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/drivers/ignoto")).StatusCode);
        var summary = (await client.GetFromJsonAsync<DriverCatalogValidationSummary>("/api/drivers/validation"))!;
        // Every driver lands in exactly one of the three validation outcomes, so passed + warning
        // + blocked must equal the catalog size.
        Assert.Equal((drivers.Length, drivers.Length), (summary.DriverCount, summary.Passed + summary.Warning + summary.Blocked));
        Assert.Equal("passed", (await client.GetFromJsonAsync<DriverValidationReport>("/api/drivers/fronius-symo-v1/validation"))!.Status);

        // An rs485 baud rate above the TCP port range is valid; a register without code is reported.
        var aurora = drivers.Single(item => item.DriverId == "aurora-string-legacy-v1");
        // The validator runs in-process on a record copy made with a with expression, so the
        // catalog served by the API is left untouched.
        Assert.DoesNotContain(DriverDefinitionValidator.Validate(aurora with { DefaultPort = 115200 }).Issues, issue => issue.Code == "default_port_invalid");
        var fronius = drivers.Single(item => item.DriverId == "fronius-symo-v1");
        // The appended register copies the first one with Code forced to null through the
        // null-forgiving operator, which is how the missing-code check is reached.
        var uncoded = DriverDefinitionValidator.Validate(fronius with { Registers = [.. fronius.Registers, fronius.Registers[0] with { Code = null! }] });
        Assert.Contains(uncoded.Issues, issue => issue.Code == "measurement_code_missing");
    }

    [Fact]
    public async Task Lists_the_standards_and_suggests_mappings()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();

        Assert.Contains((await client.GetFromJsonAsync<StandardMeasurementCatalogResponse>("/api/drivers/standards"))!.Definitions, item => item.Code == "pv_ac_power");
        // The device type is sent capitalised to check that it comes back lower case, and dc_power
        // is given an ampere unit.
        var request = new StandardMappingSuggestionRequest("Inverter",
        [
            new("ac_power", "Potenza AC", "kW"), new("total_energy", "Energia", "Wh"), new("dc_power", "Corrente DC", "A"),
            new("temperature", "Temperatura", "C"), new("stato", "Stato", "", "operating_state")
        ]);
        var response = await Read<StandardMappingSuggestionResponse>(await client.PostAsJsonAsync("/api/drivers/standards/suggest", request));
        // Four required standards, all covered and all safe to apply automatically; the single
        // review item is the DC power suggestion checked next.
        Assert.Equal(("inverter", 4, 4, 4, 1), (response.DeviceType, response.RequiredCount, response.RequiredCovered, response.SafeSuggestionCount, response.ReviewCount));
        // An ampere unit on a power standard makes the match unit-incompatible, so it is held for
        // review instead of being counted as safe.
        Assert.Equal(("review", false), (response.Suggestions.Single(item => item.StandardCode == "pv_dc_power").Status, response.Suggestions.Single(item => item.StandardCode == "pv_dc_power").UnitCompatible));

        // A whitespace-only device type is rejected with 400, and the error code appears in the
        // body.
        var bad = await client.PostAsJsonAsync("/api/drivers/standards/suggest", request with { DeviceType = " " });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Contains("standard_mapping_request_invalid", await bad.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Suggestions_keep_current_mappings_list_missing_required_values_and_leave_ties_to_review()
    {
        await using var app = new ConfigApiFactory();
        // p_ac is already mapped to pv_ac_power, and two temperature measurements compete for the
        // same standard.
        var request = new StandardMappingSuggestionRequest("inverter",
            [new("p_ac", "Potenza", "W"), new("temperature", "T", "°C"), new("heatsink_temperature", "T dissipatore", "°C")],
            [new("pv_ac_power", "p_ac")]);
        var response = await Read<StandardMappingSuggestionResponse>(await app.CreateClient().PostAsJsonAsync("/api/drivers/standards/suggest", request));

        // Keyed by standard code; ToDictionary would throw if the response listed a standard
        // twice.
        var byCode = response.Suggestions.ToDictionary(item => item.StandardCode);
        Assert.Equal(("mapped", "p_ac"), (byCode["pv_ac_power"].Status, byCode["pv_ac_power"].MeasurementCode));
        // The tie between temperature and heatsink_temperature is not auto-applicable: one
        // candidate is suggested and the other appears as its single alternative.
        Assert.Equal(("review", false, 1), (byCode["inverter_temperature"].Status, byCode["inverter_temperature"].AutoApplicable, byCode["inverter_temperature"].Alternatives.Count));
        Assert.Equal("missing", byCode["pv_energy_total"].Status);
        // Only the existing mapping covers a required standard, two required standards have no
        // candidate, and nothing is safe to apply because the only open match is a tie.
        Assert.Equal((1, 2, 0), (response.RequiredCovered, response.MissingRequiredCount, response.SafeSuggestionCount));
    }

    [Fact]
    public async Task A_device_created_from_a_driver_is_accepted_by_the_configuration()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();

        // SaveDeviceFromDriver persists the configuration; reading it back shows the device keeps
        // the driver id it was created from.
        await SaveDeviceFromDriver(client);
        Assert.Equal("fronius-symo-v1", (await client.GetFromJsonAsync<AgentConfigurationResponse>(Agent))!.Devices.Single().DriverId);
        var compatibility = await Read<DriverCompatibilityResult>(await client.PostAsJsonAsync("/api/drivers/fronius-symo-v1/compatibility",
            new DriverCompatibilityRequest("Symo 8.2-3-M", "1.20", "rs485")));
        Assert.Equal("incompatible", compatibility.Status);
    }

    [Fact]
    public async Task Deployments_are_listed_and_a_refresh_moves_the_configuration_on()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        // version is the configuration version the save returned, and the refresh below uses it as
        // the expected version.
        var version = await SaveDeviceFromDriver(client);
        // An earlier catalog entry with the same protocol profile does not replace the device's own driver.
        var catalog = app.Services.GetRequiredService<IMutableDriverCatalogRepository>();
        // Spread syntax puts the renamed copy ahead of every installed driver, including the
        // original it was copied from.
        catalog.Install([catalog.GetDriver("fronius-symo-v1") with { DriverId = "fronius-copia-v1" }, .. catalog.GetDrivers()]);

        var deployment = Assert.Single((await client.GetFromJsonAsync<DriverDeploymentSummary>("/api/drivers/deployments"))!.Devices);
        Assert.Equal(("inv-fronius", "fronius-symo-v1"), (deployment.DeviceId, deployment.DriverId));
        var refresh = $"/api/drivers/deployments/{AgentId}/inv-fronius/refresh";
        // The refresh carries the expected configuration version and a reason; on success the
        // configuration moves forward by exactly one version.
        var refreshed = await Read<DriverDeploymentRefreshResult>(await client.PostAsJsonAsync(refresh, new DriverDeploymentRefreshRequest(version, "Allineamento")));
        Assert.Equal(version + 1, refreshed.ConfigurationVersion);
        // Repeating the request with the now stale version is refused with 409, so the version
        // works as an optimistic concurrency check.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync(refresh, new DriverDeploymentRefreshRequest(version, "Allineamento"))).StatusCode);
    }

    [Fact]
    public async Task Signed_catalog_packages_are_validated_installed_backed_up_and_restored()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        // The current catalog exported as a package archive, reused for every upload below.
        var package = await client.GetByteArrayAsync($"{Packages}/current");
        var report = await Read<DriverCatalogPackageValidationReport>(await client.PostAsync($"{Packages}/validate", Form(package)));
        Assert.Equal((true, "trusted"), (report.Valid, report.SignatureStatus));
        // The installed catalog's version becomes the expectedCurrentVersion guard for the
        // installs and the restore.
        var version = report.CurrentCatalogVersion;

        // A mismatched expectedCurrentVersion is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync($"{Packages}/install?expectedCurrentVersion=2020.01.01.1", Form(package))).StatusCode);
        // With the right version, installing the package over the unchanged catalog it was
        // exported from is refused with 422; the same install succeeds further down once a driver
        // has been removed.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.PostAsync($"{Packages}/install?expectedCurrentVersion={version}", Form(package))).StatusCode);
        // Even with allowUntrusted=true the altered drivers.json fails, and the 400 body names
        // SHA-256, so the content hash is checked apart from trust in the signature.
        var tampered = await client.PostAsync($"{Packages}/install?expectedCurrentVersion={version}&allowUntrusted=true", Form(Tamper(package)));
        Assert.Equal(HttpStatusCode.BadRequest, tampered.StatusCode);
        Assert.Contains("SHA-256", await tampered.Content.ReadAsStringAsync());

        // With one driver less installed, the exported package adds it back.
        var catalog = app.Services.GetRequiredService<IMutableDriverCatalogRepository>();
        // Reinstalls the catalog without apogee-sp-v1 straight through the repository; the later
        // installs still pass the same version guard.
        catalog.Install(catalog.GetDrivers().Where(item => item.DriverId != "apogee-sp-v1").ToArray());
        var installed = await Read<DriverCatalogPackageInstallResult>(await client.PostAsync($"{Packages}/install?expectedCurrentVersion={version}", Form(package)));
        Assert.Equal(report.DriverCount, installed.DriverCount);
        // The install backed up the catalog it replaced, so the only backup holds the reduced
        // catalog, one driver short.
        var backup = Assert.Single((await client.GetFromJsonAsync<DriverCatalogBackupInfo[]>($"{Packages}/backups"))!);
        Assert.Equal((installed.BackupFileName, report.DriverCount - 1), (backup.FileName, backup.DriverCount));
        // Restore takes no body, only the expected version; afterwards both the reported count and
        // the repository are back to the reduced catalog.
        var restored = await Read<DriverCatalogPackageInstallResult>(await client.PostAsync($"{Packages}/backups/{backup.FileName}/restore?expectedCurrentVersion={version}", null));
        Assert.Equal(report.DriverCount - 1, restored.DriverCount);
        Assert.DoesNotContain(catalog.GetDrivers(), item => item.DriverId == "apogee-sp-v1");
    }

    /// <summary>
    /// Adds the device the Fronius driver makes to the agent's configuration and returns the saved version.
    /// </summary>
    private static async Task<int> SaveDeviceFromDriver(HttpClient client)
    {
        // The device returned here is then written into the agent configuration by the PUT below.
        var device = await Read<DeviceConfiguration>(await client.PostAsJsonAsync("/api/drivers/fronius-symo-v1/devices",
            new CreateDeviceFromDriverRequest("inv-fronius", "Inverter Fronius", "127.0.0.1", null, null)));
        // The created device is stamped with the catalog version of the driver it came from.
        Assert.False(string.IsNullOrEmpty(device.DriverCatalogVersion));
        var draft = (await client.GetFromJsonAsync<AgentConfigurationResponse>(Agent))!;
        // Replaces the draft's device list with just this device, so callers can expect a single
        // device, and returns the version the save assigned.
        return (await Read<AgentConfigurationResponse>(await client.PutAsJsonAsync(Agent, draft with { Devices = [device] }))).Version;
    }

    /// <summary>
    /// Sends the bytes as the multipart field package with file name catalog.zip.
    /// </summary>
    private static MultipartFormDataContent Form(byte[] package) =>
        new() { { new ByteArrayContent(package), "package", "catalog.zip" } };

    /// <summary>
    /// The same package with one character of the driver payload changed.
    /// </summary>
    private static byte[] Tamper(byte[] package)
    {
        // Rebuilds the archive entry by entry, copying every entry as text, so only drivers.json
        // differs from the original package.
        using var output = new MemoryStream();
        using (var source = new ZipArchive(new MemoryStream(package)))
        using (var copy = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in source.Entries)
            {
                var text = new StreamReader(entry.Open()).ReadToEnd();
                using var writer = new StreamWriter(copy.CreateEntry(entry.FullName).Open());
                // One letter changes and the text keeps its length, so only a content check can
                // tell the two packages apart.
                writer.Write(entry.FullName == "drivers.json" ? text.Replace("Symo / Eco / Primo", "Symo / Eco / Prima") : text);
            }
        }

        // ToArray runs after the inner using block has disposed the writing archive, which is when
        // ZipArchive writes its central directory; leaveOpen keeps output usable at that point.
        return output.ToArray();
    }

    private static async Task<T> Read<T>(HttpResponseMessage response)
    {
        // On failure the assertion message carries the numeric status and the response body, so
        // server-side errors show up in the test output.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }
}
