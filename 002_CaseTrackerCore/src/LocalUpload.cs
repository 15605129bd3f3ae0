/*
 * Builds queued upload payloads for the server. Case flattens a tracked case and its parsed data
 * into a JSON row with snake_case keys. Relation creates a row linking a request id to a case id
 * under a fresh Guid. Each LocalUpload exposes a Key from its resource and entity id, and a Record
 * that serializes the whole record with CaseRepository.Json. PendingUpload carries a wire body
 * with settable Conflict and Error fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CaseTracker.Core;

public sealed record LocalUpload(
    string Resource,
    Guid EntityId,
    string Body)
{
    /// <summary>
    /// Key is the resource and entity id joined by a colon, for example "case:" followed by the
    /// Guid.
    /// </summary>
    [JsonIgnore]
    public string Key => $"{Resource}:{EntityId}";

    /// <summary>
    /// JsonIgnore keeps Record out of its own serialization; without it, serializing this record
    /// would build Record again without end.
    /// </summary>
    [JsonIgnore]
    public StoredRecord Record => new("local-upload", Key, JsonSerializer.Serialize(this, CaseRepository.Json));

    public static LocalUpload Case(TrackedCase card)
    {
        var parsed = card.Data;
        var row = new JsonObject
        {
            ["guid"] = card.Id.ToString(),
            ["uri"] = card.Url,
            ["case_num"] = parsed.Case.Number,
            ["case_uin"] = parsed.Case.Uid,
            ["court_name"] = parsed.Case.CourtName,
            ["court_id"] = parsed.Case.CourtId,
            ["judge"] = parsed.Case.Judge,
            ["category"] = parsed.Case.Category,
            ["trial_mark"] = parsed.Case.CurrentState,
            ["trial_result"] = parsed.Case.Result,
            ["parser_id"] = parsed.ParserId,
            ["monitoring_mode"] = card.MonitoringMode,
            ["last_track_shot"] = JsonSerializer.Serialize(parsed, CaseRepository.Json),
        };
        // The date keys are added only when CaseFacts.Date yields a value, so an unreadable or
        // empty date leaves the key absent rather than null.
        if (CaseFacts.Date(parsed.Case.ReceiptDate) is { } receivedAt)
            row["receipt_date"] = receivedAt.ToString("yyyy-MM-dd");
        if (CaseFacts.Date(parsed.Case.DecisionDate) is { } decidedAt)
            row["trial_date"] = decidedAt.ToString("yyyy-MM-dd");
        return new LocalUpload("case", card.Id, row.ToJsonString());
    }

    public static LocalUpload Relation(Guid request, Guid card)
    {
        // A new Guid is made on every call, so calling twice for the same request and case gives
        // two separate relation rows.
        var relationId = Guid.NewGuid();
        return new(
            "relation",
            relationId,
            new JsonObject
            {
                ["guid"] = relationId.ToString(),
                ["monitoring_request"] = request.ToString(),
                ["monitoring_case"] = card.ToString(),
                ["is_broken"] = 0,
            }.ToJsonString());
    }
}

public sealed record PendingUpload(
    string Id,
    string Resource,
    Guid EntityId,
    string WireBody)
{
    public bool Conflict { get; set; }
    public string? Error { get; set; }
}
