/*
 * Wraps the court-set endpoints on top of SoltedexClient: it reads feature flags, lists and saves
 * named court sets, and asks the server for a check plan. Each call goes through
 * client.RequestAsync and then maps the returned JSON into the records declared here, with Flag,
 * Reason and ReadSaved as the shared mapping helpers. Saving and planning both turn the item
 * sequence into a list and run CourtSelection.CheckLimit on its count before sending anything.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core;

/// <summary>Набор судов с сервера и план проверки.</summary>
public sealed record SavedCourtSet(Guid Id, string Title, IReadOnlyList<CourtSetItem> Items);

public sealed record CourtSetFeatures(bool CourtSets, bool SavedSets, bool Instances, int MaxTargets);

public sealed record CourtSetPlan(int Targets, int Searches, bool TooMany, int MaxTargets,
    IReadOnlyList<string> Warnings);

/// <summary>Обёртка над `/sync/v1/court-sets`.</summary>
public sealed class CourtSetsClient {
    private readonly SoltedexClient client;
    public CourtSetsClient(SoltedexClient client) { this.client = client; }

    public async Task<CourtSetFeatures> FeaturesAsync(CancellationToken token = default) {
        var j = await client.RequestAsync(HttpMethod.Get, "/sync/v1/court-sets/features", token: token);
        // Each flag is true only for JSON true or a nonzero integer, so a missing key reads as
        // false.
        return new CourtSetFeatures(Flag(j, "court_sets"), Flag(j, "saved_sets"), Flag(j, "instances"),
            (int)SoltedexClient.Number(j, "max_targets"));
    }

    public async Task<IReadOnlyList<SavedCourtSet>> SavedAsync(CancellationToken token = default) {
        var j = await client.RequestAsync(HttpMethod.Get, "/sync/v1/court-sets", token: token);
        return j.GetProperty("items").EnumerateArray().Select(ReadSaved).ToList();
    }

    public async Task<SavedCourtSet> SaveAsync(string title, IEnumerable<CourtSetItem> items,
        CancellationToken token = default) {
        // A blank or whitespace-only title is rejected before any request, and the title that is
        // sent is trimmed.
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Введите название набора.");
        // Materializing once keeps the counted items and the serialized items identical even if
        // the incoming sequence is lazy.
        List<CourtSetItem> list = items.ToList();
        CourtSelection.CheckLimit(list.Count);
        var response = await client.RequestAsync(HttpMethod.Post, "/sync/v1/court-sets",
            JsonSerializer.SerializeToNode(new { title = title.Trim(), items = list }), token: token);
        return ReadSaved(response);
    }

    public async Task<CourtSetPlan> PlanAsync(IEnumerable<CourtSetItem> items, string kinds,
        JsonElement? instances = null, CancellationToken token = default) {
        List<CourtSetItem> list = items.ToList();
        CourtSelection.CheckLimit(list.Count);
        var j = await client.RequestAsync(HttpMethod.Post, "/sync/v1/court-sets/plan",
            JsonSerializer.SerializeToNode(new {
                items = list,
                process_types = JsonSerializer.Deserialize<JsonElement>(kinds),
                instances
            }), token: token);
        var summary = j.GetProperty("summary");
        var warnings = new List<string>();
        // Warnings keep a fixed order: skipped courts first, each prefixed with its title or
        // «Суд», then gaps, then free-form notes, whose null strings become empty.
        if (j.TryGetProperty("skipped", out var skipped)) {
            foreach (var s in skipped.EnumerateArray())
                warnings.Add((SoltedexClient.String(s, "title") ?? "Суд") + ": " + Reason(SoltedexClient.String(s, "reason")));
        }
        if (j.TryGetProperty("gaps", out var gaps)) {
            foreach (var g in gaps.EnumerateArray())
                warnings.Add(Reason(SoltedexClient.String(g, "reason")));
        }
        if (j.TryGetProperty("notes", out var notes))
            warnings.AddRange(notes.EnumerateArray().Select(v => v.GetString() ?? ""));
        // targets_total is read from the top level, with summary.targets passed to Number as its
        // extra argument; searches come only from summary.
        return new CourtSetPlan((int)SoltedexClient.Number(j, "targets_total", SoltedexClient.Number(summary, "targets")),
            (int)SoltedexClient.Number(summary, "searches"), Flag(j, "too_many"), (int)SoltedexClient.Number(j, "max_targets"),
            warnings);
    }

    private static SavedCourtSet ReadSaved(JsonElement j) {
        // A null items value yields an empty list, while a missing or unparsable guid throws.
        List<CourtSetItem> items = JsonSerializer.Deserialize<List<CourtSetItem>>(j.GetProperty("items")) ?? new();
        return new SavedCourtSet(Guid.Parse(j.GetProperty("guid").GetString()!),
            j.GetProperty("title").GetString() ?? "Набор", items);
    }

    /// <summary>
    /// For example "instances": 2 is true and "instances": "yes" is false; a number that does not
    /// fit Int32 makes GetInt32 throw.
    /// </summary>
    private static bool Flag(JsonElement j, string name) =>
        j.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True ||
            (v.ValueKind == JsonValueKind.Number && v.GetInt32() != 0));

    /// <summary>
    /// Known server reason codes become Russian messages, any other code is shown as it came, and
    /// null falls back to a generic skipped text.
    /// </summary>
    private static string Reason(string? reason) => reason switch {
        "covered_by_portal" => "уже охвачен выбранным порталом",
        "no_website" => "в справочнике отсутствует сайт суда",
        "unknown_site" or "unsupported_site" => "источник пока не поддерживается",
        "no_process_types" or "filter_mismatch" => "выбранные виды дел или инстанции недоступны на этом источнике",
        _ => reason ?? "источник пропущен сервером"
    };
}
