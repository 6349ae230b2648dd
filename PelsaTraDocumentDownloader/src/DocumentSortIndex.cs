/*
 * Keeps tile view models in three sorted sets: by title, by creation time newest first, and by
 * last-viewed time newest first. Any mode's order can then be read without sorting again.
 * AddOrUpdate snapshots a tile's sort fields into an immutable record. A dictionary maps each view
 * model to the record currently stored in the sets. GetOrdered picks the set for the mode and
 * filters by search text when there is one.
 */
using System.Globalization;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal sealed class DocumentSortIndex
{
    /// <summary>
    /// Holds the exact record stored in the sets, which is needed to find and remove it when the
    /// tile's fields change.
    /// </summary>
    private readonly Dictionary<GalleryTileViewModel, SortEntry> _entries = new();
    private readonly SortedSet<SortEntry> _byName = new(NameComparer.Instance);
    private readonly SortedSet<SortEntry> _byNewest = new(NewestComparer.Instance);
    private readonly SortedSet<SortEntry> _byRecentlyViewed = new(RecentlyViewedComparer.Instance);

    public int Count => _entries.Count;

    public void Reset(IEnumerable<GalleryTileViewModel> viewModels)
    {
        _entries.Clear();
        _byName.Clear();
        _byNewest.Clear();
        _byRecentlyViewed.Clear();

        foreach (var viewModel in viewModels)
            AddOrUpdate(viewModel);
    }

    public void AddOrUpdate(GalleryTileViewModel viewModel)
    {
        var tile = viewModel.Tile;
        var entry = new SortEntry(
            viewModel,
            tile.DisplayTitle,
            tile.SortCreatedTime,
            tile.SortLastViewedTime,
            ParseNumericId(tile.Entry.DocumentId));

        if (_entries.TryGetValue(viewModel, out var previous))
        {
            // Unchanged sort fields skip the remove and reinsert.
            if (previous.Title == entry.Title &&
                previous.CreatedTime == entry.CreatedTime &&
                previous.LastViewedTime == entry.LastViewedTime &&
                previous.NumericDocumentId == entry.NumericDocumentId)
            {
                return;
            }

            // SortedSet locates items with its comparer, so the old record, still holding the old
            // values, must come out of each set before the new one goes in.
            _byName.Remove(previous);
            _byNewest.Remove(previous);
            _byRecentlyViewed.Remove(previous);
        }

        _entries[viewModel] = entry;
        _byName.Add(entry);
        _byNewest.Add(entry);
        _byRecentlyViewed.Add(entry);
    }

    public void Remove(GalleryTileViewModel viewModel)
    {
        if (!_entries.Remove(viewModel, out var entry))
            return;

        _byName.Remove(entry);
        _byNewest.Remove(entry);
        _byRecentlyViewed.Remove(entry);
    }

    public IReadOnlyList<GalleryTileViewModel> GetOrdered(
        DocumentSortMode mode,
        string? searchText)
    {
        IEnumerable<SortEntry> ordered = mode switch
        {
            DocumentSortMode.Newest => _byNewest,
            DocumentSortMode.RecentlyViewed => _byRecentlyViewed,
            _ => _byName
        };

        // Search text is trimmed, and null, empty or whitespace-only text returns the full order.
        var query = searchText?.Trim();
        if (string.IsNullOrEmpty(query))
            return ordered.Select(static item => item.ViewModel).ToArray();

        // Titles match by current culture ignoring case, and ids match ordinally ignoring case;
        // for example, the query "12" matches id "4512".
        return ordered
            .Where(item =>
                item.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                item.ViewModel.Tile.Entry.DocumentId.Contains(
                    query,
                    StringComparison.OrdinalIgnoreCase))
            .Select(static item => item.ViewModel)
            .ToArray();
    }

    private static long ParseNumericId(string value)
    {
        // Non-numeric ids map to long.MinValue, which places them after every numeric id in
        // TieById's descending order.
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : long.MinValue;
    }

    private static int TieById(SortEntry x, SortEntry y)
    {
        // Ids sort in descending numeric order, so 42 comes before 7; equal values, including two
        // non-numeric ids, fall back to an ascending ordinal comparison of the id string. Distinct
        // ids therefore never compare equal, and each set keeps one element per document.
        var byId = y.NumericDocumentId.CompareTo(x.NumericDocumentId);
        return byId != 0
            ? byId
            : string.CompareOrdinal(x.ViewModel.Tile.Entry.DocumentId, y.ViewModel.Tile.Entry.DocumentId);
    }

    private sealed record SortEntry(
        GalleryTileViewModel ViewModel,
        string Title,
        long CreatedTime,
        long LastViewedTime,
        long NumericDocumentId);

    private sealed class NameComparer : IComparer<SortEntry>
    {
        public static readonly NameComparer Instance = new();

        public int Compare(SortEntry? x, SortEntry? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;

            // The case-insensitive pass orders "apple" before "Banana"; the case-sensitive pass
            // only separates titles that differ by case alone, and then the id decides.
            var result = StringComparer.CurrentCultureIgnoreCase.Compare(x.Title, y.Title);
            if (result != 0) return result;

            result = StringComparer.CurrentCulture.Compare(x.Title, y.Title);
            return result != 0 ? result : TieById(x, y);
        }
    }

    private sealed class NewestComparer : IComparer<SortEntry>
    {
        public static readonly NewestComparer Instance = new();

        public int Compare(SortEntry? x, SortEntry? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;

            // Comparing y to x reverses the order so the larger CreatedTime comes first.
            var result = y.CreatedTime.CompareTo(x.CreatedTime);
            return result != 0 ? result : TieById(x, y);
        }
    }

    private sealed class RecentlyViewedComparer : IComparer<SortEntry>
    {
        public static readonly RecentlyViewedComparer Instance = new();

        public int Compare(SortEntry? x, SortEntry? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;

            // Entries with equal last-viewed times, such as two never viewed at 0, fall back to
            // newest created and then to the id.
            var result = y.LastViewedTime.CompareTo(x.LastViewedTime);
            if (result != 0) return result;

            result = y.CreatedTime.CompareTo(x.CreatedTime);
            return result != 0 ? result : TieById(x, y);
        }
    }
}
