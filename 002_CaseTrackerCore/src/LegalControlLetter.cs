/*
 * Builds the e-mail request for «Живой контроль» from an order and the loaded case cards. The
 * constructor assembles three parts: a header of order, pricing and contact lines, a list of case
 * lines, and a list of search-request lines. It joins them twice. Body shows at most PreviewLimit
 * case lines and points to the attachment, while FullBody lists every case line. The same order
 * and cards also feed the CSV attachment rows, and MailtoUri shortens Body step by step until the
 * link fits MailtoLimit.
 */
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core;

/// <summary>Письмо-заявка на «Живой контроль»: текст письма, полный текст заявки и таблица дел во вложении.</summary>
public sealed class LegalControlLetter
{
    /// <summary>
    /// Maximum number of case lines placed in Body. With more lines, Body only states the total and
    /// refers to the attachment.
    /// </summary>
    public const int PreviewLimit = 20;
    /// <summary>безопасная общая длина mailto-ссылки после URL-кодирования.</summary>
    public const int MailtoLimit = 1900;
    public string Body { get; }
    public string FullBody { get; }
    public string AttachmentName { get; }
    public byte[] Attachment { get; }
    /// <summary>
    /// Tries three bodies in turn: Body plus the file paths, then a one-line request plus the
    /// paths, then a fixed sentence with no paths. Length is measured after escaping, and each
    /// Cyrillic letter escapes to six characters, so the limit is reached quickly. The last
    /// fallback is returned even if it still exceeds the limit.
    /// </summary>
    public Uri MailtoUri(string email, string csvPath, string textPath)
    {
        string Link(string body) => $"mailto:{email}?subject={Uri.EscapeDataString(Subject)}&body={Uri.EscapeDataString(body)}";
        var tail = "\n\nПрикрепите таблицу вручную: " + csvPath + "\nПолный текст заявки: " + textPath;
        var link = Link(Body + tail);
        if (link.Length > MailtoLimit) link = Link("Прошу подключить «Живой контроль» для моих дел." + tail);
        if (link.Length > MailtoLimit) link = Link("Прошу подключить «Живой контроль» для моих дел. Полный текст заявки и таблица сохранены в CaseTracker; приложу их вручную.");
        return new Uri(link);
    }
    public string Subject { get; } = "Заявка на «Живой контроль»";

    public LegalControlLetter(string contactName, string contactPhone, string contactEmail, string message,
        LegalControlOrder order, IReadOnlyList<TrackedCase> cards, LegalControlTariff tariff, DateTimeOffset? date = null)
    {
        // The name uses the local calendar date of the given or current moment. Passing the same
        // date therefore always yields the same attachment name.
        var stamp = (date ?? DateTimeOffset.Now).ToLocalTime();
        AttachmentName = $"Живой контроль - дела {stamp:dd.MM.yyyy}.csv";
        var head = Head(contactName, contactPhone, contactEmail, message, order, tariff);
        var lines = CaseLines(order, cards);
        var searchLines = order.Requests.Where(r => LegalControl.Kind(r) == LegalRequestKind.Search)
            .Select(r => SearchLine(r, cards)).ToList();
        // The "-- " line, with its trailing space, is the conventional e-mail signature separator.
        var tail = new[] { "", "-- ", "Отправлено из приложения CaseTracker" };
        var mail = new List<string>(head);
        // Only the first PreviewLimit case lines go into Body, but every search line is kept.
        mail.AddRange(CallList([.. lines.Take(PreviewLimit)], searchLines));
        mail.Add(string.Empty);
        // For example, 25 case lines exceed 20, so the note states "25 дел" and names the
        // attachment. With 12 lines, the generic note is used instead.
        mail.Add(lines.Count > PreviewLimit
            ? $"Полный список ({LegalControlText.Plural(lines.Count, "дело", "дела", "дел")}) и дела, уже найденные поиском по участникам, - в приложенной таблице «{AttachmentName}»."
            : "Стадии, стороны, ссылки на сайты судов и дела, уже найденные поиском по участникам, - в приложенной таблице «" + AttachmentName + "».");
        Body = string.Join("\n", mail.Concat(tail));
        FullBody = string.Join("\n", head.Concat(CallList(lines, searchLines)).Concat(tail));
        Attachment = LegalControlText.Csv(CsvRows(order, cards));
    }


    /// <summary>
    /// Pricing lines appear only when a tariff is given and the order has a monthly figure. Name,
    /// phone, email and message must be non-null, because Trim is called on each.
    /// </summary>
    private static List<string> Head(string name, string phone, string email, string message,
        LegalControlOrder order, LegalControlTariff tariff)
    {
        var lines = new List<string>
        {
            "Прошу подключить услугу «Живой контроль» для моих судебных дел.",
            "",
            "Под контроль: " + order.Summary,
        };
        if (tariff != null && order.Monthly.HasValue)
        {
            // When CaseCount plus ParticipantCount is zero, the estimate is omitted, though the
            // negotiable-search line below can still appear.
            if (order.CaseCount + order.ParticipantCount > 0)
            {
                var estimate = "Предварительный расчёт: " + LegalControlText.Rubles(order.Monthly.Value) + " в месяц (" + tariff.Terms;
                if (order.ExtraSources > 0)
                    estimate += $"; источников сверх включённых: {order.ExtraSources} по {LegalControlText.Rubles(tariff.ExtraSource)}";
                lines.Add(estimate + ").");
            }
            if (order.Negotiable.Count > 0)
                lines.Add("Поиск по региону или всей стране (" + LegalControlText.Plural(order.Negotiable.Count, "запрос", "запроса", "запросов") + "): стоимость по согласованию.");
        }
        if (order.ParticipantTotal > 0)
            lines.Add("Разбор дел, уже найденных поиском по участникам, входит в первый месяц.");
        // Blank parts are dropped, so a missing phone gives "Контакт: name, email" with no empty
        // slot.
        var contacts = string.Join(", ", new[] { name, phone, email }.Select(p => p.Trim()).Where(p => p.Length > 0));
        lines.Add("Контакт: " + contacts);
        var note = message.Trim();
        if (note.Length > 0)
            lines.AddRange(["", "Комментарий:", note]);
        return lines;
    }

