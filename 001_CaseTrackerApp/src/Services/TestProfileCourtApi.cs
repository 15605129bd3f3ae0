/*
 * Builds the view model for the test profile, replacing the court API with an in-process HTTP
 * handler driven by a JSON fixture in the data directory. The fixture is either an array of rules
 * or an object with rules plus optional startSignedOut and cabinetConnected booleans. A missing
 * fixture gives a view model with only the repository. A malformed or unreadable one is logged,
 * and the result has no initial client and a factory whose handler answers only from the built-in
 * fallbacks.
 */
using System.Net;
using System.Text.Json.Nodes;
using CaseTracker.Core;
using CaseTracker.App.ViewModels;
using System.IO;
using System.Text;

namespace CaseTracker.App.Services;

internal static class TestProfileCourtApi
{
    public static AppViewModel CreateViewModel() => App.IsTestProfile
        ? CreateViewModel(App.DataDirectory) : new AppViewModel();

    internal static AppViewModel CreateViewModel(string directory)
    {
        if (!App.IsTestProfile) return new AppViewModel();
        var fixturePath = Path.Combine(directory, "court-api-fixture.json");
        var repository = new CaseRepository(Path.Combine(directory, "casetracker.db"));
        if (!File.Exists(fixturePath))
            return new AppViewModel(repository);
        try
        {
            var fixture = JsonNode.Parse(File.ReadAllText(fixturePath));
            var rules = fixture as JsonArray
                ?? (fixture as JsonObject)?["rules"] as JsonArray
                ?? throw new InvalidDataException("Ожидается массив правил HTTP или объект с rules.");
            var startDisconnected = false;
            // startSignedOut is optional but must be a JSON boolean when present. When true, there
            // is no initial client, and sign-in goes through the factory.
            if (fixture is JsonObject fixtureObject
                && fixtureObject.TryGetPropertyValue("startSignedOut", out var startSignedOut)
                && (startSignedOut as JsonValue is not { } signedOut
                    || !signedOut.TryGetValue<bool>(out startDisconnected)))
                throw new InvalidDataException("startSignedOut должен быть логическим значением.");
            var session = new AccountSession("court-ui-qa", "QA: суды", "https://soltedex.test",
                "offline-ui-fixture", "offline-ui-fixture", DateTimeOffset.UtcNow.AddDays(1));
            if (fixture is JsonObject cabinetFixture
                && cabinetFixture.TryGetPropertyValue("cabinetConnected", out var cabinet))
            {
                if (cabinet as JsonValue is not { } markedAsConnected
                    || !markedAsConnected.TryGetValue<bool>(out var connectCabinet))
                    throw new InvalidDataException("cabinetConnected должен быть логическим значением.");
                if (connectCabinet)
                    session = session with {
                        CabinetAccessToken = "offline-ui-cabinet-fixture",
                        CabinetRefreshToken = "offline-ui-cabinet-fixture",
                        Access = new AccountAccess(true, null, null, []) };
            }
            // Factory-built clients get a fresh Handler with the same rules, so monitoring
            // requests stored through one client are not visible to another.
            return new AppViewModel(repository, startDisconnected ? null
                : new SoltedexClient(session, new Handler(rules)),
                soltedexClientFactory: () => new SoltedexClient(null, new Handler(rules)));
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException
            or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            try { File.AppendAllText(Path.Combine(directory, "test-profile-errors.log"),
                    $"{DateTimeOffset.UtcNow:O} court-api-fixture.json: {exception.Message}{Environment.NewLine}"); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            return new AppViewModel(repository, null,
                soltedexClientFactory: () => new SoltedexClient(null, new Handler(new JsonArray())));
        }
    }

    private sealed class Handler : HttpMessageHandler
    {
        private readonly JsonArray _rules;
        private readonly Dictionary<string, JsonObject> _requests = [];
        private long _revision = 1;

        public Handler(JsonArray rules) => _rules = rules;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var path = request.RequestUri!.AbsolutePath;
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
            // A rule matches on path, on method (GET when omitted) and, if contains is set, on a
            // case-insensitive substring of the body. The first match in array order answers,
            // after an optional delay_ms, with status 200 unless status is given.
            foreach (var rule in _rules.OfType<JsonObject>()
                .Where(rule => MatchesPath(rule["path"]?.GetValue<string>(), path))
                .Where(rule => (rule["method"]?.GetValue<string>() ?? "GET") == request.Method.Method)
                .Where(rule => rule["contains"] is null
                    || body.Contains(rule["contains"]!.GetValue<string>(), StringComparison.OrdinalIgnoreCase)))
            {
                if (rule["delay_ms"] is { } delay) await Task.Delay(delay.GetValue<int>(), token);
                return Respond(rule["response"], rule["status"]?.GetValue<int>() ?? 200);
            }
            if (path == "/sync/v1/monitoring/request" && request.Method == HttpMethod.Post)
            {
                // Stores the request under its guid with base_usn dropped and a fresh usn from the
                // counter, starting at 1. Posting the same guid again overwrites the entry with a
                // newer usn.
                var parsed = JsonNode.Parse(body)!.AsObject();
                parsed.Remove("base_usn");
                parsed["usn"] = _revision++;
                // The stored copy is cloned because a JSON node can have only one parent, and the
                // original goes into the response.
                _requests[parsed["guid"]!.GetValue<string>()] = parsed.DeepClone().AsObject();
                return Respond(new JsonObject { ["item"] = parsed });
            }
            // Any other monitoring GET returns one page: all stored requests for paths ending in
            // /request, and an empty list otherwise.
            if (path.StartsWith("/sync/v1/monitoring/", StringComparison.Ordinal)
                && request.Method == HttpMethod.Get)
                return Respond(new JsonObject
                {
                    ["items"] = path.EndsWith("/request", StringComparison.Ordinal)
                        ? new JsonArray(_requests.Values.Select(value => (JsonNode)value.DeepClone()).ToArray()) : new JsonArray(),
                    ["has_more"] = false,
                    ["next_cursor"] = "qa"
                });
            return Respond(new JsonObject
            {
                ["error"] = "No offline UI fixture for this request."
            }, 404);
        }

        /// <summary>
        /// A path matches exactly or through a pattern with one {guid} placeholder whose text must
        /// parse as a GUID, and two placeholders never match. The length check rejects overlapping
        /// ends. For example, pattern /a{guid}a against path /a passes StartsWith and EndsWith, but
        /// the path is 2 characters, under the 3 required, so the slice is never taken.
        /// </summary>
        private static bool MatchesPath(string? pattern, string path)
        {
            if (pattern == path) return true;
            if (pattern is null) return false;
            var parts = pattern.Split("{guid}");
            return parts.Length == 2 && path.StartsWith(parts[0], StringComparison.Ordinal)
                && path.EndsWith(parts[1], StringComparison.Ordinal)
                && path.Length >= parts[0].Length + parts[1].Length
                && Guid.TryParse(path[parts[0].Length..^parts[1].Length], out _);
        }

        /// <summary>
        /// A null response node is sent as an empty JSON object.
        /// </summary>
        private static HttpResponseMessage Respond(JsonNode? value, int status = 200) => new((HttpStatusCode)status)
        {
            Content = new StringContent(value?.ToJsonString() ?? "{}", Encoding.UTF8, "application/json")
        };
    }
}
