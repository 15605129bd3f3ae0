/*
 * Runs CourtPageParser.ParseCanonical on small HTML fixtures, one per page layout, after
 * CourtAddressValidator turns each URL into an address. The tests show which markup each layout
 * reads and which fallbacks apply when a block is missing. A page for another card, a blocked page
 * or an incomplete page raises CourtMonitoringException with a Retryable flag. CourtPageEncoding
 * is checked on raw bytes in UTF-8 and Windows-1251.
 */
using System.Text;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core.Tests;

public class CourtPageParserTests
{
    /// <summary>
    /// ParseCanonical takes a validated address, not the raw string, so validation must pass first.
    /// The fixed time at UTC+3 lets ParsedAt be compared as an exact string.
    /// </summary>
    static CanonicalCase Parse(string url, string html)
    {
        Assert.True(CourtAddressValidator.TryValidateCaseUrl(url, out var address, out var error), error);
        return new CourtPageParser().ParseCanonical(html, address!, new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.FromHours(3)));
    }

    /// <summary>
    /// These helpers flatten results to tuples and pipe-joined strings so a whole list is checked
    /// in one assertion. An empty field shows as nothing between two pipes.
    /// </summary>
    static (string, string)[] Parties(CanonicalCase result) => [.. result.Parties.Select(party => (party.Role, party.Name))];

    static string[] Events(CanonicalCase result) =>
        [.. result.Events.Select(item => string.Join("|", item.Date, item.Time, item.Name, item.Place, item.Result))];

    [Fact]
    public void MoscowCasePageYieldsNumberCourtAndParties()
    {
        // The type is the page title after the pipe, the court is the breadcrumb link, and parties
        // are the text after each bold role label.
        const string html = """
            <html><head><title>Карточка | Гражданское дело</title></head><body>
            <ul class="breadcrumb"><li><a href="/rs/tverskoj">Тверской районный суд</a></li></ul>
            <div class="detail-cart">
              <div class="row_card"><div class="left">Номер дела</div><div class="right">Дело № 02-1234/2025</div></div>
              <div class="row_card"><div class="left">Судья</div><div class="right">Иванова А. А.</div></div>
              <div class="row_card"><div class="left">Стороны</div><div class="right">
                <strong>Истец:</strong> ООО «Ромашка» <strong>Ответчик:</strong> Петров П. П.</div></div>
            </div>
            <div id="state-history"><table><tr><th>Дата и время</th><th>Состояние</th><th>Зал</th></tr>
              <tr><td>15.02.2025 10:30</td><td>Судебное заседание</td><td>405</td></tr></table></div>
            </body></html>
            """;

        CanonicalCase result = Parse("https://mos-gorsud.ru/rs/tverskoj/services/cases/civil/details/0a1b2c3d-0000-4000-8000-000000000001", html);

        // The number keeps only the part after the case word and number sign.
        Assert.Equal("02-1234/2025", result.Case.Number);
        Assert.Equal("Гражданское дело", result.Case.Type);
        Assert.Equal("Тверской районный суд", result.Case.CourtName);
        Assert.Equal("Иванова А. А.", result.Case.Judge);
        Assert.Equal([("plaintiff", "ООО «Ромашка»"), ("defendant", "Петров П. П.")], Parties(result));
        // The date-and-time cell is split into Date and Time, the hall column becomes Place, and
        // Result stays empty.
        Assert.Equal(["2025-02-15|10:30|Судебное заседание|405|"], Events(result));
        Assert.Equal(("mos-gorsud", "moscow"), (result.Source, result.ParserId));
        // ParsedAt keeps the offset of the time passed in instead of converting it to UTC.
        Assert.Equal("2024-05-01T12:00:00+03:00", result.ParsedAt);
    }

    [Fact]
    public void OlderMoscowMagistrateMarkupFallsBackToHeadingTextAndPath()
    {
        // With no breadcrumb or row_card rows, the number comes from the h1 text before the pipe.
        // Parties come from comma-separated labelled text in plain row divs, and the court name is
        // built from section 312 in the path.
        const string html = """
            <html><body><h1>Дело № 2-77/2025 | Мировой судья</h1><div class="detail-cart">
            <div class="row"><div class="left">Стороны</div><div class="right">Истец: ООО «Ромашка», Ответчик: Петров П. П.</div></div>
            </div></body></html>
            """;

        CanonicalCase result = Parse("https://7mos-sud.ru/312/cases/civil/details/0a1b2c3d", html);

        Assert.Equal(("2-77/2025", "Судебный участок мирового судьи № 312", "moscow_magistrate"), (result.Case.Number, result.Case.CourtName, result.ParserId));
        Assert.Equal([("plaintiff", "ООО «Ромашка»"), ("defendant", "Петров П. П.")], Parties(result));
        // Url is the primary-host form the validator produced, although the mirror was requested.
        Assert.Equal("https://mos-sud.ru/312/cases/civil/details/0a1b2c3d", result.Url);
    }

    /// <summary>
    /// The sudrf layout uses three tab containers. cont1 holds header label/value rows, cont2 the
    /// events and cont3 the parties, each after a title row and, for the tables, a header row.
    /// </summary>
    const string SudrfPage = """
        <html><body><h5 class="heading_title">Ленинский районный суд г. Екатеринбурга</h5>
        <div class="casenumber">ДЕЛО № 2-100/2024</div>
        <div id="cont1"><table>
          <tr><td>ДЕЛО</td></tr>
          <tr><td>Уникальный идентификатор дела</td><td>66RS0004-01-2024-000123-45</td></tr>
          <tr><td>Дата поступления</td><td>10.01.2024</td></tr>
          <tr><td>Категория дела</td><td>Иски о взыскании сумм</td></tr>
          <tr><td>Судья</td><td>Сидоров С. С.</td></tr>
          <tr><td>Текущее состояние</td><td>Рассмотрено</td></tr>
        </table></div>
        <div id="cont2"><table>
          <tr><th>ДВИЖЕНИЕ ДЕЛА</th></tr>
          <tr><th>Наименование события</th><th>Дата</th><th>Время</th><th>Место проведения</th><th>Результат события</th></tr>
          <tr><td>Судебное заседание</td><td>20.02.2024</td><td>11:00</td><td>каб. 3</td><td>Решение вынесено</td></tr>
        </table></div>
        <div id="cont3"><table>
          <tr><th>СТОРОНЫ ПО ДЕЛУ (ТРЕТЬИ ЛИЦА)</th></tr>
          <tr><th>Вид лица, участвующего в деле</th><th>Фамилия / наименование</th><th>ИНН</th></tr>
          <tr><td>ИСТЕЦ</td><td>ООО «Альфа»</td><td>6600000001</td></tr>
          <tr><td>ОТВЕТЧИК</td><td>Орлов О. О.</td><td></td></tr>
        </table></div>
        </body></html>
        """;

    [Fact]
    public void SudrfCasePageYieldsHeaderPartiesAndEvents()
    {
        // case_uid from the query becomes InstanceId, kept apart from the UID read off the page.
        CanonicalCase result = Parse("https://leninskyekb--svd.sudrf.ru/modules.php?name=sud_delo&name_op=case&case_id=1&case_uid=u-1&delo_id=1540005", SudrfPage);

        Assert.Equal("2-100/2024", result.Case.Number);
        Assert.Equal("66RS0004-01-2024-000123-45", result.Case.Uid);
        Assert.Equal("u-1", result.Case.InstanceId);
        Assert.Equal("Ленинский районный суд г. Екатеринбурга", result.Case.CourtName);
        Assert.Equal(("2024-01-10", "Иски о взыскании сумм", "Сидоров С. С."), (result.Case.ReceiptDate, result.Case.Category, result.Case.Judge));
        // For this layout the current-state row fills Result.
        Assert.Equal("Рассмотрено", result.Case.Result);
        Assert.Equal([("plaintiff", "ООО «Альфа»"), ("defendant", "Орлов О. О.")], Parties(result));
        Assert.Equal("6600000001", result.Parties[0].Inn);
        Assert.Equal(["2024-02-20|11:00|Судебное заседание|каб. 3|Решение вынесено"], Events(result));
        Assert.Equal(("sudrf", "federal"), (result.Source, result.ParserId));
    }

    [Fact]
    public void CassationPageWithoutCourtHeadingIsNamedAfterItsHost()
    {
        // Removing the heading forces the fallback. On a cassation host the court name comes from
        // the number at the start of the host, so 2kas gives the second cassation court.
        string html = SudrfPage.Replace("<h5 class=\"heading_title\">Ленинский районный суд г. Екатеринбурга</h5>", "");

        CanonicalCase result = Parse("https://2kas.sudrf.ru/modules.php?name=sud_delo&name_op=case&case_id=7&delo_id=2800001", html);

        Assert.Equal("2-й кассационный суд общей юрисдикции", result.Case.CourtName);
        // The body is the sudrf fixture, so Source and ParserId follow the portal, not the markup.
        Assert.Equal(("cassation", "cassation"), (result.Source, result.ParserId));
        Assert.Equal(2, result.Parties.Count);
    }

    [Fact]
    public void FederalMagistratePageFallsBackToTextNumberColumnPartiesAndActText()
    {
        // There is no casenumber block, so the number is read from free text after the number
        // sign. Events sit in cont1, the cont3 parties are read column by column with the column
        // titles as roles, and the tab-content text becomes a document.
        const string html = """
            <html><body><div>ДЕЛО № 5-12/2024 о привлечении к ответственности</div>
            <div id="cont1"><table>
              <tr><td>ДВИЖЕНИЕ ДЕЛА</td></tr>
              <tr><td>Наименование события</td><td>Дата</td></tr>
              <tr><td>Рассмотрение дела по существу</td><td>01.03.2024</td></tr>
            </table></div>
            <div id="cont3"><table>
              <tr><td>Вид лица</td><td>Привлекаемое лицо</td><td>Потерпевший</td></tr>
              <tr><td>Лицо, участвующее в деле</td><td>Гусев Г. Г.</td><td>Лебедев Л. Л.</td></tr>
            </table></div>
            <div class="tab-content"><p>ПОСТАНОВЛЕНИЕ по делу об административном правонарушении</p></div>
            </body></html>
            """;

        CanonicalCase result = Parse("https://5.tat.msudrf.ru/modules.php?name=sud_delo&op=cs&case_id=123&delo_id=1540005", html);

        Assert.Equal("5-12/2024", result.Case.Number);
        // The liable person column maps to defendant and the victim column to plaintiff, in column
        // order.
        Assert.Equal([("defendant", "Гусев Г. Г."), ("plaintiff", "Лебедев Л. Л.")], Parties(result));
        Assert.Equal(["2024-03-01||Рассмотрение дела по существу||"], Events(result));
        Assert.Equal("ПОСТАНОВЛЕНИЕ по делу об административном правонарушении", Assert.Single(result.Documents).Text);
        Assert.Equal(("msudrf", "federal_magistrate"), (result.Source, result.ParserId));
    }

    [Fact]
    public void TatarstanMagistratePageYieldsHeaderPartiesEventsAndDocuments()
    {
        // Header rows sit in info-table, and parties are split by small-heading divs. The events
        // and documents tables are found by the h3 heading before each, and the court name is the
        // title before the pipe.
        const string html = """
            <html><head><title>Судебный участок № 5 по Советскому судебному району | Мировые судьи</title></head><body>
            <table class="info-table">
              <tr><td>Номер дела</td><td>2-55/2024</td></tr>
              <tr><td>Судья</td><td>Галиев Р. Р.</td></tr>
              <tr><td>Стороны</td><td>
                <div class="list-table__small-heading">Истец</div> <div>ПАО «Банк»</div>
                <div class="list-table__small-heading">Должник</div> <div>Хасанов Х. Х.</div></td></tr>
            </table>
            <h3>Движение дела</h3>
            <table><tr><th>Дата</th><th>Событие</th><th>Примечание</th></tr>
              <tr><td>12.02.2024</td><td>Вынесен судебный приказ</td><td>копия направлена</td></tr></table>
            <h3>Судебные документы</h3>
            <table><tr><th>Вид документа</th><th>Дата документа</th></tr>
              <tr><td>Судебный приказ</td><td>12.02.2024</td></tr></table>
            </body></html>
            """;

        CanonicalCase result = Parse("https://mirsud.tatarstan.ru/sovetsky-5/cases/details/555", html);

        Assert.Equal("2-55/2024", result.Case.Number);
        Assert.Equal("Судебный участок № 5 по Советскому судебному району", result.Case.CourtName);
        Assert.Equal("Галиев Р. Р.", result.Case.Judge);
        Assert.Equal([("plaintiff", "ПАО «Банк»"), ("defendant", "Хасанов Х. Х.")], Parties(result));
        Assert.Equal(["2024-02-12||Вынесен судебный приказ||"], Events(result));
        // The third column becomes Comment, not Result, which is why the joined event ends in two
        // empty fields.
        Assert.Equal("копия направлена", result.Events[0].Comment);
        Assert.Equal(("Судебный приказ", "2024-02-12"), (result.Documents[0].Type, result.Documents[0].Date));
    }

    /// <summary>
    /// Two proceedings share the page. The parser must pick the block whose data-subscribe-claim-id
    /// equals the number at the end of the URL, not the first block.
    /// </summary>
    const string VsrfPage = """
        <html><body>
        <div class="vs-items-body" data-subscribe-claim-id="99999">
          <div class="vs-items-additional-info">1-УД24-9.</div></div>
        <div class="vs-items-body" data-subscribe-claim-id="12345">
          <div class="vs-case-title">Дело № 5-КГ24-1 <span class="vs-items-title-extra">01.02.2024</span> Гражданское</div>
          <div class="vs-items-additional-info">5-КГ24-1.</div>
          <div class="vs-item-detail"><div class="col-md-3">Заявитель:</div><div class="col-md-7"><div>Иванов И. И.</div></div></div>
          <div class="vs-item-detail"><div class="col-md-3">Ответчики:</div><div class="col-md-7"><div>ООО «Бета»</div><div>АО «Гамма»</div></div></div>
          <div class="vs-item-detail"><div class="col-md-3">Представители:</div><div class="col-md-7"><div><span>Петров П. П.</span> (Иванов И. И.)</div></div></div>
          <div class="vs-item-detail"><div class="col-md-3">Судья:</div><div class="col-md-7">Сидоров С. С.</div></div>
          <div class="vs-item-detail"><div class="col-md-3"></div><div class="col-md-7"><span class="lato-bold-text">15.03.2024</span>
            Судебное заседание. Начало заседания: 10:30. Зал судебных заседаний: 5.</div></div>
        </div></body></html>
        """;

    [Fact]
    public void VsrfPagePicksTheRequestedProceeding()
    {
        CanonicalCase result = Parse("https://vsrf.ru/lk/practice/cases/12345", VsrfPage);

        // Type is the text after the date span in the title, that date becomes ReceiptDate, and
        // the court name is fixed for this portal.
        Assert.Equal(("5-КГ24-1", "12345", "Гражданское", "2024-02-01"), (result.Case.Number, result.Case.InstanceId, result.Case.Type, result.Case.ReceiptDate));
        Assert.Equal("Верховный Суд Российской Федерации", result.Case.CourtName);
        Assert.Equal("Сидоров С. С.", result.Case.Judge);
        // Plural labels give one party per inner div. A representative becomes other, with the
        // bracketed name stored under Extra.
        Assert.Equal([("plaintiff", "Иванов И. И."), ("defendant", "ООО «Бета»"), ("defendant", "АО «Гамма»"), ("other", "Петров П. П.")], Parties(result));
        Assert.Equal("Иванов И. И.", result.Parties[3].Extra["Представляет"]);
        CanonicalEvent hearing = Assert.Single(result.Events);
        // The detail with an empty label is read as a hearing: the bold date, the time after the
        // start label and the hall number.
        Assert.Equal(("2024-03-15", "10:30", "5"), (hearing.Date, hearing.Time, hearing.Place));
        // A titled card whose number block is empty fails as not found yet, not as a crash.
        var noNumber = Assert.Throws<CourtMonitoringException>(() => Parse("https://vsrf.ru/lk/practice/cases/12345", VsrfPage.Replace("5-КГ24-1.</div>", "</div>")));
        Assert.True(noNumber.Retryable);
    }

    [Fact]
    public void VsrfNextDataPageYieldsTheRequestedClaim()
    {
        // This layout carries its data in the __NEXT_DATA__ JSON script, and the claim is chosen
        // by id. caseType CIVIL is translated, and declarants, defendants and interested-party
        // groups map to plaintiff, defendant and third. finalAct adds both a dated event and a
        // document whose relative link is resolved against the site root.
        const string html = """
            <html><body><div id="__next"></div><script id="__NEXT_DATA__" type="application/json">
            {"props":{"pageProps":{"claims":[{"id":1,"subcourseNum":"other"},{"id":12345,"subcourseNum":"5-КГ24-1",
             "uniqueNumber":"77RS0001-01-2023-000001-01","caseType":"CIVIL","registerDate":"2024-02-01T00:00:00",
             "declarants":["Иванов И. И."],"defendants":[{"shortName":"ООО «Бета»"}],
             "personalities":[{"status":"INTERESTED_PARTY","personalities":[{"name":"Банк «Дельта»"}]}],
             "events":[{"eventDateTime":"2024-03-15T10:30:00","eventTypeName":"Судебное заседание","eventRoomName":"Зал 5","judgeName":"Сидоров С. С."}],
             "finalAct":{"createDate":"2024-04-01T00:00:00","judgementTypeName":"Отменено","actTypeName":"Определение","downloadLink":"/files/1.pdf"}}]}}}
            </script></body></html>
            """;

        CanonicalCase result = Parse("https://vsrf.ru/lk/practice/cases/12345", html);

        Assert.Equal(("5-КГ24-1", "77RS0001-01-2023-000001-01", "Гражданское судопроизводство"), (result.Case.Number, result.Case.Uid, result.Case.Type));
        // Judge comes from the event's judgeName, as this claim carries no judge field of its own.
        Assert.Equal(("2024-02-01", "2024-04-01", "Отменено", "Сидоров С. С."), (result.Case.ReceiptDate, result.Case.DecisionDate, result.Case.Result, result.Case.Judge));
        Assert.Equal([("plaintiff", "Иванов И. И."), ("defendant", "ООО «Бета»"), ("third", "Банк «Дельта»")], Parties(result));
        Assert.Equal(["2024-03-15|10:30|Судебное заседание|Зал 5|", "2024-04-01||Определение||Отменено"], Events(result));
        Assert.Equal("https://vsrf.ru/files/1.pdf", Assert.Single(result.Documents).Url);
    }

    /// <summary>
    /// The vsrf fixture has no block for 777, which is retryable. The Spb portal has no HTML parser
    /// here at all, which is not retryable.
    /// </summary>
    [Theory]
    [InlineData("https://vsrf.ru/lk/practice/cases/777", false, "не найдена запрошенная карточка")]
    [InlineData("https://mirsud.spb.ru/cases/detail/17/?id=2-1/2024", false, "парсер для этого судебного портала")]
    public void PageWithoutTheRequestedCardIsRefused(string url, bool retryable, string message)
    {
        Assert.True(CourtAddressValidator.TryValidateCaseUrl(url, out var address, out _));
        var error = Assert.Throws<CourtMonitoringException>(() => new CourtPageParser().ParseCanonical(VsrfPage, address!, DateTimeOffset.UtcNow));
        Assert.Equal(retryable, error.Retryable);
        Assert.Contains(message, error.Message);
    }

    /// <summary>
    /// Only the captcha input field is final. A robot-check phrase, a blank body, a maintenance
    /// notice, cont1 without tables, and tables without a number are all retryable.
    /// </summary>
    [Theory]
    [InlineData(" \n ", true, "пустую страницу")]
    [InlineData("<form><input name=\"captcha\"></form>", false, "проверочным кодом")]
    [InlineData("<p>Проверка, что Вы не робот</p>", true, "captcha")]
    [InlineData("<h1>Ведутся технические работы</h1>", true, "временно недоступны")]
    [InlineData("<div id=\"cont1\"><p>нет таблиц</p></div>", true, "не найдены таблицы")]
    [InlineData("<div id=\"cont1\"><table><tr><td>ДЕЛО</td></tr><tr><td>Судья</td><td>Сидоров</td></tr></table></div>", true, "не найден номер")]
    public void BlockedEmptyOrIncompletePageFailsWithItsReason(string html, bool retryable, string message)
    {
        var error = Assert.Throws<CourtMonitoringException>(() =>
            Parse("https://oblsud--svd.sudrf.ru/modules.php?name=sud_delo&name_op=case&case_id=1&delo_id=1540005", html));
        Assert.Equal(retryable, error.Retryable);
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void MarkerWordsInScriptsDoNotBlockAPage()
    {
        // The marker phrase sits inside a script, so block detection must ignore script text or a
        // normal page would be refused.
        string html = SudrfPage.Replace("<body>", "<body><script>var hint = 'я не робот';</script>");

        Assert.Equal("2-100/2024", Parse("https://oblsud--svd.sudrf.ru/modules.php?name=sud_delo&name_op=case&case_id=1&delo_id=1540005", html).Case.Number);
    }

    /// <summary>
    /// A UTF-8 BOM overrides a Windows-1251 header, and a quoted mixed-case charset is accepted. A
    /// meta tag decides when no header is given; otherwise the portal's default applies.
    /// FederalMagistrate decodes both Windows-1251 bytes under an unknown charset and plain UTF-8,
    /// so its default is not applied blindly.
    /// </summary>
    public static TheoryData<byte[], string?, CourtPortal> Encodings()
    {
        // Code page 1251 is only available once the code-pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding cp1251 = Encoding.GetEncoding(1251);
        return new()
        {
            { [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("<p>Дело</p>")], "windows-1251", CourtPortal.Sudrf },
            { cp1251.GetBytes("<p>Дело</p>"), "\"Windows-1251\"", CourtPortal.Sudrf },
            { cp1251.GetBytes("<meta charset=\"windows-1251\"><p>Дело</p>"), null, CourtPortal.Vsrf },
            { cp1251.GetBytes("<p>Дело</p>"), null, CourtPortal.KasSudrf },
            { cp1251.GetBytes("<p>Дело</p>"), "x-unknown", CourtPortal.FederalMagistrate },
            { Encoding.UTF8.GetBytes("<p>Дело</p>"), null, CourtPortal.FederalMagistrate },
        };
    }

    [Theory]
    [MemberData(nameof(Encodings))]
    public void PageBytesAreDecodedByBomCharsetMetaOrPortal(byte[] bytes, string? charset, CourtPortal portal)
    {
        // EndsWith tolerates a BOM character or meta tag left at the start of the decoded text.
        Assert.EndsWith("<p>Дело</p>", CourtPageEncoding.Decode(bytes, charset, portal));
    }
}
