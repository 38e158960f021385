// Stand-in for the telemetry ingestion API (another server, not part of this project). It listens
// on 127.0.0.1, accepts TelemetryBatch posts at POST /api/telemetry/batches, counts their
// measurements and answers an IngestionResult; a batch id it already holds is answered as
// Duplicate. Every new batch is appended as one JSON line to received-batches.jsonl in its folder,
// which is also read back on start so duplicates are known across restarts.
using System.Net;
using System.Text.Json;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Stubs;

public sealed class IngestionStandIn : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _batchIds = [];
    private readonly Lock _gate = new();

    public IngestionStandIn(int port, string folder)
    {
        Directory.CreateDirectory(folder);
        ReceivedPath = Path.Combine(folder, "received-batches.jsonl");
        foreach (var batch in ReadReceived())
        {
            _batchIds.Add(batch.BatchId!);
        }

        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string ReceivedPath { get; }

    public IReadOnlyList<TelemetryBatch> ReadReceived()
    {
        lock (_gate)
        {
            return File.Exists(ReceivedPath)
                ? File.ReadLines(ReceivedPath).Select(line => JsonSerializer.Deserialize<TelemetryBatch>(line, JsonOptions)!).ToArray()
                : [];
        }
    }

    /// <summary>
    /// Usage: ingestion [--port 5090] [--data folder]
    /// </summary>
    public static async Task<int> RunAsync(string[] options, CancellationToken cancellationToken)
    {
        var port = StandInOptions.GetInt(options, "--port", 5090);
        var folder = StandInOptions.Get(options, "--data") ?? Path.Combine(Path.GetTempPath(), "prilebex-ingestion");
        using var standIn = new IngestionStandIn(port, folder);
        Console.WriteLine($"Ingestion stand-in su http://127.0.0.1:{port}/, batch ricevuti in {standIn.ReceivedPath}");
        await Task.Delay(Timeout.Infinite, cancellationToken).ContinueWith(_ => { });
        return 0;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var response = context.Response;
            if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != "/api/telemetry/batches")
            {
                response.StatusCode = 404;
                continue;
            }

            TelemetryBatch? batch;
            try
            {
                batch = await JsonSerializer.DeserializeAsync<TelemetryBatch>(context.Request.InputStream, JsonOptions);
            }
            catch (JsonException)
            {
                batch = null;
            }

            if (batch is null || string.IsNullOrWhiteSpace(batch.BatchId))
            {
                response.StatusCode = 400;
                continue;
            }

            var measurements = batch.Devices.Sum(device => device.Measurements.Count);
            bool duplicate;
            lock (_gate)
            {
                duplicate = !_batchIds.Add(batch.BatchId);
                if (!duplicate)
                {
                    File.AppendAllText(ReceivedPath, JsonSerializer.Serialize(batch, JsonOptions) + Environment.NewLine);
                }
            }

            Console.WriteLine($"Batch {batch.BatchId} da {batch.AgentId}: {measurements} misure{(duplicate ? " (duplicato)" : "")}.");
            var result = new IngestionResult(!duplicate, measurements, DateTimeOffset.UtcNow,
                duplicate ? "Batch già ricevuto" : "Batch accettato", duplicate);
            response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(response.OutputStream, result, JsonOptions);
        }
    }
}
