/*
 * Runs on-demand read tests against field devices and exposes the verification records they leave
 * behind. ReadConfigured loads a saved device and hands it to ReadAll, which also accepts an
 * unsaved configuration in the request body. ReadAll checks the caller's plant scope, picks one of
 * three readers from the connection transport, classifies the results and records them when an
 * agent is named. ReadRegister is limited to the developer role: it polls one register, plus its
 * scale factor, and appends an audit entry on every outcome. The remaining endpoints return stored
 * verification summaries and history, and turn a posted test response into an Excel workbook.
 */
using Microsoft.AspNetCore.Mvc;
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.ConfigApi.Security;
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.ConfigApi.Controllers;

[ApiController]
[Route("api/device-test")]
public sealed class DeviceTestController : ControllerBase
{
    /// <summary>
    /// Three readers are injected, and each request uses exactly one of them, chosen by the
    /// transport switch in ReadAll and ReadRegister.
    /// </summary>
    private readonly ModbusTcpReader _modbusReader;
    private readonly SmaEnergyMeterReader _smaEnergyMeterReader;
    private readonly AuroraSerialReader _auroraSerialReader;
    private readonly DeviceTestExcelExporter _excelExporter;
    /// <summary>
    /// Only ReadRegister writes here, for both successful and failed single-register reads.
    /// </summary>
    private readonly RegisterReadAuditStore _registerReadAuditStore;
    /// <summary>
    /// Stores the outcomes of tests that name an agent and serves the summary and history
    /// endpoints.
    /// </summary>
    private readonly DeviceVerificationService _verificationService;
    private readonly IConfigurationRepository _configurationRepository;
    private readonly OperatorPlantAccess _plantAccess;

    public DeviceTestController(
        ModbusTcpReader modbusReader,
        SmaEnergyMeterReader smaEnergyMeterReader,
        AuroraSerialReader auroraSerialReader,
        DeviceTestExcelExporter excelExporter,
        RegisterReadAuditStore registerReadAuditStore,
        DeviceVerificationService verificationService,
        IConfigurationRepository configurationRepository,
        OperatorPlantAccess plantAccess)
    {
        _modbusReader = modbusReader;
        _smaEnergyMeterReader = smaEnergyMeterReader;
        _auroraSerialReader = auroraSerialReader;
        _excelExporter = excelExporter;
        _registerReadAuditStore = registerReadAuditStore;
        _verificationService = verificationService;
        _configurationRepository = configurationRepository;
        _plantAccess = plantAccess;
    }

    /// <summary>
    /// Tests a device as saved in the agent's configuration rather than one supplied by the client,
    /// so the stored settings are what get exercised.
    /// </summary>
    [HttpPost("read-configured/{agentId}/{deviceId}")]
    public async Task<ActionResult<DeviceTestResponse>> ReadConfigured(string agentId, string deviceId,
        [FromQuery] int timeoutMs = 3000,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(agentId) || string.IsNullOrWhiteSpace(deviceId))
        {
            return BadRequest("Agent ID e Device ID sono obbligatori.");
        }

        var knownAgents = _configurationRepository.GetKnownAgents();
        // Agent existence is checked before scope here, so an unknown agent yields 404 even for a
        // caller who could not access it.
        if (!knownAgents.Contains(agentId, StringComparer.OrdinalIgnoreCase))
        {
            return NotFound($"Agent '{agentId}' non trovato.");
        }
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        var configuration = _configurationRepository.GetConfiguration(agentId);
        // Device ids match case-insensitively. If the saved configuration holds duplicate ids, the
        // first one wins.
        var device = configuration.Devices.FirstOrDefault(item =>
            string.Equals(item.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));

        if (device is null)
        {
            return NotFound($"Dispositivo '{deviceId}' non trovato nella configurazione salvata.");
        }

