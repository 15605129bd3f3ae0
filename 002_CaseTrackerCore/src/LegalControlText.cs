/*
 * Builds the Russian display text for legal-control requests and case groups, and exports groups
 * as a CSV file. Titles, subtitles and summary names branch on LegalControl.Kind; summary names
 * group the request's cards through LegalControl.CardsFor and Group. Group titles prefer the
 * parties of the first card and fall back to a chain of number, UID and URL lines. The CSV export
 * builds one cell per column for each card and escapes every cell. Apart from a read-only label
 * table the class holds no state, but the hearing column depends on today's local date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core;

public static class LegalControlText
{
    /// <summary>
    /// An explicit non-empty title always wins. A UID request shows a normalized KAD number if
    /// Normalize returns one, then the raw input, then a placeholder. A URL request shows its host.
    /// A search request shows its input or a placeholder.
    /// </summary>
    public static string Title(Observation request)
    {
        var title = request.Title.Trim();
        if (title.Length > 0) return title;
        return LegalControl.Kind(request) switch
        {
            LegalRequestKind.Uid => ArbitrCaseNumber.Normalize(request.Input) is { } case_
                ? "Номер в КАД " + case_
                : request.Input.Trim() is { Length: > 0 } input ? "УИД " + input : "Запрос по УИД",
            LegalRequestKind.Url => HostLabel(request.Input),
            _ => request.Input.Trim() is { Length: > 0 } search ? search : "Поиск по участникам"
        };
    }

    /// <summary>
    /// Search requests show up to two selected court names instead of their input.
    /// </summary>
    public static string Subtitle(Observation request) => LegalControl.Kind(request) switch
    {
        LegalRequestKind.Uid => request.Input.Trim(),
        LegalRequestKind.Url => request.Input.Trim(),
        _ => Courts(request)
    };

    /// <summary>
    /// Non-search requests are titled by their first card group. If no cards match, Title is used
    /// instead.
    /// </summary>
    public static string SummaryName(Observation request, IReadOnlyList<TrackedCase> cards)
    {
        if (LegalControl.Kind(request) == LegalRequestKind.Search) return "Поиск: " + Title(request);
        var group = LegalControl.Group(LegalControl.CardsFor(request, cards));
        return group.Count > 0 ? BundleTitle(group[0]) : Title(request);
    }

    public static string BundleTitle(LegalCaseGroup group)
    {
        var parties = group.Cards.Count == 0 ? "" : PartiesLine(group.Cards[0]);
        return parties.Length > 0 ? parties : NumbersLine(group);
    }

    /// <summary>
    /// Returns the first of these that exists: the distinct case numbers in card order, compared
    /// case-insensitively, then a UID label, then the first non-empty card URL, then a placeholder.
    /// For example, the numbers "А40-1/2024", "а40-1/2024" and "А40-2/2024" give "А40-1/2024,
    /// А40-2/2024".
    /// </summary>
    public static string NumbersLine(LegalCaseGroup group)
    {
        var numbers = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var card in group.Cards)
        {
            var number = card.Data.Case.Number.Trim();
            if (number.Length > 0 && seen.Add(number)) numbers.Add(number);
        }
        if (numbers.Count > 0) return string.Join(", ", numbers);
        var uid = (group.Uid ?? "").Trim();
        if (MonitoringRequestValidation.IsValidUid(uid)) return "УИД " + uid;
        // A GUID that fails IsValidUid is labelled as a card identifier only when some card came
        // from kad by parser, source or URL. Otherwise it reaches the generic УИД label below.
        if (uid is { Length: > 0 } && Guid.TryParse(uid, out _))
        {
            if (group.Cards.Any(c => c.Data.ParserId == "kad" || c.Data.Source == "kad" || KnownCase.IsKadCaseUrl(c.Url)))
                return "Идентификатор карточки " + uid;
        }
        if (uid.Length > 0) return "УИД " + uid;
        foreach (var card in group.Cards)
        {
            var source = card.Url.Trim();
            if (source.Length > 0) return source;
        }
        return "Номер не указан";
    }

    /// <summary>
    /// Uses the court of the last card in the group, and an empty string for an empty group.
    /// </summary>
    public static string CourtLine(LegalCaseGroup group) => group.Cards.Count == 0
        ? ""
        : group.Cards[^1].Data.Case.CourtName.Trim();

    /// <summary>
    /// Matching uses the lowercased role. The stem "заявител" matches every form of "заявитель".
    /// Both parties must have non-empty names to form "plaintiff - defendant". Otherwise the first
    /// non-empty party name is used, or an empty string.
    /// </summary>
    public static string PartiesLine(TrackedCase card)
    {
        var plaintiff = card.Data.Parties.FirstOrDefault(p => PartyRoleLower(p).Contains("истец", StringComparison.Ordinal) || PartyRoleLower(p).Contains("заявител", StringComparison.Ordinal));
        var defendant = card.Data.Parties.FirstOrDefault(p => PartyRoleLower(p).Contains("ответчик", StringComparison.Ordinal));
        if (plaintiff is not null && defendant is not null &&
            plaintiff.Name.Trim().Length > 0 && defendant.Name.Trim().Length > 0)
        {
            return plaintiff.Name.Trim() + " - " + defendant.Name.Trim();
        }
        return card.Data.Parties
            .Select(p => p.Name.Trim())
            .FirstOrDefault(n => n.Length > 0) ?? "";
    }

    /// <summary>
    /// Empty pieces are dropped before joining. A number "А40-1/2024", no court and parties "A - B"
    /// give "• А40-1/2024 · A - B". The number piece is never empty, because NumbersLine ends with
    /// a placeholder.
    /// </summary>
    public static string BundleLine(LegalCaseGroup group)
    {
        var number = NumbersLine(group);
        var court = CourtLine(group);
        var parties = group.Cards.Count == 0 ? "" : PartiesLine(group.Cards[0]);
        return "• " + string.Join(" · ", new[] { number, court, parties }.Where(p => p.Length > 0));
    }

    /// <summary>
    /// Request names come before case-group titles. Only the first two are shown and the rest are
    /// counted, so five names give "a; b и ещё 3".
    /// </summary>
    public static string ScopeLine(LegalControlOrder order, IReadOnlyList<TrackedCase> cards)
    {
        if (order.IsEmpty)
            return "Запросы по УИД, ссылке или участникам и отдельные дела";
        var names = order.Requests.Select(r => SummaryName(r, cards))
            .Concat(order.Cases.Select(BundleTitle))
            .ToList();
        var shown = string.Join("; ", names.Take(2));
        return names.Count <= 2 ? shown : $"{shown} и ещё {names.Count - 2}";
    }

    /// <summary>
    /// The change time is converted to local time before formatting. The subject joins the card's
    /// number and court, skipping empty parts.
    /// </summary>
    public static string Question(CaseChange change, TrackedCase? card)
    {
        var subject = card is null
            ? ""
            : string.Join(", ", new[] { card.Data.Case.Number.Trim(), card.Data.Case.CourtName.Trim() }
                .Where(p => p.Length > 0));
        var date = change.At.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        var lines = new List<string>
        {
            "Прошу пояснить, что означает изменение от " + date + (subject.Length == 0 ? "" : " по делу " + subject) + ", и подсказать, что делать."
        };
        // With no field diffs, the description is added only when it differs from the card's title
        // and case number, so the question does not repeat them.
        if (change.Fields.Count == 0)
        {
            var description = change.Description.Trim();
            var cardTitle = card?.Title.Trim() ?? "";
            var number = card?.Data.Case.Number.Trim() ?? "";
            if (description.Length > 0 && description != cardTitle && description != number)
                lines.Add(description);
        }
        else
        {
            foreach (var field in change.Fields)
            {
                // If either value is longer than 180 characters, only the field name is reported,
                // which keeps long texts out of the question.
                lines.Add(field.Before.Length > 180 || field.After.Length > 180
                    ? field.Field + ": изменилось"
                    : $"{field.Field}: было «{field.Before}», стало «{field.After}»");
            }
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Digits are grouped in threes with a non-breaking space. For example, 1234567 gives "1 234
    /// 567 ₽" and -1500 gives "-1 500 ₽".
    /// </summary>
    public static string Rubles(int value)
    {
        var digits = Math.Abs(value).ToString(CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        if (value < 0) sb.Append('-');
        for (var i = 0; i < digits.Length; i++)
        {
            // A separator goes before position i when the number of digits left is a multiple of
            // three. For the 7-digit "1234567" that happens at i = 1 and i = 4.
            if (i > 0 && (digits.Length - i) % 3 == 0) sb.Append('\u00A0');
            sb.Append(digits[i]);
        }
        sb.Append(" ₽");
        return sb.ToString();
    }

    /// <summary>
    /// Applies Russian plural forms. Endings 11 to 14 take "many", a last digit of 1 takes "one",
    /// and a last digit of 2 to 4 takes "few". So 21 gives one, 12 gives many and 23 gives few. The
    /// number is prefixed as given.
    /// </summary>
    public static string Plural(int count, string one, string few, string many)
    {
        var tail = Math.Abs(count) % 100;
        var lastDigit = Math.Abs(count) % 10;
        string word;
        if (tail is >= 11 and <= 14) word = many;
        else if (lastDigit == 1) word = one;
        else if (lastDigit is 2 or 3 or 4) word = few;
        else word = many;
        return count.ToString(CultureInfo.InvariantCulture) + " " + word;
    }

    public static string ShownDate(DateTime? value) =>
        value is { } date ? date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Accepts a JSON string array or a comma-separated list, with quotes optional. An empty value
    /// or "all" gives an empty string, and "all" entries are dropped. Known kinds get Russian
    /// labels and other kinds are lowercased, so "civil, Criminal" gives "гражданские, уголовные".
    /// </summary>
    public static string KindLabels(string raw)
    {
        var text = raw.Trim().Trim('"');
        if (text.Length == 0 || text.Equals("all", StringComparison.OrdinalIgnoreCase)) return "";
        IEnumerable<string> parts;
        if (text.StartsWith('['))
        {
            // The trimmed text is parsed. JSON elements themselves may carry quotes that
            // are stripped below.
            try { parts = JsonSerializer.Deserialize<List<string>>(text) ?? []; }
            catch (JsonException) { parts = [text]; }
        }
        else parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(", ", parts
            .Select(part => part.Trim().Trim('"'))
            .Where(part => part.Length > 0 && !part.Equals("all", StringComparison.OrdinalIgnoreCase))
            .Select(Label));
    }

    /// <summary>
    /// Writes one row per card. The first column is the 1-based index of the input tuple, so all
    /// cards of one group share it. The card's own UID is preferred over the group UID.
    /// </summary>
    public static byte[] Csv(IReadOnlyList<(string Order, string Request, LegalCaseGroup Group)> rows)
    {
        var lines = new List<string[]>
        {
            new[] { "Дело №", "Под контроль как", "Запрос", "Номер в суде", "УИД", "Суд", "Инстанция", "Вид производства", "Стороны", "Ближайшее заседание", "Состояние", "Ссылка на карточку" }
        };
        for (var ord = 0; ord < rows.Count; ord++)
        {
            var (order, request, group) = rows[ord];
            foreach (var card in group.Cards)
            {
                lines.Add(new[]
                {
                    (ord + 1).ToString(CultureInfo.InvariantCulture),
                    order,
                    request,
                    card.Data.Case.Number.Trim(),
                    card.Data.Case.Uid.Trim().Length > 0 ? card.Data.Case.Uid.Trim() : group.Uid ?? "",
                    card.Data.Case.CourtName.Trim(),
                    Instance(card),
                    Process(card),
                    PartiesCell(card),
                    Hearing(card),
                    State(card),
                    card.Url.Trim()
                });
            }
        }
        // Cells are separated by semicolons, and every line, including the last, ends with CRLF.
        // The text is prefixed with the UTF-8 byte-order mark.
        var text = string.Join("\r\n", lines.Select(cells => string.Join(";", cells.Select(CsvCell)))) + "\r\n";
        var bytes = new List<byte> { 0xEF, 0xBB, 0xBF };
        bytes.AddRange(Encoding.UTF8.GetBytes(text));
        return bytes.ToArray();
    }

    /// <summary>
    /// Lookups ignore case, so "CIVIL" and "civil" map to the same label.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["civil"] = "гражданские", ["admin"] = "административные", ["adm_offense"] = "коап",
        ["criminal"] = "уголовные", ["materials"] = "материалы"
    };

    /// <summary>
    /// The raw role text is preferred over the normalized role, and is lowercased for substring
    /// matching.
    /// </summary>
    internal static string PartyRoleLower(CanonicalParty party) =>
        (party.RoleRaw.Length > 0 ? party.RoleRaw : party.Role).ToLowerInvariant();

    private static string HostLabel(string raw)
    {
        var text = raw.Trim();
        if (text.Length == 0) return "Запрос по ссылке";
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Host.Length > 0
            ? uri.Host
            : raw.Trim();
    }

    private static string Courts(Observation request)
    {
        var names = request.Courts.Select(c => c.DisplayName.Trim()).Where(n => n.Length > 0).ToList();
        if (names.Count == 0) return "Суды не выбраны";
        var shown = string.Join(", ", names.Take(2));
        return names.Count <= 2 ? shown : $"{shown} и ещё {names.Count - 2}";
    }

    private static string Label(string kind) => Labels.TryGetValue(kind, out var label)
        ? label
        : kind.ToLowerInvariant();

    /// <summary>
    /// Returns the first non-empty value among the three Extra keys, checked in order.
    /// </summary>
    private static string Instance(TrackedCase card)
    {
        foreach (var key in new[] { "Инстанция", "instance", "instance_name" })
        {
            if (card.Data.Case.Extra.TryGetValue(key, out var value) && value.Trim().Length > 0)
                return value.Trim();
        }
        return "";
    }

    /// <summary>
    /// Falls back to Category when Type is blank, just as State falls back to Result.
    /// </summary>
    private static string Process(TrackedCase card) =>
        card.Data.Case.Type.Trim().Length > 0 ? card.Data.Case.Type.Trim() : card.Data.Case.Category.Trim();

    private static string State(TrackedCase card) =>
        card.Data.Case.CurrentState.Trim().Length > 0 ? card.Data.Case.CurrentState.Trim() : card.Data.Case.Result.Trim();

    /// <summary>
    /// Each party becomes "role: name", or just whichever of the two is present. Parties with both
    /// empty are dropped.
    /// </summary>
    private static string PartiesCell(TrackedCase card) => string.Join("; ",
        card.Data.Parties
            .Select(party =>
            {
                var role = (party.RoleRaw.Length > 0 ? party.RoleRaw : party.Role).Trim();
                var name = party.Name.Trim();
                return role.Length == 0 ? name : name.Length == 0 ? role : role + ": " + name;
            })
            .Where(line => line.Length > 0));

    /// <summary>
    /// Picks the earliest hearing event dated today or later by the local date. Events on the same
    /// date are ordered by their time string.
    /// </summary>
    private static string Hearing(TrackedCase card)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var next = CaseFacts.Events(card)
            .Where(e => e.Date >= today && LegalControl.IsHearing(e.Title))
            .OrderBy(e => e.Date).ThenBy(e => e.Time)
            .FirstOrDefault();
        if (next is null) return "";
        var date = next.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        return next.Time.Trim().Length == 0 ? date : date + " " + next.Time.Trim();
    }

    /// <summary>
    /// A cell whose first non-space character is =, +, -, @, tab, CR or LF gets a leading
    /// apostrophe so spreadsheets read it as text, so "-5" becomes "'-5". A cell with a semicolon,
    /// quote or line break is then quoted with its quotes doubled, so a"b becomes "a""b".
    /// </summary>
    private static string CsvCell(string value)
    {
        var cell = value;
        var first = cell.TrimStart();
        if (first.Length > 0 && "=+-@\t\r\n".Contains(first[0])) cell = "'" + cell;
        if (cell.Contains(';') || cell.Contains('"') || cell.Contains('\n') || cell.Contains('\r'))
            return "\"" + cell.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        return cell;
    }
}
