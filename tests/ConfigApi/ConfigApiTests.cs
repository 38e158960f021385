/*
 * Drives the Config API's configuration endpoints through an in-memory host: listing, saving with
 * version checks, revisions and restore, commissioning and activation, signed agent reads,
 * plant-scoped operators and health probes. Every test starts from the same seeded state, one
 * agent at configuration version 1, so the versions asserted count the saves made in that test.
 * Some steps reach past HTTP into services or repositories from the host's container to set up
 * states no route offers, such as a recorded device test or a revision in another plant.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Security;
using static PrileBex.Next.Tests.ConfigApi.ConfigApiFactory;

namespace PrileBex.Next.Tests.ConfigApi;

public sealed class ConfigApiTests
{
    private const string Agent = $"/api/configuration/agents/{AgentId}";

    [Fact]
    public async Task Lists_agents_and_plants()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();

        Assert.Equal([AgentId], (await client.GetFromJsonAsync<string[]>("/api/configuration/agents"))!);
        var plant = Assert.Single((await client.GetFromJsonAsync<ConfiguredPlantSummary[]>("/api/configuration/plants"))!);
        // A fresh host already holds the installation agent at configuration version 1, before any
        // save.
        Assert.Equal((AgentId, PlantId, 1), (plant.AgentId, plant.PlantId, plant.ConfigurationVersion));
    }

    [Fact]
    public async Task Saves_lists_revisions_and_restores_one()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        var draft = (await client.GetFromJsonAsync<AgentConfigurationResponse>(Agent))!;

        // Without formulas the repository adds the default plant calculations, which the next save accepts.
        var saved = await Read<AgentConfigurationResponse>(await client.PutAsJsonAsync(Agent, draft with { Devices = [Inverter()], CalculatedMeasurements = null }));
        // Version 1 plus one save gives 2, and eight of the added calculations write to the plant
        // output.
        Assert.Equal((2, 8), (saved.Version, saved.CalculatedMeasurements!.Count(item => item.OutputDeviceId == "plant")));
        // Saving the returned body again works because it carries the current version 2; a body
        // whose version no longer matches is refused further down.
        Assert.Equal(3, (await Read<AgentConfigurationResponse>(await client.PutAsJsonAsync(Agent, saved))).Version);

        var revisions = (await client.GetFromJsonAsync<ConfigurationRevisionSummary[]>($"{Agent}/revisions"))!;
        // Revisions come newest first, so index 1 is version 2, the save that added inv-01.
        Assert.Equal([3, 2, 1], revisions.Select(item => item.Version));
        Assert.Contains("Aggiunto dispositivo inv-01.", revisions[1].Changes);
        Assert.Empty((await client.GetFromJsonAsync<ConfigurationRevision>($"{Agent}/revisions/1"))!.Configuration.Devices);

        // Restoring does not rewind: revision 1's content, with no devices, is saved as a new
        // version 4.
        var restored = await Read<AgentConfigurationResponse>(await client.PostAsJsonAsync($"{Agent}/revisions/1/restore", new ConfigurationRestoreRequest("Ritorno all'origine")));
        Assert.Equal((4, 0), (restored.Version, restored.Devices.Count));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Agent}/revisions/9")).StatusCode);

        // A new agent's save, even of a body naming another agent, is kept with its history under the
        // agent it is saved for and is active; its next save is only a draft.
        foreach (var repository in new IConfigurationRepository[] { app.Services.GetRequiredService<IConfigurationRepository>(), new InMemoryConfigurationRepository() })
        {
            // The inner save's result, which carries its assigned version, feeds the outer save,
            // so the second save is not stale. The same expectations are checked on both the
            // persistent repository and the in-memory one.
            repository.SaveConfiguration("agent-nuovo", repository.SaveConfiguration("agent-nuovo", draft with { AgentId = "agent-altro" }));
            var status = repository.GetActivationStatus("agent-nuovo");
            Assert.Equal(("agent-nuovo", 2, 1, 2), (repository.GetConfiguration("agent-nuovo").AgentId, repository.GetRevisions("agent-nuovo", 20).Count, status.ActiveVersion, status.DraftVersion));
        }
    }

    [Fact]
    public async Task Save_refuses_an_invalid_configuration_and_a_stale_version()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        var draft = (await client.GetFromJsonAsync<AgentConfigurationResponse>(Agent))!;

        // The two ids differ only in case and the unit ids differ, so the expected duplicate-id
        // message comes from the case-insensitive id clash alone.
        var invalid = await client.PutAsJsonAsync(Agent, draft with { Devices = [Inverter("inv-01"), Inverter("INV-01", 2)] });
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.Contains("Device ID duplicato", await invalid.Content.ReadAsStringAsync());
        // A null entry in the register list is answered with 400 and a message, not a server
        // error.
        var nullRegister = await client.PutAsJsonAsync(Agent, draft with { Devices = [Inverter() with { Registers = [.. Inverter().Registers, null!] }] });
        Assert.Equal(HttpStatusCode.BadRequest, nullRegister.StatusCode);
        Assert.Contains("elementi di configurazione non validi", await nullRegister.Content.ReadAsStringAsync());
        // A device without ID, a register without code and a mapping without measurement are reported, not thrown on.
        var inverter = Inverter();
        // The second device keeps its id inv-01, so the messages for its register without code and
        // its mapping without measurement name it.
        var errors = ConfigurationValidator.Validate(draft with
        {
            Devices = [inverter with { DeviceId = null! }, inverter with
            {
                Registers = [.. inverter.Registers, inverter.Registers[0] with { Code = null! }],
                StandardMeasurements = [new("pv_ac_power", null!)]
            }]
        });
        Assert.Contains("La configurazione contiene uno o piu dispositivi non validi.", errors);
        Assert.Contains("Il dispositivo 'inv-01' contiene elementi di configurazione non validi.", errors);
        Assert.Contains("Ogni valore standard attivo del dispositivo 'inv-01' deve indicare codice e misura.", errors);

        // The unchanged draft saves as version 2. The same body still carries version 1, so
        // sending it again is a 409 that reports currentVersion 2.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync(Agent, draft)).StatusCode);
        var stale = await client.PutAsJsonAsync(Agent, draft);
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal(2, JsonDocument.Parse(await stale.Content.ReadAsStringAsync()).RootElement.GetProperty("currentVersion").GetInt32());
    }

    [Fact]
    public async Task Commissioning_blocks_activation_until_the_devices_pass_their_test()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        var draft = (await client.GetFromJsonAsync<AgentConfigurationResponse>(Agent))!;
        await Read<AgentConfigurationResponse>(await client.PutAsJsonAsync(Agent, draft with { Devices = [Inverter()] }));

        // The report reads draft 2: one device, its four mapped standard values, and not ready
        // because the device has no recorded test.
        var report = (await client.GetFromJsonAsync<CommissioningReport>($"{Agent}/commissioning"))!;
        Assert.Equal((1, 4, false), (report.DeviceCount, report.Interfaces[0].Devices[0].MappedRequiredStandardCount, report.ActivationReady));
        Assert.Contains(report.Issues, issue => issue.Code == "verification-not-tested" && issue.BlocksActivation);

        // Preflight checks a body without saving it. Two inverters with unit id 1 on the same host
        // and port conflict, yet the call itself succeeds with a not-ready report.
        var preflight = await Read<CommissioningReport>(await client.PostAsJsonAsync($"{Agent}/commissioning/preflight", draft with { Devices = [Inverter("inv-01"), Inverter("inv-02")] }));
        Assert.Contains(preflight.Issues, issue => issue is { Code: "unit-id-conflict", Severity: "error" });
        Assert.False(preflight.Ready);

        var activation = (await client.GetFromJsonAsync<ConfigurationActivationStatus>($"{Agent}/activation"))!;
        Assert.Equal((1, 2, true), (activation.ActiveVersion, activation.DraftVersion, activation.HasPendingChanges));
        // Activating draft 2 is refused with 400 and a list of activationBlockers while the device
        // is untested.
        var blocked = await client.PostAsJsonAsync($"{Agent}/activate", new ConfigurationActivationRequest(2));
        Assert.Equal(HttpStatusCode.BadRequest, blocked.StatusCode);
        Assert.Contains("activationBlockers", await blocked.Content.ReadAsStringAsync());

        var device = (await client.GetFromJsonAsync<AgentConfigurationResponse>(Agent))!.Devices[0];
        var now = DateTimeOffset.UtcNow;
        // Records a test result for the saved device directly in the verification service, past
        // any HTTP route. After that, version 1 is refused with 409 and draft 2 activates with
        // nothing pending.
        app.Services.GetRequiredService<DeviceVerificationService>().Record(AgentId, device,
            new DeviceTestResponse(device.DeviceId, device.DisplayName, "127.0.0.1", 1502, 1, now, now, 5, 4, 0, [], 4, 0, 0));
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"{Agent}/activate", new ConfigurationActivationRequest(1))).StatusCode);
        var activated = await Read<ConfigurationActivationStatus>(await client.PostAsJsonAsync($"{Agent}/activate", new ConfigurationActivationRequest(2)));
        Assert.Equal((2, false), (activated.ActiveVersion, activated.HasPendingChanges));
    }

    [Fact]
    public async Task Agent_reads_its_active_configuration_with_a_signed_request()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        var draft = (await client.GetFromJsonAsync<AgentConfigurationResponse>(Agent))!;
        await Read<AgentConfigurationResponse>(await client.PutAsJsonAsync(Agent, draft with { Devices = [Inverter()] }));

        // An agent holding version 0 gets the active version 1, not the newer draft 2.
        var fresh = await client.SendAsync(Signed(HttpMethod.Get, $"{Agent}?currentVersion=0&active=true"));
        Assert.Equal(1, (await Read<AgentConfigurationResponse>(fresh)).Version);
        // Version 2 is only a draft, so the agent holding version 1 is current.
        var current = await client.SendAsync(Signed(HttpMethod.Get, $"{Agent}?currentVersion=1&active=true"));
        Assert.Equal(HttpStatusCode.NotModified, current.StatusCode);
        // The 304 still tells the agent which version is current, through the x-config-version
        // header.
        Assert.Equal("1", current.Headers.GetValues("x-config-version").Single());
    }

    [Fact]
    public async Task Agent_requests_are_refused_without_a_valid_fresh_signature_for_their_own_id()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        var path = $"{Agent}?currentVersion=0&active=true";
        var stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // The nonce and timestamp are fixed so the second request is an exact replay, refused with
        // 401. A wrong key, a timestamp one hour old and an unknown agent are also 401.
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Signed(HttpMethod.Get, path, nonce: "n-1", unixSeconds: stamp))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Signed(HttpMethod.Get, path, nonce: "n-1", unixSeconds: stamp))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Signed(HttpMethod.Get, path, key: "chiave-sbagliata"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Signed(HttpMethod.Get, path, unixSeconds: stamp - 3600))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Signed(HttpMethod.Get, path, agentId: "agent-ignoto"))).StatusCode);
        // The demo agent of appsettings.json is registered, but not for this agent's configuration.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Signed(HttpMethod.Get, path, agentId: "agent-local-001", key: "prilebex-demo-agent-key"))).StatusCode);
        // A valid agent signature does not open operator routes: listing agents is 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Signed(HttpMethod.Get, "/api/configuration/agents"))).StatusCode);

        // With loopback administration off, an unsigned request from the test client is 401, while
        // the same path signed by the agent still works.
        await using var remoteOnly = new ConfigApiFactory(("AgentAuthentication:AllowLoopbackAdministration", "false"));
        var remoteClient = remoteOnly.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await remoteClient.GetAsync(path)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await remoteClient.SendAsync(Signed(HttpMethod.Get, path))).StatusCode);
    }

    [Fact]
    public async Task A_restricted_operator_sees_and_changes_only_the_agents_of_his_plants()
    {
        var now = DateTimeOffset.UtcNow;
        await using var outsider = new ConfigApiFactory { Operator = new("mario", "operator", now, now.AddHours(1), 1, ["plant-altro"]) };
        var client = outsider.CreateClient();
        // An operator scoped to another plant gets empty lists rather than errors, 403 on this
        // agent's routes, and a health agent count of 0.
        Assert.Empty((await client.GetFromJsonAsync<string[]>("/api/configuration/agents"))!);
        Assert.Empty((await client.GetFromJsonAsync<ConfiguredPlantSummary[]>("/api/configuration/plants"))!);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(Agent)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"{Agent}/commissioning")).StatusCode);
        Assert.Equal("0", (await client.GetFromJsonAsync<ServiceHealthStatus>("/api/system/health"))!.Details["agentCount"]);

        await using var member = new ConfigApiFactory { Operator = new("lucia", "operator", now, now.AddHours(1), 1, [PlantId]) };
        client = member.CreateClient();
        Assert.Equal([AgentId], (await client.GetFromJsonAsync<string[]>("/api/configuration/agents"))!);
        // For a scoped operator, an agent id that does not exist gives 403, not 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/configuration/agents/agent-ignoto/revisions")).StatusCode);
        var draft = (await client.GetFromJsonAsync<AgentConfigurationResponse>(Agent))!;
        // Moving the configuration to a plant outside the operator's scope is refused. Saving it
        // unchanged succeeds and records that operator as the revision's actor.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PutAsJsonAsync(Agent, draft with { PlantId = "plant-altro" })).StatusCode);
        await Read<AgentConfigurationResponse>(await client.PutAsJsonAsync(Agent, draft));
        Assert.Equal("lucia", (await client.GetFromJsonAsync<ConfigurationRevisionSummary[]>($"{Agent}/revisions"))![0].Actor);

        // A revision of a plant outside her scope is not restored by her.
        var repository = member.Services.GetRequiredService<IConfigurationRepository>();
        // Through the repository, past the scope checks, one revision is saved in another plant
        // and the next moves back, so moved.Version names a revision outside the operator's
        // plants.
        var moved = repository.SaveConfiguration(AgentId, repository.GetConfiguration(AgentId) with { PlantId = "plant-altro" });
        repository.SaveConfiguration(AgentId, moved with { PlantId = PlantId });
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync($"{Agent}/revisions/{moved.Version}/restore", new ConfigurationRestoreRequest("Ripristino"))).StatusCode);
        // The refused restore left the configuration in the operator's plant.
        Assert.Equal(PlantId, repository.GetConfiguration(AgentId).PlantId);
    }

    [Fact]
    public async Task Health_probes_report_storage_catalog_and_the_automatic_backup()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();

        ServiceHealthStatus? health = null;
        // The automatic backup may not be done when the host starts, so health is polled up to 50
        // times, 100 ms apart, about five seconds in all, until it reports ok.
        for (var attempt = 0; attempt < 50 && health?.Details["automaticBackup"] != "ok"; attempt++)
        {
            if (attempt > 0) await Task.Delay(100);
            health = await client.GetFromJsonAsync<ServiceHealthStatus>("/api/system/health");
        }

        // Exactly one archive is expected, and it must sit in the config-api folder of the backup
        // root.
        Assert.Equal(("ok", "1", "ok"), (health!.Details["automaticBackup"], health.Details["automaticBackupArchiveCount"], health.Details["storageState"]));
        Assert.Equal(app.DataDirectory, health.Details["persistentStoragePath"]);
        Assert.Single(Directory.GetFiles(Path.Combine(app.BackupRoot, "config-api"), "*.zip"));
        // Readiness is checked after the backup, and the software probe must see at least one
        // driver definition.
        Assert.True((await client.GetFromJsonAsync<ServiceProbeStatus>("/api/system/health/probe"))!.Ready);
        var software = (await client.GetFromJsonAsync<ConfigurationSoftwareProbeStatus>("/api/system/health/software-probe"))!;
        Assert.True(software.Ready && software.DriverDefinitionCount > 0);
    }

    /// <summary>
    /// Puts the status code and response body in the failure message before reading the JSON.
    /// </summary>
    private static async Task<T> Read<T>(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }
}
