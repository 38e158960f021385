/*
 * Declares immutable data records for a recurring report schedule and for a summary of report
 * delivery settings.
 */
namespace PrileBex.Next.Shared.Models;

/// <summary>
/// Positional record compared by value; the last five parameters are optional, so a schedule built
/// without them has status "never", no error and zero consecutive failures.
/// </summary>
public sealed record ReportSchedule(
    string ScheduleId,
    string OwnerUsername,
    string AgentId,
    string PlantId,
    string Title,
    string Frequency,
    int DeliveryDay,
    int Hour,
    int Minute,
    string TimeZoneId,
    IReadOnlyList<string> Recipients,
    IReadOnlyList<string> Sections,
    bool Enabled,
    int Version,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? NextRunUtc,
    DateTimeOffset? LastAttemptUtc = null,
    DateTimeOffset? LastDeliveredAtUtc = null,
    string LastDeliveryStatus = "never",
    string? LastError = null,
    int ConsecutiveFailures = 0);

/// <summary>
/// Every parameter is required, as none has a default.
/// </summary>
public sealed record ReportDeliveryStatus(
    bool Configured,
    string Mode,
    string Host,
    string FromAddress,
    int EnabledSchedules,
    DateTimeOffset CheckedAtUtc);
