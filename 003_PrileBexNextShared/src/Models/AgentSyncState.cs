namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Durable sync bookkeeping per registered agent that lets the agent make the
/// "send config-sync or just upload?" decision locally and tells the backend
/// how stale an agent is.
///
/// <para>
/// <b>Why this lives as its own document, not a <c>PlantDevice</c> extension:</b>
/// <c>PlantDevice</c> is the provisioning contract the browser configuration page
/// projects Simple-Setup options from — a record of what an agent is connected to.
/// Per-agent runtime sync metadata is about the agent process itself, not the
/// device contract, and coupling the two would force the polling-contract document
/// to carry volatile health counters on every config poll.
/// </para>
///
/// <para>
/// <b>Version semantics:</b> <c>configurationVersion</c> is an opaque caller-chosen
/// integer compared exact-equal against the client agent's version by the local-sync
/// bypass. It is "ConfigApi's monotonic counter" only as a convention; the backend
/// does not enforce monotonicity — it just stores and serves whatever value the
/// most recent config write advertised. See <c>TelemetrySyncPayload.cs</c> for the
/// full contract rationale.
/// </para>
/// </summary>
/// <param name="AgentId">
/// Stable client-agent identifier. Deliberately Cosmos id-safe and does not
/// duplicate device configuration.
/// </param>
/// <param name="ConfigurationVersion">
/// Opaque version of the last configuration this agent is known to have
/// accepted. Compared exact-equal by the local-sync bypass.
/// </param>
/// <param name="LastConfigSyncUtc">When the last implicit config poll/pull happened.</param>
/// <param name="LastTelemetryUploadUtc">When the last telemetry batch upload happened.</param>
/// <param name="PendingTelemetryBatches">
/// Optional client-reported upload backlog so the browser configuration page can show
/// agent staleness usefully instead of implying "last seen" equals "uploaded current
/// data . A runtime agent that does not send the field leaves it at <c>0</c>.
/// Informational only — it is not a validated delivery guarantee.
/// </param>
/// <param name="ConsecutiveUploadFailures">
/// Same provenance as <paramref name="PendingTelemetryBatches"/>: a
/// non-monotonic optional companion signal, not an authority on upload success.
/// </param>
/// <param name="LastSuccessfulCycleUtc">
/// Last time the agent completed a healthy full config+upload cycle, or <c>null</c> if never.
/// </param>
public sealed record AgentSyncState(
    string AgentId,
    int ConfigurationVersion,
    DateTimeOffset LastConfigSyncUtc,
    DateTimeOffset LastTelemetryUploadUtc,
    int PendingTelemetryBatches = 0,
    int ConsecutiveUploadFailures = 0,
    DateTimeOffset? LastSuccessfulCycleUtc = null);
