/*
 * Tests two Worker services directly, without a running host. The first is the capability state
 * store: it suspends an optional register after repeated failures, keeps that on disk across
 * instances and probes the register again later. The second is the telemetry client: it must
 * report a resent batch as a duplicate and throw when ingestion refuses a batch.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PrileBex.Next.Agent.Worker.Options;
using PrileBex.Next.Agent.Worker.Services;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;
using PrileBex.Next.Stubs;
using static PrileBex.Next.Tests.Worker.WorkerTestHost;

namespace PrileBex.Next.Tests.Worker;

public sealed class WorkerRuleTests
{
    [Fact]
    public void FailingOptionalRegisterIsSuspendedOnDiskAndProbedLater()
    {
        var storage = new PersistentStorageLayout("test", TempFolder());
        var device = new DeviceConfiguration("inv-1", "Inverter", "inverter", new DeviceConnectionSettings("modbus-tcp", "127.0.0.1", 502, 1),
            "generic", [Register("power", required: true), Register("temperature", required: false)], [], new Dictionary<string, string>());
        var store = new DeviceCapabilityStateStore(storage, NullLogger<DeviceCapabilityStateStore>.Instance);
        var now = DateTimeOffset.UtcNow;
        ModbusRegisterReadResult[] failing = [Result("power", true), Result("temperature", false)];

        // The optional temperature register fails three times in a row while the required power
        // register succeeds. The first failure is still reported, and the third suspends the
        // register with a single state issue.
        var first = store.Assess(store.CreateReadPlan(device, now), failing, now);
        store.Assess(store.CreateReadPlan(device, now), failing, now);
        var third = store.Assess(store.CreateReadPlan(device, now), failing, now);
        Assert.Empty(first.QuietFailureCodes);
        Assert.Contains("temperature", third.QuietFailureCodes);
        Assert.Equal("optional_register_suspended", Assert.Single(third.StateIssues).Code);

        // A new store on the same storage layout must read the suspension from disk. One minute
        // later its read plan leaves temperature out.
        var reopened = new DeviceCapabilityStateStore(storage, NullLogger<DeviceCapabilityStateStore>.Instance);
        var skipping = reopened.CreateReadPlan(device, now.AddMinutes(1));
        Assert.Equal(["power"], skipping.Device.Registers.Select(register => register.Code));
        Assert.Equal(["inv-1/temperature"], reopened.GetStatus(now).SuspendedCodes);

        // Once ProbeInterval has passed, the suspended register is back in the plan as a probe. A
        // successful probe clears its tracking, so the count drops to zero.
        var probeTime = now + DeviceCapabilityStateStore.ProbeInterval;
        var probing = reopened.CreateReadPlan(device, probeTime);
        Assert.Contains("temperature", probing.ProbeCodes);
        reopened.Assess(probing, [Result("power", true), Result("temperature", true)], probeTime);
        Assert.Equal(0, reopened.GetStatus(probeTime).TrackedOptionalRegisters);
    }

    [Fact]
    public async Task DuplicateBatchCountsAsDeliveredAndRefusedBatchThrows()
    {
        var port = FreePort();
        using var ingestion = new IngestionStandIn(port, TempFolder());
        var client = new TelemetryApiClient(new HttpClient(), Microsoft.Extensions.Options.Options.Create(new AgentRuntimeOptions
        {
            AgentId = "agent-test", AgentApiKey = "test-agent-key", IngestionApiBaseUrl = $"http://127.0.0.1:{port}/"
        }));
        var batch = new TelemetryBatch("agent-test", "plant-test", DateTimeOffset.UtcNow, [], BatchId: "batch-1");

        // Sending the same BatchId a second time is reported as a duplicate without throwing, and
        // ingestion keeps only one copy.
        Assert.False((await client.SendTelemetryAsync(batch, default)).Duplicate);
        Assert.True((await client.SendTelemetryAsync(batch, default)).Duplicate);
        Assert.Single(ingestion.ReadReceived());
        // A batch with no BatchId is refused, and the client turns the refusal into
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SendTelemetryAsync(batch with { BatchId = null }, default));
    }

    /// <summary>
    /// Builds a uint16 register at address 0 with length 1 and scale 1. Only the code and Required
    /// vary.
    /// </summary>
    private static RegisterDefinition Register(string code, bool required) =>
        new(code, 0, 1, "uint16", 1, "", true, Required: required);

    /// <summary>
    /// Builds a read result for a register. A success carries the value 1 and no error, and a
    /// failure carries no value and the error timeout.
    /// </summary>
    private static ModbusRegisterReadResult Result(string code, bool success) =>
        new(code, "", "ac", 0, 1, "uint16", 1, "", true, success, "", success ? 1 : null, null, null, success ? null : "timeout");
}
