/*
 * Covers the path from tracked cases and monitoring requests to a priced order, and from the order
 * to the letter, the CSV and the history entry that records it. Compose takes the requests, the
 * case groups formed by Standalone or Group, the cards and a tariff. The resulting order feeds the
 * letter, the entry and the status text, so the tests build them in that sequence. Helpers for
 * titles, plurals, money, kinds, numbers, questions and CSV cells are tested on their own, and a
 * last test covers the estimate and the MIME draft path.
 */
using System.Text;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core.Tests;

public class LegalControlTests
{
    const string Uid = "77RS0001-01-2024-000001-01";

    /// <summary>
    /// Each card gets a fresh random URL suffix, so cards never match by URL and only number, uid
    /// and court tell them apart.
    /// </summary>
    static TrackedCase Card(string number, string uid = "", string court = "Тверской районный суд", params (string Role, string Name)[] parties) => new()
    {
        Url = "https://mos-gorsud.ru/rs/tverskoj/services/cases/civil/details/" + Guid.NewGuid(),
        Data = new CanonicalCase
        {
            Case = new CanonicalCaseHeader { Number = number, Uid = uid, CourtName = court },
            Parties = [.. parties.Select(p => new CanonicalParty { Role = p.Role, RoleRaw = p.Role, Name = p.Name })],
        },
    };

    static Observation Request(MonitoringRequestKind kind, string input, params TrackedCase[] cards) =>
        new() { Kind = kind, Input = input, CaseIds = [.. cards.Select(c => c.Id)] };

    /// <summary>
    /// Builds a participant filter over a given number of distinct court sites. The broad flag
    /// appends a selection item, which makes the order treat the search as negotiable rather than
    /// fixed-price.
    /// </summary>
    static Observation Search(string person, int sites, bool broad, params TrackedCase[] cards)
    {
        Observation search = Request(MonitoringRequestKind.Filter, person, cards);
        search.Courts = [.. Enumerable.Range(1, sites).Select(i => new CourtSetItem { Court = new CourtSetCourt { Name = "Суд " + i, Website = $"https://court{i}.sudrf.ru/" } })];
        if (broad) search.Courts.Add(new CourtSetItem { Kind = "selection", Portal = "moscow" });
        return search;
    }

    [Fact]
    public void SelectedCasesBecomeAPricedOrderLetterAndHistoryEntry()
    {
        // The first and appeal cards share a uid, so they form one case group. The standalone card
        // has no uid and forms another, and the found card is tied to the search.
        TrackedCase first = Card("2-1/2024", Uid, "Тверской районный суд", ("Истец", "ООО «Альфа»"), ("Ответчик", "Орлов О. О."));
        TrackedCase appeal = Card("33-5/2024", Uid, "Московский городской суд");
        TrackedCase standalone = Card("2-9/2024");
        TrackedCase found = Card("2-7/2024", "77RS0002-01-2024-000007-07");
        Observation byLink = Request(MonitoringRequestKind.DirectUrl, first.Url, first);
        Observation byUid = Request(MonitoringRequestKind.Uid, Uid.ToLowerInvariant(), appeal);
        Observation search = Search("Орлов", 7, false, found);
        Observation broad = Search("Орлова", 1, true);
        Observation[] requests = [byLink, byUid, search, broad];
        TrackedCase[] cards = [first, appeal, standalone, found];

        // Both cards of the shared-uid group and the standalone card are monitored, but the card
        // found by the search is not.
        LegalControlOrder order = LegalControl.Compose(requests, LegalControl.Standalone(requests, cards, []), cards, LegalControlTariff.Standard);

        // The counts are two case groups, one priced participant search (the broad one is
        // negotiable and not counted here), and two sources beyond the included ones for the
        // seven-site search.
        Assert.Equal((2, 1, 2), (order.CaseCount, order.ParticipantCount, order.ExtraSources));
        // The expected total is written out by its parts, 5000 + 2·1000 + 2·100 = 7200, the figure
        // the price text shows with a non-breaking thousands space.
        Assert.Equal(5000 + 2 * 1000 + 2 * 100, order.Monthly);
        Assert.Equal([broad], order.Negotiable);
        Assert.Equal([first.Id, appeal.Id, standalone.Id], order.MonitoredCaseIds);
        // The summary counts both participant searches, including the negotiable one, even though
        // ParticipantCount does not.
        Assert.Equal("2 дела и 2 запроса по участникам", order.Summary);
        Assert.Equal("7\u00A0200 ₽ в месяц и поиск по региону или стране по согласованию", order.PriceText);

        // The phone number is passed with surrounding spaces, and the contact line shows it
        // trimmed.
        var letter = new LegalControlLetter("Иван", " +7 900 000-00-00 ", "", "Срочно", order, cards, LegalControlTariff.Standard, new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero));
        Assert.Contains("Под контроль: 2 дела и 2 запроса по участникам\nПредварительный расчёт: 7\u00A0200 ₽ в месяц", letter.Body);
        Assert.Contains("источников сверх включённых: 2 по 100 ₽", letter.Body);
        Assert.Contains("Контакт: Иван, +7 900 000-00-00\n", letter.Body);
        // Each case line joins number, court and the plaintiff–defendant pair; cards without
        // parties end after the court.
        Assert.Contains("\n• 2-1/2024 · Тверской районный суд · ООО «Альфа» - Орлов О. О.\n• 33-5/2024 · Московский городской суд\n• 2-9/2024 · Тверской районный суд\n", letter.Body);
        // A long court list is cut to two names plus a count of the rest, so seven sites show two
        // names and "and 5 more".
        Assert.Contains("• Орлов · Суд 1, Суд 2 и ещё 5 · найдено 1 дело", letter.Body);
        // The attachment is UTF-8 CSV with a BOM and CRLF rows. With the BOM removed it has a
        // header plus four rows numbered from 1, the last being the standalone case.
        string[] rows = Encoding.UTF8.GetString(letter.Attachment).TrimStart('\uFEFF').Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(5, rows.Length);
        Assert.StartsWith("1;Дело по ссылке;mos-gorsud.ru;2-1/2024;" + Uid + ";", rows[1]);
        Assert.StartsWith("4;Отдельное дело;;2-9/2024;", rows[4]);


