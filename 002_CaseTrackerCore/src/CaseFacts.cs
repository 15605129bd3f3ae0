/*
 * Derives display and comparison facts from parsed case data and tracked cards: titles, parsed
 * dates, scheduled events, field-level change lists, gap-filling merges, grouping keys and
 * identity labels, plus a fixed court coverage table. Events and Diff both read events through
 * CanonicalCaseProjection.EventsForDisplay, and Diff matches events by the text FormatEventLine
 * builds. MergeMissing copies its incoming argument through a JSON round trip with
 * CaseRepository.Json options before filling gaps from the older data.
 */
using System.Globalization;
using System.Text.Json;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core;

public static class CaseFacts
{
    /// <summary>
    /// Takes the first two distinct non-blank party names, joined by an em dash; with no names it
    /// falls back to the category, then to a fixed default. Example: names A, A, B, C give "A — B".
    /// </summary>
    public static string Title(CanonicalCase data)
    {
        var parties = data.Parties.Select(p => p.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().Take(2).ToList();
        return parties.Count > 0 ? string.Join(" — ", parties) : string.IsNullOrWhiteSpace(data.Case.Category) ? "Судебное дело" : data.Case.Category;
    }
    /// <summary>
    /// Normalizes the text with CourtDates.ToIsoDate, then parses it with the invariant culture;
    /// any failure yields null rather than throwing.
    /// </summary>
    public static DateOnly? Date(string value) => DateOnly.TryParse(CourtDates.ToIsoDate(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
    /// <summary>
    /// Events whose date fails to parse are dropped; each kept event carries the card's id, title,
    /// number, court and scope.
    /// </summary>
    public static IEnumerable<ScheduledEvent> Events(TrackedCase card) => CanonicalCaseProjection.EventsForDisplay(card.Data)
        .Where(e => Date(e.Date) is not null)
        .Select(e => new ScheduledEvent(card.Id, card.Title, card.Data.Case.Number, card.Data.Case.CourtName, Date(e.Date)!.Value, e.Time, e.Name, e.Place) { Scope = card.Scope });

    /// <summary>Сравнивает два цельных набора данных, включая материалы и приведённую таблицу событий.</summary>
    public static IReadOnlyList<FieldChange> Diff(CanonicalCase old, CanonicalCase current)
    {
        var fields = new List<FieldChange>();
        // Ordinal string comparison; each label adds at most one change, and an unchanged field
        // adds nothing.
        void AddIfChanged(string label, string before, string after) { if (before != after) fields.Add(new(label, before, after)); }

        AddIfChanged("Статус", old.Case.CurrentState, current.Case.CurrentState);
        AddIfChanged("Номер дела", old.Case.Number, current.Case.Number);
        AddIfChanged("Судья", old.Case.Judge, current.Case.Judge);
        AddIfChanged("Результат", old.Case.Result, current.Case.Result);
        AddIfChanged("Категория", old.Case.Category, current.Case.Category);
        // Parties are compared as the single string JoinParties produces, so they report as one
        // change.
        AddIfChanged("Участники", CanonicalCaseProjection.JoinParties(old.Parties), CanonicalCaseProjection.JoinParties(current.Parties));

        var previous = CanonicalCaseProjection.EventsForDisplay(old);
        // Only added events are reported, with an empty before value; removed events add nothing.
        // Matching is by formatted line, so an event whose result text changes shows up as a new
        // line.
        var added = CanonicalCaseProjection.EventsForDisplay(current).Where(e => !previous.Any(p => FormatEventLine(p) == FormatEventLine(e))).Select(FormatEventLine).ToList();
        if (added.Count > 0) fields.Add(new("Движение дела", "", string.Join("\n", added)));
        // A document counts as new when no old document has the same Url, Type and Date; removed
        // documents are ignored. Each new one is listed as its date and type.
        var newDocuments = current.Documents.Where(d => !old.Documents.Any(p => p.Url == d.Url && p.Type == d.Type && p.Date == d.Date)).ToList();
        if (newDocuments.Count > 0) fields.Add(new("Материалы", "", string.Join("\n", newDocuments.Select(d => string.Join(" · ", d.Date, d.Type)))));
        return fields;
    }

    /// <summary>Возвращает новый набор значением другого набора, сохраняя отсутствующее в новом наборе. Входы не изменяются.</summary>
    public static CanonicalCase MergeMissing(CanonicalCase old, CanonicalCase incoming)
    {
        // The serialize-then-deserialize round trip is what builds a separate object, so the
        // assignments below change the copy rather than incoming.
        var merged = JsonSerializer.Deserialize<CanonicalCase>(JsonSerializer.Serialize(incoming, CaseRepository.Json), CaseRepository.Json)!;
        // A scalar counts as missing only when its length is zero; whitespace-only text from
        // incoming is kept.
        if (merged.Source.Length == 0) merged.Source = old.Source;
        if (merged.Url.Length == 0) merged.Url = old.Url;
        if (merged.Case.Uid.Length == 0) merged.Case.Uid = old.Case.Uid;
        if (merged.Case.Number.Length == 0) merged.Case.Number = old.Case.Number;
        if (merged.Case.CourtName.Length == 0) merged.Case.CourtName = old.Case.CourtName;
        if (merged.Case.Category.Length == 0) merged.Case.Category = old.Case.Category;
        if (merged.Case.Judge.Length == 0) merged.Case.Judge = old.Case.Judge;
        if (merged.Case.CurrentState.Length == 0) merged.Case.CurrentState = old.Case.CurrentState;
        if (merged.Case.Result.Length == 0) merged.Case.Result = old.Case.Result;
        if (merged.Case.ReceiptDate.Length == 0) merged.Case.ReceiptDate = old.Case.ReceiptDate;
        if (merged.Case.DecisionDate.Length == 0) merged.Case.DecisionDate = old.Case.DecisionDate;
        if (merged.Case.CourtId.Length == 0) merged.Case.CourtId = old.Case.CourtId;
        if (merged.Case.InstanceId.Length == 0) merged.Case.InstanceId = old.Case.InstanceId;
        if (merged.Case.Consideration.Length == 0) merged.Case.Consideration = old.Case.Consideration;
        if (merged.Case.Type.Length == 0) merged.Case.Type = old.Case.Type;
        if (merged.ParserId.Length == 0) merged.ParserId = old.ParserId;
        // Collections are taken from old only when incoming's is empty; a non-empty incoming list
        // is kept as is and never combined with old items.
        if (merged.Parties.Count == 0) merged.Parties = old.Parties;
        if (merged.Events.Count == 0) merged.Events = old.Events;
        if (merged.Documents.Count == 0) merged.Documents = old.Documents;
        if (merged.Appeals.Count == 0) merged.Appeals = old.Appeals;
        if (merged.Writs.Count == 0) merged.Writs = old.Writs;
        if (merged.LowerCourt.Count == 0) merged.LowerCourt = old.LowerCourt;
        if (merged.Instances.Count == 0) merged.Instances = old.Instances;
        // TryAdd keeps incoming's value on a key clash, so old extras only supply keys incoming
        // lacks.
        foreach (var item in old.Extra) merged.Extra.TryAdd(item.Key, item.Value);
        foreach (var item in old.Case.Extra) merged.Case.Extra.TryAdd(item.Key, item.Value);
        return merged;
    }
    /// <summary>
    /// Without a UID the card's own Id makes it a group of one. Otherwise scope plus the trimmed
    /// upper-case UID is used: UID " ab1" in scope s gives "s|uid|AB1", matching "AB1" in the same
    /// scope but not in another scope.
    /// </summary>
    public static string GroupKey(TrackedCase card) => card.Data.Case.Uid.Length == 0 ? card.Id.ToString() : $"{card.Scope}|uid|{card.Data.Case.Uid.Trim().ToUpperInvariant()}";
    /// <summary>
    /// Checks run in order: a valid UID gives "УИД"; a kad origin (parser id, source or URL) with a
    /// GUID gives the card-id label; a kad origin with a number ArbitrCaseNumber can normalize
    /// gives "Номер в КАД"; anything else falls back to "УИД".
    /// </summary>
    public static string IdentityLabel(CanonicalCase data) => MonitoringRequestValidation.IsValidUid(data.Case.Uid)
        ? "УИД"
        : (data.ParserId == "kad" || data.Source == "kad" || KnownCase.IsKadCaseUrl(data.Url)) && Guid.TryParse(data.Case.Uid, out _)
        ? "Идентификатор карточки"
        : (data.ParserId == "kad" || data.Source == "kad" || KnownCase.IsKadCaseUrl(data.Url)) && ArbitrCaseNumber.Normalize(data.Case.Uid) is not null
            ? "Номер в КАД"
        : "УИД";

    /// <summary>
    /// Static table of twelve rows, built once; each row passes four descriptive strings in the
    /// order CourtCoverage's constructor takes them.
    /// </summary>
    public static IReadOnlyList<CourtCoverage> Coverage { get; } =
    [
        new("Районные и городские суды, суды субъектов", "Прямые карточки sudrf.ru", "Парсер federal", "Поиск может требовать captcha; проверяйте полноту результата."),
        new("Апелляционные и кассационные СОЮ", "Карточки sudrf.ru, поиск УИД в КСОЮ", "Парсеры федеральных и кассационных судов", "Разные стадии и жалобы хранятся отдельно."),
        new("Военные суды", "Общий формат sudrf.ru", "Через федеральный парсер", "Все варианты разметки ещё требуют отдельной проверки."),
        new("Московские суды и Мосгорсуд", "Карточки, поиск по УИД и участнику", "Парсер moscow", "Смена номера и ссылки материала отражается в сохранённых версиях карточки."),
        new("Мировые судьи Москвы", "Карточки mos-sud.ru", "Парсер moscow_magistrate", "Автоматический поиск зависит от возможностей источника."),
        new("Мировые судьи регионов на msudrf.ru", "Прямые карточки", "Парсер federal_magistrate", "Региональные шаблоны отличаются; неподдержанная разметка даёт ошибку."),
        new("Мировые судьи Санкт-Петербурга", "Карточки через API самого суда", "Парсер spb_magistrate", "Прямая загрузка выполняется только по вашей команде."),
        new("Мировые судьи Татарстана", "Прямые карточки", "Парсер tatarstan_magistrate", "Для поиска по региону используйте наблюдение Soltedex."),
        new("Арбитражные суды и СИП — КАД", "Загрузка данных карточки из JSON-файла", "Парсер kad, браузерный контур", "Прямой автоматический HTTP может блокироваться. Для регулярного контроля используйте Soltedex."),
        new("Верховный Суд РФ", "Прямые карточки и поиск по УИД", "Парсер vsrf", "Источник меняет ссылки; неподтверждённые связи не объединяются автоматически."),
        new("Иные региональные порталы мировых судей", "Требуется отдельный адаптер", "Зависит от поддержки сервером", "Наличие суда в каталоге не подтверждает работу всех операций."),
        new("Конституционный Суд РФ", "Адаптер ещё не реализован", "Адаптер отсутствует в текущем реестре", "Входит в целевой полный охват; готовая поддержка не заявляется.")
    ];
    /// <summary>
    /// Joins the non-empty date, time, name and result with " · "; Place is left out, so Diff
    /// treats events differing only by place as the same. Example: date D, empty time, name N,
    /// empty result give "D · N".
    /// </summary>
    internal static string FormatEventLine(CanonicalEvent e) => string.Join(" · ", new[] { e.Date, e.Time, e.Name, e.Result }.Where(v => v.Length > 0));
}
