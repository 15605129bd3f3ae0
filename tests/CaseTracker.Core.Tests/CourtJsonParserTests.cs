using CaseTracker.Core.Parsing;

namespace CaseTracker.Core.Tests;

public class CourtJsonParserTests
{
    const string KadUrl = "https://kad.arbitr.ru/Card/0a1b2c3d-0000-4000-8000-000000000003";

    const string Kad = """
        {"CaseId":"А40-1234/2024","Uid":"0A1B2C3D-0000-4000-8000-000000000003","TypeCase":"Экономические споры","Type":"О взыскании",
         "CurrentState":"Рассматривается в первой инстанции","StartDate":"2024-03-01T00:00:00","UpdateDate":"2024-04-02T09:00:00",
         "Courts":[{"Name":"АС города Москвы","Judges":["Иванов И. И.","Петров П. П."]}],
         "CaseSides":{"Plaintiffs":[{"Name":"ООО «Альфа»","INN":"7700000001","Address":"Москва"}],"Defendants":[{"Name":"ООО «Бета»"}],"Others":[{"Name":"ФНС"}]},
         "InstanceDocuments":[{"Id":"i1","Items":[
           {"Id":"d1","DocumentTypeName":"Определение","DisplayDate":"05.03.2024","Url":"https://kad.arbitr.ru/Document/Pdf/1",
            "HearingDate":"15.04.2024 10:30:00","HearingPlace":"зал 5","CourtName":"АС города Москвы"},
           {"Id":"d2","DocumentTypeName":"Исковое заявление","DisplayDate":"01.03.2024","HearingDate":null}]}]}
        """;

    [Fact]
    public void KadCardYieldsHeaderPartiesEventsAndDocuments()
    {
        CanonicalCase result = CourtJsonParser.ParseKad(Kad, KadUrl);

        Assert.Equal(("А40-1234/2024", "Экономические споры", "О взыскании"), (result.Case.Number, result.Case.Type, result.Case.Category));
        Assert.Equal(("2024-03-01", "АС города Москвы", "Иванов И. И., Петров П. П."), (result.Case.ReceiptDate, result.Case.CourtName, result.Case.Judge));
        Assert.Equal([("plaintiff", "ООО «Альфа»"), ("defendant", "ООО «Бета»"), ("other", "ФНС")], result.Parties.Select(p => (p.Role, p.Name)));
        Assert.Equal("7700000001", result.Parties[0].Inn);
        CanonicalEvent hearing = Assert.Single(result.Events);
        Assert.Equal(("2024-04-15", "10:30", "зал 5"), (hearing.Date, hearing.Time, hearing.Place));
        Assert.Equal(["Определение", "Исковое заявление"], result.Documents.Select(d => d.Type));
        Assert.Single(result.Instances);
        Assert.Equal(("kad", KadUrl), (result.Source, result.Url));
    }

    [Theory]
    [InlineData("{\"CaseId\":\"\"}", KadUrl, "не найден номер")]
    [InlineData(Kad, "https://kad.arbitr.ru/Card/ffffffff-0000-4000-8000-000000000003", "другого дела")]
    [InlineData("[]", KadUrl, "не содержит карточку")]
    public void KadJsonOfAnotherOrNoCaseIsRefused(string json, string url, string message)
    {
        Assert.Contains(message, Assert.Throws<CourtMonitoringException>(() => CourtJsonParser.ParseKad(json, url)).Message);
    }

    const string SpbUrl = "https://mirsud.spb.ru/cases/detail/17/?id=2-123%2F2024-17";

    const string Spb = """
        {"result":[{"id":"2-123/2024-17","judicial_uid":"78MS0017-01-2024-000123-45","judge":"Смирнова С. С.",
         "district_name":"Центральный район","court_number":"17","court_site_id":"17","description":"о взыскании задолженности",
         "status":"Рассмотрено","created_date":"01.02.2024","accepted_date":"01.03.2024",
         "participants":[{"title":"Взыскатель","name":"ООО «Альфа»"},{"title":"Должник","name":"Кузнецов К. К."}],
         "history":[{"status":"Судебное заседание","date":"15.02.2024","time":"10:00","publish_date":"10.02.2024"}],
         "court_decisions":[{"type":"Решение","date":"01.03.2024","url":"https://mirsud.spb.ru/files/1"}]}]}
        """;

    [Fact]
    public void SpbCardYieldsHeaderPartiesEventsAndDocuments()
    {
        CanonicalCase result = CourtJsonParser.ParseSpb(Spb, SpbUrl);

        Assert.Equal(("2-123/2024-17", "78MS0017-01-2024-000123-45", "Смирнова С. С."), (result.Case.Number, result.Case.Uid, result.Case.Judge));
        Assert.Equal("Центральный район · участок № 17", result.Case.CourtName);
        Assert.Equal(("2024-02-01", "2024-03-01", "Рассмотрено"), (result.Case.ReceiptDate, result.Case.DecisionDate, result.Case.CurrentState));
        Assert.Equal([("plaintiff", "ООО «Альфа»"), ("defendant", "Кузнецов К. К.")], result.Parties.Select(p => (p.Role, p.Name)));
        CanonicalEvent hearing = Assert.Single(result.Events);
        Assert.Equal(("2024-02-15", "10:00", "Судебное заседание", "2024-02-10"), (hearing.Date, hearing.Time, hearing.Name, hearing.PublishedAt));
        Assert.Equal("https://mirsud.spb.ru/files/1", Assert.Single(result.Documents).Url);
    }

    [Theory]
    [InlineData(Spb, "https://mirsud.spb.ru/cases/detail/17/?id=2-999/2024-17", "другого дела")]
    [InlineData(Spb, "https://mirsud.spb.ru/cases/detail/18/?id=2-123/2024-17", "другого судебного участка")]
    [InlineData("{\"result\":[]}", SpbUrl, "без карточки дела")]
    [InlineData("{\"result\":{\"id\":null}}", SpbUrl, "без карточки дела")]
    public void SpbJsonOfAnotherOrNoCaseIsRefused(string json, string url, string message)
    {
        Assert.Contains(message, Assert.Throws<CourtMonitoringException>(() => CourtJsonParser.ParseSpb(json, url)).Message);
    }
}
