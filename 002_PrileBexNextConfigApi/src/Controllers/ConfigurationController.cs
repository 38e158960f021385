/*
 * Serves the api/configuration HTTP endpoints for listing agents and plants, reading and saving
 * agent configurations, activating them, running commissioning checks and browsing or restoring
 * revisions. Every action consults OperatorPlantAccess: agent-level checks run before the
 * repository is touched, and plant-level checks run once a configuration's PlantId is known. Saves
 * and restores first pass through ValidateConfiguration, which layers ConfigurationValidator,
 * CommissioningService and the driver catalog. Repository exceptions are mapped to responses:
 * KeyNotFoundException becomes 404 and ConfigurationVersionConflictException becomes 409.
 * Responses that return a single configuration also set the x-config-version header.
 */
using Microsoft.AspNetCore.Mvc;
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.ConfigApi.Security;
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Controllers;

[ApiController]
[Route("api/configuration")]
public sealed class ConfigurationController : ControllerBase
{
    private readonly IConfigurationRepository _repository;
    private readonly IDriverCatalogRepository _driverCatalogRepository;
    private readonly CommissioningService _commissioningService;
    /// <summary>
    /// Decides which agents and plants the calling operator may see; every action below consults it
    /// before returning data or writing.
    /// </summary>
    private readonly OperatorPlantAccess _plantAccess;

    public ConfigurationController(
        IConfigurationRepository repository,
        IDriverCatalogRepository driverCatalogRepository,
        CommissioningService commissioningService,
        OperatorPlantAccess plantAccess)
    {
        _repository = repository;
        _driverCatalogRepository = driverCatalogRepository;
        _commissioningService = commissioningService;
        _plantAccess = plantAccess;
    }

    /// <summary>
    /// Takes the full list of known agent ids and filters it by the operator identity, so
    /// out-of-scope agents are left out instead of producing an error.
    /// </summary>
    [HttpGet("agents")]
    public ActionResult<IReadOnlyCollection<string>> GetAgents() =>
        Ok(_plantAccess.FilterAgents(HttpContext.GetOperatorIdentity(), _repository.GetKnownAgents()));

