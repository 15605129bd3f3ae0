/*
 * Drives local case monitoring against a temporary repository and a scripted court site, and
 * checks what each run stores: cards, requests, snapshots, checks and changes. The fake reads its
 * response from a captured variable or flag, so a test first creates a card from a good page and
 * then changes that variable before checking again. A changed field yields one change record and a
 * new snapshot. An unchanged page only adds a successful check, and a failed fetch records a
 * failed check and an error on the card without a new snapshot. Import tests load a saved page or
 * a JSON export into a card and refuse files that do not match.
 */
using System.Net;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core.Tests;

public class ManualMonitoringTests
{
    [Fact]
    public async Task LinkRequestAddsCardThenChecksRecordOnlyRealChanges()
    {
        using var db = await TempDb.CreateAsync();
        var page = CourtPages.Moscow();
        // The handler reads page on every request, so reassigning it later changes what the next
        // check fetches.
        var http = new FakeHttp((_, _) => FakeHttp.Html(page));
        using var manual = new ManualMonitoring(db.Repo, new DirectCourtSiteClient(http));
        var request = new Observation { Kind = MonitoringRequestKind.DirectUrl, Input = CourtPages.CaseUrl };

        // A link request fetches the page, creates the card and stores the request with the card
        // id. It also records a first snapshot and a successful check, but no change.
        var summary = await manual.RunAsync(request);

        var card = Assert.Single(await db.Repo.LoadAsync<TrackedCase>("local", "case"));
        Assert.Equal("Проверка завершена · " + card.Title, summary);
        Assert.Null(request.LastError);
        Assert.Equal([card.Id], Assert.Single(await db.Repo.LoadAsync<Observation>("local", "observation")).CaseIds);
        Assert.Equal("02-1234/2025", card.Data.Case.Number);
        Assert.Equal(1, await db.Repo.SnapshotCountAsync("local", card.Id));
        Assert.Equal(CaseCheckStatus.Success, Assert.Single(await db.Repo.LoadAsync<CaseCheck>("local", "check")).Status);
        Assert.Empty(await db.Repo.LoadAsync<CaseChange>("local", "change"));

        page = CourtPages.Moscow(judge: "Сидорова В. В.");
        // Only the judge differs, so the change has exactly that one field with its old and new
        // values, and a second snapshot is stored.
        var changed = await manual.CheckCardAsync(card);

        Assert.Equal((CaseCheckStatus.Success, true), (changed.Status, changed.Changed));
        var change = Assert.Single(await db.Repo.LoadAsync<CaseChange>("local", "change"));
        Assert.Equal(new FieldChange("Судья", "Иванова А. А.", "Сидорова В. В."), Assert.Single(change.Fields));
        Assert.Equal(2, await db.Repo.SnapshotCountAsync("local", card.Id));

        // Same page again: the check succeeds with no change, so no change record is added, though
        // successful checks now number three.
        var same = await manual.CheckCardAsync(card);

        Assert.Equal((CaseCheckStatus.Success, false), (same.Status, same.Changed));
        Assert.Single(await db.Repo.LoadAsync<CaseChange>("local", "change"));
        var stored = await db.Repo.LoadAsync<CaseCheck>("local", "check");
        Assert.Equal(3, stored.Count(c => c.Status == CaseCheckStatus.Success));
        Assert.Null(Assert.Single(await db.Repo.LoadAsync<TrackedCase>("local", "case")).LastError);
    }

    [Theory]
    [InlineData(HttpStatusCode.Found, "https://evil.example/page", "недопустимый адрес")]
    [InlineData(HttpStatusCode.InternalServerError, null, "HTTP 500")]
    public async Task FailedFetchIsRecordedAsFailedCheckWithoutFollowingForeignRedirect(HttpStatusCode status, string? location, string error)
    {
        using var db = await TempDb.CreateAsync();
        // The flag switches the handler from a good page to the error response, so the card is
        // first created from a good fetch.
        var failing = false;
        var http = new FakeHttp((_, _) =>
        {
            if (!failing) return FakeHttp.Html(CourtPages.Moscow());
            var response = new HttpResponseMessage(status);
            if (location != null) response.Headers.Location = new Uri(location);
            return response;
        });
        using var manual = new ManualMonitoring(db.Repo, new DirectCourtSiteClient(http));
        var card = await manual.SaveCardAsync("local", await manual.FetchAsync(CourtPages.CaseUrl, default));
        failing = true;

        var check = await manual.CheckCardAsync(card);

        Assert.Equal(CaseCheckStatus.Failed, check.Status);
        Assert.Contains(error, check.Error);
        // Two requests: one to create the card and one for the check. The redirect to another host
        // is not followed, and both requests stay on the case's path.
        Assert.Equal(2, http.Requests.Count);
        Assert.All(http.Requests, r => Assert.StartsWith("/rs/tverskoj/", r.Path));
        var stored = await db.Repo.LoadAsync<CaseCheck>("local", "check");
        Assert.Equal(CaseCheckStatus.Failed, Assert.Single(stored, c => c.Id == check.Id).Status);
        Assert.Equal(check.Error, Assert.Single(await db.Repo.LoadAsync<TrackedCase>("local", "case")).LastError);
        // The failure is stored as a check and as the card's LastError, and no snapshot is added.
        Assert.Equal(1, await db.Repo.SnapshotCountAsync("local", card.Id));
    }

