/*
 * Serves the driver catalog from IDriverCatalogRepository: whole-catalog and per-driver reads,
 * validation reports, the shared standard measurement vocabulary and compatibility checks. It also
 * builds a device configuration from a driver without storing it. Validation uses the report
 * stored on the driver when present and otherwise calls DriverDefinitionValidator. Deployment
 * endpoints go through DriverDeploymentService and are scoped by OperatorPlantAccess: the summary
 * drops devices from plants the caller cannot access, and a refresh is refused unless the caller
 * can access the agent. Service exceptions are turned into 404, 409 or 422 problem responses.
 */
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.ConfigApi.Security;
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;
using Microsoft.AspNetCore.Mvc;

namespace PrileBex.Next.ConfigApi.Controllers;

/// <summary>
/// Espone il catalogo dei driver preconfigurati disponibili nel PC centrale.
/// </summary>
[ApiController]
[Route("api/drivers")]
public sealed class DriversController(
    IDriverCatalogRepository repository,
    DriverDeploymentService deploymentService,
    OperatorPlantAccess plantAccess) : ControllerBase
{
    /// <summary>
    /// Legge tutti i driver disponibili.
    /// </summary>
    [HttpGet]
    public ActionResult<IReadOnlyCollection<DeviceDriverDefinition>> GetDrivers() =>
        Ok(repository.GetDrivers());

    /// <summary>
    /// Restituisce i risultati di convalida e le statistiche del catalogo.
    /// </summary>
    [HttpGet("validation")]
    public ActionResult<DriverCatalogValidationSummary> GetCatalogValidation()
    {
        // Sorts blocked reports first, then warnings, then everything else (passed or any other
        // status), and breaks ties by driver id ignoring case. For example, drivers "b" warning,
        // "A" blocked and "c" passed come out as A, b, c.
        var reports = repository.GetDrivers()
            .Select(driver => driver.Validation
                               ?? DriverDefinitionValidator.Validate(driver))
            .OrderBy(report => report.Status == "blocked" ? 0 :
                               report.Status == "warning" ? 1 : 2)
            .ThenBy(report => report.DriverId, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The total is the report count, while the three counters match exact lowercase statuses.
        // A report with any other status adds to the total but to no counter.
        return Ok(new DriverCatalogValidationSummary(
            reports.Length,
            reports.Count(report => report.Status == "passed"),
            reports.Count(report => report.Status == "warning"),
            reports.Count(report => report.Status == "blocked"),
            DateTimeOffset.UtcNow,
            reports));
    }

    /// <summary>
    /// Espone il vocabolario neutrale condiviso da driver, mappe e widget.
    /// </summary>
    [HttpGet("standards")]
    public ActionResult<StandardMeasurementCatalogResponse> GetStandardMeasurements() =>
        Ok(new StandardMeasurementCatalogResponse(
            StandardMeasurementRegistry.CatalogVersion,
            StandardMeasurementRegistry.PublishedAtUtc,
            StandardMeasurementRegistry.Definitions));

    /// <summary>
    /// Propone mappature dei registri verso lo standard condiviso.
    /// </summary>
    [HttpPost("standards/suggest")]
    public ActionResult<StandardMappingSuggestionResponse> SuggestStandardMappings(
        [FromBody] StandardMappingSuggestionRequest request)
    {
        try
        {
            return Ok(StandardMappingAdvisor.Analyze(request));
        }
        catch (ArgumentException exception)
        {
            // The "code" extension lets clients recognise this failure without parsing the
            // localized title.
            return BadRequest(new ProblemDetails
            {
                Status = StatusCodes.Status400BadRequest,
                Title = "Analisi valori standard non valida",
                Detail = exception.Message,
                Extensions = { ["code"] = "standard_mapping_request_invalid" }
            });
        }
    }

    /// <summary>
    /// Confronta il catalogo autorevole con i driver predisposti dagli agenti.
    /// </summary>
    [HttpGet("deployments")]
    public ActionResult<DriverDeploymentSummary> GetDeployments()
    {
        var summary = deploymentService.GetSummary();
        // Devices from plants the caller cannot access are removed before counting, so the totals
        // describe only the visible devices.
        var devices = summary.Devices
            .Where(device => plantAccess.CanAccessPlant(HttpContext, device.PlantId))
            .ToArray();
        // The counters are rebuilt from the filtered list, not copied from the service summary.
        // "attention" and "driver-missing" share one counter, and the check time is kept from the
        // unfiltered summary.
        return Ok(new DriverDeploymentSummary(
            devices.Length,
            devices.Count(item => item.Status == "current"),
            devices.Count(item => item.Status == "update-available"),
            devices.Count(item => item.Status == "untracked"),
            devices.Count(item => item.Status is "attention" or "driver-missing"),
            summary.CheckedAtUtc,
            devices));
    }

    /// <summary>
    /// Applica la definizione caricata del driver al manifesto dell'agente.
    /// </summary>
    [HttpPost("deployments/{agentId}/{deviceId}/refresh")]
    public ActionResult<DriverDeploymentRefreshResult> RefreshDeployment(
        string agentId,
        string deviceId,
        [FromBody] DriverDeploymentRefreshRequest request)
    {
        // Agent access is checked before anything else, so a caller without access gets the scope
        // error even for an unknown device.
        if (!plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        try
        {
            // The with-expression copies the request and replaces only Actor with the name
            // resolved through GetOperatorUsername.
            var authorizedRequest = request with
            {
                Actor = HttpContext.GetOperatorUsername(request.Actor)
            };

            return Ok(deploymentService.Refresh(agentId, deviceId, authorizedRequest));
        }
        catch (ConfigurationVersionConflictException exception)
        {
            // A conflict here comes from the agent configuration version, not from the catalog
            // version used by the package endpoints.
            return Conflict(new ProblemDetails
            {
                Status = StatusCodes.Status409Conflict,
                Title = "Configurazione modificata",
                Detail = exception.Message
            });
        }
        catch (KeyNotFoundException exception)
        {
            return NotFound(new ProblemDetails
            {
                Status = StatusCodes.Status404NotFound,
                Title = "Distribuzione driver non trovata",
                Detail = exception.Message
            });
        }
        catch (InvalidOperationException exception)
        {
            return UnprocessableEntity(new ProblemDetails
            {
                Status = StatusCodes.Status422UnprocessableEntity,
                Title = "Aggiornamento driver bloccato",
                Detail = exception.Message
            });
        }
    }

    /// <summary>
    /// Legge la definizione completa di un driver.
    /// </summary>
    [HttpGet("{driverId}")]
    public ActionResult<DeviceDriverDefinition> GetDriver(string driverId)
    {
        try
        {
            return Ok(repository.GetDriver(driverId));
        }
        catch (KeyNotFoundException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// Legge o calcola il risultato della convalida di una singola definizione.
    /// </summary>
    [HttpGet("{driverId}/validation")]
    public ActionResult<DriverValidationReport> GetDriverValidation(string driverId)
    {
        try
        {
            var driver = repository.GetDriver(driverId);
            // The stored report is returned if the driver has one; otherwise it is computed on
            // each call and not saved.
            return Ok(driver.Validation ?? DriverDefinitionValidator.Validate(driver));
        }
        catch (KeyNotFoundException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// Crea un modello dispositivo coerente partendo da un driver selezionato.
    /// </summary>
    [HttpPost("{driverId}/devices")]
    public ActionResult<DeviceConfiguration> CreateDeviceFromDriver(
        string driverId,
        [FromBody] CreateDeviceFromDriverRequest request)
    {
        try
        {
            var driver = repository.GetDriver(driverId);
            var validation = driver.Validation
                             ?? DriverDefinitionValidator.Validate(driver);
            // Only a blocked report stops creation. A warning still lets the device be built.
            if (string.Equals(validation.Status, "blocked",
                    StringComparison.OrdinalIgnoreCase))
            {
                return UnprocessableEntity(new
                {
                    message = "Il driver non può essere utilizzato: correggere gli errori di definizione.",
                    validation
                });
            }

            // The device is only returned; nothing in this method persists it. Port and unit id
            // fall back to the driver defaults when the request leaves them null.
            var device = new DeviceConfiguration(
                request.DeviceId,
                request.DisplayName,
                driver.DeviceType,
                new DeviceConnectionSettings(
                    driver.Transport,
                    request.Host,
                    request.Port ?? driver.DefaultPort,
                    request.UnitId ?? driver.DefaultUnitId),
                driver.ProtocolProfileCode,
                driver.Registers,
                driver.Commands,
                driver.Parameters,
                driver.Registers
                    .Select(register => (register.StandardCode, register.Code))
                    .Concat(driver.Commands
                        .Select(command => (command.StandardCode, command.Code)))
                    .Where(item => !string.IsNullOrWhiteSpace(item.StandardCode))
                    .GroupBy(item => item.StandardCode, StringComparer.OrdinalIgnoreCase)
                    .Select(group => new StandardMeasurementMapping(
                        group.Key,
                        group.First().Code,
                        true))
                    .ToArray(),
                [],
                DriverId: driver.DriverId,
                DeviceModel: string.IsNullOrWhiteSpace(request.DeviceModel)
                    ? driver.Model.Split("· firmware", StringSplitOptions.TrimEntries)[0]
                    : request.DeviceModel,
                FirmwareVersion: request.FirmwareVersion,
                DriverCatalogVersion: driver.Catalog?.CatalogVersion,
                DriverDefinitionVersion: driver.Catalog?.DefinitionVersion);
            return Ok(device);
        }
        catch (KeyNotFoundException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// Verifica un modello dispositivo rispetto alle restrizioni del driver.
    /// </summary>
    [HttpPost("{driverId}/compatibility")]
    public ActionResult<DriverCompatibilityResult> CheckCompatibility(
        string driverId,
        [FromBody] DriverCompatibilityRequest request)
    {
        try
        {
            var driver = repository.GetDriver(driverId);
            // Unlike device creation, compatibility is evaluated even for blocked drivers, since
            // the evaluator receives the definition directly.
            return Ok(DriverCompatibilityEvaluator.Evaluate(
                driver,
                request.DeviceModel,
                request.FirmwareVersion,
                request.Transport));
        }
        catch (KeyNotFoundException)
        {
            return NotFound();
        }
    }
}
