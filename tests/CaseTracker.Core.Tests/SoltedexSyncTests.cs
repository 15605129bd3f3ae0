/*
 * Tests the sync engine between a local CaseRepository and the server through a fake server that
 * serves cursor pages, echoes uploads with new revision numbers and records every request. Pull
 * tests seed pages per resource and check what lands in the repository under each kind and cursor.
 * Push tests create a card and a check locally with ManualMonitoring, then inspect the upload, the
 * case data post and the compressed check publication. Branch tests cover an upload accepted under
 * another id, conflicts, deletions and revocations, guest data adopted into the account scope, and
 * malformed pages. Some tests run SyncAsync twice on one repository: finished work is not resent,
 * and a failed run does not block the next.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core.Tests;

public class SoltedexSyncTests
{
    /// <summary>
    /// Server-side card id that the case track and the event refer back to through monitoring_case.
    /// </summary>
    const string ServerCase = "1c0d0000-0000-4000-8000-000000000001";
    /// <summary>
    /// Monitoring request id, referenced by the check page through monitoring_request.
    /// </summary>
    const string Request = "2c0d0000-0000-4000-8000-000000000002";

    /// <summary>
    /// Shared session whose Scope keys every repository read here; it expires an hour ahead, so the
    /// client has no reason to refresh.
    /// </summary>
    internal static readonly AccountSession Session = new("5f0c1a2b-0000-4000-8000-0000000000aa", "Иван", "https://soltedex.test",
        "a1", "r1", DateTimeOffset.UtcNow.AddHours(1));

    /// <summary>
    /// Answers as the server's paths do: canned pages by path and query, empty cursor pages for
    /// the rest, and echoes for uploads and publications.
    /// </summary>
    internal static FakeHttp Server(Dictionary<string, string> pages, Func<string, string, HttpResponseMessage?>? first = null) => new((request, body) =>
    {
        // PathAndQuery, so pages are keyed with their query, for example "GET
        // /sync/v1/monitoring/request?limit=100".
        var path = request.RequestUri!.PathAndQuery;
        // The optional hook sees every request before the canned pages and returns null to fall
        // through.
        if (first?.Invoke(path, body) is { } answer) return answer;
        if (pages.TryGetValue(request.Method.Method + " " + path, out var page)) return FakeHttp.Json(page);
        // A body is parsed only if one was sent.
        var sent = body.Length > 0 ? JsonNode.Parse(body)!.AsObject() : null;
        // Unseeded monitoring GETs get an empty last page with cursor end; uploads are echoed with
        // usn 5 and stored for later GETs, case data posts are echoed with usn 6, and check
        // publications echo only the guid.
        return (request.Method.Method, path) switch
        {
            ("GET", _) when path.StartsWith("/sync/v1/monitoring/") && path.Contains("?limit=") =>
                FakeHttp.Json("""{"items":[],"has_more":false,"next_cursor":"end"}"""),
            ("POST", "/sync/v1/upload") => FakeHttp.Json(new JsonObject
            {
                ["item"] = new JsonObject { ["item"] = sent!["item"]!.GetValue<string>(), ["item_data"] = Keep(Usn(sent["item_data"]!, 5)) }
            }.ToJsonString()),
            ("POST", "/sync/v1/monitoring/case") => FakeHttp.Json(new JsonObject { ["item"] = Usn(sent!, 6) }.ToJsonString()),
            ("POST", _) when path.StartsWith("/sync/v1/monitoring/check/") =>
                FakeHttp.Json(new JsonObject { ["item"] = new JsonObject { ["guid"] = sent!["guid"]!.GetValue<string>() } }.ToJsonString()),
            _ when pages.TryGetValue("GET " + path, out var kept) => FakeHttp.Json(kept),
            _ => FakeHttp.Json("""{"error":"нет такого пути"}""", HttpStatusCode.NotFound)
        };

        // The server keeps an uploaded case and answers for it under its own path.
        JsonNode Keep(JsonNode item) { pages["GET /sync/v1/monitoring/case/" + item["guid"]] = item.ToJsonString(); return item; }
    });

    /// <summary>
    /// Deep-cloned so the parsed request is left unchanged; the echo gets the new usn and loses
    /// base_usn.
    /// </summary>
    static JsonNode Usn(JsonNode item, int usn) { var copy = item.DeepClone(); copy["usn"] = usn; copy.AsObject().Remove("base_usn"); return copy; }

    /// <summary>
    /// Wraps item JSON in the cursor envelope; the defaults make a last page whose next_cursor is
    /// end.
    /// </summary>
    static string Page(string items, bool more = false, string next = "end") =>
        $$"""{"items":[{{items}}],"has_more":{{(more ? "true" : "false")}},"next_cursor":"{{next}}"}""";

    /// <summary>A card checked on this computer while signed in: it waits for upload and publication.</summary>
    internal static async Task<(TrackedCase Card, CaseCheck Check)> CheckedLocallyAsync(CaseRepository repo)
    {
        // The fake court site always serves the default page, so the card gets number 02-1234/2025
        // and the default judge, as later assertions expect.
        using var manual = new ManualMonitoring(repo, new DirectCourtSiteClient(new FakeHttp((_, _) => FakeHttp.Html(CourtPages.Moscow()))));
        // Saving the fetched card also records one check; Assert.Single fails if there are none or
        // several.
        var card = await manual.SaveCardAsync(Session.Scope, await manual.FetchAsync(CourtPages.CaseUrl, default));
        return (card, Assert.Single(await repo.LoadAsync<CaseCheck>(Session.Scope, "check")));
    }

    [Fact]
    public async Task SyncPullsCasesRequestsChecksAndEvents()
    {
        using var db = await TempDb.CreateAsync();
        // Case pages are keyed with limit=1 and the rest with limit=100, matching the queries the
        // sync sends; any other query would get the empty default page. The event resource spans
        // two pages: has_more true with cursor e2 makes the sync ask for cursor=e2.
        var http = Server(new()
        {
            ["GET /sync/v1/monitoring/case?limit=1"] = Page($$"""
                {"guid":"{{ServerCase}}","usn":3,"uri":"https://mos-gorsud.ru/rs/tverskoj/services/cases/civil/details/0a1b2c3d-0000-4000-8000-000000000009",
                 "case_num":"02-77/2025","court_name":"Тверской районный суд","monitoring_mode":1,"track_count":1,
                 "tracks":[{"guid":"3c0d0000-0000-4000-8000-000000000003","monitoring_case":"{{ServerCase}}","source":"server","track_is_failure":0,
                   "have_changes":1,"track_shot":"{\"parsed_at\":\"2025-03-01T10:00:00Z\"}","track_prior_shot":null}]}
                """),
            ["GET /sync/v1/monitoring/request?limit=100"] = Page($$"""{"guid":"{{Request}}","usn":2,"title":"Тверской","filter_uid":"02-77/2025","is_active":1}"""),
            ["GET /sync/v1/monitoring/check?limit=100"] = Page($$"""
                {"guid":"4c0d0000-0000-4000-8000-000000000004","monitoring_request":"{{Request}}","started_at":1740800000,"finished_at":1740800100,"status":1,"cases_found":2,"cases_changed":1}
                """),
            ["GET /sync/v1/monitoring/event?limit=100"] = Page($$"""
                {"guid":"5c0d0000-0000-4000-8000-000000000005","monitoring_case":"{{ServerCase}}","kind":"new_stage","case_num":"02-77/2025","detail":"Назначено заседание","occurred_at":1740800200}
                """, more: true, next: "e2"),
            ["GET /sync/v1/monitoring/event?limit=100&cursor=e2"] = Page("""{"guid":"5c0d0000-0000-4000-8000-000000000006","kind":"error"}"""),
        });
        using var client = new SoltedexClient(Session, http);

        // One run pulls every resource and applies the pages to the repository.
        await new SoltedexSync(db.Repo, client).SyncAsync();

        var card = Assert.Single(await db.Repo.LoadAsync<TrackedCase>(Session.Scope, "case"));
        // The server guid becomes the card id, and its usn becomes ServerUsn.
        Assert.Equal((ServerCase, 3L, "02-77/2025"), (card.Id.ToString(), card.ServerUsn, card.Data.Case.Number));
        var track = Assert.Single(await db.Repo.LoadAsync<CaseCheck>(Session.Scope, "check"));
        // track_is_failure 0 gives Success and have_changes 1 gives Changed; monitoring_case links
        // the track to the card.
        Assert.Equal((card.Id, CaseCheckStatus.Success, true), (track.CaseId, track.Status, track.Changed));
        // CheckedAt is read from parsed_at inside the track_shot JSON string.
        Assert.Equal(DateTimeOffset.Parse("2025-03-01T10:00:00Z"), track.CheckedAt);
        var request = Assert.Single(await db.Repo.LoadAsync<Observation>(Session.Scope, "observation"));
        // filter_uid gives the Uid kind, and the summary text is built from the status and the
        // counts 2 and 1.
        Assert.Equal((MonitoringRequestKind.Uid, "Проверка завершена · найдено: 2 · изменено: 1"), (request.Kind, request.LastRunSummary));
        // The check record from the check page is kept as one run.
        Assert.Single(await db.Repo.LoadAsync<JsonElement>(Session.Scope, "run"));
        var events = await db.Repo.LoadAsync<CaseChange>(Session.Scope, "change");
        // Events from both pages, in order; the second has no case number or detail, so only its
        // title and an empty description are left.
        Assert.Equal(["Новая стадия · 02-77/2025 · Назначено заседание", "Проблема проверки · "], events.Select(e => e.Title + " · " + e.Description));
        // Cursor from the last page, not e2.
        Assert.Equal("end", await db.Repo.CursorAsync(Session.Scope, "event"));
        // A completed run writes the sync cursor.
        Assert.NotNull(await db.Repo.CursorAsync(Session.Scope, "sync"));
    }

    [Fact]
    public async Task SyncUploadsLocalCardAndPublishesItsCheck()
    {
        using var db = await TempDb.CreateAsync();
        var (card, check) = await CheckedLocallyAsync(db.Repo);
        // No canned pages: the server only echoes uploads and publications and returns empty pull
        // pages.
        var http = Server([]);
        using var client = new SoltedexClient(Session, http);

        await new SoltedexSync(db.Repo, client).SyncAsync();

        // Exactly one upload, of resource case under the local card id.
        var upload = Assert.Single(http.Requests, r => r.Path == "/sync/v1/upload");
        var sent = JsonNode.Parse(upload.Body)!;
        Assert.Equal(("case", card.Id.ToString(), "02-1234/2025"),
            (sent["resource"]!.GetValue<string>(), sent["item"]!.GetValue<string>(), sent["item_data"]!["case_num"]!.GetValue<string>()));
        // ServerUsn 6 comes from the case data echo, which follows the upload's usn 5.
        Assert.Equal(6, Assert.Single(await db.Repo.LoadAsync<TrackedCase>(Session.Scope, "case")).ServerUsn);
        // Both queue records are cleared once the upload is accepted.
        Assert.Empty(await db.Repo.LoadAsync<LocalUpload>(Session.Scope, "local-upload"));
        Assert.Empty(await db.Repo.LoadAsync<PendingUpload>(Session.Scope, "outbox"));

        var caseData = JsonNode.Parse(Assert.Single(http.Requests, r => r.Path == "/sync/v1/monitoring/case").Body)!;
        // Case data is sent with base_usn 5 from the upload reply and carries the judge parsed
        // from the court page.
        Assert.Equal((5, "Иванова А. А."), (caseData["base_usn"]!.GetValue<int>(), caseData["judge"]!.GetValue<string>()));
        var publication = Assert.Single(http.Requests, r => r.Path == "/sync/v1/monitoring/check/" + check.Id);
        // The check's OperationId travels as the Idempotency-Key header.
        Assert.Equal(check.OperationId, publication.Key);
        var body = JsonNode.Parse(publication.Body)!;
        // track_shot_z is base64 of gzip-compressed JSON; decompressing it gives an envelope whose
        // body holds the parsed case.
        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(body["track_shot_z"]!.GetValue<string>())), CompressionMode.Decompress);
        var envelope = JsonNode.Parse(gzip)!;
        Assert.Equal(("court-snapshot", "02-1234/2025"), (envelope["format"]!.GetValue<string>(), envelope["body"]!["case"]!["number"]!.GetValue<string>()));
        Assert.False(Assert.Single(await db.Repo.LoadAsync<CaseCheck>(Session.Scope, "check")).PendingPublication);

        // A second run must not publish again, so the publication path is still recorded only
        // once.
        await new SoltedexSync(db.Repo, client).SyncAsync();
        Assert.Single(http.Requests, r => r.Path.StartsWith("/sync/v1/monitoring/check/"));
    }
}

public class SyncBranchTests
{
    static readonly string Scope = SoltedexSyncTests.Session.Scope;

    [Fact]
    public async Task UploadAcceptedUnderAnotherIdMovesTheCardWithItsChecks()
    {
        using var db = await TempDb.CreateAsync();
        var (card, check) = await SoltedexSyncTests.CheckedLocallyAsync(db.Repo);
        var accepted = Guid.NewGuid();
        // The server's copy of the card under the new id, with usn 5.
        var wire = $$"""{"guid":"{{accepted}}","usn":5,"uri":"{{CourtPages.CaseUrl}}","case_num":"02-1234/2025"}""";
        // The upload reply names the accepted id instead of the local one, and that id's case path
        // is seeded so later reads of it succeed.
        var http = SoltedexSyncTests.Server(new()
        {
            ["POST /sync/v1/upload"] = $$"""{"item":{"item":"{{accepted}}","item_data":{{wire}}} }""",
            ["GET /sync/v1/monitoring/case/" + accepted] = wire
        });
        using var client = new SoltedexClient(SoltedexSyncTests.Session, http);

        await new SoltedexSync(db.Repo, client).SyncAsync();

        // The card is stored under the accepted id.
        Assert.Equal(accepted, Assert.Single(await db.Repo.LoadAsync<TrackedCase>(Scope, "case")).Id);
        var moved = Assert.Single(await db.Repo.LoadAsync<CaseCheck>(Scope, "check"));
        // The check keeps its own id, moves to the accepted card, and is published.
        Assert.Equal((check.Id, accepted, false), (moved.Id, moved.CaseId, moved.PendingPublication));
        // An alias maps the local id to the accepted one.
        Assert.Equal(new CaseAlias(card.Id, accepted), Assert.Single(await db.Repo.LoadAsync<CaseAlias>(Scope, "case-alias")));
        // The snapshot moves with the card.
        Assert.Equal(1, await db.Repo.SnapshotCountAsync(Scope, accepted));
    }

    [Fact]
    public async Task ConflictingUploadWaitsWithoutBlockingLaterSyncs()
    {
        using var db = await TempDb.CreateAsync();
        await SoltedexSyncTests.CheckedLocallyAsync(db.Repo);
        // Uploads get 409 with a JSON error; every other call gets an empty page with has_more
        // false and no next_cursor.
        var http = new FakeHttp((request, _) => request.RequestUri!.AbsolutePath == "/sync/v1/upload"
            ? FakeHttp.Json("""{"error":"Карточка изменена на сервере"}""", System.Net.HttpStatusCode.Conflict)
            : FakeHttp.Json("""{"items":[],"has_more":false}"""));
        // The same SoltedexSync serves both runs.
        var sync = new SoltedexSync(db.Repo, new SoltedexClient(SoltedexSyncTests.Session, http));

        var conflict = await Assert.ThrowsAsync<SoltedexException>(() => sync.SyncAsync());
        // The second run completes although the conflict is still there.
        await sync.SyncAsync();

        Assert.True(conflict.IsRevisionConflict);
        // The outbox keeps the upload marked as a conflict, with the server's text, and the second
        // run does not retry it: only one upload is recorded.
        var waiting = Assert.Single(await db.Repo.LoadAsync<PendingUpload>(Scope, "outbox"));
        Assert.Equal((true, "Карточка изменена на сервере"), (waiting.Conflict, waiting.Error));
        Assert.Single(http.Requests, r => r.Path == "/sync/v1/upload");
        // The check stays pending, since its card never reached the server.
        Assert.True(Assert.Single(await db.Repo.LoadAsync<CaseCheck>(Scope, "check")).PendingPublication);
        Assert.NotNull(await db.Repo.CursorAsync(Scope, "sync"));
    }

    [Fact]
    public async Task DeletedAndRevokedItemsAreRemovedWithTheirRecords()
    {
        using var db = await TempDb.CreateAsync();
        var (card, _) = await SoltedexSyncTests.CheckedLocallyAsync(db.Repo);
        // A local request listing the card, to be removed by revocation.
        var request = new Observation { Scope = Scope, CaseIds = [card.Id] };
        await db.Repo.SaveAsync(Scope, "observation", request.Id.ToString(), request);
        // The case page marks the card deleted with is_deleted 1; the event page revokes the
        // request by entity_kind and entity_guid.
        var http = SoltedexSyncTests.Server(new()
        {
            ["GET /sync/v1/monitoring/case?limit=1"] = $$"""{"items":[{"guid":"{{card.Id}}","is_deleted":1}],"has_more":false,"next_cursor":"c1"}""",
            ["GET /sync/v1/monitoring/event?limit=100"] = $$"""{"items":[],"has_more":false,"next_cursor":"e1","revoked":[{"entity_kind":"monitoring_request","entity_guid":"{{request.Id}}"}]}"""
        });
        using var client = new SoltedexClient(SoltedexSyncTests.Session, http);

        await new SoltedexSync(db.Repo, client).SyncAsync();

        // Card, check, request and local-upload record are all gone.
        foreach (var kind in new[] { "case", "check", "observation", "local-upload" })
            Assert.Empty(await db.Repo.LoadAsync<JsonElement>(Scope, kind));
        Assert.Equal(0, await db.Repo.SnapshotCountAsync(Scope, card.Id));
    }

    [Fact]
    public async Task CardFoundByALocalRequestStaysJoinedToItAfterSync()
    {
        using var db = await TempDb.CreateAsync();
        using var manual = new ManualMonitoring(db.Repo, new DirectCourtSiteClient(new FakeHttp((_, _) => FakeHttp.Html(CourtPages.Moscow()))));
        // Running the request for the court URL creates the card locally before any sync.
        var request = new Observation { Scope = Scope, Kind = MonitoringRequestKind.DirectUrl, Input = CourtPages.CaseUrl };
        await manual.RunAsync(request);
        using var client = new SoltedexClient(SoltedexSyncTests.Session, SoltedexSyncTests.Server([]));

        await new SoltedexSync(db.Repo, client).SyncAsync();

        var card = Assert.Single(await db.Repo.LoadAsync<TrackedCase>(Scope, "case"));
        // After the upload the request still lists exactly the card's id.
        Assert.Equal([card.Id], Assert.Single(await db.Repo.LoadAsync<Observation>(Scope, "observation")).CaseIds);
    }

    [Fact]
    public async Task RequestAdoptedFromGuestDataIsSentBySync()
    {
        using var db = await TempDb.CreateAsync();
        // Saved under the local scope, then adopted into the account scope.
        var request = new Observation { Title = "Гость", Kind = MonitoringRequestKind.Filter, Input = "ООО «Ромашка»" };
        await db.Repo.SaveAsync("local", "observation", request.Id.ToString(), request);
        await db.Repo.AdoptGuestAsync(Scope);
        // The hook answers request posts by echoing the body with usn 3; other calls fall through
        // to the fake server.
        var http = SoltedexSyncTests.Server([], (path, body) => path == "/sync/v1/monitoring/request"
            ? FakeHttp.Json(new JsonObject { ["item"] = JsonNode.Parse(body)!.AsObject().Apply(o => o["usn"] = 3) }.ToJsonString()) : null);
        using var client = new SoltedexClient(SoltedexSyncTests.Session, http);

        await new SoltedexSync(db.Repo, client).SyncAsync();

        Assert.Contains(request.Id.ToString(), Assert.Single(http.Requests, r => r.Path == "/sync/v1/monitoring/request").Body);
        var sent = Assert.Single(await db.Repo.LoadAsync<Observation>(Scope, "observation"));
        // Accepted: ServerUsn 3 and no pending operation left.
        Assert.Equal((3L, null), (sent.ServerUsn, sent.PendingOperationId));
    }

    /// <summary>
    /// Each page breaks the cursor contract in its own way: has_more missing, has_more true with no
    /// next_cursor, or an item guid that is not a GUID.
    /// </summary>
    [Theory]
    [InlineData("""{"items":[]}""", "Нужен актуальный курсорный контракт")]
    [InlineData("""{"items":[],"has_more":true}""", "Сервер не вернул корректное продолжение")]
    [InlineData("""{"items":[{"guid":"нет"}],"has_more":false}""", "Сервер вернул запись без корректного GUID")]
    public async Task MalformedPageStopsSyncBeforeItsCursorMoves(string page, string message)
    {
        using var db = await TempDb.CreateAsync();
        var http = SoltedexSyncTests.Server(new() { ["GET /sync/v1/monitoring/request?limit=100"] = page });
        using var client = new SoltedexClient(SoltedexSyncTests.Session, http);

        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => new SoltedexSync(db.Repo, client).SyncAsync());

        // StartsWith, so the message may add detail after this prefix.
        Assert.StartsWith(message, refused.Message);
        // The case resource is pulled before requests and keeps its cursor end; the failing
        // request page wrote no cursor, and the run wrote no sync cursor.
        Assert.Equal("end", await db.Repo.CursorAsync(Scope, "case"));
        Assert.Null(await db.Repo.CursorAsync(Scope, "request"));
        Assert.Null(await db.Repo.CursorAsync(Scope, "sync"));
    }
}

public class CheckPublicationTests
{
    [Fact]
    public async Task FailedCheckPublishesItsErrorWithoutBlockingLaterChecks()
    {
        using var db = await TempDb.CreateAsync();
        var (card, success) = await SoltedexSyncTests.CheckedLocallyAsync(db.Repo);
        // The court site now answers 503, so a second check of the same card fails.
        using var manual = new ManualMonitoring(db.Repo, new DirectCourtSiteClient(new FakeHttp((_, _) => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable))));
        var failed = await manual.CheckCardAsync(card);
        var http = SoltedexSyncTests.Server([]);
        using var client = new SoltedexClient(SoltedexSyncTests.Session, http);

        await new SoltedexSync(db.Repo, client).SyncAsync();

        // One case data post for the card, although it has two checks.
        Assert.Single(http.Requests, r => r.Path == "/sync/v1/monitoring/case");
        // The failed check is published with its error text and without any snapshot.
        var body = JsonNode.Parse(Assert.Single(http.Requests, r => r.Path == "/sync/v1/monitoring/check/" + failed.Id).Body)!.AsObject();
        Assert.Equal(failed.Error, body["error_message"]!.GetValue<string>());
        Assert.Null(body["track_shot"]);
        Assert.False(body.ContainsKey("track_shot_z"));
        // The earlier successful check is still published, once.
        Assert.Single(http.Requests, r => r.Path == "/sync/v1/monitoring/check/" + success.Id);
        Assert.All(await db.Repo.LoadAsync<CaseCheck>(SoltedexSyncTests.Session.Scope, "check"), c => Assert.False(c.PendingPublication));
    }

    [Fact]
    public async Task CaseDataRefusedForAnOldRevisionIsRebuiltOnTheNextSync()
    {
        using var db = await TempDb.CreateAsync();
        var (card, check) = await SoltedexSyncTests.CheckedLocallyAsync(db.Repo);
        // Pages shared with the hook so it can change the server's copy of the card.
        var pages = new Dictionary<string, string>();
        var http = SoltedexSyncTests.Server(pages, (path, body) =>
        {
            // Only case data posts whose base_usn is not 7 are refused.
            if (path != "/sync/v1/monitoring/case" || JsonNode.Parse(body)!["base_usn"]!.GetValue<int>() == 7) return null;
            // Someone else changed the card on the server meanwhile.
            var moved = JsonNode.Parse(pages["GET /sync/v1/monitoring/case/" + card.Id])!;
            moved["usn"] = 7;
            pages["GET /sync/v1/monitoring/case/" + card.Id] = moved.ToJsonString();
            return FakeHttp.Json("""{"error":"Карточка изменилась"}""", HttpStatusCode.Conflict);
        });
        var sync = new SoltedexSync(db.Repo, new SoltedexClient(SoltedexSyncTests.Session, http));

        // First run: case data sent with base_usn 5 gets 409.
        var refused = await Assert.ThrowsAsync<SoltedexException>(() => sync.SyncAsync());
        Assert.True(refused.IsRevisionConflict);
        // The waiting check keeps the reason, for the sync status.
        Assert.Equal(refused.Message, Assert.Single(await db.Repo.LoadAsync<CaseCheck>(SoltedexSyncTests.Session.Scope, "check"), c => c.Id == check.Id).PublicationError);
        // The only source of 7 is the stored card page, so the second run must read the card again
        // and resend with base_usn 7.
        await sync.SyncAsync();

        // The sequence 5 then 7 also shows there were no extra attempts.
        Assert.Equal([5, 7], http.Requests.Where(r => r.Path == "/sync/v1/monitoring/case").Select(r => JsonNode.Parse(r.Body)!["base_usn"]!.GetValue<int>()));
        Assert.False(Assert.Single(await db.Repo.LoadAsync<CaseCheck>(SoltedexSyncTests.Session.Scope, "check"), c => c.Id == check.Id).PendingPublication);
    }
}
