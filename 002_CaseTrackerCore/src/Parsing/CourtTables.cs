/*
 * Turns court-portal HTML tables into canonical case records and defines the JSON model for saved
 * court sets. CourtTable.Read picks a header row from the table's own rows and returns the header
 * texts plus cleaned cell rows. Events, Parties, Documents and Writs then pass each row through
 * MapRow, which classifies headers with CourtFieldMap and splits cells into known fields and
 * leftover extras keyed by header text. Party roles go through CourtRoleMap, which returns one of
 * four role constants and keeps the cleaned raw label. CourtSetItem and CourtSetCourt keep
 * unrecognised JSON properties in Extra, so those properties survive a round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using HtmlAgilityPack;

namespace CaseTracker.Core.Parsing;

public static class CourtRoleMap
{
    public const string Plaintiff = "plaintiff"; public const string Defendant = "defendant"; public const string Third = "third"; public const string Other = "other";
    /// <summary>
    /// Cleans the label, strips a trailing colon and looks it up lower-cased in Map; unknown labels
    /// fall to Other. Example: "Истец:" becomes ("plaintiff", "Истец"), and the raw part keeps its
    /// original case.
    /// </summary>
    public static (string Role, string Raw) Normalize(string raw) { var clean = CourtText.Normalize(raw).TrimEnd(':').Trim(); return (Map.TryGetValue(clean.ToLowerInvariant(), out var role) ? role : Other, clean); }
    /// <summary>
    /// Keys are lower-case and compared ordinally, so a lookup matches only after Normalize
    /// lower-cases the label; a key written with capitals would never match.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["истец"] = Plaintiff, ["заявитель"] = Plaintiff, ["потерпевший"] = Plaintiff, ["потерпевшая"] = Plaintiff, ["соистец"] = Plaintiff, ["cоистец"] = Plaintiff, ["материальный истец"] = Plaintiff, ["административный истец"] = Plaintiff, ["взыскатель"] = Plaintiff,
        ["ответчик"] = Defendant, ["обвиняемый"] = Defendant, ["подозреваемый"] = Defendant, ["подсудимый"] = Defendant, ["в отношении"] = Defendant, ["соответчик"] = Defendant, ["административный ответчик"] = Defendant, ["должник"] = Defendant, ["привлекаемое лицо"] = Defendant, ["лицо, привлеченное к ответственности"] = Defendant, ["лицо, привлечённое к ответственности"] = Defendant, ["лицо, привлекаемое к ответственности"] = Defendant, ["лицо, в отношении которого поступил материал"] = Defendant, ["ф.и.о. лица"] = Defendant,
        ["третье лицо"] = Third, ["иные третьи лица"] = Third, ["административное третье лицо"] = Third, ["третья сторона"] = Third, ["заинтересованное лицо"] = Third, ["иной участник дела"] = Third,
        ["иное лицо"] = Other, ["иные лица"] = Other, ["иные участники"] = Other, ["представитель"] = Other, ["адвокат"] = Other, ["защитник"] = Other, ["прокурор"] = Other, ["участник"] = Other,
    };
}

/// <summary>
/// JSON-backed entry in a court set; the serialized property names come from the attributes, not
/// from the C# names.
/// </summary>
public sealed class CourtSetItem {
    /// <summary>
    /// A fresh id is generated on construction, but deserialization overwrites it with the stored
    /// "guid", so loaded and copied items keep their id.
    /// </summary>
    [JsonPropertyName("guid")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("kind")] public string Kind { get; set; } = "court";
    [JsonPropertyName("court")] public CourtSetCourt? Court { get; set; }
    [JsonPropertyName("portal")] public string? Portal { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("exclude")] public List<string> Exclude { get; set; } = [];
    /// <summary>
    /// Selection and Source are kept as raw JSON elements and are not interpreted here.
    /// </summary>
    [JsonPropertyName("selection")] public JsonElement? Selection { get; set; }
    [JsonPropertyName("source")] public JsonElement? Source { get; set; }
    /// <summary>
    /// Collects JSON properties that match no member, so they are written back on serialization.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = [];
    /// <summary>Keys of <see cref="PortalNames"/>: all Moscow courts and the Supreme Court.</summary>
    public const string MoscowCitySet = "moscow", SupremeCourtSet = "vsrf";
    public static IReadOnlyDictionary<string, string> PortalNames { get; } = new Dictionary<string, string>
    { ["moscow"] = "Все суды Москвы (mos-gorsud.ru)", ["moscow_magistrate"] = "Все мировые судьи Москвы", ["spb_magistrate"] = "Все мировые судьи Санкт-Петербурга", ["tatarstan_magistrate"] = "Все мировые судьи Татарстана", ["kad"] = "Арбитражные суды (КАД)", ["vsrf"] = "Верховный Суд РФ" };
    /// <summary>
    /// Falls back through court name, title, portal label and then Kind; a missing or unknown
    /// Portal gets null from the lookup and the chain moves on. The excluded-court count is
    /// appended only for Kind "selection" with a non-empty Exclude.
    /// </summary>
    [JsonIgnore] public string DisplayName => (Court?.Name ?? Title ?? PortalNames.GetValueOrDefault(Portal ?? "") ?? Kind) + (Kind == "selection" && Exclude.Count > 0 ? $" (исключено судов: {Exclude.Count})" : "");
    /// <summary>
    /// Deep copy by a JSON round trip, so the lists, the nested court and the extension data become
    /// new instances while the id is preserved.
    /// </summary>
    public CourtSetItem Copy() => JsonSerializer.Deserialize<CourtSetItem>(JsonSerializer.Serialize(this))!;
}
public sealed class CourtSetCourt { [JsonPropertyName("ext_id")] public int? ExternalId { get; set; } [JsonPropertyName("code")] public string? Code { get; set; } [JsonPropertyName("name")] public string Name { get; set; } = ""; [JsonPropertyName("type")] public string? Type { get; set; } [JsonPropertyName("website")] public string? Website { get; set; } [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = []; }

internal static class CourtTable
{
    /// <summary>
    /// Returns empty headers and rows when no row has at least two cells.
    /// </summary>
    public static (List<string> Headers, List<List<string>> Rows) Read(HtmlNode table, Uri? baseUri = null)
    {
        // Only rows owned by this table are taken, so rows of nested tables do not leak in.
        var wrappers = OwnRows(table).Select(row => row.ChildNodes.Where(node => node.Name is "td" or "th").ToList()).ToList();
        // Cells placed directly under the table element, outside any tr, are treated as an extra
        // leading row when there is more than one of them.
        var wrapperCells = table.ChildNodes.Where(node => node.Name is "td" or "th").ToList();
        if (wrapperCells.Count > 1) wrappers.Insert(0, wrapperCells);
        // The first row with two or more cells is the header; single-cell rows before it, such as
        // section titles, are skipped.
        var headerIndex = wrappers.FindIndex(cells => cells.Count > 1);
        if (headerIndex < 0) return ([], []);
        var headers = wrappers[headerIndex].Select(CourtHtml.CleanText).ToList();
        // Data rows with fewer than two cells are dropped. Cells under a header that maps to "url"
        // yield the link target instead of text, and rows whose cells are all empty are removed.
        // Cells beyond the header count are read as text.
        var rows = wrappers.Skip(headerIndex + 1).Where(cells => cells.Count > 1).Select(cells => cells.Select((cell, index) => index < headers.Count && CourtFieldMap.MapField(headers[index], out _) == "url" ? CourtHtml.LinkUrl(cell, baseUri) : CourtHtml.CleanText(cell)).ToList()).Where(cells => cells.Any(cell => cell.Length > 0)).ToList();
        return (headers, rows);
    }
    /// <summary>
    /// Returns the upper-cased text of the first own row when that row holds exactly one cell, and
    /// an empty string otherwise.
    /// </summary>
    public static string SectionName(HtmlNode table) => OwnRows(table).FirstOrDefault() is { } row ? row.ChildNodes.Where(node => node.Name is "td" or "th").ToList() is [var cell] ? CourtHtml.CleanText(cell).ToUpperInvariant() : "" : "";
    public static List<CanonicalEvent> Events(List<string> headers, List<List<string>> rows, string defaultName = "")
    {
        string[] known = ["name", "date", "time", "date_time", "place", "result", "reason", "comment", "published_at", "stage"];
        var result = new List<CanonicalEvent>();
        foreach (var cells in rows)
        {
            var (raw, extra) = MapRow(headers, cells, known);
            // Date comes from a "date" column, or failing that from a combined "date_time" column
            // split into date and time; a non-empty "time" column overrides the split time.
            var split = CourtDates.SplitDateTime(Get(raw, "date", "date_time"));
            var time = split.Time; if (Get(raw, "time").Length > 0) time = Get(raw, "time");
            // Name prefers "name", then "stage", then defaultName.
            result.Add(new() { Name = Get(raw, "name", "stage") is { Length: > 0 } value ? value : defaultName, Date = split.Date, Time = time, Place = Get(raw, "place"), Result = Get(raw, "result"), Reason = Get(raw, "reason"), Comment = Get(raw, "comment"), PublishedAt = CourtDates.ToIsoDate(Get(raw, "published_at")), Extra = extra });
        }
        return result;
    }
    public static List<CanonicalParty> Parties(List<string> headers, List<List<string>> rows, string defaultRole = "")
    {
        string[] known = ["name", "inn", "kpp", "ogrn", "ogrnip", "role"];
        // Role is read from the raw cell by index rather than through MapRow. With no role column
        // every row uses defaultRole, while an existing but empty role cell normalizes to Other.
        int roleIndex = headers.FindIndex(item => CourtFieldMap.MapField(item, out _) == "role");
        var result = new List<CanonicalParty>();
        foreach (var cells in rows)
        {
            var (raw, extra) = MapRow(headers, cells, known);
            var (role, roleRaw) = CourtRoleMap.Normalize(roleIndex >= 0 && roleIndex < cells.Count ? cells[roleIndex] : defaultRole);
            var party = new CanonicalParty { Role = role, RoleRaw = roleRaw, Name = Get(raw, "name"), Inn = Get(raw, "inn"), Kpp = Get(raw, "kpp"), Ogrn = Get(raw, "ogrn"), Ogrnip = Get(raw, "ogrnip"), Extra = extra };
            // Rows with no name, INN or OGRN are discarded, so a row holding only a KPP or a role
            // is not kept.
            if (party.Name.Length > 0 || party.Inn.Length > 0 || party.Ogrn.Length > 0) result.Add(party);
        }
        return result;
    }
    /// <summary>
    /// Type falls back to the "name" column; a document with no type, date or text is dropped even
    /// if it has a URL.
    /// </summary>
    public static List<CanonicalDocument> Documents(List<string> headers, List<List<string>> rows) { string[] known = ["type", "date", "url", "text", "name"]; return rows.Select(cells => { var (raw, extra) = MapRow(headers, cells, known); return new CanonicalDocument { Type = Get(raw, "type", "name"), Date = CourtDates.ToIsoDate(Get(raw, "date")), Url = Get(raw, "url"), Text = Get(raw, "text"), Extra = extra }; }).Where(item => item.Type.Length > 0 || item.Date.Length > 0 || item.Text.Length > 0).ToList(); }
    /// <summary>
    /// Every row becomes a writ, even when all its fields are empty.
    /// </summary>
    public static List<CanonicalWrit> Writs(List<string> headers, List<List<string>> rows) { string[] known = ["date", "series", "electronic_id", "status", "issued_to"]; return rows.Select(cells => { var (raw, extra) = MapRow(headers, cells, known); return new CanonicalWrit { Date = CourtDates.ToIsoDate(Get(raw, "date")), Series = Get(raw, "series"), ElectronicId = Get(raw, "electronic_id"), Status = Get(raw, "status"), IssuedTo = Get(raw, "issued_to"), Extra = extra }; }).ToList(); }
    /// <summary>
    /// Maps normalized header text to normalized cell text without classifying fields; empty
    /// headers or values are skipped, and a repeated header keeps the last value.
    /// </summary>
    public static Dictionary<string, string> RawRow(List<string> headers, List<string> cells)
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int index = 0; index < Math.Min(headers.Count, cells.Count); index++) { string key = CourtText.Normalize(headers[index]), value = CourtText.Normalize(cells[index]); if (key.Length > 0 && value.Length > 0) raw[key] = value; }
        return raw;
    }
    private static (Dictionary<string, string> Raw, Dictionary<string, string> Extra) MapRow(List<string> headers, List<string> cells, IReadOnlyCollection<string> knownKeys)
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal); var extra = new Dictionary<string, string>(StringComparer.Ordinal);
        // For a known field the first non-empty cell wins, and an empty known cell is dropped
        // rather than stored as extra. Unknown columns go to extra under their header text, where
        // a repeated header keeps the last value.
        for (int index = 0; index < Math.Min(headers.Count, cells.Count); index++) { string header = CourtText.Normalize(headers[index]), value = CourtText.Normalize(cells[index]), key = CourtFieldMap.MapField(header, out _); if (knownKeys.Contains(key)) { if (value.Length > 0 && !raw.ContainsKey(key)) raw[key] = value; } else if (header.Length > 0 && value.Length > 0) extra[header] = value; }
        return (raw, extra);
    }
    /// <summary>
    /// Returns the first non-empty value among the keys, in the order given, or an empty string.
    /// </summary>
    private static string Get(Dictionary<string, string> raw, params string[] keys) { foreach (string key in keys) if (raw.TryGetValue(key, out string? value) && value.Length > 0) return value; return ""; }
    /// <summary>
    /// A row belongs to the table when that table is its nearest table ancestor.
    /// </summary>
    private static IEnumerable<HtmlNode> OwnRows(HtmlNode table) => table.Descendants("tr").Where(row => row.Ancestors("table").FirstOrDefault() == table);
}
