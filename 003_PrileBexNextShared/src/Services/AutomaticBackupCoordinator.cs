/*
 * Writes validated zip backups from DataBackupService into a per-service folder outside the data
 * directory, and keeps a JSON status file beside them. RunIfDueAsync runs one backup at a time
 * behind a semaphore. It asks BuildStatus whether the interval has passed, writes and checks a
 * temporary file, renames it into place, deletes old archives and saves the state. BuildStatus
 * works out the scheduler state from the in-memory state record and the archives found on disk.
 * The state is read from disk once, in the constructor, and after that changes only in memory
 * until each save.
 */
using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Shared.Services;

public sealed class AutomaticBackupCoordinator
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly DataBackupService _backupService;
    private readonly AutomaticBackupOptions _options;
    private readonly string _backupDirectory;
    private readonly string _statePath;
    private readonly string _archivePrefix;
    /// <summary>
    /// Lets only one run proceed at a time; GetStatus does not take it and reads the fields
    /// directly.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AutomaticBackupState _state;
    /// <summary>
    /// Set and cleared only while the gate is held; BuildStatus reads it to report "running".
    /// </summary>
    private bool _running;

    public AutomaticBackupCoordinator(
        DataBackupService backupService,
        AutomaticBackupOptions options)
    {
        _backupService = backupService ?? throw new ArgumentNullException(nameof(backupService));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        string? configuredRoot = Environment.ExpandEnvironmentVariables(
            options.RootPath?.Trim() ?? "");
        string defaultRoot = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "PrileBex.Next",
            "automatic-backups");
        // An empty setting gives LocalApplicationData/PrileBex.Next/automatic-backups. A relative
        // setting such as "backups" is resolved under AppContext.BaseDirectory, and a rooted one
        // is used as given.
        string resolvedRoot = string.IsNullOrWhiteSpace(configuredRoot)
            ? Path.GetFullPath(defaultRoot)
            : Path.IsPathRooted(configuredRoot)
                ? Path.GetFullPath(configuredRoot)
                : Path.GetFullPath(Path.Combine(
                    AppContext.BaseDirectory,
                    configuredRoot));
        _backupDirectory = Path.Combine(resolvedRoot, backupService.ServiceName);
        // Throws during construction, so no coordinator can ever exist that would write archives
        // into the data it backs up.
        EnsureOutsideDataDirectory(_backupDirectory, backupService.DataDirectory);
        _statePath = Path.Combine(_backupDirectory, "status.json");
        // The same prefix names new archives and filters the enumeration, so only files with it
        // count toward status and retention.
        _archivePrefix = $"prilebex-next-{backupService.ServiceName}-";
        _state = LoadState();
    }

    public string BackupDirectory => _backupDirectory;

    public AutomaticBackupStatus GetStatus(DateTimeOffset? nowUtc = null) =>
        BuildStatus(nowUtc ?? DateTimeOffset.UtcNow);

    public async Task<AutomaticBackupRunResult> RunIfDueAsync(
        DateTimeOffset nowUtc,
        bool force,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            AutomaticBackupStatus status = BuildStatus(nowUtc);
            // Enabled = false blocks even a forced run; force skips only the due check. With no
            // previous backup, NextBackupUtc is null, the lifted comparison is false, and the run
            // goes ahead.
            if (!_options.Enabled || (!force &&
                status.NextBackupUtc > nowUtc))
            {
                return new AutomaticBackupRunResult(false, status);
            }

            _running = true;
            // The attempt time is recorded and the old error cleared before any work, so a failure
            // below leaves only the new message.
            _state = _state with
            {
                LastAttemptUtc = nowUtc,
                LastError = null,
            };
            Directory.CreateDirectory(_backupDirectory);
            // A zero-padded timestamp makes ordinal name order match creation order. The GUID
            // keeps two runs in the same millisecond apart.
            string fileName =
                $"{_archivePrefix}{nowUtc:yyyyMMdd-HHmmssfff}-" +
                $"{Guid.NewGuid():N}.zip";
            string finalPath = Path.Combine(_backupDirectory, fileName);
            string temporaryPath = finalPath + ".tmp";

            try
            {
                EnsureFreeSpace();
                // The token is passed only to Task.Run. If cancellation raises
                // OperationCanceledException, the filtered catch below does not run, so the .tmp
                // file stays and no state is saved; finally still clears _running.
                await Task.Run(() =>
                {
                    CreateAndValidate(temporaryPath);
                }, cancellationToken);

                // Renaming only after validation means a name ending in .zip never holds an
                // unchecked archive; overwrite false makes a name clash throw.
                File.Move(temporaryPath, finalPath, false);
                _state = _state with
                {
                    LastSuccessUtc = nowUtc,
                    LastFileName = fileName,
                    LastError = null,
                };
                // Pruning runs after the new archive is in place, so it counts toward
                // RetentionCount.
                PruneArchives();
                SaveStateBestEffort();
                _running = false;
                return new AutomaticBackupRunResult(
                    true,
                    BuildStatus(nowUtc));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Removes the partial or rejected archive so a failed run leaves no .tmp file
                // behind; a later run uses a fresh name anyway.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }

                _state = _state with { LastError = ex.Message };
                SaveStateBestEffort();
                _running = false;
                return new AutomaticBackupRunResult(false, BuildStatus(nowUtc));
            }
            finally
            {
                _running = false;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// CreateNew fails if the file already exists. The write stream is flushed to disk and closed
    /// before the file is reopened, so validation reads the bytes actually stored.
    /// </summary>
    private void CreateAndValidate(string path)
    {
        using (FileStream archive = new(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.WriteThrough))
        {
            _backupService.CreateBackup(archive);
            archive.Flush(flushToDisk: true);
        }

        using FileStream validatedArchive = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            FileOptions.SequentialScan);
        BackupValidationReport report = _backupService.Validate(validatedArchive);
        if (!report.Valid)
        {
            throw new InvalidDataException(
                "Il backup automatico appena creato non supera la verifica: " +
                string.Join(" ", report.Errors));
        }
    }

    private AutomaticBackupStatus BuildStatus(DateTimeOffset nowUtc)
    {
        BackupArchive[] archives = EnumerateArchives();
        // If the state names a file, it is looked up without regard to case; when that file has
        // been pruned or deleted, the size reported is 0. With no name, the newest archive by name
        // is used.
        BackupArchive? lastArchive = !string.IsNullOrWhiteSpace(_state.LastFileName)
            ? archives.FirstOrDefault(item => string.Equals(
                item.FileName,
                _state.LastFileName,
                StringComparison.OrdinalIgnoreCase))
            : archives.LastOrDefault();
        // Falls back to the newest archive's last-write time, for example when status.json is
        // missing but archives remain.
        DateTimeOffset? lastBackupUtc =
            _state.LastSuccessUtc ?? archives.LastOrDefault()?.CreatedAtUtc;
        // IntervalHours 24 with the last success at 08:00 gives the next backup at 08:00 the
        // following day.
        DateTimeOffset? nextBackupUtc = !_options.Enabled || lastBackupUtc is null
            ? null
            : lastBackupUtc.Value.AddHours(_options.IntervalHours);
        // The checks run in this order: disabled, running, error, due, ok. A recorded error
        // therefore hides "due" even when the interval has passed.
        string schedulerState = !_options.Enabled
            ? "disabled"
            : _running
                ? "running"
                : !string.IsNullOrWhiteSpace(_state.LastError)
                    ? "error"
                    : lastBackupUtc is null || nextBackupUtc <= nowUtc
                        ? "due"
                        : "ok";
        return new AutomaticBackupStatus(
            _backupService.ServiceName,
            _options.Enabled,
            schedulerState,
            _options.IntervalHours,
            _options.RetentionCount,
            archives.Length,
            _state.LastAttemptUtc,
            lastBackupUtc,
            nextBackupUtc,
            lastArchive?.Length ?? 0L,
            _state.LastError,
            nowUtc);
    }

    private void EnsureFreeSpace()
    {
        string? root = Path.GetPathRoot(_backupDirectory);
        if (string.IsNullOrWhiteSpace(root))
        {
            return;
        }

        DriveInfo drive = new(root);
        // Integer division rounds down, so 1.9 MiB free counts as 1.
        long freeMiB = drive.AvailableFreeSpace / 1024 / 1024;
        if (freeMiB < _options.MinimumFreeSpaceMiB)
        {
            throw new IOException(
                $"Spazio libero insufficiente per il backup: {freeMiB} MiB disponibili, " +
                $"minimo {_options.MinimumFreeSpaceMiB} MiB.");
        }
    }

    private void PruneArchives()
    {
        BackupArchive[] archives = EnumerateArchives();
        // With 7 archives and RetentionCount 5, the first 2 in name order, the oldest, are
        // deleted. RetentionCount 0 deletes them all, including the one just made.
        int removeCount = Math.Max(0, archives.Length - _options.RetentionCount);
        foreach (BackupArchive archive in archives.Take(removeCount))
        {
            File.Delete(archive.Path);
        }
    }

    private BackupArchive[] EnumerateArchives()
    {
        if (!Directory.Exists(_backupDirectory))
        {
            return [];
        }

        // Files that vanish between enumeration and FileInfo are dropped by the Exists check.
        // Sorting by name gives chronological order because of the timestamped names.
        return Directory.EnumerateFiles(_backupDirectory, _archivePrefix + "*.zip")
            .Select(path => new FileInfo(path))
            .Where(file => file.Exists)
            .Select(file => new BackupArchive(
                file.FullName,
                file.Name,
                file.Length,
                new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero)))
            .OrderBy(file => file.FileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A missing file gives an empty history. Only IO and JSON errors are turned into a state
    /// carrying LastError, which shows as "error" until the next run clears it.
    /// </summary>
    private AutomaticBackupState LoadState()
    {
        if (!File.Exists(_statePath))
        {
            return new AutomaticBackupState();
        }

        try
        {
            using FileStream stream = File.OpenRead(_statePath);
            return System.Text.Json.JsonSerializer
                .Deserialize<AutomaticBackupState>(stream, JsonOptions)
                ?? new AutomaticBackupState();
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            return new AutomaticBackupState(
                LastError: "Stato backup non leggibile: " + ex.Message);
        }
    }

    /// <summary>
    /// Writing to a .tmp file and then moving it over status.json replaces the file whole. Only
    /// IOException is swallowed; a failed save leaves the in-memory state as it is.
    /// </summary>
    private void SaveStateBestEffort()
    {
        try
        {
            Directory.CreateDirectory(_backupDirectory);
            string temporaryPath = _statePath + ".tmp";
            using (FileStream stream = new(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                System.Text.Json.JsonSerializer.Serialize(stream, _state, JsonOptions);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, _statePath, overwrite: true);
        }
        catch (IOException)
        {
            // Il backup resta valido anche se lo stato diagnostico non puo'
            // essere aggiornato temporaneamente.
        }
    }

    private static void EnsureOutsideDataDirectory(
        string backupDirectory,
        string dataDirectory)
    {
        // The trailing separator stops "data" from matching a sibling like "data2". A backup path
        // equal to the data path also matches and throws.
        string normalizedData = Path.GetFullPath(dataDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string normalizedBackup = Path.GetFullPath(backupDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (normalizedBackup.StartsWith(
            normalizedData,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "La directory dei backup automatici non puo trovarsi dentro la directory dati.");
        }
    }

    /// <summary>
    /// All nulls mean no run has been recorded yet.
    /// </summary>
    private sealed record AutomaticBackupState(
        DateTimeOffset? LastAttemptUtc = null,
        DateTimeOffset? LastSuccessUtc = null,
        string? LastFileName = null,
        string? LastError = null);

    /// <summary>
    /// CreatedAtUtc comes from the file's last-write time, not its creation time.
    /// </summary>
    private sealed record BackupArchive(
        string Path,
        string FileName,
        long Length,
        DateTimeOffset CreatedAtUtc);
}
