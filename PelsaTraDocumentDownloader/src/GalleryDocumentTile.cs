/*
 * Holds the gallery state for one server document: the server entry, a merged summary of its
 * metadata, the loaded property, a preview bitmap and a load state. Each update path
 * (ApplySummary, ApplyProperty and ReconcileServerEntry) checks document versions first, so data
 * older than the known version is ignored. ReconcileServerEntry runs when a fresh server listing
 * arrives. It drops the property and preview when the server version rises, and it tells the
 * caller whether metadata must be fetched again. The tile owns Preview and disposes it on
 * invalidation and in Dispose.
 */
using System.Drawing;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal sealed class GalleryDocumentTile : IDisposable
{
    /// <summary>
    /// These cache the last non-blank or positive values from entries and properties. They serve as
    /// fallbacks when Property is null or its fields are empty.
    /// </summary>
    private string? _summaryTitle;
    private long _summaryCreatedTime;
    private long _summaryUpdatedTime;
    private long _summaryLastViewedTime;
    private int? _summaryDocumentVersion;

    public GalleryDocumentTile(ServerDocumentEntry entry)
    {
        Entry = entry;
        ApplySummary(
            entry.Title,
            entry.CreatedTime,
            entry.UpdatedTime,
            entry.LastViewedTime,
            entry.DocumentVersion);
    }

    public ServerDocumentEntry Entry { get; private set; }

    public DocumentProperty? Property { get; set; }

    public Bitmap? Preview { get; set; }

    public TileLoadState LoadState { get; set; } = TileLoadState.Idle;

    public string? ErrorMessage { get; set; }

    public bool NeedsPropertyRefresh { get; private set; }

    /// <summary>
    /// The property title is used first, then the summary title, then a localized text built from
    /// the document id.
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            var value = Property?.Title;
            if (string.IsNullOrWhiteSpace(value))
                value = _summaryTitle;
            return string.IsNullOrWhiteSpace(value)
                ? LocalizedText.Format("FavoriteGalleryControls_C60344A502", Entry.DocumentId)
                : value.Trim();
        }
    }

    /// <summary>
    /// With no positive time from either source, an id of "12345" sorts as 12345; a non-numeric id
    /// sorts as 0.
    /// </summary>
    public long SortCreatedTime =>
        Positive(Property?.CreatedTime) ??
        Positive(_summaryCreatedTime) ??
        NumericDocumentId;

    /// <summary>
    /// A document with no update time sorts by its creation key.
    /// </summary>
    public long SortUpdatedTime =>
        Positive(Property?.UpdatedTime) ??
        Positive(_summaryUpdatedTime) ??
        SortCreatedTime;

    /// <summary>
    /// This yields 0 when neither source has a positive view time.
    /// </summary>
    public long SortLastViewedTime =>
        Positive(Property?.LastViewedTime) ??
        Positive(_summaryLastViewedTime) ??
        0;

    // Null means the version is unknown, not that there is no update.
    public int? SummaryDocumentVersion => Property?.DocumentVersion ?? _summaryDocumentVersion;

    /// <summary>
    /// If the known version is 5 and the incoming one is 4, the whole call is ignored. A null
    /// incoming version, an unknown local version or an equal version lets the merge go ahead.
    /// </summary>
    public void ApplySummary(
        string? title,
        long createdTime,
        long updatedTime,
        long lastViewedTime,
        int? documentVersion)
    {
        var currentVersion = Property?.DocumentVersion ?? _summaryDocumentVersion;
        if (documentVersion is int serverVersion &&
            currentVersion is int knownVersion &&
            serverVersion < knownVersion)
        {
            return;
        }

        // Fields merge one by one: a blank title or a non-positive time keeps the earlier value.
        if (!string.IsNullOrWhiteSpace(title))
            _summaryTitle = title.Trim();
        if (createdTime > 0)
            _summaryCreatedTime = createdTime;
        if (updatedTime > 0)
            _summaryUpdatedTime = updatedTime;
        if (lastViewedTime > 0)
            _summaryLastViewedTime = lastViewedTime;
        if (documentVersion is int version)
            _summaryDocumentVersion = version;
    }

    public void ApplyProperty(DocumentProperty property)
    {
        var currentVersion = Property?.DocumentVersion ?? _summaryDocumentVersion;
        // A property whose version is below the known one is dropped. A missing JSON version reads
        // as 0, so it loses to any positive known version.
        if (currentVersion is int knownVersion && property.DocumentVersion < knownVersion)
            return;

        Property = property;
        NeedsPropertyRefresh = false;
        // Property is already replaced here, so the version check inside ApplySummary compares
        // against equal values and the merge passes.
        ApplySummary(
            property.Title,
            property.CreatedTime,
            property.UpdatedTime,
            property.LastViewedTime,
            property.DocumentVersion);
    }

    /// <summary>
    /// This returns true when the caller should fetch the property again. It throws if the entry
    /// belongs to another document.
    /// </summary>
    public bool ReconcileServerEntry(ServerDocumentEntry entry)
    {
        if (!string.Equals(Entry.DocumentId, entry.DocumentId, StringComparison.Ordinal))
            throw new InvalidOperationException(LocalizedText.Get("DocumentModels_BB70A03837"));

        var currentVersion = Property?.DocumentVersion ?? _summaryDocumentVersion;
        // The version is judged before Entry or Property change. With no local version, any server
        // version counts as newer.
        var documentVersionAdvanced =
            entry.DocumentVersion is int serverVersion &&
            (currentVersion is not int knownVersion || serverVersion > knownVersion);
        // This is captured before the branches below reset LoadState.
        var retryMetadata = NeedsPropertyRefresh || LoadState == TileLoadState.Failed;

        Entry = entry;
        if (documentVersionAdvanced)
        {
            // A higher version means the document changed on the server; discard
            // everything derived from the old content.
            Property = null;
            Preview?.Dispose();
            Preview = null;
            LoadState = TileLoadState.Idle;
            ErrorMessage = null;
            NeedsPropertyRefresh = true;
        }
        else if (retryMetadata)
        {
            // A failed metadata attempt stays flagged so that it is retried.
            LoadState = TileLoadState.Idle;
            ErrorMessage = null;
            NeedsPropertyRefresh = true;
        }
        else if (LoadState == TileLoadState.Loading)
        {
            // With no version change and no pending retry, an interrupted load becomes Ready only
            // if both the property and the preview are present, and otherwise becomes Idle.
            LoadState = Property is not null && Preview is not null
                ? TileLoadState.Ready
                : TileLoadState.Idle;
            ErrorMessage = null;
        }

        // After a reset, Property is null, so this compares the higher server version against the
        // older summary version and passes.
        ApplySummary(
            entry.Title,
            entry.CreatedTime,
            entry.UpdatedTime,
            entry.LastViewedTime,
            entry.DocumentVersion);
        return documentVersionAdvanced || retryMetadata;
    }

    public void MarkPropertyRefreshFailed()
    {
        NeedsPropertyRefresh = true;
    }

    public void MarkPropertyRefreshSucceeded()
    {
        NeedsPropertyRefresh = false;
    }

    private long NumericDocumentId =>
        long.TryParse(Entry.DocumentId, out var value) ? value : 0;

    private static long? Positive(long? value) =>
        value is > 0 ? value : null;

    /// <summary>
    /// A second call finds Preview null and does nothing.
    /// </summary>
    public void Dispose()
    {
        Preview?.Dispose();
        Preview = null;
    }
}
