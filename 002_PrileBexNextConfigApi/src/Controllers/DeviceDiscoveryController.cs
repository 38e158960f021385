/*
 * Lets an operator list the serial ports already used by an agent's configured devices, and queue
 * a remote device-detection command on that agent. Both endpoints first require a non-blank agent
 * ID and then check the operator's plant access for that agent. Only then do they touch the
 * repository or the command service. An unknown agent surfaces as KeyNotFoundException and is
 * answered with 404.
 */
using Microsoft.AspNetCore.Mvc;
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.ConfigApi.Security;
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Controllers;

[ApiController]
[Route("api/device-discovery")]
public sealed class DeviceDiscoveryController : ControllerBase
{
    private readonly AgentRemoteCommandService _remoteCommands;
    private readonly IConfigurationRepository _configurationRepository;
    private readonly OperatorPlantAccess _plantAccess;

    public DeviceDiscoveryController(
        AgentRemoteCommandService remoteCommands,
        IConfigurationRepository configurationRepository,
        OperatorPlantAccess plantAccess)
    {
        _remoteCommands = remoteCommands;
        _configurationRepository = configurationRepository;
        _plantAccess = plantAccess;
    }

    [HttpGet("serial/ports")]
    public ActionResult<IReadOnlyList<SerialPortDescriptor>> GetSerialPorts([FromQuery] string agentId)
    {
        // Blank IDs are rejected before the access check, so that check always receives a real ID.
        if (string.IsNullOrWhiteSpace(agentId))
        {
            return BadRequest("Agent ID obbligatorio.");
        }
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        try
        {
            // Ports come from the Host of devices whose transport is rs485 or serial-aurora,
            // compared case-insensitively, so hardware ports not in the configuration are not
            // listed. For example, hosts " COM3", "com3" and "COM1" become COM1 and COM3. Distinct
            // keeps the first casing seen after trimming.
            var ports = _configurationRepository.GetConfiguration(agentId).Devices
                .Where(device => string.Equals(device.Connection.Transport, "rs485", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(device.Connection.Transport, "serial-aurora", StringComparison.OrdinalIgnoreCase))
                .Select(device => device.Connection.Host?.Trim())
                .Where(port => !string.IsNullOrWhiteSpace(port))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(port => port, StringComparer.OrdinalIgnoreCase)
                .Select(port => new SerialPortDescriptor(port!, $"{port} · già configurata"))
                .ToArray();
            return Ok(ports);
        }
        catch (KeyNotFoundException)
        {
            return NotFound($"Agent '{agentId}' non trovato.");
        }
    }

    [HttpPost("serial/scan")]
    public ActionResult<AgentRemoteCommand> ScanSerialBus([FromBody] SerialDiscoveryRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.AgentId))
        {
            return BadRequest("Agent ID obbligatorio.");
        }
        if (!_plantAccess.CanAccessAgent(HttpContext, request.AgentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }
        // Both addresses must lie in 1–63 and start must not exceed end, so 5..3 or 0..10 are
        // rejected while 10..10 checks a single address.
        if (request.StartAddress is < 1 or > 63 || request.EndAddress is < 1 or > 63 || request.StartAddress > request.EndAddress)
        {
            return BadRequest("L'intervallo Aurora deve essere compreso tra 1 e 63.");
        }

        try
        {
            var parameters = new Dictionary<string, string>
            {
                ["baudRate"] = request.BaudRate.ToString(),
                ["startAddress"] = request.StartAddress.ToString(),
                ["endAddress"] = request.EndAddress.ToString(),
                ["responseTimeoutMs"] = request.ResponseTimeoutMs.ToString()
            };
            // A null or empty port list leaves the key out instead of sending an empty value.
            if (request.PortNames is { Count: > 0 })
            {
                parameters["portNames"] = string.Join(',', request.PortNames);
            }
            // The username falls back to "Operatore locale" when none is available.
            var command = _remoteCommands.Create(new AgentRemoteCommandCreateRequest(
                request.AgentId,
                "detect-devices",
                "Rilevazione dispositivi RS485 richiesta dalla console locale",
                HttpContext.GetOperatorUsername("Operatore locale"),
                parameters,
                15,
                2));
            // Returns 202 with the queued command; no scan results are awaited here.
            return Accepted(command);
        }
        catch (KeyNotFoundException)
        {
            return NotFound($"Agent '{request.AgentId}' non trovato.");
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
}
