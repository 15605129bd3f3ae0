/*
 * Maps a parsed court case onto a display snapshot and a deterministic text form used for change
 * detection. ToSnapshot fills display fields with fallbacks and builds the content text with
 * BuildContent, whose SHA-256 becomes ContentHash. BuildContent dedupes and sorts every
 * collection, so reordered source lists give the same text and hash. Documents that
 * IsMovementDocument accepts are treated as events, both for the latest-hearing summary and in the
 * content text. The JSON types below default to empty values, so the projection tests lengths
 * without null checks.
 */
using System.Text.Json.Serialization;

namespace CaseTracker.Core.Parsing;

/// <summary>
/// Document entry read from JSON. A property missing from the input keeps its "" or
/// empty-dictionary initializer.
/// </summary>
public sealed class CanonicalDocument
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("extra")]
    public Dictionary<string, string> Extra { get; set; } = new();
}

/// <summary>
/// Writ entry read from JSON. Missing properties default the same way as in CanonicalDocument.
/// </summary>
public sealed class CanonicalWrit
{
    [JsonPropertyName("date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("series")]
    public string Series { get; set; } = "";

    [JsonPropertyName("electronic_id")]
    public string ElectronicId { get; set; } = "";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("issued_to")]
    public string IssuedTo { get; set; } = "";

    [JsonPropertyName("extra")]
    public Dictionary<string, string> Extra { get; set; } = new();
}

public static class CanonicalCaseProjection
{
    /// <summary>
    /// Cap in characters on CanonicalContent. Longer text is cut to this length before hashing, so
    /// changes past the cut do not alter ContentHash.
    /// </summary>
    private const int MaxCanonicalContent = 150_000;

    /// <summary>
    /// Header fields that are empty get fixed placeholder text for the number and court. Status
    /// takes CurrentState, then Result, then Consideration, whichever NullIfEmpty does not turn
    /// into null first. The hash is taken from the same content string stored in the snapshot.
    /// </summary>
    public static CourtCaseSnapshot ToSnapshot(CanonicalCase canonical, DateTimeOffset capturedAt)
    {
        string content = BuildContent(canonical);
        return new CourtCaseSnapshot
        {
            CapturedAt = capturedAt,
            SourceUrl = canonical.Url,
            CaseNumber = canonical.Case.Number.Length == 0 ? "Не указан" : canonical.Case.Number,
            CaseUid = CourtText.NullIfEmpty(canonical.Case.Uid),
            CourtName = canonical.Case.CourtName.Length == 0 ? "Не удалось определить суд" : canonical.Case.CourtName,
            Category = CourtText.NullIfEmpty(canonical.Case.Category),
            Judge = CourtText.NullIfEmpty(canonical.Case.Judge),
            Status = CourtText.NullIfEmpty(canonical.Case.CurrentState) ?? CourtText.NullIfEmpty(canonical.Case.Result) ?? CourtText.NullIfEmpty(canonical.Case.Consideration),
            FiledDate = CourtText.NullIfEmpty(ToDisplayDate(ReceiptDate(canonical))),
            Participants = CourtText.NullIfEmpty(JoinParties(canonical.Parties)),
            LatestHearing = CourtText.NullIfEmpty(LatestEvent(EventsForDisplay(canonical))),
            CanonicalContent = content,
            Canonical = canonical,
            ContentHash = Hash(content),
        };
    }

    /// <summary>
    /// A header receipt date is returned unchanged. Only the extra "appeal_receipt_date" value goes
    /// through ToIsoDate. Returns "" when neither is present.
    /// </summary>
    public static string ReceiptDate(CanonicalCase canonical)
        => canonical.Case.ReceiptDate.Length > 0
               ? canonical.Case.ReceiptDate
               : canonical.Extra.TryGetValue("appeal_receipt_date", out string? value) ? CourtDates.ToIsoDate(value) : "";

