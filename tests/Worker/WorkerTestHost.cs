/*
 * Hosts the Agent Worker and a Config API in one test process, connected over loopback ports. A
 * test typically takes free ports and a temp folder, starts the Config API, builds the worker
 * pointed at those ports, optionally seeds a local configuration, then starts the worker and polls
 * until a condition holds. The worker's default agent id and key match the ones the Config API is
 * given, so they can authenticate to each other.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PrileBex.Next.Agent.Worker.Services;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Tests.Worker;

/// <summary>
/// The Agent Worker host as Program.cs builds it, on a temp data folder, with settings for 127.0.0.1.
/// </summary>
internal sealed class WorkerTestHost : IAsyncDisposable
{
    public WorkerTestHost(string dataDirectory, int configApiPort, int ingestionPort, string agentId = "agent-test", string agentKey = "test-agent-key", params string[] settings)
    {
        // The fixed switches are placed after the caller's settings. A one-second loop delay keeps
        // worker cycles short enough for the polling timeouts.
        Host = PrileBex.Next.Agent.Worker.Program.CreateBuilder([
            .. settings,
            $"--PersistentStorage:DataDirectory={dataDirectory}",
            $"--AgentRuntime:AgentId={agentId}",
            $"--AgentRuntime:AgentApiKey={agentKey}",
            $"--AgentRuntime:ConfigApiBaseUrl=http://127.0.0.1:{configApiPort}/",
            $"--AgentRuntime:IngestionApiBaseUrl=http://127.0.0.1:{ingestionPort}/",
            "--AgentRuntime:LoopDelaySeconds=1"]).Build();
    }

    public IHost Host { get; }

    /// <summary>
    /// Resolved from the built host's services, so it is the same store instance the running worker
    /// uses.
    /// </summary>
    public LocalStateStore Store => Host.Services.GetRequiredService<LocalStateStore>();

    /// <summary>
    /// The Config API on Kestrel at 127.0.0.1:port, knowing agent-test and its key.
    /// </summary>
    public static WebApplicationFactory<Program> StartConfigApi(string dataDirectory, int port)
    {
        var configApi = new WebApplicationFactory<Program>().WithWebHostBuilder(web => web
            .UseSetting("PersistentStorage:DataDirectory", dataDirectory)
            .UseSetting("AutomaticBackup:Enabled", "false")
            .UseSetting("Installation:AgentId", "agent-test")
            .UseSetting("AgentAuthentication:AgentKeys:agent-test", "test-agent-key"));
        // A real Kestrel listener on the given port lets the worker's HTTP calls reach the API
        // over TCP.
        configApi.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        configApi.StartServer();
        return configApi;
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free port. The listener is disposed on return, so the port is
        // released but not reserved.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static string TempFolder() => Directory.CreateTempSubdirectory("prilebex-worker-").FullName;

    /// <summary>
    /// The agent id matches the one StartConfigApi registers.
    /// </summary>
    public static AgentConfigurationResponse Configuration(int version, params DeviceConfiguration[] devices) =>
        new("agent-test", "plant-test", version, DateTimeOffset.UtcNow, new PollingSettings(60, 100, 500), devices,
            new Dictionary<string, string>());

    /// <summary>
    /// Saves a configuration as the Worker's local copy, as if synced earlier.
    /// </summary>
    public Task SeedAsync(AgentConfigurationResponse configuration) => Store.SaveConfigurationAsync(configuration,
        new AgentSyncState(configuration.AgentId, configuration.Version, DateTimeOffset.UtcNow, DateTimeOffset.MinValue), default);

    public Task StartAsync() => Host.StartAsync();

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 20)
    {
        // Checks every 100 ms. With the default 20 seconds, the assert fails when waited reaches
        // 20000, after 200 delays.
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < seconds * 1000, "Condizione non raggiunta in tempo.");
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping first lets hosted services shut down before disposal.
        await Host.StopAsync();
        Host.Dispose();
    }
}
