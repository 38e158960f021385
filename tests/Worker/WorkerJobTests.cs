using PrileBex.Next.Agent.Worker.Services;
using PrileBex.Next.Stubs;
using static PrileBex.Next.Tests.Worker.WorkerTestHost;

namespace PrileBex.Next.Tests.Worker;

public sealed class WorkerJobTests
{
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
        Assert.Equal(AgentRemoteCommandClient.AgentVersion, heartbeat.AgentVersion);
    }

    [Fact]
    public async Task OutboxSurvivesRestartAndDrainsOldestFirst()
    {
        var data = TempFolder();
        var agentData = Path.Combine(data, "agent");
        var outbox = Path.Combine(agentData, "outbox");
        var ingestionPort = FreePort();
        await using (var offline = new WorkerTestHost(agentData, FreePort(), ingestionPort))
        {
            await offline.SeedAsync(Configuration(1));
            await offline.StartAsync();
            await WaitUntilAsync(() => Directory.Exists(outbox) && Directory.GetFiles(outbox, "*.json").Length >= 2);
        }

        using var ingestion = new IngestionStandIn(ingestionPort, Path.Combine(data, "ingestion"));
        await using var restarted = new WorkerTestHost(agentData, FreePort(), ingestionPort);
        var queued = (await restarted.Store.LoadPendingTelemetryAsync(default))
            .OrderBy(batch => batch.CollectedAtUtc).Select(batch => batch.BatchId).ToArray();
        Assert.True(queued.Length >= 2);
        await restarted.StartAsync();

        await WaitUntilAsync(() => ingestion.ReadReceived().Count > queued.Length && Directory.GetFiles(outbox, "*.json").Length == 0);
        Assert.Equal(queued, ingestion.ReadReceived().Take(queued.Length).Select(batch => batch.BatchId));
    }
}
