/*
 * Tests the account client against a fake HTTP handler whose delegate matches method, path, body
 * and bearer token, so a request shaped differently falls through to an error status. Sign-in,
 * cabinet connection and the billing read run one after another on one client, and each step uses
 * the tokens the previous one stored. The token tests seed an AccountSession directly and script
 * which tokens the fake accepts. They check that refreshed tokens replace the old ones and that a
 * refused refresh clears the cabinet session. The rest check form bodies, how refusals become
 * SoltedexException messages, and that malformed server addresses throw before any request is
 * sent.
 */
using System.Net;

namespace CaseTracker.Core.Tests;

public class SoltedexClientTests
{
    /// <summary>
    /// Bare https origin used by every test; the sign-in test passes it with a trailing slash, and
    /// its scope assertion expects it without one.
    /// </summary>
    const string Server = "https://soltedex.test";
    const string AccountId = "5f0c1a2b-0000-4000-8000-0000000000aa";
    /// <summary>
    /// Billing reply shared by two tests; quota limit 10, used 4 and reserved 1 are expected to
    /// give QuotaRemaining 5.
    /// </summary>
    const string Summary = """{"plan":{"name":"Базовый"},"balance":{"available":150000,"reserved":0},"quota":{"limit":10,"used":4,"reserved":1,"enabled":true},"unit_price":2500}""";

    [Fact]
    public async Task SignInConnectsCabinetAndReadsBillingSummary()
    {
        // Each arm answers only if the request carries what the previous step returned: the
        // password grant with the trimmed, URL-encoded login, then bearer a1, then the username in
        // the cabinet login JSON, then bearer c1; anything else gets 404, so a misrouted call
        // fails the test.
        var http = new FakeHttp((request, body) => (request.Method.Method, request.RequestUri!.AbsolutePath) switch
        {
            ("POST", "/token") when body.Contains("grant_type=password") && body.Contains("login=ivan%40mail.test") =>
                FakeHttp.Json("""{"access_token":"a1","refresh_token":"r1","expires_in":3600}"""),
            ("GET", "/sync/v1/me/info") when request.Headers.Authorization?.Parameter == "a1" =>
                FakeHttp.Json($$"""{"guid":"{{AccountId}}","full_name":"Иван Петров"}"""),
            ("POST", "/backend/login") when body.Contains("\"username\":\"ivan@mail.test\"") =>
                FakeHttp.Json("""{"token":"c1","refresh_token":"cr1","user":{"guid":"ID","modules":{"monitoring":1}}}""".Replace("ID", AccountId)),
            ("GET", "/backend/billing/summary") when request.Headers.Authorization?.Parameter == "c1" => FakeHttp.Json(Summary),
            _ => FakeHttp.Json("{}", HttpStatusCode.NotFound)
        });
        // Starts without a session; SignInAsync creates the one the later calls use.
        using var client = new SoltedexClient(null, http);

        // The trailing slash and the padded login test normalisation, since the token arm only
        // matches the trimmed login.
        var session = await client.SignInAsync(Server + "/", " ivan@mail.test ", "secret");
        await client.ConnectCabinetAsync("ivan@mail.test", "secret");
        var summary = await client.GetBillingSummaryAsync();

        // Scope joins a fixed prefix, the origin and the guid returned by the me/info call.
        Assert.Equal(("Иван Петров", "soltedex:https://soltedex.test:" + AccountId), (session.FullName, session.Scope));
        // CanMonitor comes from modules.monitoring 1 in the cabinet login reply.
        Assert.True(client.Session!.Access!.CanMonitor);
        Assert.Equal(new BillingSummary("Базовый", 150000, 0, 10, 4, 1, 2500, true), summary);
        Assert.Equal(5, summary.QuotaRemaining);
    }

    [Fact]
    public async Task RejectedTokensAreRefreshedOnceAndThenSignedOut()
    {
        // Counts billing calls made with c2 and also gates the cabinet refresh arm, so after the
        // first summary both billing and cabinet refresh fall to 401.
        var cabinetCalls = 0;
        // No arm accepts a1 or c1, so the first call on each side gets 401 and has to refresh; a
        // refresh with r2 has no arm either.
        var http = new FakeHttp((request, body) => (request.RequestUri!.AbsolutePath, request.Headers.Authorization?.Parameter) switch
        {
            ("/token", _) when body.Contains("refresh_token=r1") => FakeHttp.Json("""{"access_token":"a2","refresh_token":"r2"}"""),
            ("/sync/v1/me/info", "a2") => FakeHttp.Json("""{"ok":true}"""),
            ("/backend/account/refresh", _) when body.Contains("\"cr1\"") && cabinetCalls == 0 =>
                FakeHttp.Json("""{"access_token":"c2","user":{"modules":{"monitoring":false}}}"""),
            ("/backend/billing/summary", "c2") when ++cabinetCalls == 1 => FakeHttp.Json(Summary),
            _ => FakeHttp.Json("{}", HttpStatusCode.Unauthorized)
        });
        // Tokens the fake rejects, so both the sync side and the cabinet side must go through a
        // refresh.
        var session = new AccountSession(AccountId, "Иван", Server, "a1", "r1", DateTimeOffset.UtcNow.AddHours(1))
        { CabinetAccessToken = "c1", CabinetRefreshToken = "cr1" };
        using var client = new SoltedexClient(session, http);

        // a1 gets 401, the client posts refresh_token=r1, stores a2 and r2, and retries once with
        // a2.
        var me = await client.RequestAsync(HttpMethod.Get, "/sync/v1/me/info");
        // c1 is refused, the cabinet refresh with cr1 returns c2, and the retry with c2 raises
        // cabinetCalls to 1.
        var summary = await client.GetBillingSummaryAsync();

        Assert.True(me.GetProperty("ok").GetBoolean());
        Assert.Equal(("a2", "r2", "c2"), (client.Session!.AccessToken, client.Session.RefreshToken, client.Session.CabinetAccessToken));
        // Access is taken from the cabinet refresh reply, where monitoring is false.
        Assert.False(client.Session.Access!.CanMonitor);
        Assert.Equal("Базовый", summary.PlanName);
        // A refresh the server refuses ends both sessions.
        var expired = await Assert.ThrowsAsync<SoltedexException>(() => client.RequestAsync(HttpMethod.Get, "/sync/v1/monitoring/case"));
        // The status of the refused request is kept on the exception.
        Assert.Equal(401, expired.Status);
        // cabinetCalls is now 1, so both c2 and a cabinet refresh get 401, after which the cabinet
        // token is gone.
        await Assert.ThrowsAsync<SoltedexException>(() => client.GetBillingSummaryAsync());
        Assert.Null(client.Session.CabinetAccessToken);
    }

