/*
 * Keeps per-document metadata keyed by document id, both in memory and in a JSON file under the
 * downloader cache root: version, title, timestamps and whether the last fetch failed. The
 * constructor loads the file, and TryApply copies cached values onto a tile and reports whether
 * its version is current. Update and MarkFailed record fetch results, while Remove and Prune drop
 * entries. Changes set a dirty flag, and Save writes a snapshot only when that flag is set. One
 * lock guards the dictionary and the flag, and the file write runs outside it.
 */
using System.IO;
using System.Text.Json;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal sealed class DocumentMetadataIndexCache
{
    /// <summary>
    /// Load discards any file whose FormatVersion differs, so changing this value starts from an
    /// empty index.
    /// </summary>
    private const int CacheFileFormatVersion = 1;

    private readonly object _gate = new();
    private readonly string _path = Path.Combine(
        DocumentDownloaderCache.RootDirectory,
        "document-metadata-index.json");
    private readonly Dictionary<string, CacheEntry> _documents;
    /// <summary>
    /// Set by changes that alter the dictionary, cleared when Save takes its snapshot, and set
    /// again if the write fails.
    /// </summary>
    private bool _dirty;

    public DocumentMetadataIndexCache()
    {
        _documents = Load(_path);
    }

    public bool TryApply(GalleryDocumentTile tile, bool applySummary = true)
    {
        CacheEntry? entry;
        lock (_gate)
        {
            _documents.TryGetValue(tile.Entry.DocumentId, out entry);
        }

        if (entry is null)
            return false;

        if (applySummary)
        {
            tile.ApplySummary(
                entry.Title,
                entry.CreatedTime,
                entry.UpdatedTime,
                entry.LastViewedTime,
                entry.DocumentVersion);
        }

        // A recorded failure counts when the tile has no version yet or when it was recorded for
        // the same version; for example, failed entry 3 with tile version 3 marks the tile and
        // returns false, but with tile version 4 it falls through and also returns false because 3
        // differs from 4.
        if (entry.LastFetchFailed &&
            (tile.Entry.DocumentVersion is null ||
             entry.DocumentVersion == tile.Entry.DocumentVersion))
        {
            tile.MarkPropertyRefreshFailed();
            return false;
        }

        // True only when the tile knows its version and it equals the cached one, for example both
        // 5; a tile with a null version always yields false.
        return tile.Entry.DocumentVersion is not null &&
               entry.DocumentVersion == tile.Entry.DocumentVersion;
    }

    public void Update(GalleryDocumentTile tile, DocumentProperty property)
    {
        var next = new CacheEntry
        {
            DocumentVersion = property.DocumentVersion,
            Title = property.Title ?? "",
            CreatedTime = property.CreatedTime,
            UpdatedTime = property.UpdatedTime,
            LastViewedTime = property.LastViewedTime,
            LastFetchFailed = false
        };

        lock (_gate)
        {
            // An older result never overwrites a newer cached one: with cached version 7, a
            // property carrying version 6 leaves the entry untouched. Accepted updates also clear
            // any earlier failure flag.
            if (_documents.TryGetValue(tile.Entry.DocumentId, out var previous) &&
                previous.DocumentVersion is int previousVersion &&
                property.DocumentVersion < previousVersion)
            {
                return;
            }

            _documents[tile.Entry.DocumentId] = next;
            _dirty = true;
        }
    }

    public void MarkFailed(GalleryDocumentTile tile)
    {
        lock (_gate)
        {
            // With no cached entry, one is built from the tile's current summary so the failure
            // flag has a place to live.
            if (!_documents.TryGetValue(tile.Entry.DocumentId, out var entry))
            {
                entry = new CacheEntry
                {
                    DocumentVersion = tile.SummaryDocumentVersion,
                    Title = tile.DisplayTitle,
                    CreatedTime = tile.SortCreatedTime,
                    UpdatedTime = tile.SortUpdatedTime,
                    LastViewedTime = tile.SortLastViewedTime
                };
                _documents[tile.Entry.DocumentId] = entry;
            }

            // The tile's summary replaces cached fields when the entry has no version or the
            // summary's is at least as new; with indexed 4, summary 5 refreshes the fields while
            // summary 3 leaves them, and the entry is flagged failed in both cases.
            if (tile.SummaryDocumentVersion is int summaryVersion &&
                (entry.DocumentVersion is not int indexedVersion ||
                 summaryVersion >= indexedVersion))
            {
                entry.DocumentVersion = summaryVersion;
                entry.Title = tile.DisplayTitle;
                entry.CreatedTime = tile.SortCreatedTime;
                entry.UpdatedTime = tile.SortUpdatedTime;
                entry.LastViewedTime = tile.SortLastViewedTime;
            }

            entry.LastFetchFailed = true;
            _dirty = true;
        }

        tile.MarkPropertyRefreshFailed();
    }

    public void Remove(string documentId)
    {
        lock (_gate)
        {
            if (_documents.Remove(documentId))
                _dirty = true;
        }
    }

    public void Prune(IReadOnlyCollection<string> currentDocumentIds)
    {
        var keep = new HashSet<string>(currentDocumentIds, StringComparer.Ordinal);
        lock (_gate)
        {
            // Stale ids are collected into an array first and removed afterwards.
            var stale = _documents.Keys.Where(id => !keep.Contains(id)).ToArray();
            foreach (var id in stale)
                _documents.Remove(id);

            if (stale.Length > 0)
                _dirty = true;
        }
    }

    public void Save()
    {
        Dictionary<string, CacheEntry> snapshot;
        lock (_gate)
        {
            if (!_dirty)
                return;
            // The copy lets serialization run outside the lock, and clearing the flag here means
            // changes made during the write mark it dirty again for the next Save.
            snapshot = _documents.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal);
            _dirty = false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a side file and then moving it over the target keeps the previous file
            // whole if writing stops partway.
            var temporaryPath = _path + ".tmp";
            var json = JsonSerializer.Serialize(
                new CacheFile { Documents = snapshot },
                new JsonSerializerOptions { WriteIndented = false });
            File.WriteAllText(temporaryPath, json);
            File.Move(temporaryPath, _path, overwrite: true);
        }
        catch (Exception)
        {
            // Restoring the flag makes the next Save retry the write.
            lock (_gate)
            {
                _dirty = true;
            }
            // Losing the cache costs at most one extra round trip on the next launch.
        }
    }

    private static Dictionary<string, CacheEntry> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new Dictionary<string, CacheEntry>(StringComparer.Ordinal);

            var parsed = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(path));
            // A missing, unreadable or wrong-version file, or one with no documents, yields an
            // empty index; the dictionary is rebuilt with the ordinal comparer used throughout.
            return parsed?.FormatVersion == CacheFileFormatVersion && parsed.Documents is not null
                ? new Dictionary<string, CacheEntry>(parsed.Documents, StringComparer.Ordinal)
                : new Dictionary<string, CacheEntry>(StringComparer.Ordinal);
        }
        catch (Exception)
        {
            return new Dictionary<string, CacheEntry>(StringComparer.Ordinal);
        }
    }

    private sealed class CacheFile
    {
        /// <summary>
        /// The initializer stamps new files with the current version, and a file lacking this
        /// property deserializes as the current version too.
        /// </summary>
        public int FormatVersion { get; set; } = CacheFileFormatVersion;
        public Dictionary<string, CacheEntry> Documents { get; set; } = new();
    }

    private sealed class CacheEntry
    {
        public int? DocumentVersion { get; set; }
        public string Title { get; set; } = "";
        public long CreatedTime { get; set; }
        public long UpdatedTime { get; set; }
        public long LastViewedTime { get; set; }
        public bool LastFetchFailed { get; set; }
    }
}
