/*
 * Test helpers: an HttpMessageHandler fake that records each request and answers through a
 * delegate, a repository on a throwaway SQLite file, a court page template and a JSON object
 * helper. The client and sync tests build their fake servers on FakeHttp and read its Requests
 * list to check paths, bodies and idempotency keys.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace CaseTracker.Core.Tests;

/// <summary>Answers every request through a delegate and keeps what was asked.</summary>
sealed class FakeHttp(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Method, path with query, body text and the Idempotency-Key header if present, in the order
    /// they were sent.
    /// </summary>
    public List<(string Method, string Path, string Body, string? Key)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // The body is read before the delegate runs, so the delegate gets it as a string; a
        // request without content records an empty body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
        // Single throws if the header carries more than one value.
        Requests.Add((request.Method.Method, request.RequestUri!.PathAndQuery, body,
            request.Headers.TryGetValues("Idempotency-Key", out var keys) ? keys.Single() : null));
        return answer(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Html(string html) =>
        new(HttpStatusCode.OK) { Content = new StringContent(html, Encoding.UTF8, "text/html") };
}

/// <summary>A repository on its own SQLite file, removed with its folder afterwards.</summary>
sealed class TempDb : IDisposable
{
    /// <summary>
    /// A fresh folder for each instance, so tests never share a database.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "casetracker-" + Guid.NewGuid().ToString("N"));
    public CaseRepository Repo { get; }

    /// <summary>
    /// The constructor only sets the path; CreateAsync also runs InitializeAsync before the
    /// repository is used.
    /// </summary>
    public TempDb() => Repo = new CaseRepository(Path.Combine(Folder, "cases.db"));

    public static async Task<TempDb> CreateAsync()
    {
        var db = new TempDb();
        await db.Repo.InitializeAsync();
        return db;
    }

    public void Dispose()
    {
        // Pooled connections are cleared first, since a pooled connection can keep the file open
        // and make the delete fail.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}

/// <summary>A Moscow case page that CourtPageParser reads.</summary>
static class CourtPages
{
    public const string CaseUrl = "https://mos-gorsud.ru/rs/tverskoj/services/cases/civil/details/0a1b2c3d-0000-4000-8000-000000000001";

    /// <summary>
    /// A test can vary the judge and the number; the defaults are the values the sync tests assert.
    /// </summary>
    public static string Moscow(string judge = "Иванова А. А.", string number = "02-1234/2025") => $"""
        <html><head><title>Карточка | Гражданское дело</title></head><body>
        <ul class="breadcrumb"><li><a href="/rs/tverskoj">Тверской районный суд</a></li></ul>
        <div class="detail-cart">
          <div class="row_card"><div class="left">Номер дела</div><div class="right">Дело № {number}</div></div>
          <div class="row_card"><div class="left">Судья</div><div class="right">{judge}</div></div>
          <div class="row_card"><div class="left">Стороны</div><div class="right">
            <strong>Истец:</strong> ООО «Ромашка» <strong>Ответчик:</strong> Петров П. П.</div></div>
        </div></body></html>
        """;
}

/// <summary>Edits a JSON object in place within an expression.</summary>
static class JsonObjectExtensions
{
    /// <summary>
    /// Returns the same object after the change, so an edit can sit inside an object initializer.
    /// </summary>
    public static JsonObject Apply(this JsonObject value, Action<JsonObject> change) { change(value); return value; }
}