    /// <summary>
    /// Returns 64 uppercase hex characters, which Convert.ToHexString produces from the 32-byte
    /// digest.
    /// </summary>
    public static string Hash(string value)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// RoleRaw is preferred over Role as the label. Entries are joined with " · ". An entry is
    /// dropped only when both the label and the name are empty.
    /// </summary>
    public static string JoinParties(IEnumerable<CanonicalParty> parties)
        => string.Join(" · ", parties.Select(party =>
        {
            string prefix = party.RoleRaw.Length > 0 ? party.RoleRaw : party.Role;
            return prefix.Length > 0 ? $"{prefix}: {party.Name}" : party.Name;
        }).Where(item => item.Length > 0));

    /// <summary>
    /// Falls back to the result key in Extra, normalized, when the Result field is empty.
    /// </summary>
    public static string EventResult(CanonicalEvent item)
        => CourtText.NullIfEmpty(item.Result) ?? Extra(item.Extra, "Результат");

    /// <summary>
    /// A dated, typed document with no URL and no text counts as a movement record. The generic
    /// document type is excluded. EventsForDisplay adds these records as events and BuildContent
    /// leaves them out of the document lines, so each one is counted once.
    /// </summary>
    public static bool IsMovementDocument(CanonicalDocument item)
        => item.Date.Length > 0 && item.Type.Length > 0 && item.Type != "Документ" &&
           item.Url.Length == 0 && item.Text.Length == 0;

    /// <summary>
    /// The document-kind value in Extra, when non-empty, overrides Type.
    /// </summary>
    public static string DocumentTitle(CanonicalDocument item)
        => Extra(item.Extra, "Вид документа") is { Length: > 0 } kind ? kind : item.Type;

    /// <summary>
    /// Real events come first in their original order, followed by movement documents. Dates are
    /// converted to ISO so that LatestEvent can compare them as text. For movement documents the
    /// basis-document extra becomes Reason and is removed from the copied Extra, so it is not
    /// emitted twice.
    /// </summary>
    public static IReadOnlyList<CanonicalEvent> EventsForDisplay(CanonicalCase canonical)
        => canonical.Events.Select(item => new CanonicalEvent
        {
            Name = item.Name,
            Date = CourtDates.ToIsoDate(item.Date),
            Time = item.Time,
            Place = item.Place,
            Result = EventResult(item),
            Reason = item.Reason,
            Comment = item.Comment,
            PublishedAt = item.PublishedAt,
            Extra = item.Extra,
        }).Concat(canonical.Documents.Where(IsMovementDocument).Select(item => new CanonicalEvent
        {
            Name = item.Type,
            Date = CourtDates.ToIsoDate(item.Date),
            Reason = Extra(item.Extra, "Документ-основание"),
            Extra = item.Extra.Where(pair => pair.Key != "Документ-основание").ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal),
        })).ToList();

    /// <summary>
    /// Returns "" for a missing key, which lets callers chain on Length.
    /// </summary>
    private static string Extra(Dictionary<string, string> values, string key)
        => values.TryGetValue(key, out string? value) ? CourtText.Normalize(value) : "";

