/*
 * Reports the health of a persistent data directory by combining a write probe, a free-space
 * reading and a bounded recursive file scan into one status record. Inspect serializes callers
 * with a lock and returns the last status while it is younger than the cache duration, unless
 * force is set. Otherwise InspectCore rebuilds the status and it replaces the cached one. The
 * result is "error" when the directory is not writable or free space is below the critical
 * threshold, "warning" when any degradation sign is found, and "ok" otherwise.
 */
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Shared.Services;

/// <summary>
/// Verifica l'accessibilità dell'area dati persistente.
/// La cache evita scansioni continue del disco.
/// </summary>
public sealed class PersistentStorageHealthInspector
{
    /// <summary>
    /// Defaults work out to 512 MiB for the warning threshold and 64 MiB for the critical one.
    /// </summary>
    private const long DefaultWarningFreeSpaceBytes = 512L * 1024L * 1024L;
    private const long DefaultCriticalFreeSpaceBytes = 64L * 1024L * 1024L;
    private const int DefaultMaximumScannedFiles = 20_000;

    private readonly string _dataDirectory;
    private readonly TimeSpan _cacheDuration;
    private readonly long _warningFreeSpaceBytes;
    private readonly long _criticalFreeSpaceBytes;
    private readonly int _maximumScannedFiles;
    private readonly object _lock = new();
    private PersistentStorageHealthStatus? _cached;

    public PersistentStorageHealthInspector(
        string dataDirectory,
        TimeSpan? cacheDuration = null,
        long warningFreeSpaceBytes = DefaultWarningFreeSpaceBytes,
        long criticalFreeSpaceBytes = DefaultCriticalFreeSpaceBytes,
        int maximumScannedFiles = DefaultMaximumScannedFiles)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        // Warning must be at least critical; for example, warning 100 with critical 200 throws
        // here.
        if (criticalFreeSpaceBytes < 0 || warningFreeSpaceBytes < criticalFreeSpaceBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(warningFreeSpaceBytes),
                "Le soglie di spazio libero non sono valide.");
        }
        if (maximumScannedFiles < 100)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumScannedFiles));
        }
        // Resolving the path once means the probe, the drive-root lookup and the scan all use the
        // same absolute path.
        _dataDirectory = Path.GetFullPath(dataDirectory);
        _cacheDuration = cacheDuration ?? TimeSpan.FromSeconds(15);
        _warningFreeSpaceBytes = warningFreeSpaceBytes;
        _criticalFreeSpaceBytes = criticalFreeSpaceBytes;
        _maximumScannedFiles = maximumScannedFiles;
    }

    public PersistentStorageHealthStatus Inspect(bool force = false)
    {
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow;
            // With the default 15 seconds, a call 10 seconds after the last check returns the same
            // status object. Checking and assigning inside the lock stops concurrent callers from
            // scanning the disk at the same time.
            if (!force && _cached is not null && now - _cached.CheckedAtUtc < _cacheDuration)
            {
                return _cached;
            }
            return _cached = InspectCore(now);
        }
    }

    private PersistentStorageHealthStatus InspectCore(DateTimeOffset now)
    {
        var writable = false;
        string? error = null;
        try
        {
            // If creating the directory fails, the probe is skipped, writable stays false and the
            // message becomes the error.
            Directory.CreateDirectory(_dataDirectory);
            VerifyWriteAccess();
            writable = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = NormalizeError(ex.Message);
        }

        // Free space is read even when the write probe failed, so the status still reports it.
        var freeSpace = ReadFreeSpace();
        var corruptCount = 0;
        var rejectedCount = 0;
        var staleTemporaryFileCount = 0;
        var scannedFileCount = 0;
        var scanTruncated = false;
        if (Directory.Exists(_dataDirectory))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(_dataDirectory, "*", SearchOption.AllDirectories))
                {
                    scannedFileCount++;
                    // The counter is incremented before the comparison. With a limit of 20000, the
                    // 20001st file only marks the scan as truncated and is not classified.
                    if (scannedFileCount > _maximumScannedFiles)
                    {
                        scanTruncated = true;
                        break;
                    }

                    var name = Path.GetFileName(file);
                    if (name.Contains(".corrupt-", StringComparison.OrdinalIgnoreCase))
                        corruptCount++;
                    if (name.Contains(".rejected-", StringComparison.OrdinalIgnoreCase))
                        rejectedCount++;
                    // Only .tmp files last written more than 10 minutes before this check count as
                    // stale.
                    if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                        && File.GetLastWriteTimeUtc(file) < now.UtcDateTime.AddMinutes(-10))
                    {
                        staleTemporaryFileCount++;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The assignment keeps an earlier write error if there is one, so the first
                // failure is the one reported.
                error ??= "Scansione archivio incompleta: " + NormalizeError(ex.Message);
                scanTruncated = true;
            }
        }

        // Unknown free space (null) triggers neither the critical nor the warning threshold.
        var criticalFreeSpace = freeSpace.HasValue && freeSpace.Value < _criticalFreeSpaceBytes;
        var available = writable && !criticalFreeSpace;
        var degraded = (freeSpace.HasValue && freeSpace.Value < _warningFreeSpaceBytes)
            || corruptCount > 0
            || rejectedCount > 0
            || staleTemporaryFileCount > 0
            || scanTruncated
            || error is not null;
        // For example, a writable directory with 300 MiB free gives "warning", and any
        // non-writable directory gives "error". The reported scanned count is clamped to the
        // limit.
        return new PersistentStorageHealthStatus(
            !available ? "error" : degraded ? "warning" : "ok",
            available,
            writable,
            freeSpace,
            corruptCount,
            rejectedCount,
            staleTemporaryFileCount,
            Math.Min(scannedFileCount, _maximumScannedFiles),
            scanTruncated,
            now,
            error);
    }

    private void VerifyWriteAccess()
    {
        // A random name with CreateNew avoids clashing with an existing file; CreateNew throws if
        // one is there.
        var probe = Path.Combine(_dataDirectory, $".storage-health-{Guid.NewGuid():N}.tmp");
        try
        {
            // WriteThrough and Flush(true) push the byte to the device, so the probe also tests a
            // real disk write.
            using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, bufferSize: 1, FileOptions.WriteThrough);
            stream.WriteByte(1);
            stream.Flush(true);
        }
        finally
        {
            // Cleanup runs in finally, so a probe created before a failed write is still removed.
            if (File.Exists(probe))
                File.Delete(probe);
        }
    }

    private long? ReadFreeSpace()
    {
        try
        {
            var root = Path.GetPathRoot(_dataDirectory);
            // A path without a root returns null instead of building a DriveInfo.
            return string.IsNullOrWhiteSpace(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private static string NormalizeError(string? value)
    {
        var text = string.IsNullOrWhiteSpace(value) ? "Errore storage non specificato." : value.Trim();
        // Messages longer than 300 characters are cut to their first 300.
        return text.Length <= 300 ? text : text[..300];
    }
}
