/*
 * Saves and loads a print-toast status record as JSON in the shared "printing" publisher cache
 * folder. A writer stamps the record with a fresh update id and UTC time and writes it to a
 * uniquely named temporary file. It then moves that file over the status file, so the JSON is
 * complete before it replaces the old copy. Both methods report failure through their result,
 * false or null, rather than by throwing.
 */
using System.Text.Json;
using Windows.Storage;

namespace PelsaTra.VirtualPrinter;

public static class PrintToastStatusStore
{
    private static readonly JsonSerializerOptions JsonOptions =
        new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

    /// <summary>
    /// Changes the caller's object: UpdateId and UpdatedAtUtc are overwritten before serialization,
    /// so a reader can tell one write from the next even when the other fields are equal.
    /// </summary>
    public static async Task<bool> TryWriteAsync(PrintToastStatus status)
    {
        string? temporaryPath = null;
        try
        {
            status.UpdateId = Guid.NewGuid().ToString("N");
            status.UpdatedAtUtc = DateTimeOffset.UtcNow;
            StorageFolder folder = PublisherCache.Get();
            string path = Path.Combine(folder.Path, "print-toast-status.json");
            // A new GUID per call keeps two concurrent writers from sharing a temporary file.
            temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
            string json = JsonSerializer.Serialize(status, JsonOptions);
            await File.WriteAllTextAsync(temporaryPath, json).ConfigureAwait(false);
            File.Move(temporaryPath, path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            // A temporary file left by a failed move is removed, so none pile up in the cache.
            try
            {
                if (temporaryPath is not null)
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception)
            {
            }

            // Any failure, including a missing folder or a serialization error, is reported as
            // false rather than thrown.
            return false;
        }
    }

    /// <summary>
    /// Returns null when the file does not exist, cannot be read, or holds invalid JSON, so callers
    /// only need a null check.
    /// </summary>
    public static PrintToastStatus? TryRead()
    {
        try
        {
            StorageFolder folder = PublisherCache.Get();
            string path = Path.Combine(folder.Path, "print-toast-status.json");
            if (!File.Exists(path))
            {
                return null;
            }
            string json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<PrintToastStatus>(json, JsonOptions);
        }
        catch (Exception ex) when (
            ex is IOException or
            UnauthorizedAccessException or
            JsonException)
        {
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

}