    [HttpGet("plants")]
    public ActionResult<IReadOnlyCollection<ConfiguredPlantSummary>> GetPlants()
    {
        // Loads each known agent's full configuration only to build a summary, then drops
        // configurations whose plant the operator cannot access. Missing plantProfile or timezone
        // metadata falls back to "industrial" and "Europe/Rome". The result is sorted by plant id
        // ignoring case.
        var plants = _repository.GetKnownAgents()
            .Select(agentId => _repository.GetConfiguration(agentId))
            .Where(configuration => _plantAccess.CanAccessPlant(HttpContext, configuration.PlantId))
            .Select(configuration => new ConfiguredPlantSummary(
                configuration.AgentId,
                configuration.PlantId,
                configuration.Version,
                configuration.UpdatedAtUtc,
                configuration.Devices.Count,
                configuration.Metadata.GetValueOrDefault("plantProfile", "industrial"),
                configuration.Metadata.GetValueOrDefault("timezone", "Europe/Rome")))
            .OrderBy(plant => plant.PlantId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return Ok(plants);
    }

    [HttpGet("agents/{agentId}")]
    public ActionResult<AgentConfigurationResponse> GetAgentConfiguration(
        string agentId,
        [FromQuery] int? currentVersion = null,
        [FromQuery] bool active = false)
    {
        AgentConfigurationResponse configuration;
        try
        {
            // With active=true the configuration comes from GetActiveConfiguration, otherwise from
            // GetConfiguration; a KeyNotFoundException from either becomes a 404 that names the
            // agent.
            configuration = active ? _repository.GetActiveConfiguration(agentId) : _repository.GetConfiguration(agentId);
        }
        catch (KeyNotFoundException)
        {
            return NotFound(new ProblemDetails
            {
                Status = StatusCodes.Status404NotFound,
                Title = "Agent non configurato",
                Detail = $"Nessuna configurazione disponibile per '{agentId}'."
            });
        }

        // Scope can only be checked after loading, because the plant id lives in the
        // configuration, so an unconfigured agent gets 404 before any scope check.
        if (!_plantAccess.CanAccessPlant(HttpContext, configuration.PlantId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        Response.Headers["x-config-version"] = configuration.Version.ToString();
        // Clients send the version they already hold; on a match the body is left out and only the
        // version header is set, so the header set above has to stay ahead of this return.
        return currentVersion == configuration.Version ? StatusCode(StatusCodes.Status304NotModified) : Ok(configuration);
    }

    [HttpGet("agents/{agentId}/activation")]
    public ActionResult<ConfigurationActivationStatus> GetActivationStatus(string agentId)
    {
        // Only agent-level scope is checked here, since activation status is read by agent id
        // alone.
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        return Ok(_repository.GetActivationStatus(agentId));
    }

    [HttpPost("agents/{agentId}/activate")]
    public ActionResult<ConfigurationActivationStatus> ActivateConfiguration(
        string agentId,
        [FromBody] ConfigurationActivationRequest request)
    {
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        AgentConfigurationResponse configuration;
        try
        {
            configuration = _repository.GetConfiguration(agentId);
        }
        catch (KeyNotFoundException)
        {
            return NotFound();
        }

        // Activation is gated on a fresh commissioning analysis of the stored configuration, not
        // on anything in the request body.
        var commissioning = _commissioningService.Analyze(configuration);
        if (!commissioning.ActivationReady)
        {
            // A blocker is any issue flagged BlocksActivation or with severity "error", rendered
            // as its message followed by its suggested action. If none qualify, a generic text
            // asks for all devices to be tested. The array, possibly empty, is also returned under
            // activationBlockers.
            var blockers = commissioning.Issues
                .Where(issue => issue.BlocksActivation || issue.Severity == "error")
                .Select(issue => issue.Message + " " + issue.SuggestedAction)
                .ToArray();
            return BadRequest(new ProblemDetails
            {
                Status = StatusCodes.Status400BadRequest,
                Title = "Configurazione non pronta all'attivazione",
                Detail = blockers.Length > 0
                    ? string.Join(" ", blockers)
                    : "Esegui e supera il collaudo di tutti i dispositivi prima dell'attivazione.",
                Extensions = { ["activationBlockers"] = blockers }
            });
        }

        try
        {
            // ExpectedVersion is passed along, and a ConfigurationVersionConflictException from
            // the repository turns into a 409 carrying the exception message. The actor named in
            // the body goes through GetOperatorUsername.
            return Ok(_repository.ActivateConfiguration(
                agentId,
                request.ExpectedVersion,
                HttpContext.GetOperatorUsername(request.Actor),
                request.Reason));
        }
        catch (ConfigurationVersionConflictException exception)
        {
            return Conflict(new ProblemDetails
            {
                Title = "La bozza è cambiata",
                Detail = exception.Message,
                Status = StatusCodes.Status409Conflict
            });
        }
    }

    [HttpGet("agents/{agentId}/commissioning")]
    public ActionResult<CommissioningReport> GetCommissioning(string agentId)
    {
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        // The returned AgentId is compared with the route id, ignoring case, and a mismatch is
        // answered with 404 rather than the analysis.
        var configuration = _repository.GetConfiguration(agentId);
        if (!string.Equals(configuration.AgentId, agentId, StringComparison.OrdinalIgnoreCase))
        {
            return NotFound();
        }

        return Ok(_commissioningService.Analyze(configuration));
    }

    [HttpPost("agents/{agentId}/commissioning/preflight")]
    public ActionResult<CommissioningReport> PreflightCommissioning(
        string agentId,
        [FromBody] AgentConfigurationResponse configuration)
    {
        // Preflight analyses a configuration posted in the body without saving it. A path/body
        // agent mismatch is rejected with 400 before any scope check runs.
        if (!string.Equals(agentId, configuration.AgentId, StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest("L'agentId del percorso non coincide con quello della configurazione.");
        }

        // Both the agent and the plant named in the body must be in scope, so an operator cannot
        // evaluate a configuration against a plant outside their reach.
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId) ||
            !_plantAccess.CanAccessPlant(HttpContext, configuration.PlantId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        return Ok(_commissioningService.Analyze(configuration));
    }

    [HttpPut("agents/{agentId}")]
    public ActionResult<AgentConfigurationResponse> SaveAgentConfiguration(
        string agentId,
        [FromBody] AgentConfigurationResponse configuration)
    {
        if (!string.Equals(agentId, configuration.AgentId, StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest("L'agentId del percorso non coincide con quello della configurazione.");
        }

        // Checking the body's PlantId as well as the agent keeps a save from moving an agent into
        // a plant the operator cannot access.
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId) || !_plantAccess.CanAccessPlant(HttpContext, configuration.PlantId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        // Any validation error stops the save and is returned as a validation problem under the
        // single key "configuration".
        var errors = ValidateConfiguration(configuration);
        if (errors.Count > 0)
        {
            return ValidationProblem(new ValidationProblemDetails(new Dictionary<string, string[]>
            {
                ["configuration"] = errors.ToArray()
            }));
        }

        AgentConfigurationResponse saved;
        try
        {
            // The actor comes from the x-prilebex-actor header, with "local-console" when the header
            // is absent, and is then passed through GetOperatorUsername. The change reason falls
            // back to a default text.
            saved = _repository.SaveConfiguration(
                agentId,
                configuration,
                HttpContext.GetOperatorUsername(Request.Headers["x-prilebex-actor"].FirstOrDefault() ?? "local-console"),
                Request.Headers["x-prilebex-change-reason"].FirstOrDefault() ?? "Aggiornamento configurazione");
        }
        catch (ConfigurationVersionConflictException exception)
        {
            // currentVersion is filled from the exception's ExpectedVersion and submittedVersion
            // from its SubmittedVersion, so the client can see which version it must reload.
            return Conflict(new ProblemDetails
            {
                Title = "Configurazione aggiornata da un'altra sessione",
                Detail = exception.Message,
                Status = StatusCodes.Status409Conflict,
                Extensions =
                {
                    ["currentVersion"] = exception.ExpectedVersion,
                    ["submittedVersion"] = exception.SubmittedVersion
                }
            });
        }

        // The new version is echoed so the client can send it as currentVersion on its next GET
        // and receive 304.
        Response.Headers["x-config-version"] = saved.Version.ToString();
        return Ok(saved);
    }

    [HttpGet("agents/{agentId}/revisions")]
    public ActionResult<IReadOnlyCollection<ConfigurationRevisionSummary>> GetRevisions(
        string agentId,
        [FromQuery] int take = 20)
    {
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        // take is clamped to 1..200: the default is 20, 0 becomes 1 and 500 becomes 200.
        return Ok(_repository.GetRevisions(agentId, Math.Clamp(take, 1, 200)));
    }

    /// <summary>
    /// The int route constraint means a non-numeric version segment does not match this action at
    /// all.
    /// </summary>
    [HttpGet("agents/{agentId}/revisions/{version:int}")]
    public ActionResult<ConfigurationRevision> GetRevision(string agentId, int version)
    {
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        try
        {
            return Ok(_repository.GetRevision(agentId, version));
        }
        catch (KeyNotFoundException)
        {
            return NotFound();
        }
    }

    [HttpPost("agents/{agentId}/revisions/{version:int}/restore")]
    public ActionResult<AgentConfigurationResponse> RestoreRevision(
        string agentId,
        int version,
        [FromBody] ConfigurationRestoreRequest request)
    {
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        try
        {
            // The revision is read before restoring so that its plant and contents can be checked.
            // A KeyNotFoundException from this read or from RestoreRevision ends in the 404 below.
            var historical = _repository.GetRevision(agentId, version);
            // The restored revision may name another plant, which is checked like a save.
            if (!_plantAccess.CanAccessPlant(HttpContext, historical.Configuration.PlantId))
            {
                return OperatorScopeResults.PlantScopeForbidden(this);
            }

            // Historical contents are revalidated with today's validator, commissioning rules and
            // driver catalog, so an older revision can be refused even though it was once
            // accepted.
            var errors = ValidateConfiguration(historical.Configuration);
            if (errors.Count > 0)
            {
                return ValidationProblem(new ValidationProblemDetails(new Dictionary<string, string[]>
                {
                    ["configuration"] = errors.ToArray()
                }));
            }

            var restored = _repository.RestoreRevision(
                agentId,
                version,
                HttpContext.GetOperatorUsername(request.Actor),
                request.Reason);
            // As with a save, the header carries the version produced by the restore.
            Response.Headers["x-config-version"] = restored.Version.ToString();
            return Ok(restored);
        }
        catch (KeyNotFoundException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// Runs the structural ConfigurationValidator first and returns its errors alone when there are
    /// any, skipping the commissioning and catalog checks. Otherwise it adds commissioning issues
    /// of severity "error", prefixed "Commissioning:", and then driver compatibility problems.
    /// </summary>
    private List<string> ValidateConfiguration(AgentConfigurationResponse configuration)
    {
        var errors = new List<string>(ConfigurationValidator.Validate(configuration));
        if (errors.Count > 0)
        {
            return errors;
        }

        errors.AddRange(_commissioningService.Analyze(configuration).Issues
            .Where(issue => issue.Severity == "error")
            .Select(issue => $"Commissioning: {issue.Message} {issue.SuggestedAction}"));

        // Devices with a blank DriverId are skipped. For the rest, an unknown driver adds one
        // catalog error and an "incompatible" status, compared ignoring case, adds each of its
        // messages prefixed with the device id.
        foreach (var device in configuration.Devices.Where(device => !string.IsNullOrWhiteSpace(device.DriverId)))
        {
            try
            {
                var driver = _driverCatalogRepository.GetDriver(device.DriverId);
                var compatibility = DriverCompatibilityEvaluator.Evaluate(
                    driver,
                    device.DeviceModel,
                    device.FirmwareVersion,
                    device.Connection.Transport);
                if (string.Equals(compatibility.Status, "incompatible", StringComparison.OrdinalIgnoreCase))
                {
                    errors.AddRange(compatibility.Messages.Select(message => $"Dispositivo '{device.DeviceId}': {message}"));
                }
            }
            catch (KeyNotFoundException)
            {
                errors.Add($"Dispositivo '{device.DeviceId}': driver '{device.DriverId}' non presente nel catalogo.");
            }
        }

        // Messages that differ only in letter case collapse to the first occurrence, while the
        // original order is kept.
        return errors.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
