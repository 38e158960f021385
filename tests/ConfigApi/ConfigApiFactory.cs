/*
 * Hosts the Config API in memory and supplies the helpers the tests share. Signed builds agent
 * requests whose signature the API checks against the key registered here, and Inverter builds a
 * device that passes validation. Each instance gets its own temporary root, which ConfigureWebHost
 * points storage and backups at and Dispose deletes once the host has stopped.
 */
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PrileBex.Next.ConfigApi.Security;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Security;

namespace PrileBex.Next.Tests.ConfigApi;

/// <summary>
/// The Config API as Program.cs builds it, on its own temporary data folder and backup root, with
/// agent <see cref="AgentId"/> (plant <see cref="PlantId"/>) registered under <see cref="AgentKey"/>.
/// Extra settings override appsettings.json; Operator, when set, is placed on every request as a
/// sign-in layer would.
/// </summary>
public sealed class ConfigApiFactory(params (string Key, string Value)[] settings) : WebApplicationFactory<Program>
{
    public const string AgentId = "agent-test-001";
    public const string PlantId = "plant-test-001";
    public const string AgentKey = "chiave-agent-di-prova";

    /// <summary>
    /// Created when the factory is constructed, so two factories in one test, as in the
    /// restricted-operator tests, never share data.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("prilebex-configapi-").FullName;
    public string DataDirectory => Path.Combine(Root, "data");
    public string BackupRoot => Path.Combine(Root, "backups");
    public OperatorIdentity? Operator { get; init; }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder
        .ConfigureServices(services =>
        {
            // Without an Operator no identity is placed on requests. The tests then reach operator
            // routes as unsigned loopback requests, which ConfigApiTests shows are refused once
            // AllowLoopbackAdministration is false.
            if (Operator is not null) services.AddSingleton<IStartupFilter>(new SignedInOperator(Operator));
        })
        .ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(
            new Dictionary<string, string?>
            {
                ["PersistentStorage:DataDirectory"] = DataDirectory,
                ["AutomaticBackup:RootPath"] = BackupRoot,
                ["AutomaticBackup:MinimumFreeSpaceMiB"] = "1",
                ["Installation:AgentId"] = AgentId,
                ["Installation:PlantId"] = PlantId,
                [$"AgentAuthentication:AgentKeys:{AgentId}"] = AgentKey
            }.Concat(settings.Select(item => KeyValuePair.Create(item.Key, (string?)item.Value)))));

    /// <summary>
    /// A request signed the way the Agent Worker signs it; pathAndQuery starts with "/".
    /// </summary>
    public static HttpRequestMessage Signed(HttpMethod method, string pathAndQuery, byte[]? body = null,
        string agentId = AgentId, string key = AgentKey, string? nonce = null, long? unixSeconds = null)
    {
        // A fixed timestamp and nonce let a test replay a request or send an old one; by default
        // each call is fresh, with a new nonce.
        var timestamp = unixSeconds ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        nonce ??= Guid.NewGuid().ToString("N");
        // pathAndQuery is resolved against the test client's base address. It must be exactly the
        // path and query the API sees, because it is part of the signature.
        var request = new HttpRequestMessage(method, pathAndQuery);
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new("application/json");
        }

        request.Headers.Add("X-PrileBex-Agent-Id", agentId);
        request.Headers.Add("X-PrileBex-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("X-PrileBex-Nonce", nonce);
        // The signature is computed from the same agent id, timestamp and nonce as the headers
        // above, plus method, path with query and body. A request changed after this line, or
        // signed with another key, is refused, as the tests show.
        request.Headers.Add("X-PrileBex-Signature", AgentRequestSignature.Create(key, agentId, timestamp, nonce, method.Method, pathAndQuery, body));
        return request;
    }

    /// <summary>
    /// A Modbus TCP inverter without catalog driver, with the four standard values an inverter needs.
    /// </summary>
    public static DeviceConfiguration Inverter(string deviceId = "inv-01", int unitId = 1) => new(
        deviceId, "Inverter " + deviceId, "inverter", new DeviceConnectionSettings("modbus-tcp", "127.0.0.1", 1502, unitId), "test-modbus",
        [
            new RegisterDefinition("ac_power", 100, 2, "int32", 1m, "W", true, StandardCode: "pv_ac_power"),
            new RegisterDefinition("total_energy", 102, 2, "uint32", 1m, "kWh", true, StandardCode: "pv_energy_total"),
            new RegisterDefinition("temperature", 104, 1, "int16", 0.1m, "°C", true, StandardCode: "inverter_temperature"),
            new RegisterDefinition("status", 105, 1, "uint16", 1m, "", true, StandardCode: "operating_state")
        ],
        [],
        new Dictionary<string, string>(),
        [new("pv_ac_power", "ac_power"), new("pv_energy_total", "total_energy"), new("inverter_temperature", "temperature"), new("operating_state", "status")],
        NominalAcPowerKw: 10m);

    /// <summary>
    /// The middleware is added before next(app), so it runs ahead of the application's own pipeline
    /// and the identity is in HttpContext.Items before any route reads it.
    /// </summary>
    private sealed class SignedInOperator(OperatorIdentity identity) : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, following) =>
            {
                context.Items[OperatorHttpContextExtensions.IdentityItemKey] = identity;
                return following(context);
            });
            next(app);
        };
    }

    protected override void Dispose(bool disposing)
    {
        // The host is disposed first so the app stops before its folder is removed; an IOException
        // on delete is ignored so that cleanup does not fail a test.
        base.Dispose(disposing);
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