    /// <summary>
    /// Turns yyyy-MM-dd into dd.MM.yyyy. Any other input is returned normalized and otherwise
    /// unchanged.
    /// </summary>
    public static string ToDisplayDate(string isoDate)
    {
        string value = CourtText.Normalize(isoDate);
        return DateOnly.TryParseExact(
            value,
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out DateOnly date)
                ? date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)
                : value;
    }

    /// <summary>
    /// Undated events are skipped. For yyyy-MM-dd strings, ordinal order matches date order.
    /// Because the test is &gt;=, a tie goes to the later item in the list, so a movement document
    /// beats an event on the same date.
    /// </summary>
    private static string LatestEvent(IReadOnlyList<CanonicalEvent> events)
    {
        CanonicalEvent? latest = null;
        foreach (CanonicalEvent item in events)
        {
            if (item.Date.Length == 0)
            {
                continue;
            }

            if (latest is null || string.CompareOrdinal(item.Date, latest.Date) >= 0)
            {
                latest = item;
            }
        }

        if (latest is null)
        {
            return "";
        }

        // The title is the first non-empty of name, place and result. The result is appended after
        // " · " only when it is not already the title, so a result-only event does not repeat it.
        string title = new[] { latest.Name, latest.Place, latest.Result }
                       .FirstOrDefault(item => item.Length > 0) ?? "";
        string summary = $"{ToDisplayDate(latest.Date)} {title}".Trim();
        return latest.Result.Length > 0 && !string.Equals(latest.Result, title, StringComparison.Ordinal)
            ? $"{summary} · {latest.Result}"
            : summary;
    }

    private static string BuildContent(CanonicalCase canonical)
    {
        CanonicalCaseHeader header = canonical.Case;
        // The header lines use a fixed order so that the text stays comparable between captures.
        List<string> lines =
        [
            $"case={header.Number}", $"uid={header.Uid}", $"court={header.CourtName}", $"type={header.Type}",
            $"category={header.Category}", $"judge={header.Judge}", $"state={header.CurrentState}", $"result={header.Result}",
            $"consideration={header.Consideration}", $"receipt={header.ReceiptDate}", $"decision={header.DecisionDate}",
        ];

        lines.AddRange(Sorted(canonical.Parties.Select(party => $"party={party.Role}|{party.RoleRaw}|{party.Name}|{party.Inn}|{party.Kpp}|{party.Ogrn}|{party.Ogrnip}|{party.Address}|{party.Id}|{JoinPairs(party.Extra)}")));
        lines.AddRange(Sorted(EventsForDisplay(canonical).Select(item => $"event={item.Date}|{item.Time}|{item.Name}|{item.Place}|{item.Result}|{item.Reason}|{item.Comment}|{item.PublishedAt}|{JoinPairs(item.Extra, "Результат")}")));
        lines.AddRange(Sorted(canonical.Documents.Where(item => !IsMovementDocument(item)).Select(item => $"document={item.Date}|{DocumentTitle(item)}|{item.Url}|{item.Text}|{JoinPairs(item.Extra, "Вид документа")}")));
        lines.AddRange(Sorted(canonical.Writs.Select(item => $"writ={item.Date}|{item.Series}|{item.ElectronicId}|{item.Status}|{item.IssuedTo}|{JoinPairs(item.Extra)}")));
        lines.AddRange(Sorted(canonical.Appeals.Select(item => $"appeal={JoinPairs(item)}")));
        lines.AddRange(Sorted(canonical.Instances.Select(item => $"instance={JoinPairs(item)}")));
        if (canonical.LowerCourt.Count > 0)
        {
            lines.Add($"lower_court={JoinPairs(canonical.LowerCourt)}");
        }

        lines.AddRange(Sorted(MeaningfulPairs(canonical.Extra).Select(pair => $"extra:{pair.Key}={pair.Value}")));
        lines.AddRange(Sorted(MeaningfulPairs(header.Extra).Select(pair => $"case_extra:{pair.Key}={pair.Value}")));

        // Drops lines with nothing after the first '=', such as "judge=" for an empty field. Lines
        // made only of '|' separators are kept.
        string result = string.Join("\n", lines.Where(line => line.Length > line.IndexOf('=') + 1));
        return result.Length <= MaxCanonicalContent ? result : result[..MaxCanonicalContent];
    }

    /// <summary>
    /// Dedupes before ordinal sorting, so duplicates and the source order have no effect on content
    /// or hash.
    /// </summary>
    private static IEnumerable<string> Sorted(IEnumerable<string> values)
        => values.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal);

    /// <summary>
    /// "url" and "parsed_at" are always excluded. projectedKeys removes keys whose value already
    /// appears in another field of the same line.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> MeaningfulPairs(
        Dictionary<string, string> values,
        params string[] projectedKeys)
        => values.Where(pair => pair.Key is not ("url" or "parsed_at") &&
                                !projectedKeys.Contains(pair.Key, StringComparer.Ordinal));

    /// <summary>
    /// Pairs are sorted by key, so the dictionary's enumeration order does not change the output.
    /// </summary>
    private static string JoinPairs(Dictionary<string, string> values, params string[] projectedKeys)
        => string.Join("|", MeaningfulPairs(values, projectedKeys).OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => $"{pair.Key}={pair.Value}"));
}
