/*
 * Runs the /api/device-test endpoints inside a WebApplicationFactory host. The host stores its
 * data in a temporary directory of its own, runs with automatic backup off, and loads the
 * OperatorSignInStandIn assembly from its path. xUnit creates a new instance for each test, so
 * each test gets its own host, data directory and Modbus device, all released in Dispose.
 * ModbusDevice supplies a two-register device whose scaled power is 23.45, the value that the
 * read, export and single-register tests check.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Stubs;

namespace PrileBex.Next.Tests.Devices;

/// <summary>
/// The device-test jobs through the Config API as Program.cs joins it, against the device stand-ins
/// and with the operator sign-in stand-in loaded through its setting.
/// </summary>
public sealed class DeviceTestApiTests : IDisposable
{
    private const string AgentId = "agent-local-001";
    /// <summary>
    /// Dispose deletes this directory recursively, including register-read-audit.jsonl written by
    /// the audit test.
    /// </summary>
    private readonly string _dataDirectory = Directory.CreateTempSubdirectory("device-test-api-").FullName;
    private readonly WebApplicationFactory<Program> _factory;
    /// <summary>
    /// 2345 at 40200 with -2 at 40201 as the sunssf factor gives 2345 × 10^-2 = 23.45.
    /// </summary>
    private readonly ModbusTcpDeviceStandIn _modbus = new(new Dictionary<int, ushort> { [40200] = 2345, [40201] = unchecked((ushort)-2) });

    public DeviceTestApiTests()
    {
        // These settings take effect because the host is only built on the first CreateClient or
        // Services access.
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("PersistentStorage:DataDirectory", _dataDirectory)
            .UseSetting("AutomaticBackup:Enabled", "false")
            .UseSetting("OperatorSignInStandIn:Assembly", typeof(OperatorSignInStandIn).Assembly.Location));
    }

    public void Dispose()
    {
        _modbus.Dispose();
        _factory.Dispose();
        // The host is disposed before its data directory is removed.
        Directory.Delete(_dataDirectory, true);
    }

    private async Task<DeviceConfiguration> ModbusDevice() => new("inv-1", "Inverter", "inverter",
        new DeviceConnectionSettings("modbus-tcp", "127.0.0.1", await _modbus.StartAsync(0, CancellationToken.None), 1), "test",
        [new("ac_power", 40200, 1, "int16", 1m, "W", true, ScaleFactorCode: "ac_power_sf"), new("ac_power_sf", 40201, 1, "sunssf", 1m, "", true)],
        [], new Dictionary<string, string>());

    [Fact]
    public async Task Read_decodes_modbus_sma_and_aurora_devices()
    {
        var client = _factory.CreateClient();
        // The device configuration itself is the request body; only the decoded value is checked,
        // not the status.
        var modbus = await (await client.PostAsJsonAsync("api/device-test/read", await ModbusDevice())).Content.ReadFromJsonAsync<DeviceTestResponse>();
        Assert.Equal(23.45m, modbus!.Registers[0].NumericValue);

        var smaPort = DeviceReaderTests.FreeUdpPort();
        using var stop = new CancellationTokenSource();
        // One active power record, read back as 12345 × 0.1 = 1234.5.
        await new SmaEnergyMeterStandIn([new(0, 1, 4, 0, 12345)], intervalMs: 50).StartAsync(smaPort, stop.Token);
        var meter = new DeviceConfiguration("meter-1", "Contatore", "network-analyzer",
            new DeviceConnectionSettings("sma-speedwire-udp", "127.0.0.1", smaPort, 0), "sma-energy-meter-speedwire-v1",
            [new("active_power_import", 1, 4, "obis32", 0.1m, "W", true)], [], new Dictionary<string, string>());
        var sma = await (await client.PostAsJsonAsync("api/device-test/read", meter)).Content.ReadFromJsonAsync<DeviceTestResponse>();
        Assert.Equal(1234.5m, sma!.Registers[0].NumericValue);
        stop.Cancel();

        using var inverter = new AuroraInverterStandIn(2);
        // The pseudo-terminal is created under the data directory, so Dispose removes it too.
        var serialPort = await inverter.StartAsync(Path.Combine(_dataDirectory, "aurora"), CancellationToken.None);
        var aurora = new DeviceConfiguration("aurora-1", "Aurora", "inverter", new DeviceConnectionSettings("rs485", serialPort, 19200, 2),
            "aurora-string-legacy-v1", [], [new("grid_power", "Grid Power", "59", "3 0 0 0 0 0", "kW", true)], new Dictionary<string, string>());
        var auroraResult = await (await client.PostAsJsonAsync("api/device-test/read", aurora)).Content.ReadFromJsonAsync<DeviceTestResponse>();
        Assert.Equal(2.3455m, auroraResult!.Registers[0].NumericValue);
    }

    [Fact]
    public async Task Read_maps_missing_and_silent_devices_and_rejects_an_empty_register_list()
    {
        var client = _factory.CreateClient();
        var device = await ModbusDevice();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/device-test/read", device with { Registers = [] })).StatusCode);

        // FreeTcpPort returns a port with nothing listening, so the connection is refused and the
        // endpoint answers 502.
        var refused = device with { Connection = device.Connection with { Port = FreeTcpPort() } };
        Assert.Equal(HttpStatusCode.BadGateway, (await client.PostAsJsonAsync("api/device-test/read", refused)).StatusCode);

        // This listener is started but never reads or replies, so the read runs into the 500 ms
        // timeout from the query and the endpoint answers 504.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var silentDevice = device with { Connection = device.Connection with { Port = ((IPEndPoint)silent.LocalEndpoint).Port } };
        Assert.Equal(HttpStatusCode.GatewayTimeout, (await client.PostAsJsonAsync("api/device-test/read?timeoutMs=500", silentDevice)).StatusCode);
        silent.Stop();
    }

    [Fact]
    public async Task Read_configured_is_recorded_in_verifications_and_history()
    {
        // The configuration is saved straight through the repository, so read-configured finds
        // inv-1 under the agent without an API call.
        var repository = _factory.Services.GetRequiredService<IConfigurationRepository>();
        var configuration = repository.GetConfiguration(AgentId);
        repository.SaveConfiguration(AgentId, configuration with { Devices = [await ModbusDevice()] });
        var client = _factory.CreateClient();

        // Only the ids are posted; the device comes from the saved configuration.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"api/device-test/read-configured/{AgentId}/inv-1", null)).StatusCode);

        var summary = await client.GetFromJsonAsync<DeviceVerificationSummary>($"api/device-test/verifications/{AgentId}");
        Assert.Equal("inv-1", Assert.Single(summary!.Devices).DeviceId);
        Assert.Equal("passed", summary.Devices[0].Status);
        var history = await client.GetFromJsonAsync<DeviceVerificationRecord[]>($"api/device-test/verifications/{AgentId}/inv-1/history");
        // One history record, counting both registers of the device, power and its scale factor,
        // as successful diagnostics.
        Assert.Equal(2, Assert.Single(history!).DiagnosticSuccessCount);
    }

    [Fact]
    public async Task Export_returns_a_workbook_with_the_values()
    {
        var client = _factory.CreateClient();
        var result = await (await client.PostAsJsonAsync("api/device-test/read", await ModbusDevice())).Content.ReadFromJsonAsync<DeviceTestResponse>();

        // The earlier read response is posted back unchanged as the export input.
        var response = await client.PostAsJsonAsync("api/device-test/export", result);

        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType?.MediaType);
        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        // Row 2 holds the first register, and column 12 holds its numeric value.
        var sheet = workbook.Worksheet("Registri");
        Assert.Equal("ac_power", sheet.Cell(2, 1).GetString());
        Assert.Equal(23.45, sheet.Cell(2, 12).GetDouble());
    }

    [Fact]
    public async Task Read_register_is_for_developers_in_scope_and_is_audited()
    {
        var client = _factory.CreateClient();
        var device = await ModbusDevice();
        // Posts the device with the sign-in header; only the identity string changes between
        // calls.
        async Task<HttpResponseMessage> ReadAs(string identity)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"api/device-test/read-register?registerCode=ac_power&agentId={AgentId}")
            {
                Content = JsonContent.Create(device)
            };
            request.Headers.Add(OperatorSignInStandIn.Header, identity);
            return await client.SendAsync(request);
        }

        // The identity holds a name, a role and a plant separated by semicolons; a developer on
        // plant-new-001, the plant named in the request, may read.
        var read = await (await ReadAs("dev; developer; plant-new-001")).Content.ReadFromJsonAsync<SingleRegisterReadResponse>();
        Assert.Equal(23.45m, read!.Register.NumericValue);
        // The scale factor register is read along with ac_power and listed separately in the
        // response.
        Assert.Equal("ac_power_sf", Assert.Single(read.ScaleFactorRegisters).Code);
        // Each allowed read appends its OperationId to register-read-audit.jsonl in the data
        // directory.
        Assert.Contains(read.OperationId, File.ReadAllText(Path.Combine(_dataDirectory, "register-read-audit.jsonl")));

        // An operator role and a developer on another plant are both refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await ReadAs("mario; operator; plant-new-001")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await ReadAs("dev; developer; other-plant")).StatusCode);
    }

    private static int FreeTcpPort()
    {
        // Starts and stops a loopback listener on an OS-chosen port, so the port returned has
        // nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
