/*
 * Builds and checks the fixed-size frames of the Aurora serial protocol, and turns payload bytes
 * into numbers and Italian text. BuildRequest lays out the address, the command and up to six
 * parameter bytes, then appends a two-byte checksum from CalculateCrc. TryValidateResponse
 * recomputes that checksum over the first six bytes of an eight-byte reply and returns those six
 * bytes as the payload. The decode and describe methods are stateless and can be called in any
 * order.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace PrileBex.Next.Shared.Services;

public static class AuroraProtocol
{
    /// <summary>
    /// A request is address, command, six parameter bytes and two CRC bytes; a response is six
    /// payload bytes and two CRC bytes.
    /// </summary>
    public const int RequestLength = 10;
    public const int ResponseLength = 8;
    public const int DefaultBaudRate = 19_200;

    public static byte[] BuildRequest(int address, byte command, ReadOnlySpan<byte> parameters)
    {
        if (address is < 0 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(address));
        }

        if (parameters.Length > 6)
        {
            throw new ArgumentException("Il protocollo Aurora accetta al massimo 6 byte parametro.", nameof(parameters));
        }

        // Unused parameter slots stay zero, so BuildRequest(2, 50, []) yields 2, 50, six zeros,
        // then the CRC.
        var request = new byte[RequestLength];
        request[0] = (byte)address;
        request[1] = command;
        parameters.CopyTo(request.AsSpan(2, parameters.Length));

        // The CRC covers only the first eight bytes, and its high byte is written before its low
        // byte; TryValidateResponse expects the same order.
        var (high, low) = CalculateCrc(request.AsSpan(0, RequestLength - 2));
        request[8] = high;
        request[9] = low;
        return request;
    }

    public static bool TryValidateResponse(ReadOnlySpan<byte> response, out byte[] payload)
    {
        // Payload is empty whenever false is returned, so callers never receive unchecked bytes.
        payload = [];
        if (response.Length != ResponseLength)
        {
            return false;
        }

        var (high, low) = CalculateCrc(response[..6]);
        if (response[6] != high || response[7] != low)
        {
            return false;
        }

        payload = response[..6].ToArray();
        return true;
    }

    public static (byte High, byte Low) CalculateCrc(ReadOnlySpan<byte> bytes)
    {
        // Both halves start at 0xFF and are complemented on return; each input byte is mixed into
        // the running pair with shifts and XORs, and the old low byte becomes the new high byte
        // before the mix is applied.
        byte high = 0xFF;
        byte low = 0xFF;
        foreach (var input in bytes)
        {
            var inner = (byte)(input ^ high);
            inner = (byte)((inner << 4) ^ inner);
            high = low;
            low = (byte)(inner ^ (inner >> 5));
            high = (byte)(high ^ (inner << 3));
            high = (byte)(high ^ (inner >> 4));
        }

        return ((byte)~high, (byte)~low);
    }

    public static float DecodeFloat(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 4)
        {
            throw new ArgumentException("Sono necessari 4 byte per decodificare il valore Aurora.", nameof(bytes));
        }

        // Reads the first four bytes as a big-endian integer and reinterprets its bits as an IEEE
        // single, so 3F 80 00 00 gives 1.0; any further bytes are ignored.
        return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(bytes));
    }

    public static uint DecodeUInt32(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 4)
        {
            throw new ArgumentException("Sono necessari 4 byte per decodificare il contatore Aurora.", nameof(bytes));
        }

        // For example 00 00 04 D2 gives 1234.
        return BinaryPrimitives.ReadUInt32BigEndian(bytes);
    }

    public static string DecodeAscii(ReadOnlySpan<byte> bytes)
        => Encoding.ASCII.GetString(bytes).Trim('\0', '\u00FF', ' ', '\r', '\n');

    /// <summary>
    /// Unknown codes fall back to their hex value, so 'A' gives "Aurora modello 0x41".
    /// </summary>
    public static string DecodeModel(byte code) => (char)code switch
    {
        'i' => "Aurora 2 kW indoor",
        'o' => "Aurora 2 kW outdoor",
        'I' => "Aurora 3.6 kW indoor",
        'O' => "Aurora 3.0-3.6 kW outdoor",
        '5' => "Aurora 5.0 kW outdoor",
        '6' => "Aurora 6 kW outdoor",
        'P' => "Interfaccia trifase 3G74",
        'C' => "Aurora Central 50 kW",
        '4' => "Aurora 4.2 kW",
        '3' => "Aurora 3.6 kW",
        '2' => "Aurora 3.3 kW",
        '1' => "Aurora 3.0 kW",
        'D' => "Aurora 12.0 kW outdoor",
        'X' => "Aurora 10.0 kW outdoor",
        _ => "Aurora modello 0x" + code.ToString("X2", CultureInfo.InvariantCulture)
    };

    public static string DescribeTransmissionState(byte state) => state switch
    {
        0 => "OK",
        51 => "Comando non implementato",
        52 => "Variabile inesistente",
        53 => "Valore fuori intervallo",
        54 => "EEPROM non accessibile",
        55 => "Modalità servizio non attiva",
        56 => "Microcontrollore interno non raggiungibile",
        57 => "Comando non eseguito",
        58 => "Variabile temporaneamente non disponibile",
        _ => $"Stato trasmissione {state}"
    };

    public static string DescribeGlobalState(byte state) => state switch
    {
        0 => "Invio parametri",
        1 => "Attesa sole/rete",
        2 => "Controllo rete",
        3 => "Misura isolamento",
        4 => "Avvio DC/DC",
        5 => "Avvio inverter",
        6 => "In produzione",
        7 => "Recupero",
        8 => "Pausa",
        9 => "Guasto a terra",
        10 => "Guasto temperatura",
        25 => "Spegnimento remoto",
        30 => "Attesa sole",
        31 => "Guasto temperatura",
        33 => "Errore comunicazione interna",
        _ => $"Stato globale {state}"
    };
}
