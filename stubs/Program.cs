// Starts one stand-in for a host that cannot be had here; see README.md, "Stand-ins".
// Usage: dotnet run --project stubs -- <stand-in> [options]
namespace PrileBex.Next.Stubs;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var options = args.Skip(1).ToArray();
        switch (args.FirstOrDefault())
        {
            // One case per stand-in.
            case "modbus-device": return await ModbusTcpDeviceStandIn.RunAsync(options, stop.Token);
            case "sma-meter": return await SmaEnergyMeterStandIn.RunAsync(options, stop.Token);
            case "aurora-inverter": return await AuroraInverterStandIn.RunAsync(options, stop.Token);
            case "ingestion": return await IngestionStandIn.RunAsync(options, stop.Token);
            case "tunnel-server": return await TunnelServerStandIn.RunAsync(options, stop.Token);

            default:
                Console.Error.WriteLine("Stand-in sconosciuto. Vedere README.md, sezione \"Stand-ins\".");
                return 2;
        }
    }
}