        // Passing agentId makes ReadAll repeat the agent and scope checks and record the
        // verification outcome.
        return await ReadAll(device, timeoutMs, agentId, cancellationToken);
    }

    /// <summary>
    /// Accepts a full device configuration in the body, so a draft that has not been saved can be
    /// tested. Without agentId the result is returned but not recorded.
    /// </summary>
    [HttpPost("read")]
    public async Task<ActionResult<DeviceTestResponse>> ReadAll(
        [FromBody] DeviceConfiguration device,
        [FromQuery] int timeoutMs = 3000,
        [FromQuery] string? agentId = null,
        CancellationToken cancellationToken = default)
    {
        // The selected reader receives the whole device, so every collection must exist and no
        // register or command entry may be null before polling starts.
        if (device is null || device.Connection is null || device.Registers is null || device.Commands is null || device.Parameters is null
            || device.Registers.Any(item => item is null)
            || device.Commands.Any(item => item is null))
        {
            return BadRequest("Configurazione dispositivo incompleta o non valida.");
        }

        var identity = HttpContext.GetOperatorIdentity();
        // A caller whose identity lacks global plant access must name an agent, otherwise the
        // scope check below would be skipped. When there is no identity at all, agentId stays
        // optional.
        if (identity is not null && !identity.HasGlobalPlantAccess && string.IsNullOrWhiteSpace(agentId))
        {
            return BadRequest("agentId obbligatorio per eseguire un test nel perimetro assegnato.");
        }

        if (!string.IsNullOrWhiteSpace(agentId))
        {
            var knownAgents = _configurationRepository.GetKnownAgents();
            if (!knownAgents.Contains(agentId, StringComparer.OrdinalIgnoreCase))
            {
                return NotFound($"Agent '{agentId}' non trovato.");
            }
            if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
            {
                return OperatorScopeResults.PlantScopeForbidden(this);
            }
        }

        if (device.Registers.Count == 0 && device.Commands.Count == 0)
        {
            return BadRequest("Il dispositivo non contiene misure o comandi da leggere.");
        }
        // The limit counts registers and commands together: 300 registers plus 200 commands
        // passes, and one more is rejected.
        if (device.Registers.Count + device.Commands.Count > 500)
        {
            return BadRequest("Il test accetta al massimo 500 misure o comandi.");
        }

        // The wall-clock start goes into the response and the failure records, while the stopwatch
        // measures the elapsed duration.
        var startedAt = DateTimeOffset.UtcNow;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Keeps the per-request timeout between 500 and 30000 ms: 100 becomes 500, and 60000
            // becomes 30000.
            var effectiveTimeout = Math.Clamp(timeoutMs, 500, 30000);
            // The transport is compared in lowercase. An rs485 device goes to the Aurora reader
            // only when its profile code starts with "aurora-", and every other case falls through
            // to the Modbus reader. includeDisabled asks the readers to cover disabled entries as
            // well.
            var results = device.Connection.Transport.ToLowerInvariant() switch
            {
                "sma-speedwire-udp" => await _smaEnergyMeterReader.ReadAsync(device, effectiveTimeout, includeDisabled: true, cancellationToken),
                "rs485" when device.ProtocolProfileCode.StartsWith("aurora-", StringComparison.OrdinalIgnoreCase) =>
                    await _auroraSerialReader.ReadAsync(device, effectiveTimeout, includeDisabled: true, cancellationToken),
                _ => await _modbusReader.ReadAsync(device, effectiveTimeout, includeDisabled: true, cancellationToken)
            };
            var classified = DeviceVerificationService.ClassifyResults(device, results);
            // Commissioning-required entries are split into present and missing. Failed optional
            // entries count as diagnostic gaps, so optional successes appear only in the overall
            // success count.
            var requiredPresent = classified.Count(item => item.RequiredForCommissioning && item.Success);
            var requiredMissing = classified.Count(item => item.RequiredForCommissioning && !item.Success);
            var diagnosticUnavailable = classified.Count(item => !item.RequiredForCommissioning && !item.Success);
            stopwatch.Stop();

            var response = new DeviceTestResponse(
                device.DeviceId,
                device.DisplayName,
                device.Connection.Host,
                device.Connection.Port,
                device.Connection.UnitId,
                startedAt,
                DateTimeOffset.UtcNow,
                stopwatch.ElapsedMilliseconds,
                classified.Count(result => result.Success),
                classified.Count(result => !result.Success),
                classified,
                requiredPresent,
                requiredMissing,
                diagnosticUnavailable);
            // Only tests tied to an agent are recorded, which keeps ad-hoc draft tests out of the
            // verification history.
            if (!string.IsNullOrWhiteSpace(agentId))
            {
                _verificationService.Record(agentId, device, response);
            }
            return Ok(response);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation that did not come from the request token is reported as a device
            // timeout. If the caller aborts, the exception is not caught and propagates.
            RecordFailure(agentId, device, startedAt, stopwatch, "Timeout durante la connessione al dispositivo.");
            return StatusCode(StatusCodes.Status504GatewayTimeout, "Timeout durante la connessione al dispositivo.");
        }
        catch (TimeoutException exception)
        {
            RecordFailure(agentId, device, startedAt, stopwatch, exception.Message);
            return StatusCode(StatusCodes.Status504GatewayTimeout, exception.Message);
        }
        catch (Exception exception) when (exception is IOException or System.Net.Sockets.SocketException or UnauthorizedAccessException or InvalidOperationException)
        {
            RecordFailure(agentId, device, startedAt, stopwatch, exception.Message);
            return StatusCode(StatusCodes.Status502BadGateway, $"Connessione al dispositivo non riuscita: {exception.Message}");
        }
    }

    /// <summary>
    /// Unlike ReadAll, this endpoint requires the developer role and an agentId, and every attempt
    /// that reaches the poll is audited.
    /// </summary>
    [HttpPost("read-register")]
    public async Task<ActionResult<SingleRegisterReadResponse>> ReadRegister(
        [FromBody] DeviceConfiguration device,
        [FromQuery] string registerCode,
        [FromQuery] int timeoutMs = 3000,
        [FromQuery] string? agentId = null,
        CancellationToken cancellationToken = default)
    {
        var identity = HttpContext.GetOperatorIdentity();
        if (identity is null || !string.Equals(identity.Role, "developer", StringComparison.OrdinalIgnoreCase))
        {
            return StatusCode(StatusCodes.Status403Forbidden, "Lettura del singolo registro riservata al ruolo developer.");
        }
        if (device is null || device.Connection is null || device.Registers is null || device.Commands is null
            || device.Parameters is null || string.IsNullOrWhiteSpace(registerCode))
        {
            return BadRequest("Dispositivo e codice registro sono obbligatori.");
        }
        if (string.IsNullOrWhiteSpace(agentId) || !_configurationRepository.GetKnownAgents().Contains(agentId, StringComparer.OrdinalIgnoreCase))
        {
            // An empty agentId also ends here, so the message shows an empty name.
            return NotFound($"Agent '{agentId}' non trovato.");
        }
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        // The requested code is trimmed and compared case-insensitively. The first matching
        // register is used.
        var register = device.Registers.FirstOrDefault(item =>
            string.Equals(item.Code, registerCode.Trim(), StringComparison.OrdinalIgnoreCase));
        if (register is null)
        {
            return NotFound($"Registro '{registerCode}' non trovato nel dispositivo.");
        }
        // The `with` expression produces a copy with Enabled forced on, so a disabled register can
        // still be probed while the posted definition stays unchanged.
        var singlePollRegisters = new List<RegisterDefinition> { register with { Enabled = true } };
        // The referenced scale-factor register is polled alongside, so the reader can scale the
        // value. A register that names itself, or names a missing code, is polled alone.
        if (!string.IsNullOrWhiteSpace(register.ScaleFactorCode))
        {
            var scaleFactor = device.Registers.FirstOrDefault(item =>
                string.Equals(item.Code, register.ScaleFactorCode, StringComparison.OrdinalIgnoreCase));
            if (scaleFactor is not null && !string.Equals(scaleFactor.Code, register.Code, StringComparison.OrdinalIgnoreCase))
            {
                singlePollRegisters.Add(scaleFactor with { Enabled = true });
            }
        }
        // Commands are cleared so that only the requested register and its scale factor are
        // polled.
        var singleDevice = device with { Registers = singlePollRegisters, Commands = Array.Empty<DeviceCommandDefinition>() };

        // The same id appears in the audit entry and in the response, which links the two. The "N"
        // format gives 32 hex digits without hyphens.
        var operationId = Guid.NewGuid().ToString("N");
        var startedAt = DateTimeOffset.UtcNow;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var effectiveTimeout = Math.Clamp(timeoutMs, 500, 30000);
            var allResults = singleDevice.Connection.Transport.ToLowerInvariant() switch
            {
                "sma-speedwire-udp" => await _smaEnergyMeterReader.ReadAsync(singleDevice, effectiveTimeout, includeDisabled: true, cancellationToken),
                "rs485" when singleDevice.ProtocolProfileCode.StartsWith("aurora-", StringComparison.OrdinalIgnoreCase) =>
                    await _auroraSerialReader.ReadAsync(singleDevice, effectiveTimeout, includeDisabled: true, cancellationToken),
                _ => await _modbusReader.ReadAsync(singleDevice, effectiveTimeout, includeDisabled: true, cancellationToken)
            };
            var classified = DeviceVerificationService.ClassifyResults(singleDevice, allResults);
            // If the reader returns no entry for the requested code, the InvalidDataException is
            // caught below and audited as a 502 failure.
            var result = classified.FirstOrDefault(item => string.Equals(item.Code, register.Code, StringComparison.OrdinalIgnoreCase))
                         ?? throw new InvalidDataException("La lettura non ha restituito il registro richiesto.");
            stopwatch.Stop();
            // A per-register read error still returns 200, but the audit entry is marked
            // "read-error" instead of "completed".
            _registerReadAuditStore.Append(new RegisterReadAuditEntry(
                DateTimeOffset.UtcNow,
                operationId,
                identity.Username,
                agentId,
                device.DeviceId,
                register.Code,
                register.Address,
                result.Success ? "completed" : "read-error",
                stopwatch.ElapsedMilliseconds,
                result.Error ?? ""));
            return Ok(new SingleRegisterReadResponse(
                operationId,
                device.DeviceId,
                device.DisplayName,
                device.Connection.Host,
                device.Connection.Port,
                device.Connection.UnitId,
                startedAt,
                DateTimeOffset.UtcNow,
                stopwatch.ElapsedMilliseconds,
                result,
                classified.Where(item => !string.Equals(item.Code, register.Code, StringComparison.OrdinalIgnoreCase)).ToArray()));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return AuditSingleReadFailure("Timeout durante la lettura del registro.", StatusCodes.Status504GatewayTimeout);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or System.Net.Sockets.SocketException
                                           or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            // Among the caught types only TimeoutException maps to 504. The others, including a
            // missing result, map to 502.
            return AuditSingleReadFailure($"Lettura registro non riuscita: {exception.Message}", exception is TimeoutException
                ? StatusCodes.Status504GatewayTimeout
                : StatusCodes.Status502BadGateway);
        }

        // Captures the stopwatch, operationId, identity and register from the enclosing method, so
        // each caught failure is audited with the status "failed" and the same message the client
        // receives.
        ActionResult<SingleRegisterReadResponse> AuditSingleReadFailure(string message, int statusCode)
        {
            stopwatch.Stop();
            _registerReadAuditStore.Append(new RegisterReadAuditEntry(
                DateTimeOffset.UtcNow,
                operationId,
                identity.Username,
                agentId,
                device.DeviceId,
                register.Code,
                register.Address,
                "failed",
                stopwatch.ElapsedMilliseconds,
                message));
            return StatusCode(statusCode, message);
        }
    }

    [HttpGet("verifications/{agentId}")]
    public ActionResult<DeviceVerificationSummary> GetVerifications(string agentId)
    {
        // Here scope is checked before existence, the reverse of ReadConfigured, so an
        // out-of-scope caller gets 403 even for an unknown agent.
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        if (!_configurationRepository.GetKnownAgents().Contains(agentId, StringComparer.OrdinalIgnoreCase))
        {
            return NotFound();
        }

        var configuration = _configurationRepository.GetConfiguration(agentId);
        // The summary is built from the stored records together with the devices in the current
        // saved configuration.
        return Ok(_verificationService.GetSummary(agentId, configuration.Devices));
    }

    [HttpGet("verifications/{agentId}/{deviceId}/history")]
    public ActionResult<IReadOnlyList<DeviceVerificationRecord>> GetVerificationHistory(
        string agentId,
        string deviceId,
        [FromQuery] int take = 20)
    {
        if (!_plantAccess.CanAccessAgent(HttpContext, agentId))
        {
            return OperatorScopeResults.PlantScopeForbidden(this);
        }

        if (!_configurationRepository.GetKnownAgents().Contains(agentId, StringComparer.OrdinalIgnoreCase))
        {
            return NotFound();
        }
        // take is passed through as received, and its default is 20.
        return Ok(_verificationService.GetHistory(agentId, deviceId, take));
    }

    /// <summary>
    /// Builds the workbook from a test response that the client posts back, without contacting the
    /// device again.
    /// </summary>
    [HttpPost("export")]
    public ActionResult Export([FromBody] DeviceTestResponse result)
    {
        if (result.Registers.Count == 0)
        {
            return BadRequest("Non ci sono risultati da esportare.");
        }

        var workbook = _excelExporter.Create(result);
        // Characters that are invalid in file names become '-': for example, "inv/01" becomes
        // "inv-01".
        var safeDeviceId = string.Concat(result.DeviceId.Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) ? '-' : character));
        // The timestamp uses the server's local time, unlike the UTC times used elsewhere in this
        // controller.
        var fileName = $"test-device-{safeDeviceId}-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx";
        return File(
            workbook,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            fileName);
    }

    /// <summary>
    /// Mirrors the success path: nothing is recorded without an agent. Otherwise the stopwatch is
    /// stopped so the elapsed time covers the failed attempt.
    /// </summary>
    private void RecordFailure(
        string? agentId,
        DeviceConfiguration device,
        DateTimeOffset startedAtUtc,
        System.Diagnostics.Stopwatch stopwatch,
        string message)
    {
        if (string.IsNullOrWhiteSpace(agentId))
        {
            return;
        }
        stopwatch.Stop();
        _verificationService.RecordFailure(agentId, device, startedAtUtc, DateTimeOffset.UtcNow, stopwatch.ElapsedMilliseconds, message);
    }
}
