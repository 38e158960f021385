/*
 * Builds the agent's generic host: it binds the AgentRuntime section, registers the data-folder
 * layout and the result of its legacy migration, then the stores, device readers, discovery
 * scanner, telemetry processor and restart coordinator as singletons, typed HTTP clients for the
 * three agent APIs plus a named tunnel client, and the two hosted services. Main only builds and
 * runs what CreateBuilder returns.
 */
using PrileBex.Next.Agent.Worker.Options;
using PrileBex.Next.Agent.Worker.Services;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.Agent.Worker;

public static class Program
{
    public static async Task Main(string[] args) => await CreateBuilder(args).Build().RunAsync();

    /// <summary>
    /// The agent's host with all its services; tests build it with their own settings.
    /// </summary>
    public static HostApplicationBuilder CreateBuilder(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // Under the Windows service manager the host reports its state to it, which
        // AgentRestartCoordinator relies on to get the process restarted.
        builder.Services.AddWindowsService(options => options.ServiceName = "PrileBex.Next Agent");
        builder.Services.Configure<AgentRuntimeOptions>(builder.Configuration.GetSection(AgentRuntimeOptions.SectionName));

        // The layout is built here, not by the container, because its data directory comes from
        // configuration now.
        var storage = new PersistentStorageLayout("AgentWorker", builder.Configuration[PersistentStorageLayout.DataDirectorySetting]);
        builder.Services.AddSingleton(storage);
        // The migration therefore runs while the builder is set up, before Build, and its result
        // becomes a singleton.
        builder.Services.AddSingleton(storage.MigrateLegacyData());

        // Singletons: one instance per host, so in-memory state such as the capability map is
        // shared by both hosted services.
        builder.Services.AddSingleton<LocalAgentCredentialStore>();
        builder.Services.AddSingleton<LocalStateStore>();
        builder.Services.AddSingleton<DeviceCapabilityStateStore>();
        builder.Services.AddSingleton<ModbusTcpReader>();
        builder.Services.AddSingleton<SmaEnergyMeterReader>();
        builder.Services.AddSingleton<AuroraSerialReader>();
        builder.Services.AddSingleton<DeviceReader>();
        builder.Services.AddSingleton<SerialDeviceDiscoveryScanner>();
        builder.Services.AddSingleton<TelemetryProcessor>();
        builder.Services.AddSingleton<AgentRestartCoordinator>();

        builder.Services.AddHttpClient<ConfigurationApiClient>();
        builder.Services.AddHttpClient<AgentRemoteCommandClient>();
        builder.Services.AddHttpClient<TelemetryApiClient>();
        // A named client: ClientWebTunnelClient takes its HttpClient and settings as constructor
        // arguments and is not registered itself.
        builder.Services.AddHttpClient("ClientWebTunnel");

        builder.Services.AddHostedService<Worker>();
        builder.Services.AddHostedService<ClientWebTunnelWorker>();
        return builder;
    }
}
