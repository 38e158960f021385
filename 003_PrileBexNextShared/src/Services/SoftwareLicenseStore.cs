/*
 * Stores one license registration as indented JSON at a fixed full path, and one lock serializes
 * reads and writes made through this instance. Get returns null when the file is absent; otherwise
 * it deserializes and validates the content. Save validates first, writes to a uniquely named
 * temporary file beside the target, flushes it to disk and moves it over the target. Content that
 * fails Validate raises InvalidDataException on either path.
 */
using System.Text.Json;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Shared.Services;

/// <summary>
/// Archivio su file della registrazione corrente.
/// </summary>
public sealed class SoftwareLicenseStore
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Web defaults use camelCase property names and match them case-insensitively on read, so the
    /// file follows those naming conventions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _statePath;
    private readonly Lock _sync = new();

    public SoftwareLicenseStore(string statePath)
    {
        // Resolved once against the current directory, so a later change of working directory does
        // not move the file.
        _statePath = Path.GetFullPath(statePath);
    }

    public string StatePath => _statePath;

    public SoftwareLicenseRegistration? Get()
    {
        using (_sync.EnterScope())
        {
            if (!File.Exists(_statePath))
            {
                return null;
            }

            using var stream = new FileStream(_statePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A JSON null literal deserializes to null and is turned into an exception, so a null
            // result from Get means only that the file is missing.
            var registration = JsonSerializer.Deserialize<SoftwareLicenseRegistration>(stream, JsonOptions)
                ?? throw new InvalidDataException("Archivio licenza vuoto.");
            Validate(registration);
            return registration;
        }
    }

    public void Save(SoftwareLicenseRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        // Checked before the lock and before any disk access, so an invalid registration never
        // creates a temporary file.
        Validate(registration);

        using (_sync.EnterScope())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            // The GUID suffix gives each call a fresh name, and CreateNew fails instead of
            // overwriting an existing file.
            string tempPath = $"{_statePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var stream = new FileStream(
                    tempPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    FileOptions.WriteThrough))
                {
                    JsonSerializer.Serialize(stream, registration, JsonOptions);
                    stream.Flush(flushToDisk: true);
                }

                // The target is replaced by a fully written and flushed file rather than being
                // rewritten in place.
                File.Move(tempPath, _statePath, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary path no longer exists, so this only
                // removes what a failed write or move leaves behind.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
    }

    private static void Validate(SoftwareLicenseRegistration registration)
    {
        // Requires the current schema version, non-blank identifiers and three absolute URIs; a
        // missing or relative URL fails here.
        if (registration.SchemaVersion != CurrentSchemaVersion ||
            string.IsNullOrWhiteSpace(registration.HardwareId) ||
            string.IsNullOrWhiteSpace(registration.AgentId) ||
            string.IsNullOrWhiteSpace(registration.PlantId) ||
            !Uri.TryCreate(registration.ServerBaseUrl, UriKind.Absolute, out _) ||
            !Uri.TryCreate(registration.ConfigApiBaseUrl, UriKind.Absolute, out _) ||
            !Uri.TryCreate(registration.IngestionApiBaseUrl, UriKind.Absolute, out _))
        {
            throw new InvalidDataException("Archivio licenza non valido o non supportato.");
        }
    }
}