    /// <summary>
    /// Emits one bullet per case group for each non-search request, a placeholder bullet for
    /// requests whose cards are not loaded, and then bullets for the order's separate cases.
    /// Distinct removes identical lines, so a case that renders the same way from two sources is
    /// listed once.
    /// </summary>
    private static List<string> CaseLines(LegalControlOrder order, IReadOnlyList<TrackedCase> cards)
    {
        var lines = new List<string>();
        foreach (var request in order.Requests)
        {
            if (LegalControl.Kind(request) == LegalRequestKind.Search) continue;
            IReadOnlyList<LegalCaseGroup> groups = LegalControl.Group(LegalControl.CardsFor(request, cards));
            if (groups.Count == 0)
            {
                string label;
                if (LegalControl.Kind(request) == LegalRequestKind.Uid)
                {
                    // A UID input that normalizes as an arbitration case number is labelled as a
                    // КАД number. Otherwise the trimmed input is shown as a УИД.
                    var number = ArbitrCaseNumber.Normalize(request.Input);
                    label = number != null ? "Номер в КАД " + number : "УИД " + request.Input.Trim();
                }
                else
                {
                    label = request.Input.Trim();
                }
                lines.Add("• " + label + " (карточка дела ещё не загружена)");
            }
            else
            {
                lines.AddRange(groups.Select(LegalControlText.BundleLine));
            }
        }
        lines.AddRange(order.Cases.Select(LegalControlText.BundleLine));
        return lines.Distinct().ToList();
    }

    private static string SearchLine(Observation request, IReadOnlyList<TrackedCase> cards)
    {
        var parts = new List<string> { LegalControlText.Title(request) };
        var input = request.Input.Trim();
        // The input is added only when it is non-empty and not already contained in the title
        // (ignoring case), so it is never repeated.
        if (input.Length > 0 && !LegalControlText.Title(request).Contains(input, StringComparison.OrdinalIgnoreCase))
            parts.Add(input);
        var subtitle = LegalControlText.Subtitle(request);
        if (subtitle.Length > 0) parts.Add(subtitle);
        var from = LegalControlText.ShownDate(request.From);
        var until = LegalControlText.ShownDate(request.Until);
        // Both dates give "с … по …", a single date gives an open-ended range, and no dates add
        // nothing.
        if (from.Length > 0 && until.Length > 0) parts.Add("зарегистрированы с " + from + " по " + until);
        else if (from.Length > 0) parts.Add("зарегистрированы с " + from);
        else if (until.Length > 0) parts.Add("зарегистрированы по " + until);
        var kinds = LegalControlText.KindLabels(request.CaseKinds);
        if (kinds.Length > 0) parts.Add(kinds);
        // Counts case groups rather than cards, matching how CaseLines and CsvRows count.
        var found = LegalControl.Group(LegalControl.CardsFor(request, cards)).Count;
        parts.Add("найдено " + LegalControlText.Plural(found, "дело", "дела", "дел"));
        if (LegalControl.Sources(request).Broad) parts.Add("стоимость по согласованию");
        return "• " + string.Join(" · ", parts);
    }

    /// <summary>
    /// Unlike CaseLines, this includes search requests and does not deduplicate. A request with no
    /// loaded cards adds no row. Each row records how the case entered the order, the request title
    /// and the case group. Separate cases get an empty request column.
    /// </summary>
    private static List<(string Origin, string Request, LegalCaseGroup Group)> CsvRows(LegalControlOrder order, IReadOnlyList<TrackedCase> cards)
    {
        var rows = new List<(string Origin, string Request, LegalCaseGroup Group)>();
        foreach (var request in order.Requests)
        {
            // Uid and Url requests are labelled by kind. Every other kind, including Search, is
            // labelled as found by participant search.
            var origin = LegalControl.Kind(request) switch
            {
                LegalRequestKind.Uid => ArbitrCaseNumber.Normalize(request.Input) != null ? "Дело по номеру в КАД" : "Дело по УИД",
                LegalRequestKind.Url => "Дело по ссылке",
                _ => "Найдено поиском по участникам",
            };
            foreach (var group in LegalControl.Group(LegalControl.CardsFor(request, cards)))
                rows.Add((origin, LegalControlText.Title(request), group));
        }
        foreach (var group in order.Cases)
            rows.Add(("Отдельное дело", "", group));
        return rows;
    }

    /// <summary>
    /// Each section gets a blank line and heading only when it has lines, so an order without
    /// searches shows no empty «Поиск по участникам» heading.
    /// </summary>
    private static List<string> CallList(IReadOnlyList<string> caseLines, List<string> searches)
    {
        var lines = new List<string>();
        if (caseLines.Count > 0)
            lines.AddRange(["", "Дела:", .. caseLines]);
        if (searches.Count > 0)
            lines.AddRange(["", "Поиск по участникам:", .. searches]);
        return lines;
    }
}
