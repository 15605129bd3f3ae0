/*
 * Seeds a repository with fictional sample records, all under the "demo" scope: three tracked
 * cases, one change for the first case and one observation. Each case gets the same two parties, a
 * filing event 80 days before today and a hearing a few days ahead. One case is then given 24
 * parties and a long title. Fixed GUIDs mean every run passes the same ids to the repository.
 */
using CaseTracker.Core;
using CaseTracker.Core.Parsing;

namespace CaseTracker.App.Services;

public static class DemoData
{
    public static async Task SeedAsync(CaseRepository repository, CancellationToken token)
    {
        // Local date; every date below is derived from it, so seeded dates shift with the day the
        // seeding runs.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Offset is the number of days from today to the hearing, e.g. 3 puts it three days after
        // today.
        var examples = new (Guid Id, string Number, string Title, string Court, string Uid, int Offset)[]
        {
            (Guid.Parse("E4527334-41CA-42DD-8985-DC1799727ED1"), "2-1042/2026", "Жилищный спор", "Тверской районный суд Москвы", "77RS0028-02-2026-001042-01", 3),
            (Guid.Parse("C9C27117-7D28-4295-BDDC-73146E19D8FA"), "А40-20418/2026", "Север — Маяк", "Арбитражный суд города Москвы", "", 6),
            (Guid.Parse("CAAD07A4-22CF-4636-AA0B-19474110341E"), "2-318/2026", "Спор об оплате", "Советский районный суд Казани", "16RS0007-02-2026-000318-01", 9)
        };
        foreach (var example in examples)
        {
            var item = new TrackedCase { Id = example.Id, Scope = "demo", Title = example.Title, Url = "https://example.invalid/demo/" + example.Id, LastAttemptAt = DateTimeOffset.UtcNow, LastSuccessAt = DateTimeOffset.UtcNow, Data = new CanonicalCase { Case = new CanonicalCaseHeader { Number = example.Number, Uid = example.Uid, CourtName = example.Court, CurrentState = "В производстве", Judge = "Пример судьи", Category = "Вымышленное дело", ReceiptDate = today.AddDays(-80).ToString("yyyy-MM-dd") }, Parties = [new CanonicalParty { Name = "ООО «Север» (пример)", Role = "plaintiff", RoleRaw = "Истец" }, new CanonicalParty { Name = "ООО «Маяк» (пример)", Role = "defendant", RoleRaw = "Ответчик" }], Events = [new CanonicalEvent { Name = "Регистрация заявления", Date = today.AddDays(-80).ToString("yyyy-MM-dd") }, new CanonicalEvent { Name = "Судебное заседание", Date = today.AddDays(example.Offset).ToString("yyyy-MM-dd"), Time = "10:30", Place = "Зал 12" }] } };
            // The third case is picked by its number to replace its parties and title.
            if (example.Number == "2-318/2026")
            {
                // Participants 1 to 23 are plaintiffs and number 24 is the defendant; the 00
                // format pads names to "01", "02" and so on.
                item.Data.Parties = Enumerable.Range(1, 24).Select(i => new CanonicalParty { Name = $"Вымышленный участник {i:00}", Role = i == 24 ? "defendant" : "plaintiff", RoleRaw = i == 24 ? "Ответчик" : "Истец" }).ToList();
                // The first 23 names are joined with commas and the last one (index 23) is added
                // after a dash.
                item.Title = string.Join(", ", item.Data.Parties.Take(23).Select(p => p.Name)) + " — " + item.Data.Parties[23].Name;
            }
            // Each record is stored under its type tag and its id as a string.
            await repository.SaveAsync("demo", "case", item.Id.ToString(), item, token);
        }
        // Points at the first case and shows its hearing moving from today plus one to today plus
        // three, matching that case's offset of 3; "d MMMM" uses the current culture.
        var change = new CaseChange { Id = Guid.Parse("F4FED406-19F8-428C-ABCE-8D6C854652FB"), Scope = "demo", CaseId = examples[0].Id, Title = "Изменилась дата заседания", Description = "2-1042/2026 · Жилищный спор", Fields = [new FieldChange("Заседание", today.AddDays(1).ToString("d MMMM"), today.AddDays(3).ToString("d MMMM"))] };
        await repository.SaveAsync("demo", "change", change.Id.ToString(), change, token);
        var observation = new Observation { Id = Guid.Parse("3D9312D6-6093-4CEE-A5C8-7F48AF88039B"), Scope = "demo", Title = "Мои дела — пример", Kind = MonitoringRequestKind.Filter, Input = "Вымышленные данные", LastRunSummary = "Пример результата · сетевых запросов не было" };
        await repository.SaveAsync("demo", "observation", observation.Id.ToString(), observation, token);
    }
}
