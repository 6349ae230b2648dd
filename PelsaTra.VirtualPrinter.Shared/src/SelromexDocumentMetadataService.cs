/*
 * Fetches the account's document list, retrying throttled calls with capped exponential backoff,
 * and turns the loosely shaped JSON into per-document page counts and per-month page totals.
 * RefreshSavingsSnapshotAsync drives the flow: the retry helper wraps the client call, then the
 * nested parser walks the JSON tree recursively. Ids come from id fields, from numeric property
 * names, or from bare values inside list-like containers or a root array. Each record's page count
 * and creation month come from its own fields, a Data member, or embedded JSON text, with the id
 * as the time fallback. The first record seen for an id wins.
 */
using System.Globalization;
using System.Text.Json;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// PageCounts maps document id to pages; MonthlyPageCounts maps the first day of a local-time month
/// to that month's page total. Both are built in ascending key order.
/// </summary>
public sealed record SavingsMetadataSnapshot(
    IReadOnlyDictionary<long, int> PageCounts,
    IReadOnlyDictionary<DateTime, long> MonthlyPageCounts);

/// <summary>
/// Loads account-owned document metadata such as page counts and monthly page totals.
/// </summary>
public static class SelromexDocumentMetadataService
{
    private static readonly TimeSpan InitialThrottleRetryDelay = TimeSpan.FromMilliseconds(500);
    private const int MaximumThrottleRetries = 5;

    public static async Task<IReadOnlyDictionary<long, int>> RefreshAllPageCountsAsync(
        CancellationToken cancellationToken = default)
    {
        var snapshot = await RefreshSavingsSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return snapshot.PageCounts;
    }

