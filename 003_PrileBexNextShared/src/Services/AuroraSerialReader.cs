/*
 * Reads the configured commands of an Aurora device over a serial line and turns each reply into a
 * ModbusRegisterReadResult. ReadAsync moves the blocking work onto the thread pool. Read checks
 * the transport and profile and opens one port for the whole run. For each command it parses the
 * number and parameters, calls Exchange to send one request and read one eight-byte reply, and
 * passes the payload to Decode. Expected per-command errors become failed results so the remaining
 * commands still run, while cancellation aborts the whole read.
 */
using System.Globalization;
using System.IO.Ports;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Shared.Services;

public sealed class AuroraSerialReader
{
    public const string TransportName = "rs485";

    public Task<IReadOnlyList<ModbusRegisterReadResult>> ReadAsync(
        DeviceConfiguration device,
        int timeoutMs,
        bool includeDisabled,
        CancellationToken cancellationToken)
        => Task.Run(() => Read(device, timeoutMs, includeDisabled, cancellationToken), cancellationToken);

    private static IReadOnlyList<ModbusRegisterReadResult> Read(
        DeviceConfiguration device,
        int timeoutMs,
        bool includeDisabled,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(device.Connection.Transport, TransportName, StringComparison.OrdinalIgnoreCase) ||
            !device.ProtocolProfileCode.StartsWith("aurora-", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"Il profilo '{device.ProtocolProfileCode}' non è supportato dal lettore seriale Aurora.");
        }

        var portName = device.Connection.Host.Trim();
        if (string.IsNullOrWhiteSpace(portName))
        {
            throw new InvalidOperationException("La porta seriale non è configurata.");
        }

        // The connection's Port value is used as the baud rate; zero or negative falls back to
        // 19200.
        var baudRate = device.Connection.Port > 0 ? device.Connection.Port : AuroraProtocol.DefaultBaudRate;
        var definitions = device.Commands.Where(command => includeDisabled || command.Enabled).ToArray();
        var results = new List<ModbusRegisterReadResult>(definitions.Length);
        // The port is opened once and closed by the using declaration after the last command or
        // when an exception escapes.
        using var port = CreatePort(portName, baudRate, timeoutMs);
        port.Open();

