using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using PrileBex.Next.ConfigApi.Security;
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Controllers;

public sealed record AgentRemoteCommandCancelRequest(
    string Reason,
    string Actor = "local-console");

/// <summary>
/// Remote commands: the agent claims and completes its own commands under agents/{agentId}/ with
/// signed requests; operators queue, read and cancel them within their plant scope. Operator
/// routes stay outside agents/, where the request guard refuses signed requests.
/// </summary>
[ApiController]
[Route("api/agent-commands")]
public sealed class AgentCommandsController : ControllerBase
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly AgentRemoteCommandService _remoteCommands;
    private readonly AgentConfigurationAuthenticator _authenticator;
    private readonly OperatorPlantAccess _plantAccess;

    public AgentCommandsController(
        AgentRemoteCommandService remoteCommands,
        AgentConfigurationAuthenticator authenticator,
        OperatorPlantAccess plantAccess)
    {
        _remoteCommands = remoteCommands;
        _authenticator = authenticator;
        _plantAccess = plantAccess;
    }

    [HttpGet("capabilities")]
    public ActionResult<IReadOnlyList<AgentRemoteCommandCapability>> GetCapabilities() =>
        Ok(AgentRemoteCommandService.Capabilities);

    [HttpGet]
    public ActionResult<IReadOnlyList<AgentRemoteCommand>> GetCommands(
        [FromQuery] string? agentId = null,
        [FromQuery] string? status = null,
        [FromQuery] int take = 100)
    {
        if (!string.IsNullOrWhiteSpace(agentId) && !_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        var identity = HttpContext.GetOperatorIdentity();
        return Ok(_remoteCommands.GetCommands(agentId, status, take,
            identity is { HasGlobalPlantAccess: false } ? _plantAccess.GetAccessibleAgents(identity) : null));
    }

    [HttpGet("{commandId}")]
    public ActionResult<AgentRemoteCommand> GetCommand(string commandId)
    {
        try
        {
            var command = _remoteCommands.GetCommand(commandId);
            return _plantAccess.CanAccessAgent(HttpContext, command.AgentId) ? Ok(command) : OperatorScopeResults.PlantScopeForbidden(this);
        }
        catch (KeyNotFoundException exception)
        {
            return NotFound(exception.Message);
        }
    }

    [HttpPost]
    public ActionResult<AgentRemoteCommand> CreateCommand([FromBody] AgentRemoteCommandCreateRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.AgentId))
        {
            return BadRequest("Agent ID obbligatorio.");
        }
        if (!_plantAccess.CanAccessAgent(HttpContext, request.AgentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        return MapServiceErrors(() =>
        {
            var command = _remoteCommands.Create(request with { RequestedBy = HttpContext.GetOperatorUsername(request.RequestedBy) });
            return CreatedAtAction(nameof(GetCommand), new { commandId = command.CommandId }, command);
        });
    }

    [HttpPost("{commandId}/cancel")]
    public ActionResult<AgentRemoteCommand> CancelCommand(string commandId, [FromBody] AgentRemoteCommandCancelRequest request) =>
        MapServiceErrors(() =>
        {
            // The command is loaded first because only it names the agent whose scope applies.
            if (!_plantAccess.CanAccessAgent(HttpContext, _remoteCommands.GetCommand(commandId).AgentId))
            {
                return OperatorScopeResults.PlantScopeForbidden(this);
            }

            return Ok(_remoteCommands.Cancel(commandId, HttpContext.GetOperatorUsername(request.Actor), request.Reason));
        });

    /// <summary>
    /// The oldest eligible command for the agent, or 204 when none is waiting.
    /// </summary>
    [HttpPost("agents/{agentId}/claim")]
    public async Task<ActionResult<AgentRemoteCommand>> Claim(string agentId, CancellationToken cancellationToken)
    {
        var (request, refused) = await ReadAgentRequestAsync<AgentRemoteCommandClaimRequest>(agentId, cancellationToken);
        if (refused is not null)
        {
            return refused;
        }

        try
        {
            return _remoteCommands.Claim(agentId, request!) is { } command ? Ok(command) : NoContent();
        }
        catch (ArgumentException exception)
        {
            return BadRequest(exception.Message);
        }
    }

    [HttpPost("agents/{agentId}/commands/{commandId}/complete")]
    public async Task<ActionResult<AgentRemoteCommand>> Complete(string agentId, string commandId, CancellationToken cancellationToken)
    {
        var (request, refused) = await ReadAgentRequestAsync<AgentRemoteCommandCompleteRequest>(agentId, cancellationToken);
        if (refused is not null)
        {
            return refused;
        }

        return MapServiceErrors(() => Ok(_remoteCommands.Complete(agentId, commandId, request!)));
    }

    /// <summary>
    /// The service's errors as status codes: unknown command or agent 404, conflict 409, invalid
    /// request 400.
    /// </summary>
    private ActionResult<AgentRemoteCommand> MapServiceErrors(Func<ActionResult<AgentRemoteCommand>> action)
    {
        try
        {
            return action();
        }
        catch (KeyNotFoundException exception)
        {
            return NotFound(exception.Message);
        }
        catch (AgentRemoteCommandConflictException exception)
        {
            return Conflict(exception.Message);
        }
        catch (ArgumentException exception)
        {
            return BadRequest(exception.Message);
        }
    }

    /// <summary>
    /// The signature covers the exact body bytes, so the body is read raw, verified, and only then
    /// deserialized.
    /// </summary>
    private async Task<(T? Request, ActionResult? Refused)> ReadAgentRequestAsync<T>(string agentId, CancellationToken cancellationToken)
        where T : class
    {
        using var buffer = new MemoryStream();
        await Request.Body.CopyToAsync(buffer, cancellationToken);
        var body = buffer.ToArray();
        var authorization = _authenticator.Authorize(HttpContext, agentId, body);
        if (!authorization.Allowed)
        {
            return (null, Problem(title: "Richiesta non autorizzata", detail: authorization.Reason, statusCode: authorization.StatusCode));
        }

        try
        {
            return JsonSerializer.Deserialize<T>(body, JsonOptions) is { } request
                ? (request, null)
                : (null, BadRequest("Corpo della richiesta mancante."));
        }
        catch (JsonException)
        {
            return (null, BadRequest("Corpo della richiesta non valido."));
        }
    }
}