    [Fact]
    public async Task TokenRefreshKeepsCabinetTokensRotatedMeanwhile()
    {
        // Declared before the handler so the fake can call back into the same client while it
        // answers.
        SoltedexClient? client = null;
        // Task.Run and Wait block the token refresh reply until the cabinet refresh has stored c2
        // and cr2, so the test would hang if that refresh waited for the token refresh to finish.
        HttpResponseMessage Refreshed()
        {
            // The cabinet refresh lands while the token refresh is in flight.
            Task.Run(() => client!.RefreshAccountAsync()).Wait();
            return FakeHttp.Json("""{"access_token":"a2","refresh_token":"r2"}""");
        }
        var http = new FakeHttp((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/token" => Refreshed(),
            "/backend/account/refresh" => FakeHttp.Json("""{"token":"c2","refresh_token":"cr2","user":{}}"""),
            _ => FakeHttp.Json("""{"ok":true}""")
        });
        // Expiry set to now: every path except the two refresh paths answers ok, so the only
        // reason /token is called is that the client refreshes before me/info.
        using var owned = client = new SoltedexClient(new AccountSession(AccountId, "Иван", Server, "a1", "r1", DateTimeOffset.UtcNow) { CabinetRefreshToken = "cr1" }, http);

        await client.RequestAsync(HttpMethod.Get, "/sync/v1/me/info");

        // The cabinet tokens must be c2 and cr2 from the refresh in between, not cr1, which was
        // current when the token refresh started.
        Assert.Equal(("a2", "c2", "cr2"), (client.Session!.AccessToken, client.Session.CabinetAccessToken, client.Session.CabinetRefreshToken));
    }

    [Fact]
    public async Task RegistrationResendAndResetPostTheirForms()
    {
        // Every call gets 204 with no body; the test only checks the recorded bodies.
        var http = new FakeHttp((_, _) => new HttpResponseMessage(HttpStatusCode.NoContent));
        using var client = new SoltedexClient(null, http);

        // Padded email and last name check trimming, and the blank fifth text argument is left out
        // of the JSON.
        await client.RegisterAsync(Server, " ivan@mail.test ", "password1", " Петров ", "Иван", " ", "1990-05-31");
        await client.ResendConfirmationAsync(Server, "ivan@mail.test");
        await client.RequestPasswordResetAsync(Server, " ivan ");

        Assert.Equal(
            [("/backend/register", """{"email":"ivan@mail.test","password":"password1","last_name":"\u041F\u0435\u0442\u0440\u043E\u0432","first_name":"\u0418\u0432\u0430\u043D","birth_date":"1990-05-31"}"""),
             ("/backend/register/resend", """{"email":"ivan@mail.test"}"""),
             ("/backend/password/forgot", """{"login":"ivan"}""")],
            http.Requests.Select(r => (r.Path, r.Body)));
    }

    /// <summary>
    /// An empty 409 body gets a fixed fallback text, a JSON error field is passed through, and a
    /// non-JSON 502 gets its own fallback.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Conflict, "", "Такая учётная запись уже есть.")]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"Почта уже занята"}""", "Почта уже занята")]
    [InlineData(HttpStatusCode.BadGateway, "not json", "Не удалось отправить письмо. Учётная запись могла быть создана.")]
    public async Task RegistrationRefusalsCarryTheServerOrStatusText(HttpStatusCode status, string body, string message)
    {
        using var client = new SoltedexClient(null, new FakeHttp((_, _) => FakeHttp.Json(body, status)));

        var refused = await Assert.ThrowsAsync<SoltedexException>(() => client.RegisterAsync(Server, "ivan@mail.test", "password1", "Петров", "Иван"));

        // The numeric status and either the server's error or the fallback text.
        Assert.Equal(((int)status, message), (refused.Status, refused.Message));
    }

    /// <summary>
    /// Each address breaks one rule: plain http, a path, an explicit port, or user info.
    /// </summary>
    [Theory]
    [InlineData("http://soltedex.test")]
    [InlineData("https://soltedex.test/api")]
    [InlineData("https://soltedex.test:8443")]
    [InlineData("https://user@soltedex.test")]
    public async Task OnlyABareHttpsOriginIsContacted(string server)
    {
        var http = new FakeHttp((_, _) => FakeHttp.Json("{}"));
        using var client = new SoltedexClient(null, http);

        await Assert.ThrowsAsync<ArgumentException>(() => client.SignInAsync(server, "ivan", "secret"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.RequestPasswordResetAsync(server, "ivan"));
        // No recorded request shows the address is checked before any HTTP call.
        Assert.Empty(http.Requests);
    }
}
