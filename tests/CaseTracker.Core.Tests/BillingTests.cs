/*
 * Tests the billing of server runs. ServerRunTests drives SoltedexSync through a FakeHttp stub and
 * checks the calls, the bodies and what the repository keeps. BillingTests checks how
 * ServerRunPlan shares the quota, how quotes and summaries are validated and what captions the
 * user sees. Amounts are hundredths of a rouble, so 1000 is shown as 10 ₽.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CaseTracker.Core.Tests;

public class ServerRunTests
{
    static readonly string Scope = SoltedexSyncTests.Session.Scope;

    /// <summary>
    /// The quote has 3 units, 1 from quota and 2 from balance; unit_price is half of amount, so 2 ×
    /// 2500 = 5000 by default. QuoteAsync refuses a request_usn other than the request's, and a
    /// past expiry.
    /// </summary>
    static string Quote(long usn, long amount = 5000, long available = 150000, string expires = "2099-01-01T00:00:00Z") =>
        $$"""{"quote":{"units":3,"from_quota":1,"from_balance":2,"unit_price":{{amount / 2}},"amount":{{amount}},"available":{{available}}},"request_usn":{{usn}},"request_expires_at":"{{expires}}"}""";

    /// <summary>
    /// Builds a temp database with one server request at usn 2 and a stub that echoes a publish
    /// back at usn 3 and serves the given quote. The stub answers /track with the given statuses in
    /// order, a 402 as insufficient_funds, then with success. Callers dispose the database.
    /// </summary>
    static async Task<(TempDb Db, SoltedexSync Sync, FakeHttp Http, Observation Request)> ServerAsync(string quote, params HttpStatusCode[] tracks)
    {
        var answers = new Queue<HttpStatusCode>(tracks);
        var db = await TempDb.CreateAsync();
        var request = new Observation { Scope = Scope, Title = "Тверской", Input = "02-77/2025", IsServer = true, ServerUsn = 2 };
        await db.Repo.SaveAsync(Scope, "observation", request.Id.ToString(), request);
        var http = new FakeHttp((message, body) =>
        {
            var path = message.RequestUri!.AbsolutePath;
            if (path == "/sync/v1/monitoring/request" && message.Method == HttpMethod.Post)
                return FakeHttp.Json(new JsonObject { ["item"] = JsonNode.Parse(body)!.AsObject().Apply(o => { o.Remove("base_usn"); o["usn"] = 3; }) }.ToJsonString());
            if (path.EndsWith("/quote")) return FakeHttp.Json(quote);
            if (!path.EndsWith("/track")) return FakeHttp.Json("""{"items":[],"has_more":false}""");
            return answers.TryDequeue(out var refusal)
                ? FakeHttp.Json(refusal == HttpStatusCode.PaymentRequired ? """{"error":"Недостаточно средств","code":"insufficient_funds"}""" : """{"error":"Сервер занят"}""", refusal)
                : FakeHttp.Json("""{"item":{"request":"ID"}}""".Replace("ID", request.Id.ToString()));
        });
        return (db, new SoltedexSync(db.Repo, new SoltedexClient(SoltedexSyncTests.Session, http)), http, request);
    }

    /// <summary>
    /// Quoting with publishConditions publishes the edited request first, so the quote at usn 3
    /// matches. The start then sends base_usn 3 and a max_amount equal to the quoted 5000, and
    /// leaves nothing pending.
    /// </summary>
    [Fact]
    public async Task QuotedRunStartsWithItsPriceCap()
    {
        var (db, sync, http, request) = await ServerAsync(Quote(usn: 3));
        using var _ = db;
        request.Title = "Тверской, новые условия";

        var quoted = await sync.QuoteAsync(request, publishConditions: true);
        await sync.StartQuotedAsync(quoted);

        Assert.Equal((request.Id, 3L, 5000L), (quoted.RequestId, quoted.BaseUsn, quoted.Quote.Amount));
        Assert.Equal(["/sync/v1/monitoring/request", $"/sync/v1/monitoring/request/{request.Id}/quote", $"/sync/v1/monitoring/request/{request.Id}/track"],
            http.Requests.Select(r => r.Path));
        var start = http.Requests[^1];
        Assert.Equal("""{"base_usn":3,"max_amount":5000}""", start.Body);
        Assert.NotNull(start.Key);
        Assert.Empty(await db.Repo.LoadAsync<PendingServerRun>(Scope, "server-run"));
        Assert.Null(Assert.Single(await db.Repo.LoadAsync<Observation>(Scope, "observation")).PendingOperationId);
    }

    /// <summary>
    /// With 4000 available against an amount of 5000, the start fails locally without a /track
    /// call. With Available raised to 5000, the server's 402 is stored on the request and, unlike a
    /// 503, queues no retry.
    /// </summary>
    [Fact]
    public async Task RunTheBalanceCannotPayIsRefusedBeforeAndByTheServer()
    {
        var (db, sync, http, request) = await ServerAsync(Quote(usn: 2, amount: 5000, available: 4000), HttpStatusCode.PaymentRequired);
        using var _ = db;
        var quoted = await sync.QuoteAsync(request);

        var local = await Assert.ThrowsAsync<SoltedexException>(() => sync.StartQuotedAsync(quoted));
        Assert.Equal((402, "insufficient_funds"), (local.Status, local.Code));
        Assert.DoesNotContain(http.Requests, r => r.Path.EndsWith("/track"));

        var server = await Assert.ThrowsAsync<SoltedexException>(() => sync.StartQuotedAsync(quoted with { Quote = quoted.Quote with { Available = 5000 } }));
        Assert.True(server.IsBillingRefusal);
        var stored = Assert.Single(await db.Repo.LoadAsync<Observation>(Scope, "observation"));
        Assert.Equal(("Недостаточно средств", "insufficient_funds", "Серверный запуск отклонён"), (stored.LastStartError, stored.LastStartErrorCode, stored.LastRunSummary));
        Assert.Empty(await db.Repo.LoadAsync<PendingServerRun>(Scope, "server-run"));
    }

    /// <summary>
    /// A 503 leaves a queued run that holds the error, and a second start of the same quote is
    /// refused while that run waits. SyncAsync then resends it with the same key and body and
    /// empties the queue on success.
    /// </summary>
    [Fact]
    public async Task RunWhoseAnswerWasLostIsResentBySyncWithTheSameKeyAndCap()
    {
        var (db, sync, http, request) = await ServerAsync(Quote(usn: 2), HttpStatusCode.ServiceUnavailable);
        using var _ = db;
        var quoted = await sync.QuoteAsync(request);

        await Assert.ThrowsAsync<SoltedexException>(() => sync.StartQuotedAsync(quoted));
        var queued = Assert.Single(await db.Repo.LoadAsync<PendingServerRun>(Scope, "server-run"));
        Assert.Equal("Сервер занят", queued.Error);
        await Assert.ThrowsAsync<InvalidOperationException>(() => sync.StartQuotedAsync(quoted));
        await sync.SyncAsync();

        var starts = http.Requests.Where(r => r.Path.EndsWith("/track")).ToList();
        Assert.Equal(2, starts.Count);
        Assert.All(starts, r => Assert.Equal((queued.Id, """{"base_usn":2,"max_amount":5000}"""), (r.Key, r.Body)));
        Assert.Empty(await db.Repo.LoadAsync<PendingServerRun>(Scope, "server-run"));
    }

    /// <summary>
    /// QuoteAsync itself refuses here: usn 5 differs from the stored 2, and the 2020 expiry is in
    /// the past.
    /// </summary>
    [Theory]
    [InlineData(5, "2099-01-01T00:00:00Z", "Условия изменились во время расчёта")]
    [InlineData(2, "2020-01-01T00:00:00Z", "Срок расчёта истёк")]
    public async Task StaleQuoteIsRefused(long usn, string expires, string message)
    {
        var (db, sync, _, request) = await ServerAsync(Quote(usn, expires: expires));
        using var _ = db;

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => sync.QuoteAsync(request));

        Assert.StartsWith(message, refused.Message);
    }
}

public class BillingTests
{
    /// <summary>
    /// Each unit costs 1000, from_balance = units − fromQuota and amount = from_balance × 1000, so
    /// Quoted("s", 4, 3) costs 1000.
    /// </summary>
    static QuotedServerRequest Quoted(string scope, long units, long fromQuota, long available = 100_000) =>
        new(Guid.NewGuid(), scope, "Запрос " + units, 1, new BillingQuote(units, fromQuota, units - fromQuota, 1000, (units - fromQuota) * 1000, available));

    /// <summary>
    /// The remaining quota, 5 here, is spent in list order: the first request keeps its 3, and the
    /// second gets the 2 left instead of 4 and pays 3 × 1000. The total of 4000 exceeds the 2500
    /// available, so CanAfford is false.
    /// </summary>
    [Fact]
    public void BatchSharesTheRemainingQuotaInOrderAndChecksTheBalance()
    {
        var summary = new BillingSummary("Базовый", 2500, 0, 10, 4, 1, 1000, true);

        var plan = ServerRunPlan.Create([Quoted("s", 4, 3), Quoted("s", 5, 4)], summary);

        Assert.Equal([(3L, 1L, 1000L), (2L, 3L, 3000L)], plan.Requests.Select(r => (r.Quote.FromQuota, r.Quote.FromBalance, r.Quote.Amount)));
        Assert.Equal((4000L, 2500L, false), (plan.Amount, plan.Available, plan.CanAfford));
        Assert.Equal("Запрос 4: 3 из лимита, 1 по 10 ₽ = 10 ₽ со счёта\nЗапрос 5: 2 из лимита, 3 по 10 ₽ = 30 ₽ со счёта\n\nВсего со счёта: 40 ₽. Доступно: 25 ₽.\nОплачивается только работа сервера Soltedex.",
            plan.Description);
        Assert.True(ServerRunPlan.Create([Quoted("s", 2, 2)], null).CanAfford);
    }

    /// <summary>
    /// Create refuses an empty batch, the same request twice and mixed scopes. Two distinct
    /// requests also need a summary, while a single request does not.
    /// </summary>
    [Fact]
    public void BatchNeedsOneAccountAndACurrentSummary()
    {
        var first = Quoted("s", 1, 0);
        Assert.Throws<InvalidOperationException>(() => ServerRunPlan.Create([], null));
        Assert.Throws<InvalidOperationException>(() => ServerRunPlan.Create([first, first], null));
        Assert.Throws<InvalidOperationException>(() => ServerRunPlan.Create([first, Quoted("other", 1, 0)], null));
        Assert.Throws<InvalidOperationException>(() => ServerRunPlan.Create([first, Quoted("s", 1, 0)], null));
    }

    /// <summary>
    /// Each rejected quote breaks one rule: 1 + 1 ≠ 3 units, 30 ≠ 2 × 10, available is missing, or
    /// the price is negative even though −10 × 2 = −20 adds up.
    /// </summary>
    [Theory]
    [InlineData("""{"units":3,"from_quota":1,"from_balance":1,"unit_price":10,"amount":10,"available":0}""")]
    [InlineData("""{"units":3,"from_quota":1,"from_balance":2,"unit_price":10,"amount":30,"available":0}""")]
    [InlineData("""{"units":3,"from_quota":1,"from_balance":2,"unit_price":10,"amount":20}""")]
    [InlineData("""{"units":3,"from_quota":1,"from_balance":2,"unit_price":-10,"amount":-20,"available":0}""")]
    public void InconsistentQuoteIsRefused(string json) =>
        Assert.Throws<InvalidDataException>(() => BillingQuote.Parse(JsonDocument.Parse(json).RootElement));

    /// <summary>
    /// The remaining quota floors at 0 when used plus reserved (13) exceeds the limit of 10. 123456
    /// prints as 1 234,56 ₽ with a no-break space and 10000 as 100 ₽, and a blank plan name is
    /// rejected. With 1, the schedule counts 3 × 30 = 90 requests costing 90 × 5 ₽ = 450 ₽; with 0
    /// it is empty.
    /// </summary>
    [Fact]
    public void SummaryAndTextsReadAsTheUserSeesThem()
    {
        var summary = BillingSummary.Parse(JsonDocument.Parse("""{"plan":{"name":"Старт"},"balance":{"available":123456,"reserved":10000},"quota":{"limit":10,"used":6,"reserved":7,"enabled":false},"unit_price":500}""").RootElement);

        Assert.Equal(0, summary.QuotaRemaining);
        Assert.Equal("Тариф: Старт\nЛимит: использовано 6 / 10 · в резерве 7 · сейчас недоступен\nДоступно: 1\u00A0234,56 ₽ · в резерве 100 ₽", summary.Caption);
        Assert.Throws<InvalidDataException>(() => BillingSummary.Parse(JsonDocument.Parse("""{"plan":{"name":" "},"balance":{},"quota":{}}""").RootElement));
        var quote = new BillingQuote(3, 3, 0, 500, 0, 0);
        Assert.Equal("3 из лимита тарифа · со счёта 0 ₽", BillingText.Cost(quote));
        Assert.StartsWith("Около 90 запросов к сайтам в месяц (3 за один обход).\nПо текущей цене без учёта лимита тарифа: 450 ₽ в месяц.", BillingText.Schedule(quote, 1));
        Assert.Equal("", BillingText.Schedule(quote, 0));
    }
}
