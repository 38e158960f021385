/*
 * Runs the Worker host against a real Config API, IngestionStandIn and ModbusTcpDeviceStandIn, and
 * checks behaviour over whole cycles. It covers configuration sync and activation, polled values
 * becoming telemetry, heartbeats when there are no devices, and the on-disk outbox surviving a
 * restart. Each test uses its own temporary folder and free ports. Tests wait with WaitUntilAsync
 * until an effect can be seen, rather than sleeping for fixed times.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using PrileBex.Next.Agent.Worker.Services;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Stubs;
using static PrileBex.Next.Tests.Worker.WorkerTestHost;

namespace PrileBex.Next.Tests.Worker;

public sealed class WorkerJobTests
{
    [Fact]
    public async Task SyncSavesActiveConfigurationFollowsActivationAndKeepsSavedCopyOffline()
    {
        var data = TempFolder();
        var configApiPort = FreePort();
        var ingestionPort = FreePort();
        // configApi is not wrapped in using because the test disposes it halfway through to take
        // the Config API offline.
        var configApi = StartConfigApi(Path.Combine(data, "config-api"), configApiPort);
        using var ingestion = new IngestionStandIn(ingestionPort, Path.Combine(data, "ingestion"));
        await using var worker = new WorkerTestHost(Path.Combine(data, "agent"), configApiPort, ingestionPort);
        await worker.StartAsync();

        await WaitUntilAsync(() => worker.Store.LoadAsync(default).Result.ConfigurationVersion == 1);
        var firstSync = (await worker.Store.LoadAsync(default)).LastConfigSyncUtc;
        // Three received batches mean several cycles have run, so later syncs have had time to
        // happen before the timestamp is compared.
        await WaitUntilAsync(() => ingestion.ReadReceived().Count >= 3);
        Assert.Equal(firstSync, (await worker.Store.LoadAsync(default)).LastConfigSyncUtc); // 304: nothing saved again

        using var operatorClient = configApi.CreateClient();
        var draft = await operatorClient.GetFromJsonAsync<AgentConfigurationResponse>("api/configuration/agents/agent-test");
        // The plant is changed and that version is activated, so the Worker must notice the
        // activation and store the new configuration.
        var saved = await (await operatorClient.PutAsJsonAsync("api/configuration/agents/agent-test", draft! with { PlantId = "plant-2" }))
            .Content.ReadFromJsonAsync<AgentConfigurationResponse>();
        (await operatorClient.PostAsJsonAsync("api/configuration/agents/agent-test/activate",
            new ConfigurationActivationRequest(saved!.Version))).EnsureSuccessStatusCode();
        await WaitUntilAsync(() => worker.Store.LoadConfigurationAsync(default).Result?.PlantId == "plant-2");

        // With the Config API gone, two more batches must still arrive and still carry plant-2.
        // This shows the Worker keeps cycling on its saved copy.
        await configApi.DisposeAsync();
        var received = ingestion.ReadReceived().Count;
        await WaitUntilAsync(() => ingestion.ReadReceived().Count >= received + 2);
        Assert.Equal("plant-2", ingestion.ReadReceived()[^1].PlantId);
    }

    [Fact]
    public async Task PolledValuesReachIngestionAndSilentDeviceYieldsIssue()
    {
        var data = TempFolder();
        var ingestionPort = FreePort();
        using var ingestion = new IngestionStandIn(ingestionPort, Path.Combine(data, "ingestion"));
        // The device answers only register 40200, with the value 2345.
        using var device = new ModbusTcpDeviceStandIn(new Dictionary<int, ushort> { [40200] = 2345 });
        var devicePort = await device.StartAsync(0, default);
        await using var worker = new WorkerTestHost(Path.Combine(data, "agent"), FreePort(), ingestionPort);
        // inv-2 points at a free port where nothing listens, so every read of it fails.
        await worker.SeedAsync(Configuration(1, Modbus("inv-1", devicePort), Modbus("inv-2", FreePort())));
        await worker.StartAsync();

        await WaitUntilAsync(() => ingestion.ReadReceived().Count > 0);
        var batch = ingestion.ReadReceived()[0];
        var power = Assert.Single(Assert.Single(batch.Devices, telemetry => telemetry.DeviceId == "inv-1").Measurements);
        // The uint16 raw value with scale 1 passes through unchanged as 2345.
        Assert.Equal(("ac_power", 2345m), (power.Code, power.Value));
        // The failure of inv-2 shows up as a quality issue in the same batch, and it does not stop
        // inv-1's values from being sent.
        Assert.Contains(batch.QualityIssues!, issue => issue is { Code: "device_read_failed", DeviceId: "inv-2" });
    }

    [Fact]
    public async Task NoDevicesSendsHeartbeatBatch()
    {
        var data = TempFolder();
        var ingestionPort = FreePort();
        using var ingestion = new IngestionStandIn(ingestionPort, Path.Combine(data, "ingestion"));
        await using var worker = new WorkerTestHost(Path.Combine(data, "agent"), FreePort(), ingestionPort);
        await worker.SeedAsync(Configuration(1));
        await worker.StartAsync();

        await WaitUntilAsync(() => ingestion.ReadReceived().Count > 0);
        var heartbeat = ingestion.ReadReceived()[0];
        Assert.Empty(heartbeat.Devices);
        // Even with no devices, each cycle sends a batch that carries the agent version.
        Assert.Equal(AgentRemoteCommandClient.AgentVersion, heartbeat.AgentVersion);
    }

    [Fact]
    public async Task OutboxSurvivesRestartAndDrainsOldestFirst()
    {
        var data = TempFolder();
        var agentData = Path.Combine(data, "agent");
        var outbox = Path.Combine(agentData, "outbox");
        var ingestionPort = FreePort();
        // This first host sends to an ingestion port where nothing listens, so its batches pile up
        // in the outbox. It is disposed before the second host starts.
        await using (var offline = new WorkerTestHost(agentData, FreePort(), ingestionPort))
        {
            await offline.SeedAsync(Configuration(1));
            await offline.StartAsync();
            await WaitUntilAsync(() => Directory.Exists(outbox) && Directory.GetFiles(outbox, "*.json").Length >= 2);
        }

        using var ingestion = new IngestionStandIn(ingestionPort, Path.Combine(data, "ingestion"));
        await using var restarted = new WorkerTestHost(agentData, FreePort(), ingestionPort);
        // The pending batches are read before the restarted host starts, and sorting them by
        // collection time gives the expected delivery order.
        var queued = (await restarted.Store.LoadPendingTelemetryAsync(default))
            .OrderBy(batch => batch.CollectedAtUtc).Select(batch => batch.BatchId).ToArray();
        Assert.True(queued.Length >= 2);
        await restarted.StartAsync();

        // The wait ends once the queued batches plus at least one new batch have arrived and the
        // outbox folder is empty. The first queued.Length received must then be the old batches,
        // oldest first.
        await WaitUntilAsync(() => ingestion.ReadReceived().Count > queued.Length && Directory.GetFiles(outbox, "*.json").Length == 0);
        Assert.Equal(queued, ingestion.ReadReceived().Take(queued.Length).Select(batch => batch.BatchId));
    }

    /// <summary>
    /// Builds a Modbus TCP device on the given local port with one uint16 register at 40200, scale
    /// 1, in W.
    /// </summary>
    private static DeviceConfiguration Modbus(string deviceId, int port) =>
        new(deviceId, deviceId, "inverter", new DeviceConnectionSettings("modbus-tcp", "127.0.0.1", port, 1), "generic",
            [new RegisterDefinition("ac_power", 40200, 1, "uint16", 1m, "W", true)], [], new Dictionary<string, string>());
}