    public static async Task<SavingsMetadataSnapshot> RefreshSavingsSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        var json = await ExecuteWithThrottleRetryAsync(
            token => SelromexApiClient.Shared.GetDocumentsAsync(token),
            cancellationToken).ConfigureAwait(false);
        // A cancellation that arrives after the response is in still aborts here, before any
        // parsing work.
        cancellationToken.ThrowIfCancellationRequested();
        return DocumentListPageCountParser.ParseSnapshot(json);
    }

    private static async Task<T> ExecuteWithThrottleRetryAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        // Only throttled failures are caught, and only while attempt is below 5, so there are at
        // most six calls. The sixth throttled failure, and any other exception, propagates. Delays
        // before jitter are 500, 1000, 2000, 4000 and 8000 ms, so the 8 s cap is reached only on
        // the last retry. Jitter adds up to 25% on top, for example up to 10000 ms on that last
        // wait. Cancelling during a wait throws from Task.Delay.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await operation(cancellationToken).ConfigureAwait(false);
            }
            catch (SelromexApiRequestException ex) when (ex.IsThrottled && attempt < MaximumThrottleRetries)
            {
                var exponentialDelay = InitialThrottleRetryDelay.TotalMilliseconds * Math.Pow(2, attempt);
                var bounded = Math.Min(exponentialDelay, TimeSpan.FromSeconds(8).TotalMilliseconds);
                var jitter = Random.Shared.NextDouble() * (bounded * 0.25);
                await Task.Delay(TimeSpan.FromMilliseconds(bounded + jitter), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    internal static class DocumentListPageCountParser
    {
        /// <summary>
        /// Matched case-insensitively. Within an object, the first of these whose value parses as a
        /// positive id makes that object a document record.
        /// </summary>
        private static readonly HashSet<string> IdKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "documentID", "docID", "id"
        };

        /// <summary>
        /// Under these keys, and in a root array, bare numbers or numeric strings are accepted as
        /// document ids. Elsewhere, scalars are ignored.
        /// </summary>
        private static readonly HashSet<string> ListContainerKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "documents", "items", "results", "data", "body", "s"
        };

        public static IReadOnlyDictionary<long, int> Parse(string json)
            => ParseSnapshot(json).PageCounts;

        public static SavingsMetadataSnapshot ParseSnapshot(string json)
        {
            // Blank input is reported as an API error instead of reaching JsonDocument.Parse;
            // malformed non-blank JSON still throws JsonException from Parse.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new SelromexApiRequestException(
                    "Document list response was empty.",
                    null,
                    null,
                    null);
            }

            using var document = JsonDocument.Parse(json);
            var records = new Dictionary<long, (int PageCount, DateTime? CreatedMonth)>();
            // A root array such as [5, 6] is treated as a list of ids, giving records 5 and 6 with
            // page count 0.
            Visit(
                document.RootElement,
                document.RootElement.ValueKind == JsonValueKind.Array,
                depth: 0,
                records);
            var pageCounts = records
                .OrderBy(pair => pair.Key)
                .ToDictionary(pair => pair.Key, pair => pair.Value.PageCount);
            // Records with no usable month are left out. Sums are widened to long so that many
            // large counts cannot overflow; for example, two records in one month with 3 and 5
            // pages give 8.
            var monthlyCounts = records.Values
                .Where(record => record.CreatedMonth.HasValue)
                .GroupBy(record => record.CreatedMonth!.Value)
                .OrderBy(group => group.Key)
                .ToDictionary(group => group.Key, group => group.Sum(record => (long)record.PageCount));
            return new SavingsMetadataSnapshot(pageCounts, monthlyCounts);
        }

        private static void Visit(
            JsonElement value,
            bool allowScalarId,
            int depth,
            Dictionary<long, (int PageCount, DateTime? CreatedMonth)> records)
        {
            // Caps recursion, including recursion into JSON embedded in strings; anything nested
            // deeper than 12 levels is silently skipped.
            if (depth > 12)
            {
                return;
            }

            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                {
                    // An object with an id field is taken as a single document, and its children
                    // are not searched for more ids.
                    var parsedIdInDedicatedField = false;
                    foreach (var property in value.EnumerateObject())
                    {
                        if (IdKeys.Contains(property.Name) &&
                            TryReadDocumentId(property.Value, out var documentId))
                        {
                            records.TryAdd(documentId, (ReadPageCount(value), ReadCreatedMonth(value, documentId)));
                            parsedIdInDedicatedField = true;
                            break;
                        }
                    }

                    if (parsedIdInDedicatedField)
                    {
                        return;
                    }

                    // Handles maps keyed by id, such as {"42": {"pageCount": 3}}, where each
                    // numeric key with an object value becomes a record read from that value.
                    foreach (var property in value.EnumerateObject())
                    {
                        if (TryParseDocumentId(property.Name, out var documentId) &&
                            property.Value.ValueKind == JsonValueKind.Object)
                        {
                            records.TryAdd(documentId, (ReadPageCount(property.Value), ReadCreatedMonth(property.Value, documentId)));
                        }
                    }

                    // Recurses into the remaining members. Entries already taken as id-keyed
                    // records are skipped, and scalars under ordinary keys are never treated as
                    // ids.
                    foreach (var property in value.EnumerateObject())
                    {
                        if (TryParseDocumentId(property.Name, out _) &&
                            property.Value.ValueKind == JsonValueKind.Object)
                        {
                            continue;
                        }

                        if (ListContainerKeys.Contains(property.Name))
                        {
                            Visit(property.Value, allowScalarId: true, depth + 1, records);
                        }
                        else if (property.Value.ValueKind is JsonValueKind.Array or JsonValueKind.Object)
                        {
                            Visit(property.Value, allowScalarId: false, depth + 1, records);
                        }
                    }

                    return;
                }

                case JsonValueKind.Array:
                    // Scalar items are ids only where the array itself may hold ids.
                    foreach (var item in value.EnumerateArray())
                    {
                        // Items inherit the array's allowScalarId, so an array under "items"
                        // yields ids while one under another key does not.
                        Visit(item, allowScalarId, depth + 1, records);
                    }

                    return;

                // A string holding JSON text is parsed and walked as if it were inline. If parsing
                // fails, the string falls through to the scalar-id check below.
                case JsonValueKind.String:
                    var text = value.GetString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(text) &&
                        (text.StartsWith('{') || text.StartsWith('[')))
                    {
                        try
                        {
                            using var nested = JsonDocument.Parse(text);
                            Visit(nested.RootElement, allowScalarId, depth + 1, records);
                            return;
                        }
                        catch (JsonException)
                        {
                        }
                    }

                    break;
            }

            // Reached only for scalars, and for strings that were not valid embedded JSON. Such
            // ids get page count 0, and their month can come only from the id itself.
            if (allowScalarId && TryReadDocumentId(value, out var standaloneId))
            {
                records.TryAdd(
                    standaloneId,
                    (PageCount: 0, CreatedMonth: ReadCreatedMonth(value, standaloneId)));
            }
        }

        /// <summary>
        /// Looks for createdTime first under Data, then on the record itself, and falls back to the
        /// id. Values above 100 billion are taken as milliseconds, so 1700000000123 becomes
        /// 1700000000. Results outside the accepted window of Unix seconds give null. Otherwise the
        /// result is the first day of the month in local time, so the same timestamp can land in
        /// different months on machines in different time zones.
        /// </summary>
        private static DateTime? ReadCreatedMonth(JsonElement record, long documentId)
        {
            long timestamp = 0;
            if (record.ValueKind == JsonValueKind.Object)
            {
                if (TryGetPropertyIgnoreCase(record, "Data", out var data) &&
                    TryReadCreationTime(data, out var dataTimestamp))
                {
                    timestamp = dataTimestamp;
                }
                else if (TryReadCreationTime(record, out var recordTimestamp))
                {
                    timestamp = recordTimestamp;
                }
            }

            if (timestamp == 0)
            {
                // Document identifiers are embedded Unix creation seconds.
                timestamp = documentId;
            }

            if (timestamp > 100_000_000_000)
            {
                timestamp /= 1000;
            }

            if (timestamp < 946_684_800 || timestamp >= 4_102_444_800)
            {
                return null;
            }

            var local = DateTimeOffset.FromUnixTimeSeconds(timestamp).ToLocalTime();
            return new DateTime(local.Year, local.Month, 1);
        }

        /// <summary>
        /// Accepts createdTime as an integer number or an integer string. A zero or negative value
        /// returns false, which lets the caller fall back. A string record is read only if it holds
        /// a JSON object, which is parsed and searched the same way.
        /// </summary>
        private static bool TryReadCreationTime(JsonElement record, out long timestamp)
        {
            if (record.ValueKind == JsonValueKind.Object &&
                TryGetPropertyIgnoreCase(record, "createdTime", out var createdTime))
            {
                if (createdTime.ValueKind == JsonValueKind.Number &&
                    createdTime.TryGetInt64(out timestamp))
                {
                    return timestamp > 0;
                }

                if (createdTime.ValueKind == JsonValueKind.String &&
                    long.TryParse(
                        createdTime.GetString(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out timestamp))
                {
                    return timestamp > 0;
                }
            }

            if (record.ValueKind == JsonValueKind.String)
            {
                var text = record.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(text) && text.StartsWith('{'))
                {
                    try
                    {
                        using var nested = JsonDocument.Parse(text);
                        return TryReadCreationTime(nested.RootElement, out timestamp);
                    }
                    catch (JsonException)
                    {
                    }
                }
            }

            timestamp = 0;
            return false;
        }

        /// <summary>
        /// Data.pageCount wins over a top-level pageCount; a record with neither counts as 0 pages.
        /// </summary>
        private static int ReadPageCount(JsonElement record)
        {
            if (record.ValueKind != JsonValueKind.Object)
            {
                return 0;
            }

            if (TryGetPropertyIgnoreCase(record, "Data", out var data) &&
                TryReadPageCountFromData(data, out var dataPageCount))
            {
                return dataPageCount;
            }

            if (TryGetPropertyIgnoreCase(record, "pageCount", out var topLevelPageCount) &&
                TryReadNonNegativeInt(topLevelPageCount, out var pageCount))
            {
                return pageCount;
            }

            return 0;
        }

        /// <summary>
        /// Data may be an object or a string of JSON object text; the string form is parsed and
        /// read as the object form.
        /// </summary>
        private static bool TryReadPageCountFromData(JsonElement data, out int count)
        {
            if (data.ValueKind == JsonValueKind.Object &&
                TryGetPropertyIgnoreCase(data, "pageCount", out var property) &&
                TryReadNonNegativeInt(property, out count))
            {
                return true;
            }

            if (data.ValueKind == JsonValueKind.String)
            {
                var text = data.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(text) && text.StartsWith('{'))
                {
                    try
                    {
                        using var nested = JsonDocument.Parse(text);
                        return TryReadPageCountFromData(nested.RootElement, out count);
                    }
                    catch (JsonException)
                    {
                    }
                }
            }

            count = 0;
            return false;
        }

        /// <summary>
        /// Unlike JsonElement.TryGetProperty, the match ignores case; when names differ only in
        /// case, the first one in document order wins.
        /// </summary>
        private static bool TryGetPropertyIgnoreCase(
            JsonElement obj,
            string name,
            out JsonElement result)
        {
            foreach (var property in obj.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    result = property.Value;
                    return true;
                }
            }

            result = default;
            return false;
        }

        /// <summary>
        /// Negative values are clamped to 0 but still count as found, so a top-level "-3" yields 0
        /// rather than letting a later source be tried. Numbers that are not whole Int32 values
        /// fail.
        /// </summary>
        private static bool TryReadNonNegativeInt(JsonElement value, out int count)
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out count))
            {
                count = Math.Max(0, count);
                return true;
            }

            if (value.ValueKind == JsonValueKind.String &&
                int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
            {
                count = Math.Max(0, count);
                return true;
            }

            count = 0;
            return false;
        }

        /// <summary>
        /// Only positive values are ids; zero, negatives and non-numeric strings are rejected.
        /// </summary>
        private static bool TryReadDocumentId(JsonElement value, out long documentId)
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out documentId))
            {
                return documentId > 0;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                return TryParseDocumentId(value.GetString(), out documentId);
            }

            documentId = 0;
            return false;
        }

        /// <summary>
        /// Surrounding whitespace is trimmed and a leading sign is allowed, but the parsed value
        /// must still be above 0.
        /// </summary>
        private static bool TryParseDocumentId(string? value, out long documentId)
            => long.TryParse(
                value?.Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out documentId) && documentId > 0;
    }
}
