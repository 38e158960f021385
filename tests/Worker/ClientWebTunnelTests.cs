/*
 * Runs the Worker with its client web tunnel turned on, against a TunnelServerStandIn and a real
 * Config API. HTTP requests sent to the tunnel server's per-agent path must reach the local Config
 * API and come back with that API's status codes. The tunnel server is then stopped and a new one
 * is started on the same port. The test expects the Worker to reconnect on its own, with no
 * restart of the Worker host.
 */
using System.Net;
using System.Net.Http.Json;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Stubs;
using static PrileBex.Next.Tests.Worker.WorkerTestHost;

namespace PrileBex.Next.Tests.Worker;

public sealed class ClientWebTunnelTests
{
    [Fact]
    public async Task TunnelRelaysRequestsToTheLocalConfigApiAndReconnectsAfterTheServerRestarts()
    {
        var data = TempFolder();
        var configApiPort = FreePort();
        var tunnelPort = FreePort();
        await using var configApi = StartConfigApi(Path.Combine(data, "config-api"), configApiPort);
        // The same key map goes to both server instances, and its entry matches the agent id and
        // key given to the Worker, so the Worker can also authenticate after the restart.
        var keys = new Dictionary<string, string> { ["agent-test"] = "test-agent-key" };
        var server = new TunnelServerStandIn(keys);
        using var firstRun = new CancellationTokenSource();
        var serving = server.ServeAsync(tunnelPort, firstRun.Token);
        await using var worker = new WorkerTestHost(Path.Combine(data, "agent"), configApiPort, FreePort(), "agent-test", "test-agent-key",
            "--AgentRuntime:ClientWebTunnelEnabled=true",
            $"--AgentRuntime:ClientWebTunnelServerBaseUrl=http://127.0.0.1:{tunnelPort}/",
            $"--AgentRuntime:ClientWebTunnelLocalBaseUrl=http://127.0.0.1:{configApiPort}/");
        await worker.StartAsync();
        // Requests under agents/agent-test/ are carried through the tunnel to the Config API base
        // URL given to the Worker.
        using var remote = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{tunnelPort}/agents/agent-test/") };

        await WaitUntilAsync(() => server.IsAgentConnected("agent-test"));
        var probe = await remote.GetFromJsonAsync<ServiceProbeStatus>("api/system/health/probe");
        Assert.Equal(("config-api", true), (probe!.Service, probe.Ready));
        var suggestion = await remote.PostAsJsonAsync("api/drivers/standards/suggest",
            new StandardMappingSuggestionRequest("inverter", [new StandardMappingSource("ac_power", "Potenza AC", "W")]));
        Assert.Equal(HttpStatusCode.OK, suggestion.StatusCode);
        Assert.Contains("ac_power", await suggestion.Content.ReadAsStringAsync());
        // An empty device type with no sources comes back as 400, which shows that error statuses
        // from the local API are passed back through the tunnel.
        var refused = await remote.PostAsJsonAsync("api/drivers/standards/suggest", new StandardMappingSuggestionRequest("", []));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        // The test waits for the first server to finish before a second one binds the same port.
        await firstRun.CancelAsync();
        await serving;
        var restarted = new TunnelServerStandIn(keys);
        using var secondRun = new CancellationTokenSource();
        var servingAgain = restarted.ServeAsync(tunnelPort, secondRun.Token);
        await WaitUntilAsync(() => restarted.IsAgentConnected("agent-test"));
        // The same remote client works again after the restart, which proves the Worker
        // re-established the tunnel by itself.
        Assert.Equal(HttpStatusCode.OK, (await remote.GetAsync("api/system/health/probe")).StatusCode);
        await secondRun.CancelAsync();
        await servingAgain;
    }
}
