using System.Text.Json;

namespace PrileBex.Next.Shared.Services;

/// <summary>
/// Writes JSON files so that a crash never leaves a half-written file behind, and sets aside
/// files that cannot be read so that they can be inspected later.
/// </summary>
public static class DurableFileStore
{
    public static void WriteJsonAtomically<T>(string path, T value, JsonSerializerOptions options)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the same folder, so the final move is a rename on one volume.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, value, options);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Renames the file to "name.corrupt-timestamp" and returns the new path; the original name is
    /// then free for a fresh file.
    /// </summary>
    public static string QuarantineCorruptFile(string path)
    {
        var target = $"{path}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid().ToString("N")[..8]}";
        File.Move(path, target);
        return target;
    }
}
