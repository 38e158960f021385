using PrileBex.Next.Shared.Models;

namespace PrileBex.Next.Shared.Services;

/// <summary>
/// Where a service keeps its files: a per-user local data folder, unless a setting names another
/// one. Data left by older releases in "data" beside the program is copied there once and left
/// in place.
/// </summary>
public sealed class PersistentStorageLayout
{
    /// <summary>
    /// Configuration key that points the data folder elsewhere (a run or a test of its own).
    /// </summary>
    public const string DataDirectorySetting = "PersistentStorage:DataDirectory";

    private const string MigrationMarkerName = ".legacy-migration-completed";

    public PersistentStorageLayout(string serviceName, string? dataDirectory = null, string? legacyDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        ServiceName = serviceName.Trim();
        DataDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(dataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PrileBex.Next", ServiceName)
            : Environment.ExpandEnvironmentVariables(dataDirectory.Trim()));
        LegacyDirectory = Path.GetFullPath(legacyDirectory ?? Path.Combine(AppContext.BaseDirectory, "data"));
    }

    public string ServiceName { get; }

    public string DataDirectory { get; }

    public string LegacyDirectory { get; }

    /// <summary>
    /// Creates the data folder and copies the legacy files into it the first time only; files
    /// already in the data folder are never overwritten.
    /// </summary>
    public PersistentStorageMigrationReport MigrateLegacyData()
    {
        Directory.CreateDirectory(DataDirectory);
        var now = DateTimeOffset.UtcNow;
        var markerPath = Path.Combine(DataDirectory, MigrationMarkerName);
        var legacyExists = Directory.Exists(LegacyDirectory);
        if (!legacyExists || string.Equals(LegacyDirectory, DataDirectory, StringComparison.Ordinal))
        {
            return Report("not-required", false, 0, 0, legacyExists);
        }

        if (File.Exists(markerPath))
        {
            return Report("already-migrated", false, 0, 0, true);
        }

        var fileCount = 0;
        var totalBytes = 0L;
        try
        {
            foreach (var source in Directory.EnumerateFiles(LegacyDirectory, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(DataDirectory, Path.GetRelativePath(LegacyDirectory, source));
                if (File.Exists(target))
                {
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target);
                fileCount++;
                totalBytes += new FileInfo(target).Length;
            }

            File.WriteAllText(markerPath, now.ToString("O"));
            return Report("migrated", fileCount > 0, fileCount, totalBytes, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Report("failed", false, fileCount, totalBytes, true);
        }

        PersistentStorageMigrationReport Report(string state, bool migrated, int files, long bytes, bool preserved)
            => new(ServiceName, state, migrated, files, bytes, now, DataDirectory, LegacyDirectory, preserved);
    }
}
