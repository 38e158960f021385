/*
 * Packs, checks, installs and restores driver catalogs as ZIP packages holding manifest.json,
 * drivers.json and an optional signature.json. Analyze is the shared read path. It buffers the
 * input under a size cap, checks the archive entries, parses manifest and payload, and matches
 * payload length and SHA-256 against the manifest. It then verifies any signature, validates each
 * driver, and compares the package with the current catalog and the drivers used by agent devices.
 * Install runs Analyze under a lock, applies version, downgrade and trust rules, writes a backup
 * through WritePackage, and then replaces the catalog. Restore sends a stored backup back through
 * Install.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.ConfigApi.Services;

public sealed class DriverCatalogPackageService
{
    /// <summary>
    /// Written into every manifest; on read, a manifest must match it exactly (ordinal), or the
    /// package gets an error.
    /// </summary>
    private const string SchemaVersion = "1.0";
    private const string ManifestFile = "manifest.json";
    private const string PayloadFile = "drivers.json";
    private const string SignatureFile = "signature.json";
    /// <summary>
    /// The 25 MB cap applies to the raw package stream before the ZIP is parsed. The 20 MB cap
    /// applies to the uncompressed drivers.json.
    /// </summary>
    private const long MaximumPackageBytes = 25L * 1024 * 1024;
    private const long MaximumPayloadBytes = 20L * 1024 * 1024;

    private readonly IMutableDriverCatalogRepository _catalog;
    private readonly IConfigurationRepository _configurations;
    /// <summary>
    /// Backups are written here, and it is the only directory Restore will open files from.
    /// </summary>
    private readonly string _backupRoot;
    /// <summary>
    /// When null, exported and backup packages carry no signature.json, and incoming signatures are
    /// checked with VerifyUntrusted.
    /// </summary>
    private readonly DriverCatalogPackageSigner? _signer;
    /// <summary>
    /// Only Install takes this lock, and Restore goes through Install. The version check, backup
    /// and catalog swap therefore run as one step against one catalog state. Validate and
    /// GetBackups run outside it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Uses a data/driver-catalog-backups folder under the application base directory and no
    /// signer.
    /// </summary>
    public DriverCatalogPackageService(
        IMutableDriverCatalogRepository catalog,
        IConfigurationRepository configurations)
        : this(catalog, configurations, Path.Combine(AppContext.BaseDirectory, "data", "driver-catalog-backups"))
    {
    }

    public DriverCatalogPackageService(
        IMutableDriverCatalogRepository catalog,
        IConfigurationRepository configurations,
        string backupRoot,
        DriverCatalogPackageSigner? signer = null)
    {
        _catalog = catalog;
        _configurations = configurations;
        _backupRoot = backupRoot;
        _signer = signer;
    }

    /// <summary>
    /// Packages the live catalog under its current version. The destination stream is left open for
    /// the caller.
    /// </summary>
    public void ExportCurrent(Stream destination, string notes = "")
    {
        WritePackage(destination, _catalog.GetDrivers(), _catalog.CatalogVersion, notes, _signer);
    }

    /// <summary>
    /// Only the report is returned; parsed drivers are dropped and nothing is changed.
    /// </summary>
    public DriverCatalogPackageValidationReport Validate(Stream package)
        => Analyze(package).Report;

    public DriverCatalogPackageInstallResult Install(
        Stream package,
        string expectedCurrentVersion,
        bool allowDowngrade,
        string actor,
        string reason,
        bool allowUntrusted = false)
    {
        // Analyze runs inside the lock, so the diff and checks reflect the catalog that is about
        // to be replaced.
        lock (_lock)
        {
            var analysis = Analyze(package);
            if (!analysis.Report.Valid || analysis.Drivers is null)
            {
                // Joins all report errors with spaces; the generic message is used only if the
                // report is invalid without any listed error.
                throw new InvalidDataException(string.Join(" ", analysis.Report.Errors.DefaultIfEmpty("Pacchetto catalogo non valido.")));
            }

            // Optimistic concurrency: the caller must name the version it saw, compared
            // case-insensitively. This rejects installs made against a stale view.
            if (!string.Equals(expectedCurrentVersion, _catalog.CatalogVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new DriverCatalogVersionConflictException(expectedCurrentVersion, _catalog.CatalogVersion);
            }

            var downgrade = DriverCatalogVersionComparer.IsOlder(analysis.Report.IncomingCatalogVersion, _catalog.CatalogVersion);
            if (downgrade && !allowDowngrade)
            {
                throw new InvalidOperationException($"Downgrade da {_catalog.CatalogVersion} a {analysis.Report.IncomingCatalogVersion} non autorizzato.");
            }

            // A downgrade needs a non-blank reason even when allowDowngrade is true.
            if (downgrade && string.IsNullOrWhiteSpace(reason))
            {
                throw new InvalidOperationException("Il motivo del downgrade e obbligatorio e deve descrivere la necessita del ripristino.");
            }

            // Only "trusted" passes without allowUntrusted, so "unsigned" and "untrusted" need
            // both the flag and a reason. "invalid" never reaches here because it already made the
            // report invalid.
            var trusted = string.Equals(analysis.Report.SignatureStatus, "trusted", StringComparison.OrdinalIgnoreCase);
            if (!trusted && !allowUntrusted)
            {
                throw new InvalidOperationException("Provenienza del pacchetto non attendibile: autorizzare esplicitamente un pacchetto non firmato o firmato da una chiave sconosciuta.");
            }

            if (!trusted && string.IsNullOrWhiteSpace(reason))
            {
                throw new InvalidOperationException("Il motivo e obbligatorio quando si autorizza un pacchetto con provenienza non attendibile.");
            }

            // Uses the counts from Analyze. "Changed" looks only at DefinitionVersion, so a
            // package with the same IDs and fingerprints is refused as identical.
            if (analysis.Report.Added == 0 && analysis.Report.Removed == 0 && analysis.Report.Changed == 0)
            {
                throw new InvalidOperationException("Il pacchetto coincide con il catalogo gia installato.");
            }

            // The backup is written before the catalog is touched. If writing it throws, the
            // exception escapes and the installed catalog stays as it was.
            Directory.CreateDirectory(_backupRoot);
            var backupVersion = _catalog.CatalogVersion;
            // SafeVersion turns, for example, version "2.1/beta" into "2-1-beta". A UTC timestamp
            // with milliseconds follows, and GetBackups only lists files matching catalog-*.zip.
            var backupFileName = $"catalog-{SafeVersion(backupVersion)}-{DateTime.UtcNow:yyyyMMddHHmmssfff}.zip";
            var backupPath = Path.Combine(_backupRoot, backupFileName);
            using (var backup = File.Create(backupPath))
            {
                WritePackage(
                    backup,
                    _catalog.GetDrivers(),
                    backupVersion,
                    "Backup automatico prima dell'installazione " + analysis.Report.IncomingCatalogVersion,
                    _signer);
            }

            // The new version in the result is read back from the repository after Install, not
            // taken from the manifest.
            _catalog.Install(analysis.Drivers);
            // Blank actor or reason are replaced with defaults only in the returned result; the
            // checks above already ran on the raw reason.
            var actualActor = string.IsNullOrWhiteSpace(actor) ? "local-console" : actor;
            var actualReason = string.IsNullOrWhiteSpace(reason) ? "Aggiornamento catalogo driver" : reason;
            return new DriverCatalogPackageInstallResult(
                backupVersion,
                _catalog.CatalogVersion,
                analysis.Drivers.Count,
                DateTimeOffset.UtcNow,
                backupFileName,
                actualActor,
                actualReason);
        }
    }

    /// <summary>
    /// A missing folder yields an empty list. Files that can't be read or lack a manifest are
    /// skipped. Order is newest first by the manifest's CreatedAtUtc, not the file time.
    /// </summary>
    public IReadOnlyList<DriverCatalogBackupInfo> GetBackups()
    {
        if (!Directory.Exists(_backupRoot))
        {
            return [];
        }

        return Directory.EnumerateFiles(_backupRoot, "catalog-*.zip")
            .Select(TryReadBackupInfo)
            .Where(item => item is not null)
            .Cast<DriverCatalogBackupInfo>()
            .OrderByDescending(item => item.CreatedAtUtc)
            .ToArray();
    }

    public DriverCatalogPackageInstallResult Restore(string fileName, string expectedCurrentVersion, string actor, string reason)
    {
        // Only a bare file name is accepted: "sub/x.zip" or "../x.zip" differ from their
        // GetFileName result and are rejected.
        if (string.IsNullOrWhiteSpace(fileName) || !string.Equals(fileName, Path.GetFileName(fileName), StringComparison.Ordinal))
        {
            throw new InvalidDataException("Nome backup catalogo non valido.");
        }

        var requestedPath = Path.GetFullPath(Path.Combine(_backupRoot, fileName));
        // The trailing separator stops the prefix test from matching a sibling folder whose name
        // merely starts with the backup folder's name.
        var backupRoot = Path.GetFullPath(_backupRoot) + Path.DirectorySeparatorChar;
        if (!requestedPath.StartsWith(backupRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(requestedPath))
        {
            throw new FileNotFoundException("Backup catalogo non trovato.", fileName);
        }

        using var stream = File.OpenRead(requestedPath);
        // Downgrade and untrusted origin are allowed here, but a reason is still required for
        // either. The expected-version and identical-package checks still apply.
        return Install(stream, expectedCurrentVersion, allowDowngrade: true, actor, reason, allowUntrusted: true);
    }

    /// <summary>
    /// Problems are collected as errors and warnings instead of thrown. Only the exception types
    /// caught below are turned into errors; any other exception propagates.
    /// </summary>
    private ParsedPackage Analyze(Stream package)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        DriverCatalogPackageManifest? manifest = null;
        DriverCatalogPackageSignature? signature = null;
        List<DeviceDriverDefinition>? drivers = null;
        byte[]? manifestBytes = null;
        byte[]? payloadBytes = null;

        try
        {
            // The whole input is copied into memory under the 25 MB cap. The archive owns and
            // disposes that copy, while the caller's stream is not disposed.
            using var limited = CopyWithLimit(package, MaximumPackageBytes);
            using var archive = new ZipArchive(limited, ZipArchiveMode.Read, leaveOpen: false);

            // Rejects names with "..", rooted paths or backslashes. Only the first offending entry
            // is named in the error.
            var unsafeEntry = archive.Entries.FirstOrDefault(entry =>
                entry.FullName.Contains("..", StringComparison.Ordinal)
                || Path.IsPathRooted(entry.FullName)
                || entry.FullName.Contains('\\'));
            if (unsafeEntry is not null)
            {
                errors.Add("Percorso ZIP non sicuro: " + unsafeEntry.FullName + ".");
            }

            // Matching is ordinal, so "Manifest.json" counts as an unexpected file.
            var allowed = new HashSet<string>([ManifestFile, PayloadFile, SignatureFile], StringComparer.Ordinal);
            var extraEntries = archive.Entries.Where(entry => !allowed.Contains(entry.FullName)).ToArray();
            if (extraEntries.Length > 0)
            {
                errors.Add("Il pacchetto contiene file non previsti: " + string.Join(
                    ", ",
                    extraEntries.Select(item => item.FullName)) + ".");
            }

            // Duplicate names are flagged because GetEntry below would return just one of them.
            var duplicates = archive.Entries
                .GroupBy(entry => entry.FullName, StringComparer.Ordinal)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToArray();
            if (duplicates.Length > 0)
            {
                errors.Add("Il pacchetto contiene file duplicati: " + string.Join(", ", duplicates) + ".");
            }

            var manifestEntry = archive.GetEntry(ManifestFile);
            var payloadEntry = archive.GetEntry(PayloadFile);
            var signatureEntry = archive.GetEntry(SignatureFile);
            // If an entry is missing or the payload is too large, nothing is parsed. Manifest and
            // drivers stay null, and ValidateDrivers then adds its "no drivers" error too.
            if (manifestEntry is null || payloadEntry is null)
            {
                errors.Add("Il pacchetto deve contenere manifest.json e drivers.json.");
            }
            else if (payloadEntry.Length > MaximumPayloadBytes)
            {
                errors.Add("Il payload driver supera il limite di 20 MB.");
            }
            else
            {
                using var manifestStream = manifestEntry.Open();
                using var manifestLimited = CopyWithLimit(manifestStream, 256 * 1024);
                manifestBytes = manifestLimited.ToArray();
                // A malformed manifest throws JsonException, which the outer catch turns into an
                // error, so the payload is then never parsed.
                manifest = JsonSerializer.Deserialize<DriverCatalogPackageManifest>(manifestBytes, JsonOptions);

                using var payloadStream = payloadEntry.Open();
                using var payloadLimited = CopyWithLimit(payloadStream, MaximumPayloadBytes);
                payloadBytes = payloadLimited.ToArray();
                // Lowercase hex; the comparison with the manifest value ignores case.
                var computedSha256 = Convert.ToHexStringLower(SHA256.HashData(payloadBytes));

                if (manifest is null)
                {
                    errors.Add("Manifest catalogo non leggibile.");
                }
                else
                {
                    if (manifest.SchemaVersion != SchemaVersion)
                    {
                        errors.Add("Schema pacchetto non supportato: " + manifest.SchemaVersion + ".");
                    }

                    // The payload name, byte length and hash must all match; any one mismatch
                    // gives the same error.
                    if (!string.Equals(manifest.PayloadFile, PayloadFile, StringComparison.Ordinal)
                        || manifest.PayloadLength != payloadBytes.Length
                        || !string.Equals(manifest.PayloadSha256, computedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add("Dimensione o checksum SHA-256 del payload non corrispondono al manifest.");
                    }
                }

                // Caught here rather than by the outer catch, so the signature file is still read
                // when the payload JSON is bad.
                try
                {
                    drivers = JsonSerializer.Deserialize<List<DeviceDriverDefinition>>(payloadBytes, JsonOptions);
                }
                catch (JsonException ex)
                {
                    errors.Add("Payload driver non leggibile: " + ex.Message);
                }

                if (signatureEntry is not null)
                {
                    using var signatureStream = signatureEntry.Open();
                    using var signatureLimited = CopyWithLimit(signatureStream, 64 * 1024);
                    signature = JsonSerializer.Deserialize<DriverCatalogPackageSignature>(signatureLimited.ToArray(), JsonOptions);
                    if (signature is null)
                    {
                        errors.Add("File firma del pacchetto non leggibile.");
                    }
                }
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException)
        {
            errors.Add(ex.Message);
        }

        // Ends as one of four values: "unsigned", "invalid", "trusted" or "untrusted". Install
        // only lets "trusted" through without explicit permission.
        var signatureStatus = "unsigned";
        string? keyId = null;
        if (signature is not null && manifestBytes is not null && payloadBytes is not null)
        {
            // The signature is checked over the exact manifest and payload bytes from the archive,
            // so any change to either file breaks it.
            var verification = _signer is null
                ? DriverCatalogPackageSigner.VerifyUntrusted(signature, manifestBytes, payloadBytes)
                : _signer.Verify(signature, manifestBytes, payloadBytes);
            keyId = verification.KeyId;
            if (!verification.Valid)
            {
                signatureStatus = "invalid";
                errors.Add(verification.Error ?? "Firma crittografica non valida.");
            }
            else if (verification.Trusted)
            {
                signatureStatus = "trusted";
            }
            else
            {
                signatureStatus = "untrusted";
                warnings.Add("Firma valida, ma chiave " + verification.KeyId + " non riconosciuta da questa installazione.");
            }
        }
        else if (signature is null)
        {
            warnings.Add("Pacchetto non firmato: provenienza non verificata.");
        }

        ValidateDrivers(manifest, drivers, errors, warnings);

        // Incoming drivers with null or blank IDs are ignored, and the first of any
        // case-insensitive duplicates wins. Example: current {a, b} and incoming {b, c} give added
        // 1, removed 1 (a), and changed 1 only if b's DefinitionVersion differs.
        var current = _catalog.GetDrivers().ToDictionary(item => item.DriverId, StringComparer.OrdinalIgnoreCase);
        var incoming = (drivers ?? [])
            .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.DriverId))
            .GroupBy(item => item.DriverId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var added = incoming.Keys.Count(id => !current.ContainsKey(id));
        var removedIds = current.Keys.Where(id => !incoming.ContainsKey(id)).ToArray();
        var changed = incoming.Values.Count(item => current.TryGetValue(item.DriverId, out var existing)
            && !string.Equals(existing.Catalog?.DefinitionVersion, item.Catalog?.DefinitionVersion, StringComparison.OrdinalIgnoreCase));

        // Collects every driver ID referenced by a device in any known agent's configuration.
        var usedDriverIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var agentId in _configurations.GetKnownAgents())
        {
            foreach (var device in _configurations.GetConfiguration(agentId).Devices)
            {
                if (!string.IsNullOrWhiteSpace(device.DriverId))
                {
                    usedDriverIds.Add(device.DriverId);
                }
            }
        }

        // Dropping a driver that a device uses is an error. Dropping unused ones only warns.
        // Example: with b in use, incoming {a} errors on b.
        var missingInUse = usedDriverIds.Where(id => !incoming.ContainsKey(id)).ToArray();
        if (missingInUse.Length > 0)
        {
            errors.Add("Il pacchetto rimuove driver installati: " + string.Join(", ", missingInUse) + ".");
        }

        var removedUnused = removedIds.Count(id => !usedDriverIds.Contains(id));
        if (removedUnused > 0)
        {
            warnings.Add($"Il pacchetto rimuove {removedUnused} definizioni non installate.");
        }

        // Depends only on the manifest version; Install recomputes the same check to decide
        // whether downgrade permission is needed.
        var downgrade = manifest is not null && DriverCatalogVersionComparer.IsOlder(manifest.CatalogVersion, _catalog.CatalogVersion);
        if (downgrade)
        {
            warnings.Add("Il pacchetto e precedente al catalogo corrente " + _catalog.CatalogVersion + ".");
        }

        // Valid means no errors were recorded. Errors and warnings are then deduplicated
        // case-insensitively for display.
        var report = new DriverCatalogPackageValidationReport(
            errors.Count == 0,
            _catalog.CatalogVersion,
            manifest?.CatalogVersion ?? "sconosciuto",
            drivers?.Count ?? 0,
            added,
            removedIds.Length,
            changed,
            DateTimeOffset.UtcNow,
            missingInUse,
            errors.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            manifest,
            downgrade,
            signatureStatus,
            keyId);

        // Drivers are handed back only for a valid report, so Install can never apply a rejected
        // payload.
        return new ParsedPackage(report, report.Valid ? drivers : null);
    }

    /// <summary>
    /// Appends findings to the caller's lists and never throws for the exception types it catches.
    /// An empty or null list gives one error and stops.
    /// </summary>
    private static void ValidateDrivers(
        DriverCatalogPackageManifest? manifest,
        IReadOnlyList<DeviceDriverDefinition>? drivers,
        ICollection<string> errors,
        ICollection<string> warnings)
    {
        if (drivers is null || drivers.Count == 0)
        {
            errors.Add("Il payload non contiene driver.");
            return;
        }

        // Count includes null entries, matching how WritePackage records ordered.Length.
        if (manifest is not null && manifest.DriverCount != drivers.Count)
        {
            errors.Add("Il numero di driver non corrisponde al manifest.");
        }

        // IDs equal apart from case count as duplicates, the same comparison Analyze uses when
        // keying drivers.
        var duplicateIds = drivers
            .Where(item => item is not null)
            .GroupBy(item => item.DriverId, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToArray();
        if (duplicateIds.Length > 0)
        {
            errors.Add("Driver ID duplicati: " + string.Join(", ", duplicateIds) + ".");
        }

        foreach (var driver in drivers)
        {
            if (driver is null)
            {
                errors.Add("Il payload contiene una definizione driver nulla.");
                continue;
            }

            try
            {
                if (manifest is not null)
                {
                    // Each definition must carry the manifest's catalog version, compared
                    // case-insensitively.
                    if (!string.Equals(driver.Catalog?.CatalogVersion, manifest.CatalogVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(driver.DriverId + ": versione catalogo non coerente con il manifest.");
                    }
                }

                // DefinitionVersion must equal the computed fingerprint, so a definition edited
                // without recomputing it is rejected.
                var expectedFingerprint = DriverDefinitionFingerprint.Compute(driver);
                if (!string.Equals(driver.Catalog?.DefinitionVersion, expectedFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(driver.DriverId + ": impronta definizione non valida.");
                }

                // Validation is cleared first so a stored result inside the payload can't affect
                // the check. At most five error issues per driver are reported.
                var validation = DriverDefinitionValidator.Validate(driver with { Validation = null });
                if (validation.Status == "blocked")
                {
                    foreach (var issue in validation.Issues.Where(item => item.Severity == "error").Take(5))
                    {
                        errors.Add(driver.DriverId + ": " + issue.Message);
                    }
                }
                else if (validation.Status == "warning")
                {
                    warnings.Add($"{driver.DriverId}: {validation.WarningCount} avvisi di validazione.");
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NullReferenceException)
            {
                errors.Add(driver.DriverId + ": definizione non valida (" + ex.Message + ").");
            }
        }
    }

    /// <summary>
    /// Builds the same layout that Analyze accepts, so exports and backups can be fed back to
    /// Install or Restore.
    /// </summary>
    private static void WritePackage(
        Stream destination,
        IReadOnlyCollection<DeviceDriverDefinition> drivers,
        string catalogVersion,
        string notes,
        DriverCatalogPackageSigner? signer)
    {
        // Stored validation results are stripped, and drivers are sorted case-insensitively by ID,
        // so payload order doesn't depend on repository order.
        var ordered = drivers
            .Select(item => item with { Validation = null })
            .OrderBy(item => item.DriverId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Length and SHA-256 in the manifest are computed from these exact bytes, which is what
        // Analyze compares against.
        var payload = JsonSerializer.SerializeToUtf8Bytes(ordered, JsonOptions);
        var manifest = new DriverCatalogPackageManifest(
            SchemaVersion,
            catalogVersion,
            DateTimeOffset.UtcNow,
            ordered.Length,
            PayloadFile,
            payload.LongLength,
            Convert.ToHexStringLower(SHA256.HashData(payload)),
            "PrileBex.Next",
            notes);
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
        // Signs the serialized manifest and payload bytes, the same inputs Analyze passes to
        // verification.
        var signature = signer?.Sign(manifestBytes, payload);

        // The destination stays open. The ZIP directory is written when the archive is disposed at
        // the end of this method.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        var manifestEntry = archive.CreateEntry(ManifestFile, CompressionLevel.Optimal);
        using (var stream = manifestEntry.Open())
        {
            stream.Write(manifestBytes);
        }

        var payloadEntry = archive.CreateEntry(PayloadFile, CompressionLevel.Optimal);
        using (var stream = payloadEntry.Open())
        {
            stream.Write(payload);
        }

        if (signature is not null)
        {
            var signatureEntry = archive.CreateEntry(SignatureFile, CompressionLevel.Optimal);
            using var stream = signatureEntry.Open();
            JsonSerializer.Serialize(stream, signature, JsonOptions);
        }
    }

    /// <summary>
    /// Returns null for a file without a manifest or that fails to read or parse, so one bad file
    /// doesn't break the listing.
    /// </summary>
    private DriverCatalogBackupInfo? TryReadBackupInfo(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var entry = archive.GetEntry(ManifestFile);
            if (entry is null)
            {
                return null;
            }

            using var manifestStream = entry.Open();
            var manifest = JsonSerializer.Deserialize<DriverCatalogPackageManifest>(manifestStream, JsonOptions);
            return manifest is null
                ? null
                : new DriverCatalogBackupInfo(
                    Path.GetFileName(path),
                    manifest.CatalogVersion,
                    manifest.CreatedAtUtc,
                    manifest.DriverCount,
                    new FileInfo(path).Length);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the whole source into memory. Exactly maximumBytes is allowed; one byte more throws
    /// InvalidDataException after the partial copy is disposed.
    /// </summary>
    private static MemoryStream CopyWithLimit(Stream source, long maximumBytes)
    {
        var output = new MemoryStream();
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            if (total > maximumBytes)
            {
                output.Dispose();
                throw new InvalidDataException($"Il pacchetto supera il limite di {maximumBytes / 1024 / 1024} MB.");
            }

            output.Write(buffer, 0, read);
        }

        // Rewound so the caller reads from the start.
        output.Position = 0;
        return output;
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_' and turns anything else into '-', e.g. "1.2.0" becomes
    /// "1-2-0".
    /// </summary>
    private static string SafeVersion(string value)
        => string.Concat(value.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '-'));

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. The same options
    /// are used for writing and reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Drivers is set only when Report is valid.
    /// </summary>
    private sealed record ParsedPackage(
        DriverCatalogPackageValidationReport Report,
        IReadOnlyList<DeviceDriverDefinition>? Drivers);
}
