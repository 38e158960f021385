namespace PrileBex.Next.Shared.Models;

/// <summary>Esito confermato di un refresh pacchetti eseguito da Agent.</summary>
/// <param name="AgentId">Identificativo stabile dell'Agent.</param>
/// <param name="DeviceId">Dispositivo aggiornato.</param>
/// <param name="DriverId">Driver aggiornato.</param>
/// <param name="PreviousCatalogVersion">Versione catalogo precedente.</param>
/// <param name="CurrentCatalogVersion">Versione catalogo effettivamente installata.</param>
/// <param name="PreviousDefinitionVersion">Versione campioni precedente.</param>
/// <param name="CurrentDefinitionVersion">Versione campioni effettivamente installata.</param>
/// <param name="ConfigurationVersion">Versione effettiva del device al termine del refresh riuscito.</param>
/// <param name="UpdatedAtUtc">Timestamp UTC del completamento.</param>
/// <param name="Message">Diagnosi leggibile.</param>
public sealed record DriverDeploymentRefreshResult(
    string AgentId,
    string DeviceId,
    string DriverId,
    string PreviousCatalogVersion,
    string CurrentCatalogVersion,
    string PreviousDefinitionVersion,
    string CurrentDefinitionVersion,
    int ConfigurationVersion,
    DateTimeOffset UpdatedAtUtc,
    string Message);