    [Fact]
    public async Task LocalRequestLeavesSearchesToTheServerAndRecordsAFailureOnItsCard()
    {
        using var db = await TempDb.CreateAsync();
        var failing = false;
        var http = new FakeHttp((_, _) => failing ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : FakeHttp.Html(CourtPages.Moscow()));
        using var manual = new ManualMonitoring(db.Repo, new DirectCourtSiteClient(http));
        var card = await manual.SaveCardAsync("local", await manual.FetchAsync(CourtPages.CaseUrl, default));
        var search = new Observation { Kind = MonitoringRequestKind.Uid, Input = "77RS0001-02-2025-000123-45" };
        var link = new Observation { Kind = MonitoringRequestKind.DirectUrl, Input = CourtPages.CaseUrl };
        failing = true;

        // A uid request is not run locally: it returns a message pointing to the server and makes
        // no HTTP call, which is why only two requests are counted.
        Assert.StartsWith("Поиск по УИД и участникам выполняется в Soltedex", await manual.RunAsync(search));
        var message = await manual.RunAsync(link);

        Assert.Equal(2, http.Requests.Count);
        Assert.Contains("HTTP 503", message);
        // The link request keeps the error as LastError with a fixed summary. Both requests are
        // stored, and the card gets an error change record.
        Assert.Equal((message, "Проверка завершилась с ошибкой"), (link.LastError, link.LastRunSummary));
        Assert.Equal(2, (await db.Repo.LoadAsync<Observation>("local", "observation")).Count);
        var change = Assert.Single(await db.Repo.LoadAsync<CaseChange>("local", "change"));
        Assert.Equal((card.Id, true, "Не удалось проверить дело"), (change.CaseId, change.IsError, change.Title));
        Assert.Contains(await db.Repo.LoadAsync<CaseCheck>("local", "check"), c => c.Status == CaseCheckStatus.Failed && c.Error == message);
    }
}

public class CardImportTests
{
    [Fact]
    public async Task ImportedPageAndItsJsonExportLandOnOneCard()
    {
        using var db = await TempDb.CreateAsync();
        // No site client is given, so import works only on the content passed in.
        using var manual = new ManualMonitoring(db.Repo);

        // A leading BOM is accepted. The imported card gets ImportedAt but no LastSuccessAt, and
        // its check is marked as a historical snapshot.
        var card = await manual.ImportAsync("local", CourtPages.CaseUrl, "\uFEFF" + CourtPages.Moscow());

        Assert.Equal("02-1234/2025", card.Data.Case.Number);
        Assert.NotNull(card.ImportedAt);
        Assert.Null(card.LastSuccessAt);
        var check = Assert.Single(await db.Repo.LoadAsync<CaseCheck>("local", "check"));
        Assert.True(check.HistoricalSnapshot);
        Assert.Equal(CaseCheckStatus.Success, check.Status);

        card.Data.Case.Judge = "Сидорова В. В.";
        // Importing the card's own JSON export with an edited judge updates the same card and adds
        // a second snapshot instead of creating a new card.
        var again = await manual.ImportAsync("local", CourtPages.CaseUrl, System.Text.Json.JsonSerializer.Serialize(card.Data, CaseRepository.Json));

        Assert.Equal(card.Id, again.Id);
        Assert.Equal("Сидорова В. В.", Assert.Single(await db.Repo.LoadAsync<TrackedCase>("local", "case")).Data.Case.Judge);
        Assert.Equal(2, await db.Repo.SnapshotCountAsync("local", card.Id));
    }

    /// <summary>
    /// Three files are refused: an unsupported schema version, a URL that differs from the given
    /// address, and JSON with no card shape. Each throws CourtMonitoringException, and no card is
    /// saved.
    /// </summary>
    [Theory]
    [InlineData("""{"schema_version":"2.0","case":{"number":"1"}}""", "Формат файла карточки не поддерживается.")]
    [InlineData("""{"url":"https://mos-gorsud.ru/rs/tverskoj/services/cases/civil/details/0a1b2c3d-0000-4000-8000-000000000002","case":{"number":"02-1/2025"}}""", "Адрес в загруженных данных не соответствует")]
    [InlineData("""{"unrelated":true}""", "Не удалось прочитать карточку")]
    public async Task ImportRefusesForeignOrUnreadableFiles(string content, string error)
    {
        using var db = await TempDb.CreateAsync();
        using var manual = new ManualMonitoring(db.Repo);

        var refused = await Assert.ThrowsAsync<CourtMonitoringException>(() => manual.ImportAsync("local", CourtPages.CaseUrl, content));

        Assert.Contains(error, refused.Message);
        Assert.Empty(await db.Repo.LoadAsync<TrackedCase>("local", "case"));
    }
}
