/*
 * Runs remote commands end to end. The operator posts a command to the Config API, the Worker
 * picks it up and runs it, and the test polls the command until CompletedAtUtc is set.
 * RemoteCommandHost is a class fixture, so one Config API, one Worker and one inverter on a
 * pseudo-terminal are shared by every test in the class. State one test leaves behind, such as an
 * activated inverter or a reloaded cycle, is visible to later tests. Before any test runs, the
 * fixture seeds a command of unknown type and waits for it to finish.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Stubs;
using PrileBex.Next.Tests.ConfigApi;
using static PrileBex.Next.Tests.ConfigApi.ConfigApiFactory;
using static PrileBex.Next.Tests.Worker.WorkerTestHost;

namespace PrileBex.Next.Tests.Worker;

/// <summary>
/// Remote commands from the operator's request on the Config API (Kestrel, 127.0.0.1) to the result
/// read back, run by the Worker host as Program.cs builds it, with the Aurora stand-in on a pseudo-terminal.
/// </summary>
public sealed class RemoteCommandTests(RemoteCommandHost host) : IClassFixture<RemoteCommandHost>
{
    [Fact]
    public async Task SyncConfigurationReportsVersionsAndSavesTheActiveConfiguration()
    {
        var command = await host.RunAsync("sync-configuration");
        var active = (await host.Operator.GetFromJsonAsync<ConfigurationActivationStatus>($"api/configuration/agents/{AgentId}/activation"))!;
        // The claiming cycle synced first, so the Worker held the active version.
        var version = active.ActiveVersion.ToString();
        // No new version was activated between the claiming sync and this command, so the previous
        // and current versions are the same number.
        Assert.Equal(("succeeded", version, version), (command.Status, command.Result!["previousConfigurationVersion"], command.Result["configurationVersion"]));
        Assert.Equal(active.ActiveVersion, (await host.Worker.Store.LoadConfigurationAsync(default))!.Version);
    }

    [Fact]
    public async Task CollectDiagnosticsReportsOutboxAndCapabilityFigures()
    {
        var command = await host.RunAsync("collect-diagnostics");
        var outbox = await host.Worker.Store.GetOutboxStatusAsync(default);
        Assert.Equal("succeeded", command.Status);
        // One batch a cycle of LoopDelaySeconds=1.
        Assert.Equal((outbox.CapacityBatches.ToString(), Math.Round(outbox.CapacityBatches / 86_400m, 1).ToString(CultureInfo.InvariantCulture)),
            (command.Result!["pendingTelemetryCapacity"], command.Result["outboxCapacityDays"]));
        Assert.True(int.Parse(command.Result["pendingTelemetryBatches"]) > 0); // the ingestion API is down
        // The string nessuno is what the command reports in place of an empty list of suspended
        // registers.
        Assert.Equal(("0", "nessuno"), (command.Result["suspendedOptionalRegisters"], command.Result["suspendedOptionalRegisterList"]));
    }

    [Fact]
    public async Task RestartAgentCompletesThenReloadsTheCycleWithoutStoppingTheHost()
    {
        // The host lifetime is taken before the command runs, so the test can later check that the
        // reload did not start a shutdown.
        var lifetime = host.Worker.Host.Services.GetRequiredService<IHostApplicationLifetime>();
        var command = await host.RunAsync("restart-agent");
        Assert.Equal(("succeeded", "runtime-reload"), (command.Status, command.Result!["restartMode"]));

        var completed = command.CompletedAtUtc!.Value;
        // A successful cycle ending more than a second after the command completed shows that the
        // cycle loop ran again after the reload.
        await WaitUntilAsync(() => host.Worker.Store.LoadAsync(default).Result.LastSuccessfulCycleUtc > completed.AddSeconds(1));
        Assert.False(lifetime.ApplicationStopping.IsCancellationRequested);
    }

    [Fact]
    public async Task DetectDevicesFindsTheInverterMarksItConfiguredAndReportsMissingPort()
    {
        // Two ports are scanned: the inverter's pseudo-terminal, and a device path that does not
        // exist. Addresses 1 to 3 are scanned with a 150 ms timeout, which gives the
        // ScannedAddressCount of 3.
        var scan = new Dictionary<string, string>
        {
            ["portNames"] = $"{host.SerialPort},/dev/prilebex-assente", ["startAddress"] = "1", ["endAddress"] = "3", ["responseTimeoutMs"] = "150"
        };
        var first = await host.RunAsync("detect-devices", scan);
        var found = Assert.Single(first.DiscoveryResult!.Devices);
        Assert.Equal(("succeeded", 3), (first.Status, first.DiscoveryResult.ScannedAddressCount));
        Assert.Equal((2, "Aurora 2 kW indoor", "123456", "aurora-string-legacy-v1", false),
            (found.Address, found.Model, found.SerialNumber, found.DriverId, found.AlreadyConfigured));
        // The missing port is reported as a single issue, and the scan still succeeds and finds
        // the device on the other port.
        Assert.Equal("/dev/prilebex-assente", Assert.Single(first.DiscoveryResult.Issues).PortName);

        await host.ConfigureInverterAsync();
        var second = await host.RunAsync("detect-devices", scan);
        // Once the inverter is in the active configuration, the same scan marks it as already
        // configured.
        Assert.True(Assert.Single(second.DiscoveryResult!.Devices).AlreadyConfigured);
    }

    [Fact]
    public async Task UnknownCommandTypeIsReportedFailedWithItsMessage()
    {
        // This command was written into the command file before the server started, and the
        // fixture already waited for it to finish.
        var command = await host.FinishedAsync(RemoteCommandHost.UnknownCommandId);
        Assert.Equal(("failed", "Comando remoto 'Collect-Diagnostics' non supportato dall'Agent."), (command.Status, command.Error));
    }
}

public sealed class RemoteCommandHost : IAsyncLifetime
{
    /// <summary>
    /// Id of the command seeded into the Config API's command file. FinishedAsync uses it to wait
    /// for that command.
    /// </summary>
    public const string UnknownCommandId = "cmd-tipo-sconosciuto";
    private readonly string _data = TempFolder();
    /// <summary>
    /// The inverter is constructed with 2, the address the discovery test expects to find it at.
    /// </summary>
    private readonly AuroraInverterStandIn _inverter = new(2);

    public ConfigApiFactory Api { get; } = new();
    public HttpClient Operator { get; private set; } = null!;
    internal WorkerTestHost Worker { get; private set; } = null!;
    public string SerialPort { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // StartAsync returns the device path of the pseudo-terminal, which is then used as the
        // serial port name.
        SerialPort = await _inverter.StartAsync(Path.Combine(_data, "aurora"), default);
        // The server hands out only the types the agent declares, compared ignoring case, and its
        // own requests are lower case; a type stored in another spelling is one the Agent does not know.
        var now = DateTimeOffset.UtcNow;
        Directory.CreateDirectory(Api.DataDirectory);
        // The file is written before StartServer, so the Config API finds the queued command when
        // it starts. The command's type, Collect-Diagnostics, is spelled differently from the
        // lower-case type the tests request.
        await File.WriteAllTextAsync(Path.Combine(Api.DataDirectory, "agent-remote-commands.json"), JsonSerializer.Serialize(
            new[] { new AgentRemoteCommand(UnknownCommandId, AgentId, "Collect-Diagnostics", "queued", now, now, now.AddHours(1), now,
                "mario", "Tipo non gestito", new Dictionary<string, string>(), 0, 1) }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var port = FreePort();
        // Kestrel listens on a real loopback port because the Worker runs as a separate host and
        // connects over TCP, which the in-memory test server cannot accept.
        Api.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        Api.StartServer();
        Operator = Api.CreateClient();
        Worker = new WorkerTestHost(Path.Combine(_data, "agent"), port, FreePort(), AgentId, AgentKey);
        await Worker.StartAsync();
        await FinishedAsync(UnknownCommandId); // until then it blocks a new collect-diagnostics
    }

    public async Task<AgentRemoteCommand> RunAsync(string type, Dictionary<string, string>? parameters = null)
    {
        // Posts a new command and then waits until the Worker reports it complete. It returns the
        // final record with its status, result, error and discovery data.
        var created = await Operator.PostAsJsonAsync("api/agent-commands", new AgentRemoteCommandCreateRequest(AgentId, type, "Richiesta di prova", "mario", parameters));
        return await FinishedAsync((await created.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<AgentRemoteCommand>())!.CommandId);
    }

    public async Task<AgentRemoteCommand> FinishedAsync(string commandId)
    {
        AgentRemoteCommand? command = null;
        // Each poll stores its response in command, so the record returned is the one that met the
        // condition. The call blocks on .Result inside the polling delegate.
        await WaitUntilAsync(() => (command = Operator.GetFromJsonAsync<AgentRemoteCommand>($"api/agent-commands/{commandId}").Result)!.CompletedAtUtc is not null);
        return command!;
    }

    /// <summary>
    /// The stand-in inverter as an active rs485 device: saved, read once by the device test, activated.
    /// </summary>
    public async Task ConfigureInverterAsync()
    {
        var agent = $"api/configuration/agents/{AgentId}";
        // The current draft is loaded so that the PUT changes only the device list and keeps the
        // rest of the configuration.
        var draft = (await Operator.GetFromJsonAsync<AgentConfigurationResponse>(agent))!;
        // Starts from the factory's Inverter device and switches it to an rs485 connection on the
        // pseudo-terminal at address 2. It uses four command definitions in place of registers.
        var inverter = Inverter() with
        {
            Connection = new("rs485", SerialPort, 19200, 2), ProtocolProfileCode = "aurora-manual", Registers = [],
            Commands = [new("ac_power", "Potenza", "59", "3", "W", true), new("total_energy", "Energia", "78", "5", "kWh", true),
                new("temperature", "Temperatura", "59", "21", "C", true), new("status", "Stato", "50", "", "", true)]
        };
        // The saved version number returned here is the one activated below, so the configuration
        // that was saved is the one made active.
        var saved = await (await Operator.PutAsJsonAsync(agent, draft with { Devices = [inverter] })).EnsureSuccessStatusCode()
            .Content.ReadFromJsonAsync<AgentConfigurationResponse>();
        (await Operator.PostAsync($"api/device-test/read-configured/{AgentId}/{inverter.DeviceId}", null)).EnsureSuccessStatusCode();
        (await Operator.PostAsJsonAsync($"{agent}/activate", new ConfigurationActivationRequest(saved!.Version))).EnsureSuccessStatusCode();
    }

    public async Task DisposeAsync()
    {
        // The Worker is disposed first so it stops calling the Config API before that API shuts
        // down. The inverter is released last.
        await Worker.DisposeAsync();
        await Api.DisposeAsync();
        _inverter.Dispose();
    }
}
