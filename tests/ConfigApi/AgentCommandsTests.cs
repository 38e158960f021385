/*
 * Tests the remote command workflow of the Config API through an in-memory host. The operator
 * creates, lists, reads and cancels commands with plain requests, while the agent claims and
 * completes them with requests signed by SignedPost. Each test builds its own ConfigApiFactory, so
 * no test sees another's commands. The claim order, and the indexes later taken into the claimed
 * list, follow the order in which commands were created.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;
using static PrileBex.Next.Tests.ConfigApi.ConfigApiFactory;

namespace PrileBex.Next.Tests.ConfigApi;

public sealed class AgentCommandsTests
{
    private const string Commands = "/api/agent-commands";
    /// <summary>
    /// Agent-side routes carry the agent's id; a request signed for AgentId on another agent's path
    /// is refused with 403, as a test below shows.
    /// </summary>
    private const string AgentSide = $"/api/agent-commands/agents/{AgentId}";
    /// <summary>
    /// Claim body offering every command type; the capabilities endpoint is expected to list
    /// exactly these types, in this order.
    /// </summary>
    private static readonly AgentRemoteCommandClaimRequest AllTypes = new("1.0.0", ["sync-configuration", "collect-diagnostics", "restart-agent", "detect-devices"]);

    [Fact]
    public async Task Serial_ports_list_the_configured_ones_and_a_scan_queues_detect_devices()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        var agent = $"/api/configuration/agents/{AgentId}";
        var draft = (await client.GetFromJsonAsync<AgentConfigurationResponse>(agent))!;
        await Read<AgentConfigurationResponse>(await client.PutAsJsonAsync(agent,
            draft with { Devices = [Inverter() with { Connection = new("rs485", "/dev/ttyUSB0", 19200, 2) }] }));

        var ports = (await client.GetFromJsonAsync<SerialPortDescriptor[]>($"/api/device-discovery/serial/ports?agentId={AgentId}"))!;
        Assert.Equal("/dev/ttyUSB0", Assert.Single(ports).PortName);
        // Each range is refused with 400: a start after the end, a start of 0 and an end of 64.
        foreach (var (start, end) in new[] { (5, 3), (0, 4), (1, 64) })
        {
            var bad = await client.PostAsJsonAsync("/api/device-discovery/serial/scan", new SerialDiscoveryRequest(AgentId, StartAddress: start, EndAddress: end));
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        }

        var scan = await client.PostAsJsonAsync("/api/device-discovery/serial/scan", new SerialDiscoveryRequest(AgentId, ["/dev/ttyUSB0"], EndAddress: 4));
        // The scan answers 202 with a queued detect-devices command whose parameters are strings,
        // so the end address comes back as "4".
        Assert.Equal(HttpStatusCode.Accepted, scan.StatusCode);
        var command = await Read<AgentRemoteCommand>(scan);
        Assert.Equal(("detect-devices", "queued", "/dev/ttyUSB0", "4"), (command.CommandType, command.Status, command.Parameters["portNames"], command.Parameters["endAddress"]));
    }

    [Fact]
    public async Task Agent_claims_the_oldest_command_and_the_operator_reads_its_result()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        var types = (await client.GetFromJsonAsync<AgentRemoteCommandCapability[]>($"{Commands}/capabilities"))!.Select(item => item.CommandType).ToArray();
        Assert.Equal(AllTypes.Capabilities, types);
        foreach (var type in types)
        {
            var created = await client.PostAsJsonAsync(Commands, new AgentRemoteCommandCreateRequest(AgentId, type, "Richiesta di prova", "mario"));
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        }

        var claimed = new List<AgentRemoteCommand>();
        // One claim per created command. Each claim must hand out the oldest queued command, so
        // the claimed types repeat the creation order and a fifth claim finds nothing and gets
        // 204.
        for (var index = 0; index < types.Length; index++)
        {
            claimed.Add(await Read<AgentRemoteCommand>(await client.SendAsync(SignedPost($"{AgentSide}/claim", AllTypes))));
        }

        Assert.Equal(types, claimed.Select(item => item.CommandType));
        // A claim moves the command to running and counts one attempt.
        Assert.All(claimed, item => Assert.Equal(("running", 1), (item.Status, item.Attempts)));
        Assert.Equal(HttpStatusCode.NoContent, (await client.SendAsync(SignedPost($"{AgentSide}/claim", AllTypes))).StatusCode);

        var now = DateTimeOffset.UtcNow;
        var report = new SerialDiscoveryResponse(now, now, ["/dev/ttyUSB0"], 63,
            [new("/dev/ttyUSB0", 19200, 2, "aurora", "Power-One", "PVI-3.0", "123456", "-3G74-", "aurora-string-legacy-v1", false)], []);
        // claimed[0] is sync-configuration and claimed[3] is detect-devices because claims follow
        // the order of AllTypes; the result dictionary and the discovery report are handed back to
        // the operator as sent.
        await Read<AgentRemoteCommand>(await client.SendAsync(SignedPost($"{AgentSide}/commands/{claimed[0].CommandId}/complete",
            new AgentRemoteCommandCompleteRequest(true, "1.0.0", new Dictionary<string, string> { ["newVersion"] = "2" }))));
        await Read<AgentRemoteCommand>(await client.SendAsync(SignedPost($"{AgentSide}/commands/{claimed[3].CommandId}/complete",
            new AgentRemoteCommandCompleteRequest(true, "1.0.0", DiscoveryResult: report))));

        var sync = (await client.GetFromJsonAsync<AgentRemoteCommand>($"{Commands}/{claimed[0].CommandId}"))!;
        Assert.Equal(("succeeded", "2", "mario"), (sync.Status, sync.Result!["newVersion"], sync.RequestedBy));
        var detect = (await client.GetFromJsonAsync<AgentRemoteCommand>($"{Commands}/{claimed[3].CommandId}"))!;
        Assert.Equal("123456", Assert.Single(detect.DiscoveryResult!.Devices).SerialNumber);
        // The two commands never completed, diagnostics and restart, are still running.
        var running = (await client.GetFromJsonAsync<AgentRemoteCommand[]>($"{Commands}?agentId={AgentId}&status=running"))!;
        Assert.Equal(2, running.Length);
    }

    [Fact]
    public async Task Operator_cancels_a_queued_command()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        // No actor is given at creation, so the actor on the last event can only come from the
        // cancel body.
        var command = await Read<AgentRemoteCommand>(await client.PostAsJsonAsync(Commands, new AgentRemoteCommandCreateRequest(AgentId, "restart-agent", "Riavvio di prova")));

        var cancelled = await Read<AgentRemoteCommand>(await client.PostAsJsonAsync($"{Commands}/{command.CommandId}/cancel", new { reason = "Non serve più", actor = "mario" }));
        Assert.Equal(("cancelled", "mario"), (cancelled.Status, cancelled.Events![^1].Actor));
        // A second cancel of the same command is a conflict and an unknown id is 404. The
        // cancelled command is no longer claimable, so the agent's claim gets 204.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"{Commands}/{command.CommandId}/cancel", new { reason = "Di nuovo" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync($"{Commands}/cmd-ignoto/cancel", new { reason = "Nessuno" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.SendAsync(SignedPost($"{AgentSide}/claim", AllTypes))).StatusCode);
    }

    [Fact]
    public async Task Agent_requests_are_refused_without_a_valid_signature_for_their_own_id()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        await Read<AgentRemoteCommand>(await client.PostAsJsonAsync(Commands, new AgentRemoteCommandCreateRequest(AgentId, "sync-configuration", "Sincronizzazione")));

        // The signature covers the body: the same headers with another body are refused.
        var tampered = SignedPost($"{AgentSide}/claim", AllTypes);
        tampered.Content = JsonContent.Create(AllTypes with { AgentVersion = "2.0.0" });
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(tampered)).StatusCode);
        // A valid signature for AgentId neither opens another agent's routes nor lets the agent
        // create commands on the operator route; both are 403, not 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(SignedPost("/api/agent-commands/agents/agent-local-001/claim", AllTypes))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(SignedPost(Commands, new AgentRemoteCommandCreateRequest(AgentId, "restart-agent", "Dall'Agent")))).StatusCode);
        // The refused requests changed nothing: only the first command exists, still queued.
        Assert.Equal("queued", Assert.Single((await client.GetFromJsonAsync<AgentRemoteCommand[]>(Commands))!).Status);
    }

    [Fact]
    public async Task Completion_reports_unknown_conflicting_and_invalid_results()
    {
        await using var app = new ConfigApiFactory();
        var client = app.CreateClient();
        foreach (var type in new[] { "detect-devices", "collect-diagnostics" })
        {
            await Read<AgentRemoteCommand>(await client.PostAsJsonAsync(Commands, new AgentRemoteCommandCreateRequest(AgentId, type, "Richiesta di prova")));
        }

        // Claims follow creation order, so detect-devices comes first, then collect-diagnostics.
        var detect = await Read<AgentRemoteCommand>(await client.SendAsync(SignedPost($"{AgentSide}/claim", AllTypes)));
        var diagnostics = await Read<AgentRemoteCommand>(await client.SendAsync(SignedPost($"{AgentSide}/claim", AllTypes)));
        var done = new AgentRemoteCommandCompleteRequest(true, "1.0.0");
        Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(SignedPost($"{AgentSide}/commands/cmd-ignoto/complete", done))).StatusCode);
        // A succeeded detect-devices completion without a discovery report is refused with 400, as
        // is a bare failed completion. detect-devices therefore stays running, which the duplicate
        // create below relies on.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.SendAsync(SignedPost($"{AgentSide}/commands/{detect.CommandId}/complete", done))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.SendAsync(SignedPost($"{AgentSide}/commands/{diagnostics.CommandId}/complete", done with { Succeeded = false }))).StatusCode);
        // A running command can be cancelled; completing it afterwards is a conflict.
        await Read<AgentRemoteCommand>(await client.PostAsJsonAsync($"{Commands}/{diagnostics.CommandId}/cancel", new { reason = "Annullato in corsa" }));
        Assert.Equal(HttpStatusCode.Conflict, (await client.SendAsync(SignedPost($"{AgentSide}/commands/{diagnostics.CommandId}/complete", done))).StatusCode);
        // A second detect-devices for the agent is 409 while the first is still running, and an
        // unregistered agent id is 404.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync(Commands, new AgentRemoteCommandCreateRequest(AgentId, "detect-devices", "Seconda richiesta"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync(Commands, new AgentRemoteCommandCreateRequest("agent-ignoto", "restart-agent", "Riavvio"))).StatusCode);
    }

    [Fact]
    public async Task A_restricted_operator_reaches_only_the_commands_of_his_plants()
    {
        var now = DateTimeOffset.UtcNow;
        // The operator's plant list names only another plant, so every command of the test agent
        // is out of reach.
        await using var outsider = new ConfigApiFactory { Operator = new("mario", "operator", now, now.AddHours(1), 1, ["plant-altro"]) };
        var client = outsider.CreateClient();
        // Created through the service, past the HTTP checks, so that a command exists which the
        // operator must neither read nor cancel.
        var command = outsider.Services.GetRequiredService<AgentRemoteCommandService>()
            .Create(new AgentRemoteCommandCreateRequest(AgentId, "restart-agent", "Riavvio locale"));

        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync(Commands, new AgentRemoteCommandCreateRequest(AgentId, "sync-configuration", "Sincronizzazione"))).StatusCode);
        // Listing filters instead of refusing: the existing command is simply hidden.
        Assert.Empty((await client.GetFromJsonAsync<AgentRemoteCommand[]>(Commands))!);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"{Commands}/{command.CommandId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync($"{Commands}/{command.CommandId}/cancel", new { reason = "Fuori perimetro" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"/api/device-discovery/serial/ports?agentId={AgentId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/api/device-discovery/serial/scan", new SerialDiscoveryRequest(AgentId))).StatusCode);
    }

    /// <summary>
    /// Serializes with the web defaults and signs those exact bytes, so the body sent is the body
    /// signed.
    /// </summary>
    private static HttpRequestMessage SignedPost<T>(string path, T body) =>
        Signed(HttpMethod.Post, path, JsonSerializer.SerializeToUtf8Bytes(body, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    /// <summary>
    /// Puts the status code and response body in the failure message, so an unexpected refusal
    /// shows the API's error text.
    /// </summary>
    private static async Task<T> Read<T>(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }
}
