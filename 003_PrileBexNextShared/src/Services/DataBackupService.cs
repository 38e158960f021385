/*
 * Packs every file of the data folder except .tmp files into a zip archive, under a data/ prefix.
 * It adds a JSON manifest giving the service name, creation time and each file's relative path,
 * length and SHA-256. Validate reads such an archive back and checks the service, every listed
 * path, length and hash, and any entry the manifest does not list. It collects every problem found
 * into one report.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Shared.Services;

/// <summary>
/// Backs up a service's data folder into a zip archive with a manifest (service, creation time,
/// size and SHA-256 of every file), and checks such an archive against its manifest.
/// </summary>
public sealed class DataBackupService
{
    public const string ManifestEntryName = "backup-manifest.json";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the manifest
    /// written here reads back in Validate.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public DataBackupService(string serviceName, string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        ServiceName = serviceName.Trim();
        // Stored as a full path so relative entry names are computed against one fixed root.
        DataDirectory = Path.GetFullPath(dataDirectory);
    }

    public string ServiceName { get; }

    public string DataDirectory { get; }

    /// <summary>
    /// A restore waiting to be applied at the next start is staged beside the data folder.
    /// </summary>
    public string PendingRestorePath => DataDirectory.TrimEnd(Path.DirectorySeparatorChar) + ".pending-restore.zip";

    /// <summary>
    /// Example: a data folder /srv/app/data gives /srv/app/data.pending-restore.zip; a trailing
    /// separator is trimmed first, so the zip sits beside the folder rather than inside it.
    /// </summary>
    public bool PendingRestoreExists => File.Exists(PendingRestorePath);

    public void CreateBackup(Stream destination)
    {
        // Creating the folder first lets a first backup succeed with only the manifest instead of
        // failing on a missing directory.
        Directory.CreateDirectory(DataDirectory);
        var files = new List<BackupFileEntry>();
        // leaveOpen keeps the caller's stream usable; the archive is completed when it is disposed
        // at the end of the method, after the manifest entry stream has closed.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var path in Directory.EnumerateFiles(DataDirectory, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            // Files still being written are left out; they are replaced by their final name.
            if (path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Forward slashes make entry names the same on every platform and match the paths
            // Validate rebuilds.
            var name = Path.GetRelativePath(DataDirectory, path).Replace('\\', '/');
            var content = File.ReadAllBytes(path);
            using (var entry = archive.CreateEntry("data/" + name, CompressionLevel.Optimal).Open())
            {
                entry.Write(content);
            }

            // Length and hash come from the same bytes written to the entry, so the manifest
            // describes exactly what was stored.
            files.Add(new BackupFileEntry(name, content.LongLength, Convert.ToHexString(SHA256.HashData(content))));
        }

        var manifest = new BackupManifest(ServiceName, DateTimeOffset.UtcNow, files);
        using var manifestStream = archive.CreateEntry(ManifestEntryName).Open();
        JsonSerializer.Serialize(manifestStream, manifest, JsonOptions);
    }

    public BackupValidationReport Validate(Stream source)
    {
        var errors = new List<string>();
        BackupManifest? manifest = null;
        try
        {
            using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
            var manifestEntry = archive.GetEntry(ManifestEntryName);
            if (manifestEntry is null)
            {
                return Invalid("Il manifesto del backup è assente.");
            }

            using (var manifestStream = manifestEntry.Open())
            {
                manifest = JsonSerializer.Deserialize<BackupManifest>(manifestStream, JsonOptions);
            }

            if (manifest?.Files is null)
            {
                return Invalid("Il manifesto del backup non è leggibile.");
            }

            if (!string.Equals(manifest.Service, ServiceName, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"Il backup appartiene al servizio '{manifest.Service}', non a '{ServiceName}'.");
            }

            foreach (var file in manifest.Files)
            {
                var relative = file.Path.Replace('\\', '/');
                // Empty, rooted or ".." paths are rejected before lookup, so a manifest entry
                // cannot point outside the data/ prefix.
                if (relative.Length == 0 || relative.StartsWith('/') || relative.Split('/').Contains(".."))
                {
                    errors.Add($"Percorso non ammesso nel backup: '{file.Path}'.");
                    continue;
                }

                var entry = archive.GetEntry("data/" + relative);
                if (entry is null)
                {
                    errors.Add($"File mancante nel backup: '{relative}'.");
                    continue;
                }

                using var content = entry.Open();
                using var buffer = new MemoryStream();
                content.CopyTo(buffer);
                // Each entry is read fully into memory and must match both the recorded length and
                // the hex SHA-256, compared case-insensitively.
                if (buffer.Length != file.Length || !string.Equals(Convert.ToHexString(SHA256.HashData(buffer.ToArray())), file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add($"Il file '{relative}' non corrisponde al manifesto.");
                }
            }

            var listed = manifest.Files.Select(file => "data/" + file.Path.Replace('\\', '/')).ToHashSet(StringComparer.Ordinal);
            // Any entry besides the manifest that the manifest does not list fails validation, so
            // the archive must hold exactly the listed files.
            errors.AddRange(archive.Entries
                .Where(entry => entry.FullName != ManifestEntryName && !listed.Contains(entry.FullName))
                .Select(entry => $"File non elencato nel manifesto: '{entry.FullName}'."));
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
        {
            errors.Add("Archivio di backup non valido: " + ex.Message);
        }

        // Totals come from the manifest even when errors were found, so the report still shows
        // what the backup claims to hold.
        return new BackupValidationReport(
            errors.Count == 0,
            manifest?.Service ?? ServiceName,
            manifest?.Files?.Count ?? 0,
            manifest?.Files?.Sum(file => file.Length) ?? 0,
            manifest?.CreatedAtUtc,
            errors);

        BackupValidationReport Invalid(string error) => new(false, ServiceName, 0, 0, null, [error]);
    }

    private sealed record BackupManifest(string Service, DateTimeOffset CreatedAtUtc, IReadOnlyList<BackupFileEntry> Files);

    private sealed record BackupFileEntry(string Path, long Length, string Sha256);
}
