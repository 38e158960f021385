/*
 * Appends each read audit entry to one file as a single line of web-style JSON, with writes
 * serialised by a per-instance lock.
 */
using System.Text.Json;

namespace PrileBex.Next.ConfigApi.Services;

public sealed class RegisterReadAuditStore(string path, ILogger<RegisterReadAuditStore> logger)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly object _lock = new();

    public void Append(RegisterReadAuditEntry entry)
    {
        try
        {
            lock (_lock)
            {
                // The directory is created on every append, so removing it later does no harm.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, JsonSerializer.Serialize(entry, JsonOptions) + Environment.NewLine);
            }
        }
        catch (Exception exception)
        {
            // Failures are logged and swallowed, so the caller's read goes on unaffected.
            logger.LogError(exception, "Impossibile registrare la lettura singola {OperationId}.", entry.OperationId);
        }
    }
}