        // The history entry copies the monitored case ids and all four request ids, including the
        // negotiable one.
        LegalControlEntry entry = LegalControlEntry.Create(order, "local");
        Assert.Equal(order.MonitoredCaseIds, entry.Cases);
        Assert.Equal(requests.Select(r => r.Id), entry.Requests);
        Assert.Equal("4 запроса", LegalControl.HistoryScope(entry));
        Assert.StartsWith("Письмо подготовлено · ", LegalControl.StatusText([appeal.Id], [], [entry]));
        // A case reached only through a search is not among the entry's cases, so it gets no
        // status text.
        Assert.Equal("", LegalControl.StatusText([found.Id], [], [entry]));
    }

    [Fact]
    public void LongListIsPreviewedAndMailLinkKeptWithinItsLimit()
    {
        TrackedCase[] many = [.. Enumerable.Range(1, 25).Select(i => Card($"2-{i}/2024"))];
        LegalControlOrder order = LegalControl.Compose([], LegalControl.Group(many), many, LegalControlTariff.Standard);
        var letter = new LegalControlLetter("Иван", "", "", "", order, many, LegalControlTariff.Standard);
        // With 25 ungrouped cards the price is 5000 + 24·1000. The letter previews only 20 case
        // lines, while the full body keeps all 25.
        Assert.Equal(5000 + 24 * 1000, order.Monthly);
        Assert.Contains("Полный список (25 дел)", letter.Body);
        Assert.Equal(20, letter.Body.Split('\n').Count(line => line.StartsWith("• ")));
        Assert.Equal(25, letter.FullBody.Split('\n').Count(line => line.StartsWith("• ")));

        // The mailto body names the two saved files for the user to attach, and the whole URI
        // stays within MailtoLimit.
        Uri mailto = letter.MailtoUri(LegalControlFirm.Email, "C:\\tmp\\a.csv", "C:\\tmp\\a.txt");
        Assert.True(mailto.OriginalString.Length <= LegalControlLetter.MailtoLimit);
        Assert.Equal("mailto:control@firm.example?subject=Заявка на «Живой контроль»&body=Прошу подключить «Живой контроль» для моих дел.\n\nПрикрепите таблицу вручную: C:\\tmp\\a.csv\nПолный текст заявки: C:\\tmp\\a.txt",
            Uri.UnescapeDataString(mailto.OriginalString));
        // Each of the 200 Cyrillic letters percent-encodes to six characters, so two such paths
        // far exceed the limit, and the body falls back to a generic sentence without paths.
        string path = "C:\\" + new string('п', 200) + ".csv";
        Assert.EndsWith("Полный текст заявки и таблица сохранены в CaseTracker; приложу их вручную.", Uri.UnescapeDataString(letter.MailtoUri("a@b.example", path, path).OriginalString));
    }

    [Fact]
    public void OnlyNegotiableSearchesHaveNoFixedPrice()
    {
        Observation broad = Search("Орлов", 1, true);
        // With only a negotiable search there is no fixed part, so the price text is just the
        // negotiable phrase; without a tariff it is null.
        LegalControlOrder order = LegalControl.Compose([broad], [], [], LegalControlTariff.Standard);

        Assert.Equal("по согласованию", order.PriceText);
        Assert.Equal("1 запрос по участникам", order.Summary);
        Assert.Contains("Поиск по региону или всей стране: стоимость по согласованию.", LegalControl.Hint(order, LegalControlTariff.Standard));
        Assert.Null(LegalControl.Compose([broad], [], [], null).PriceText);
    }

    [Fact]
    public void SourcesAreCountedPerSiteAndCardsGroupedByUid()
    {
        // Three sources, none broad: two sites, the first site again without scheme, and the kad
        // portal given both as an item and as the court URL.
        Observation search = Search("Орлов", 2, false);
        search.Courts.Add(new CourtSetItem { Court = new CourtSetCourt { Name = "Тот же сайт", Website = "court1.sudrf.ru" } });
        search.Courts.Add(new CourtSetItem { Portal = "kad" });
        search.CourtUrl = "https://kad.arbitr.ru/";
        Assert.Equal(new SearchSourceInfo(3, false), LegalControl.Sources(search));

        TrackedCase older = Card("2-1/2024", Uid.ToLowerInvariant());
        TrackedCase newer = Card("33-1/2024", Uid);
        // The card with the lower-case uid has the older success time, so the group lists it
        // first. Key comes out upper-case, while Uid keeps that first card's spelling.
        older.LastSuccessAt = DateTimeOffset.UnixEpoch;
        newer.LastSuccessAt = DateTimeOffset.UnixEpoch.AddDays(1);
        TrackedCase archived = Card("2-3/2024");
        archived.MonitoringMode = MonitoringMode.Archived;
        // Archived cards are left out of the groups unless their id is in the third argument, as
        // the next call shows by returning two groups.
        LegalCaseGroup group = Assert.Single(LegalControl.Standalone([], [newer, older, archived], []));
        Assert.Equal((Uid, Uid.ToLowerInvariant()), (group.Key, group.Uid));
        Assert.Equal([older, newer], group.Cards);
        Assert.Equal(2, LegalControl.Standalone([], [newer, archived], [archived.Id]).Count);
    }

    /// <summary>
    /// Uid input that looks like an arbitration number is titled as one, with a four-digit year. A
    /// real uid is trimmed, a link is titled by its host, and a filter uses its own trimmed title
    /// or a generic label.
    /// </summary>
    [Theory]
    [InlineData(MonitoringRequestKind.Uid, "a40-1/24", "", "Номер в КАД А40-1/2024")]
    [InlineData(MonitoringRequestKind.Uid, " " + Uid, "", "УИД " + Uid)]
    [InlineData(MonitoringRequestKind.DirectUrl, "vsrf.ru/lk/practice/cases/1", "", "vsrf.ru")]
    [InlineData(MonitoringRequestKind.Filter, "", "", "Поиск по участникам")]
    [InlineData(MonitoringRequestKind.Filter, "Орлов", " Мой запрос ", "Мой запрос")]
    public void RequestTitleFollowsItsKind(MonitoringRequestKind kind, string input, string title, string expected)
    {
        Assert.Equal(expected, LegalControlText.Title(new Observation { Kind = kind, Input = input, Title = title }));
    }

    /// <summary>
    /// Russian plurals: 1 and 21 take the singular, 3 the "few" form, and 12 and 111 the "many"
    /// form, because numbers ending in 11–14 override the last digit.
    /// </summary>
    [Theory]
    [InlineData(1, "1 дело")]
    [InlineData(3, "3 дела")]
    [InlineData(12, "12 дел")]
    [InlineData(21, "21 дело")]
    [InlineData(111, "111 дел")]
    public void PluralFollowsRussianRules(int count, string expected)
    {
        Assert.Equal(expected, LegalControlText.Plural(count, "дело", "дела", "дел"));
    }

    [Fact]
    public void TextHelpersFormatMoneyKindsNumbersAndQuestions()
    {
        // Thousands are grouped with non-breaking spaces, and the minus sign stays in front.
        Assert.Equal("1\u00A0234\u00A0567 ₽", LegalControlText.Rubles(1234567));
        Assert.Equal("-1\u00A0500 ₽", LegalControlText.Rubles(-1500));
        // Kinds come from a JSON array or a comma list. Known kinds get labels, "all" is dropped,
        // and unknown kinds are lower-cased, so "all" alone gives an empty string.
        Assert.Equal("гражданские, коап, other", LegalControlText.KindLabels("[\"civil\",\"adm_offense\",\"all\",\"OTHER\"]"));
        Assert.Equal("уголовные", LegalControlText.KindLabels("criminal, "));
        Assert.Equal("", LegalControlText.KindLabels("\"all\""));

        // A kad card without a number is identified by its uid as a card identifier; a card with
        // neither number nor uid falls back to its URL.
        TrackedCase kad = Card("", "0a1b2c3d-0000-4000-8000-000000000003");
        kad.Data.ParserId = "kad";
        Assert.Equal("Идентификатор карточки 0a1b2c3d-0000-4000-8000-000000000003", LegalControlText.NumbersLine(LegalControl.Group([kad])[0]));
        TrackedCase bare = Card("");
        Assert.Equal(bare.Url, LegalControlText.NumbersLine(LegalControl.Group([bare])[0]));

        // The short judge values are quoted as before and after, but the 181-character old value
        // is reported only as changed.
        var change = new CaseChange { At = new DateTimeOffset(2024, 3, 5, 12, 0, 0, TimeSpan.Zero), Fields = [new("Судья", "Иванов", "Петров"), new("Текст", new string('а', 181), "")] };
        Assert.Equal("Прошу пояснить, что означает изменение от 05.03.2024 по делу 2-1/2024, Тверской районный суд, и подсказать, что делать.\nСудья: было «Иванов», стало «Петров»\nТекст: изменилось",
            LegalControlText.Question(change, Card("2-1/2024")));
    }

    [Fact]
    public void CsvCellsAreQuotedAndFormulasDefused()
    {
        // Cells that start with "=" or "-" or contain a semicolon, plus one future and one past
        // event.
        TrackedCase card = Card("=HYPERLINK(\"x\")", "", "Суд; первый", ("Истец", "-5"));
        card.Data.Events = [new() { Name = "Судебное заседание", Date = "2099-01-01", Time = "10:00" }, new() { Name = "Прошлое заседание", Date = "2000-01-01" }];
        string text = Encoding.UTF8.GetString(LegalControlText.Csv([("Отдельное дело", "", LegalControl.Group([card])[0])]));
        Assert.StartsWith("\uFEFFДело №;Под контроль как;", text);
        // In the new CSV, a leading "=" gets an apostrophe and the cell is quoted with inner
        // quotes doubled, and the court with a semicolon is quoted. The party cell starts with its
        // role, so it needs no prefix, and only the future event appears.
        Assert.Contains("\r\n1;Отдельное дело;;\"'=HYPERLINK(\"\"x\"\")\";;\"Суд; первый\";;;Истец: -5;01.01.2099 10:00;;https://", text);
        Assert.EndsWith("\r\n", text);

        // The older CSV quotes every cell and prefixes "-5" as well; passing the same card twice
        // gives one data row.
        string legacy = LegalControl.Csv([card, card]);
        Assert.Equal("УИД;Номер;Суд;Участники;Ссылка", legacy.Split("\r\n")[0]);
        Assert.Contains("\"\";\"'=HYPERLINK(\"\"x\"\")\";\"Суд; первый\";\"'-5\";", legacy);
        Assert.Single(legacy.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1));
    }

    [Fact]
    public void LegacyDraftBecomesAnEstimateAndADraftMail()
    {
        TrackedCase card = Card("2-1/2024");
        Observation broad = Search("Орлов", 1, true);
        // The estimate for one card and one negotiable search ends with 5000, which the caption
        // gives as the preliminary monthly amount, followed by the regional negotiation note.
        LegalControlEstimate estimate = LegalControl.Estimate([broad], [card], [card], LegalControlProvider.Default);
        Assert.Equal(new LegalControlEstimate(1, 0, 0, 1, 5000), estimate);
        Assert.StartsWith("Дел: 1 · Запросов по участникам: 1 · Предварительно ", estimate.Caption);
        Assert.EndsWith(" ₽/мес.; региональный поиск — по согласованию", estimate.Caption);

        var draft = new LegalControlDraft(Guid.NewGuid(), "Иван", "+7 900", "Срочно", null, [card.Id], DateTimeOffset.UtcNow, "Черновик");
        // The draft is a MIME message marked unsent, with a base64 UTF-8 subject. Splitting on the
        // boundary built from the draft id gives four pieces: the preamble, the text part, the CSV
        // part and the closing marker.
        string mail = LegalControl.Email(LegalControlProvider.Default, draft, estimate, "csv;text", "• Орлов");
        Assert.StartsWith("To: control@legal-bureau.example\r\nSubject: =?utf-8?B?", mail);
        Assert.Contains("X-Unsent: 1\r\n", mail);
        string[] parts = mail.Split("--CaseTracker-" + draft.Id.ToString("N"));
        Assert.Equal(4, parts.Length);
        string Decode(string part) => Encoding.UTF8.GetString(Convert.FromBase64String(part.Split("\r\n\r\n")[1]));
        // Each part's content is base64 after the blank line. The text starts with the contact
        // details and the estimate caption, and the CSV part gets a BOM in front.
        Assert.Contains("Иван\nСвязь: +7 900\nСрочно\n\n" + estimate.Caption, Decode(parts[1]));
        Assert.Equal("\uFEFFcsv;text", Decode(parts[2]));
    }
}
