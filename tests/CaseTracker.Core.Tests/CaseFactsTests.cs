/*
 * Tests how cards become calendar events, titles, diffs and merged data. The cases come from Case,
 * which builds a fixed header, a plaintiff, a defendant and the given events; each test mutates
 * its own copy.
 */
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core.Tests;

public class CaseFactsTests
{
    static CanonicalCase Case(string state = "Назначено", params CanonicalEvent[] events) => new()
    {
        ParsedAt = "2024-03-01T10:00:00+00:00",
        Case = new CanonicalCaseHeader { Number = "2-1/2024", CourtName = "Тверской районный суд", CurrentState = state },
        Parties = [new() { Role = "plaintiff", RoleRaw = "Истец", Name = "ООО «Альфа»" }, new() { Role = "defendant", RoleRaw = "Ответчик", Name = "Орлов О. О." }],
        Events = [.. events],
    };

    /// <summary>
    /// The undated event is dropped, and a dd.MM.yyyy date is read like an ISO one. Of the two
    /// documents only the appointment ruling appears, with empty time and place. Each entry carries
    /// the card's id, title, number, court and scope.
    /// </summary>
    [Fact]
    public void CalendarListsDatedEventsAndMovementDocumentsOfACard()
    {
        var card = new TrackedCase { Title = "Альфа — Орлов", Scope = "soltedex:1", Data = Case("Назначено",
            new() { Name = "Судебное заседание", Date = "20.02.2024", Time = "11:00", Place = "каб. 3" },
            new() { Name = "Без даты" }) };
        card.Data.Documents = [new() { Type = "Определение о назначении", Date = "2024-02-01" }, new() { Type = "Решение", Date = "2024-03-01", Url = "https://x.example/1" }];

        ScheduledEvent[] events = [.. CaseFacts.Events(card)];

        Assert.Equal([new(card.Id, "Альфа — Орлов", "2-1/2024", "Тверской районный суд", new DateOnly(2024, 2, 20), "11:00", "Судебное заседание", "каб. 3") { Scope = "soltedex:1" },
            new(card.Id, "Альфа — Орлов", "2-1/2024", "Тверской районный суд", new DateOnly(2024, 2, 1), "", "Определение о назначении", "") { Scope = "soltedex:1" }], events);
        // Nineteen days before the 20 February hearing counts as soon; the day after the hearing
        // does not.
        Assert.True(LegalControl.HearingSoon(card, new DateOnly(2024, 2, 1)));
        Assert.False(LegalControl.HearingSoon(card, new DateOnly(2024, 2, 21)));
    }

    /// <summary>
    /// A second party with the plaintiff's name is not taken as the second name. When all names are
    /// blank the category becomes the title, and without a category a fixed fallback does.
    /// </summary>
    [Fact]
    public void TitleNamesTwoPartiesOrTheCategory()
    {
        CanonicalCase data = Case();
        data.Parties.Insert(1, new CanonicalParty { Name = "ООО «Альфа»" });
        Assert.Equal("ООО «Альфа» — Орлов О. О.", CaseFacts.Title(data));
        data.Parties = [new CanonicalParty { Name = " " }];
        data.Case.Category = "Иски о защите прав потребителей";
        Assert.Equal("Иски о защите прав потребителей", CaseFacts.Title(data));
        data.Case.Category = "";
        Assert.Equal("Судебное дело", CaseFacts.Title(data));
    }

    /// <summary>
    /// The hearing present in both cases produces no entry. Parties read as role: name joined by ·,
    /// a new event lists its date, name and extra value, and a new document lists its date and
    /// type. Identical cases give an empty diff.
    /// </summary>
    [Fact]
    public void DiffReportsChangedFieldsNewEventsAndNewDocuments()
    {
        CanonicalEvent hearing = new() { Name = "Судебное заседание", Date = "2024-02-20", Time = "11:00" };
        CanonicalCase old = Case("Назначено", hearing);
        CanonicalCase current = Case("Рассмотрено", new() { Name = "Решение", Date = "2024-03-01", Extra = { ["Результат"] = "Иск удовлетворён" } }, hearing);
        current.Parties.RemoveAt(1);
        current.Documents = [new() { Type = "Решение", Date = "2024-03-01", Url = "https://x.example/1" }];

        Assert.Equal([
            new("Статус", "Назначено", "Рассмотрено"),
            new("Участники", "Истец: ООО «Альфа» · Ответчик: Орлов О. О.", "Истец: ООО «Альфа»"),
            new("Движение дела", "", "2024-03-01 · Решение · Иск удовлетворён"),
            new("Материалы", "", "2024-03-01 · Решение")], CaseFacts.Diff(old, current));
        Assert.Empty(CaseFacts.Diff(current, current));
    }

    /// <summary>
    /// Incoming, parsed on 2024-04-01, is newer than the 2024-03-15 argument, so its state wins.
    /// The empty judge, the extra keys and the events still come from stored, and incoming itself
    /// is left unchanged. Incoming loses when parsed on 2024-03-01 or when its date is empty
    /// against the epoch, and it wins when the argument is null.
    /// </summary>
    [Fact]
    public void MergeKeepsTheNewerDataAndFillsWhatItLacks()
    {
        CanonicalCase stored = Case("Назначено", new CanonicalEvent { Name = "Заседание", Date = "2024-02-20" });
        stored.Case.Judge = "Сидоров С. С.";
        stored.Extra["kept"] = "1";
        CanonicalCase incoming = Case("Рассмотрено");
        incoming.Case.Judge = "";
        incoming.ParsedAt = "2024-04-01T10:00:00+00:00";

        CanonicalCase newer = CaseDataMerge.Apply(stored, incoming, DateTimeOffset.Parse("2024-03-15T00:00:00+00:00"));
        Assert.Equal(("Рассмотрено", "Сидоров С. С.", "1"), (newer.Case.CurrentState, newer.Case.Judge, newer.Extra["kept"]));
        Assert.Equal("Заседание", Assert.Single(newer.Events).Name);
        Assert.Equal("", incoming.Case.Judge);

        incoming.ParsedAt = "2024-03-01T00:00:00+00:00";
        CanonicalCase older = CaseDataMerge.Apply(stored, incoming, DateTimeOffset.Parse("2024-03-15T00:00:00+00:00"));
        Assert.Equal("Назначено", older.Case.CurrentState);
        incoming.ParsedAt = "";
        Assert.Equal("Назначено", CaseDataMerge.Apply(stored, incoming, DateTimeOffset.UnixEpoch).Case.CurrentState);
        Assert.Equal("Рассмотрено", CaseDataMerge.Apply(stored, incoming, null).Case.CurrentState);
    }
}
