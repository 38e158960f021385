/*
 * When the process runs as a Windows service, a restart request ends it after a short delay with a
 * nonzero exit code, relying on service recovery to start it again; otherwise the request is only
 * logged. CreateResult reports which of these modes applies.
 */
using Microsoft.Extensions.Hosting.WindowsServices;

namespace PrileBex.Next.Agent.Worker.Services;

public sealed class AgentRestartCoordinator(ILogger<AgentRestartCoordinator> logger)
{
    private const int RestartExitCode = 23;

    /// <summary>
    /// Starts at 0 and is set atomically to 1 by the first scheduled restart.
    /// </summary>
    private int _restartScheduled;

    public bool UsesWindowsServiceRecovery =>
        OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService();

    public IReadOnlyDictionary<string, string> CreateResult()
    {
        var requestedAtUtc = DateTimeOffset.UtcNow;

        return new Dictionary<string, string>
        {
            ["restartRequestedAtUtc"] = requestedAtUtc.ToString("O"),
            ["restartMode"] = UsesWindowsServiceRecovery ? "windows-service-recovery" : "runtime-reload",
            ["dataQueuePreserved"] = "true"
        };
    }

    public void ScheduleRestart()
    {
        if (!UsesWindowsServiceRecovery)
        {
            logger.LogWarning("Riavvio Agent richiesto in modalita sviluppo: il processo resta attivo e il ciclo di acquisizione viene ricaricato.");
            return;
        }

        // Exchange returns the previous value, so only the first caller sees 0 and schedules the
        // exit.
        if (Interlocked.Exchange(ref _restartScheduled, 1) != 0)
        {
            return;
        }

        logger.LogWarning("Riavvio controllato dell'Agent pianificato. Il gestore servizi Windows riavviera il processo.");

        // The delay and exit run on a pool thread, so this method returns at once.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            Environment.Exit(RestartExitCode);
        });
    }
}