        foreach (var definition in definitions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Command is a decimal string; non-numeric text gives FormatException and values
                // above 255 give OverflowException, and both are recorded as a failed result.
                var command = byte.Parse(definition.Command, CultureInfo.InvariantCulture);
                var parameters = ParseParameters(definition.Parameters);
                var payload = Exchange(port, device.Connection.UnitId, command, parameters, cancellationToken);
                results.Add(Decode(definition, command, payload));
            }
            catch (Exception exception) when (exception is FormatException or OverflowException or TimeoutException or IOException or InvalidOperationException)
            {
                results.Add(Failed(definition, exception.Message));
            }
        }

        return results;
    }

    /// <summary>
    /// Uses 8 data bits, no parity, one stop bit and no handshaking; timeouts are clamped to 100 to
    /// 30000 ms, so 50 becomes 100. ReadTimeout applies to each ReadByte, so a full reply can take
    /// up to eight times that.
    /// </summary>
    public static SerialPort CreatePort(string portName, int baudRate, int timeoutMs) => new(portName, baudRate, Parity.None, 8, StopBits.One)
    {
        Handshake = Handshake.None,
        ReadTimeout = Math.Clamp(timeoutMs, 100, 30_000),
        WriteTimeout = Math.Clamp(timeoutMs, 100, 30_000),
        DtrEnable = false,
        RtsEnable = false
    };

    /// <summary>
    /// Behaves like Exchange but returns null on a timeout, an I/O error, a CRC mismatch or a
    /// closed port; cancellation still throws.
    /// </summary>
    public static byte[]? TryExchange(
        SerialPort port, int address, byte command, ReadOnlySpan<byte> parameters, CancellationToken cancellationToken)
    {
        try
        {
            return Exchange(port, address, command, parameters, cancellationToken);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    internal static byte[] Exchange(
        SerialPort port, int address, byte command, ReadOnlySpan<byte> parameters, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Clearing both buffers stops stale bytes from an earlier exchange from being read as this
        // reply.
        port.DiscardInBuffer();
        port.DiscardOutBuffer();
        var request = AuroraProtocol.BuildRequest(address, command, parameters);
        port.Write(request, 0, request.Length);

        var response = new byte[AuroraProtocol.ResponseLength];
        for (var index = 0; index < response.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ReadByte returns -1 at end of stream, which the checked cast turns into
            // OverflowException.
            response[index] = checked((byte)port.ReadByte());
        }

        if (!AuroraProtocol.TryValidateResponse(response, out var payload))
        {
            throw new IOException("Risposta Aurora con CRC non valido.");
        }

        return payload;
    }

    private static byte[] ParseParameters(string value)
    {
        // The array is always six bytes and zero-padded, so "1, 2;3" gives 1, 2, 3, 0, 0, 0 and an
        // empty string gives six zeros.
        var parameters = new byte[6];
        var parts = value.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length > parameters.Length)
        {
            throw new FormatException("Il comando Aurora contiene più di 6 parametri.");
        }

        for (var index = 0; index < parts.Length; index++)
        {
            parameters[index] = byte.Parse(parts[index], CultureInfo.InvariantCulture);
        }

        return parameters;
    }

    private static ModbusRegisterReadResult Decode(DeviceCommandDefinition definition, byte command, byte[] payload)
    {
        var raw = Convert.ToHexString(payload);
        // A nonzero first byte is the transmission state reported by the device; the reply then
        // becomes a failure but keeps its raw hex.
        if (payload[0] != 0)
        {
            return Failed(definition, AuroraProtocol.DescribeTransmissionState(payload[0]), raw);
        }

        decimal? numeric = null;
        string? text = null;
        var status = payload.Length > 1 ? AuroraProtocol.DescribeGlobalState(payload[1]) : null;
        switch (command)
        {
            case 59:
            case 68:
                var value = AuroraProtocol.DecodeFloat(payload.AsSpan(2, 4));
                if (!float.IsFinite(value))
                {
                    return Failed(definition, "Il dispositivo ha restituito un valore non numerico.", raw);
                }
                // Going through the round-trip string keeps the decimal equal to the float's
                // shortest text, so 1234.5f becomes 1234.5, then 1.2345 when the unit is kW or
                // kWh.
                numeric = decimal.Parse(value.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                if (definition.Unit is "kW" or "kWh")
                {
                    numeric /= 1000;
                }
                break;
            case 78:
                // Bytes 2 to 5 form an unsigned big-endian counter divided by 1000, so 1234
                // becomes 1.234.
                numeric = AuroraProtocol.DecodeUInt32(payload.AsSpan(2, 4)) / 1000m;
                break;
            case 50:
                text = status;
                break;
            default:
                // The whole payload is decoded as ASCII; its leading zero state byte is trimmed as
                // NUL.
                text = AuroraProtocol.DecodeAscii(payload);
                break;
        }

        return new ModbusRegisterReadResult(
            definition.Code,
            definition.Description,
            CategoryFor(definition.Code),
            0,
            1,
            "aurora-command",
            1,
            definition.Unit,
            definition.Enabled,
            true,
            raw,
            numeric,
            text,
            status,
            null);
    }

    private static ModbusRegisterReadResult Failed(DeviceCommandDefinition definition, string error, string rawValue = "")
        => new(
            definition.Code,
            definition.Description,
            CategoryFor(definition.Code),
            0,
            1,
            "aurora-command",
            1,
            definition.Unit,
            definition.Enabled,
            false,
            rawValue,
            null,
            null,
            null,
            error);

    /// <summary>
    /// The checks run in order, so a code containing both energy and temperature is filed as
    /// energy; anything else is ac.
    /// </summary>
    private static string CategoryFor(string code)
        => code.Contains("energy", StringComparison.OrdinalIgnoreCase)
            ? "energy"
            : code.Contains("temperature", StringComparison.OrdinalIgnoreCase)
                ? "temperature"
                : "ac";
}
