/*
 * Works out what a monitoring order covers and what it costs, then turns the order into hint text,
 * CSV and a MIME email draft. Requests are sorted into direct URL, UID and search kinds. Search
 * requests are priced by the distinct sources they touch. URL and UID requests claim the tracked
 * cards they list, and remaining cards are merged by UID into groups. Compose relies on Kind,
 * CardsFor, Group and Sources to count unique cases and sources, and Estimate feeds its totals
 * into the email built by Csv and Email.
 */
using CaseTracker.Core.Parsing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CaseTracker.Core;

public static class LegalControl
{
    /// <summary>
    /// Only DirectUrl and Filter are mapped explicitly; every other request kind is treated as a
    /// UID request.
    /// </summary>
    public static LegalRequestKind Kind(Observation request)
    {
        return request.Kind switch
        {
            MonitoringRequestKind.DirectUrl => LegalRequestKind.Url,
            MonitoringRequestKind.Filter => LegalRequestKind.Search,
            _ => LegalRequestKind.Uid
        };
    }

    /// <summary>
    /// Counts distinct sources for a search request, case-insensitively. Rows of kind "selection"
    /// add nothing to the count but set Broad, which later makes the request negotiable instead of
    /// separately priced.
    /// </summary>
    public static SearchSourceInfo Sources(Observation request)
    {
        if (Kind(request) != LegalRequestKind.Search)
            return new SearchSourceInfo(0, false);
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < request.Courts.Count; index++)
        {
            var court = request.Courts[index];
            if (court.Kind.Equals("selection", StringComparison.OrdinalIgnoreCase))
                continue;
            // Known portal aliases collapse to one host each, so several courts on one portal
            // count as one source; unknown aliases keep their trimmed text behind a "portal:"
            // prefix.
            if (!string.IsNullOrWhiteSpace(court.Portal))
                hosts.Add(court.Portal.Trim().ToLowerInvariant() switch
                {
                    "moscow" => "mos-gorsud.ru",
                    "kad" => "kad.arbitr.ru",
                    "vsrf" => "vsrf.ru",
                    _ => "portal:" + court.Portal.Trim()
                });
            else
            {
                // Falls back through the website host, then the court code, then the external id,
                // then the row index, so a row that cannot be identified still counts as its own
                // source.
                var host = Host(court.Court?.Website);
                var code = court.Court?.Code?.Trim() ?? "";
                var id = court.Court?.ExternalId?.ToString() ?? "";
                hosts.Add(host ?? (code.Length > 0 ? code : id.Length > 0 ? "court:" + id : "row:" + index));
            }
        }
        // The request's own court URL adds one more host unless it matches one already collected.
        var source = Host(request.CourtUrl);
        if (source != null)
            hosts.Add(source);
        return new SearchSourceInfo(hosts.Count, request.Courts.Any(row => row.Kind.Equals("selection", StringComparison.OrdinalIgnoreCase)));
    }

    public static List<TrackedCase> CardsFor(Observation request, IReadOnlyList<TrackedCase> cards)
    {
        // A card belongs to a request only if it is in the request's case list and has the same
        // scope.
        return cards.Where(c => c.Scope == request.Scope && request.CaseIds.Contains(c.Id)).ToList();
    }

    /// <summary>
    /// Merges cards that share a trimmed UID, ignoring case. Each card with an empty UID becomes
    /// its own group, keyed by its id and with a null Uid.
    /// </summary>
    public static IReadOnlyList<LegalCaseGroup> Group(IEnumerable<TrackedCase> cards)
    {
        var grouped = new Dictionary<string, List<TrackedCase>>(StringComparer.OrdinalIgnoreCase);
        var noUid = new List<TrackedCase>();
        foreach (var card in cards)
        {
            var uid = card.Data.Case.Uid.Trim();
            if (uid.Length == 0) { noUid.Add(card); continue; }
            if (!grouped.TryGetValue(uid, out var group))
                grouped[uid] = group = new List<TrackedCase>();
            group.Add(card);
        }
        var result = new List<LegalCaseGroup>();
        foreach (var pair in grouped)
        {
            // Cards that have never succeeded sort first as MinValue, so the group's displayed Uid
            // comes from the oldest or never-succeeded card; ties are broken by id.
            var members = pair.Value
                .OrderBy(c => c.LastSuccessAt ?? DateTimeOffset.MinValue)
                .ThenBy(c => c.Id).ToList();
            result.Add(new LegalCaseGroup(pair.Key.ToUpperInvariant(), members[0].Data.Case.Uid.Trim(), members));
        }
        foreach (var card in noUid)
            result.Add(new LegalCaseGroup(card.Id.ToString(), null, [card]));
        // Groups with the most recent success come first, and ties are ordered by key with ordinal
        // comparison so the output order is stable.
        return result
            .OrderByDescending(g => g.Cards.Max(c => c.LastSuccessAt ?? DateTimeOffset.MinValue))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Returns cards not claimed by any URL or UID request. Search requests do not claim cards, so
    /// their results can still show here. A card in preset is shown even when hidden or archived;
    /// other cards must be visible and not archived.
    /// </summary>
    public static IReadOnlyList<LegalCaseGroup> Standalone(IReadOnlyList<Observation> requests, IReadOnlyList<TrackedCase> cards, IEnumerable<Guid> preset)
    {
        var covered = new HashSet<Guid>();
        foreach (var request in requests)
        {
            if (Kind(request) == LegalRequestKind.Search) continue;
            foreach (var card in CardsFor(request, cards)) covered.Add(card.Id);
        }
        var opened = preset.ToHashSet();
        return Group(cards.Where(c => !covered.Contains(c.Id) && (opened.Contains(c.Id) || (!c.Hidden && c.MonitoringMode != MonitoringMode.Archived))));
    }

    /// <summary>
    /// Maps each chosen card id to the first URL or UID request that owns it, or keeps the card id
    /// otherwise. Ids with no matching card are kept as case ids.
    /// </summary>
    public static LegalControlSelection Resolve(IReadOnlyList<Observation> requests, IReadOnlyList<TrackedCase> cards, IEnumerable<Guid> caseIds)
    {
        var selection = new LegalControlSelection();
        foreach (var id in caseIds.Distinct())
        {
            var card = cards.FirstOrDefault(c => c.Id == id);
            if (card == null) { selection.CaseIds.Add(id); continue; }
            var request = requests.FirstOrDefault(r => Kind(r) != LegalRequestKind.Search && r.Scope == card.Scope && r.CaseIds.Contains(card.Id));
            if (request != null) selection.RequestIds.Add(request.Id); else selection.CaseIds.Add(card.Id);
        }
        return selection;
    }

    /// <summary>
    /// Prices an order. Case groups already reached by a search are dropped by UID key, and cards
    /// owned by URL or UID requests are removed from the remaining groups, so nothing is billed
    /// twice.
    /// </summary>
    public static LegalControlOrder Compose(IReadOnlyList<Observation> requests, IReadOnlyList<LegalCaseGroup> cases, IReadOnlyList<TrackedCase> cards, LegalControlTariff? tariff)
    {
        var searches = requests.Where(r => Kind(r) == LegalRequestKind.Search).ToList();
        var searchCases = Group(searches.SelectMany(r => CardsFor(r, cards))).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var covered = requests.Where(r => Kind(r) != LegalRequestKind.Search).SelectMany(r => CardsFor(r, cards)).Select(c => c.Id).ToHashSet();
        cases = cases
            .Where(g => !searchCases.Contains(g.Key))
            .Select(g => new LegalCaseGroup(g.Key, g.Uid, g.Cards.Where(c => !covered.Contains(c.Id)).ToList()))
            .Where(g => g.Cards.Count > 0)
            .ToList();
        var caseCount = new HashSet<string>(StringComparer.Ordinal);
        foreach (var request in requests)
        {
            if (Kind(request) == LegalRequestKind.Search) continue;
            var found = CardsFor(request, cards);
            // URL requests take their UID from the first found card that has one, while UID
            // requests use their input text.
            var uid = Kind(request) != LegalRequestKind.Uid
                ? found.Select(c => c.Data.Case.Uid).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? ""
                : request.Input;
            // Keys are shared across requests and groups, so two requests for the same UID, or a
            // request plus a group, count as one case.
            caseCount.Add(CaseKey(uid, "request:" + request.Id));
        }
        foreach (var group in cases) caseCount.Add(CaseKey(group.Uid ?? "", "card:" + group.Key));
        var separate = searches.Where(r => !Sources(r).Broad).ToList();
        var negotiable = searches.Where(r => Sources(r).Broad).ToList();
        var included = tariff?.IncludedSources ?? 0;
        // Example: First 1000, Next 500, IncludedSources 2, ExtraSource 300, three case keys and
        // one narrow search over four sources gives extra 2 and participants 4, so monthly is 1000
        // + 3·500 + 2·300 = 3100.
        int extra = separate.Sum(r => Math.Max(0, Sources(r).Count - included));
        int participants = caseCount.Count + separate.Count;
        // With no tariff the price is null. With no participants the base is zero, but extra
        // sources are still added.
        int? monthly = tariff == null ? null : (participants > 0 ? tariff.First + (participants - 1) * tariff.Next : 0) + extra * tariff.ExtraSource;
        var monitored = new List<Guid>();
        var seen = new HashSet<Guid>();
        // Keeps first-seen order while dropping ids already listed, so request cards precede group
        // cards.
        void Add(TrackedCase card) { if (seen.Add(card.Id)) monitored.Add(card.Id); }
        foreach (var request in requests) if (Kind(request) != LegalRequestKind.Search) foreach (var card in CardsFor(request, cards)) Add(card);
        foreach (var group in cases) foreach (var card in group.Cards) Add(card);
        // ParticipantCount holds only the narrow searches; the case keys are reported separately
        // in CaseCount.
        return new LegalControlOrder { Requests = requests, Cases = cases, MonitoredCaseIds = monitored, CaseCount = caseCount.Count, ParticipantCount = separate.Count, Negotiable = negotiable, ExtraSources = extra, Monthly = monthly };
    }

    public static string Hint(LegalControlOrder order, LegalControlTariff? tariff)
    {
        // Without a tariff there is no price, so the text only says that a letter with the case
        // table will open.
        if (tariff == null) return "Откроется письмо с таблицей дел. Отправьте его из почты.";
        var parts = new List<string> { tariff.Terms + ". Все инстанции одного дела считаются одним делом." };
        if (order.ParticipantTotal > 0)
            parts.Add(tariff.SourcesTerms + ". Сайт с несколькими судами считается одним источником. Разбор уже найденных дел входит в первый месяц.");
        if (order.Negotiable.Count > 0)
            parts.Add("Поиск по региону или всей стране: стоимость по согласованию.");
        return string.Join(" ", parts);
    }

    public static string HistoryScope(LegalControlEntry entry)
    {
        return entry.Requests.Count > 0
            ? LegalControlText.Plural(entry.Requests.Count, "запрос", "запроса", "запросов")
            : LegalControlText.Plural(entry.Cases.Count, "дело", "дела", "дел");
    }

    /// <summary>
    /// Picks the newest history entry that touches any given case or request and formats its status
    /// with the local date; returns empty when none matches.
    /// </summary>
    public static string StatusText(IEnumerable<Guid> caseIds, IEnumerable<Guid> requestIds, IEnumerable<LegalControlEntry> history)
    {
        var cases = caseIds.ToHashSet();
        var requests = requestIds.ToHashSet();
        var entry = history
            .Where(e => e.Cases.Any(cases.Contains) || e.Requests.Any(requests.Contains))
            .OrderByDescending(e => e.CreatedAt)
            .FirstOrDefault();
        return entry is null ? "" : $"{entry.Status} · {entry.CreatedAt.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture)}";
    }

    public static IReadOnlyList<Guid> UnreadCaseIds(IEnumerable<CaseChange> changes)
    {
        // Error changes and changes without a case id are skipped, and a case with several unread
        // changes appears once.
        return changes.Where(c => !c.IsError && !c.IsRead && c.CaseId != null).Select(c => c.CaseId!.Value).Distinct().ToList();
    }

    public static bool HearingSoon(TrackedCase card, DateOnly today)
        => CaseFacts.Events(card).Any(e => e.Date >= today && e.Date <= today.AddDays(30) && IsHearing(e.Title));

    public static bool ChangedRecently(TrackedCase card, IEnumerable<CaseChange> changes, DateTimeOffset now)
        => changes.Any(c => c.CaseId == card.Id && !c.IsError && (c.At >= now.AddDays(-7) || !c.IsRead));

    /// <summary>
    /// Matches word stems ignoring case, so inflected forms of the two hearing words also match.
    /// </summary>
    public static bool IsHearing(string value) =>
        value.Contains("заседан", StringComparison.OrdinalIgnoreCase)
        || value.Contains("слушан", StringComparison.OrdinalIgnoreCase);
    private static string CaseKey(string uid, string fallback)
    {
        // An empty UID falls back to the caller's unique key, so such cases are counted one by one
        // rather than merged.
        var normalized = uid.Trim().ToUpperInvariant();
        return normalized.Length == 0 ? fallback : "uid:" + normalized;
    }

    private static string? Host(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim();
        // Bare domains get a scheme added so they parse as absolute URIs; the result is the
        // lower-cased host, or null when parsing fails.
        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Host.Length > 0
            ? uri.Host.ToLowerInvariant()
            : null;
    }
    public static LegalControlEstimate Estimate(IReadOnlyList<Observation> requests, IReadOnlyList<TrackedCase> standalone, IReadOnlyList<TrackedCase> all, LegalControlProvider provider)
    {
        // A tariff is always passed, so Monthly in the composed order is never null here.
        var tariff = new LegalControlTariff(provider.First, provider.Next, provider.IncludedSources, provider.ExtraSource);
        var order = Compose(requests, Group(standalone), all, tariff);
        return new LegalControlEstimate(order.CaseCount, order.ParticipantCount, order.ExtraSources, order.Negotiable.Count, order.Monthly!.Value);
    }

    public static string Csv(IEnumerable<TrackedCase> cards)
    {
        static string Cell(string value)
        {
            // Values that start with a formula character after leading spaces get an apostrophe
            // prefix, so spreadsheet apps read them as text.
            if (value.TrimStart().StartsWith('=') || value.TrimStart().StartsWith('+') || value.TrimStart().StartsWith('-') || value.TrimStart().StartsWith('@'))
                value = "'" + value;
            // Every cell is quoted with inner quotes doubled, so semicolons in names or in the
            // joined party list stay inside one column.
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        var csv = new StringBuilder("УИД;Номер;Суд;Участники;Ссылка\r\n");
        // Cards are de-duplicated by id, so a card passed twice produces a single row.
        foreach (var card in cards.DistinctBy(c => c.Id))
            csv.AppendLine(string.Join(';', new[] {
                card.Data.Case.Uid,
                card.Data.Case.Number,
                card.Data.Case.CourtName,
                string.Join("; ", card.Data.Parties.Select(p => p.Name)),
                card.Url
            }.Select(Cell)));
        return csv.ToString();
    }

    public static string Email(LegalControlProvider provider, LegalControlDraft draft, LegalControlEstimate estimate, string csv, string requestDetails = "")
    {
        var body = $"Прошу подключить услугу «Живой контроль» для выбранных запросов и дел.\n{draft.Name}\nСвязь: {draft.Contact}\n{draft.Comment}\n\n{estimate.Caption}\nРасчёт предварительный. Окончательные условия согласуются с поставщиком.\n\nЗапросы:\n{requestDetails}\nПолный список дел — в приложении CSV.";
        // The UTF-8 subject is wrapped as a base64 encoded-word so the Cyrillic text survives in
        // the header.
        var subject = Convert.ToBase64String(Encoding.UTF8.GetBytes("Живой контроль CaseTracker"));
        // The draft id in N format yields hex digits only, which cannot appear in base64 part
        // bodies, so the boundary cannot collide with content.
        var boundary = "CaseTracker-" + draft.Id.ToString("N");
        var builder = new StringBuilder();
        builder.Append($"To: {provider.Email}\r\nSubject: =?utf-8?B?{subject}?=\r\nX-Unsent: 1\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"{boundary}\"\r\n\r\n");
        foreach (var (type, text, disposition) in new[] {
                ("text/plain; charset=utf-8", body, ""),
                ("text/csv; charset=utf-8", "\uFEFF" + csv, "Content-Disposition: attachment; filename=\"CaseTracker.csv\"\r\n")
            })
        {
            // Each part is base64 with line breaks inserted, keeping lines within mail length
            // limits whatever the text contains.
            builder.Append($"--{boundary}\r\nContent-Type: {type}\r\n{disposition}Content-Transfer-Encoding: base64\r\n\r\n{Convert.ToBase64String(Encoding.UTF8.GetBytes(text), Base64FormattingOptions.InsertLineBreaks)}\r\n");
        }
        // The closing boundary with trailing dashes ends the multipart body.
        builder.Append($"--{boundary}--\r\n");
        return builder.ToString();
    }
}
