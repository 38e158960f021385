namespace PrileBex.Next.Shared.Models;

/// <summary>Richiesta di esportazione prevalidata da Agent per un impianto legacy selezionato.</summary>
/// <param name="AgentId">Identificativo stabile dell'Agent.</param>
/// <param name="PlantId">Impianto legacy del migration set SQL Server.</param>
/// <param name="Title">Titolo del referto.</param>
/// <param name="Period">Periodo di riferimento: day, month o year.</param>
/// <param name="Sections">Sezioni richieste.</param>
/// <param name="TimeZoneId">Timezone locale del migration set.</param>
public sealed record EnergyReportExportRequest(
    string AgentId,
    string PlantId,
    string Title,
    string Period = "day",
    IReadOnlyList<string>? Sections = null,
    string TimeZoneId = "Europe/Rome");
