using System.Text.Json;
using System.Text.Json.Nodes;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core;

/// <summary>A monitored query. Either the user's own local search, or the
/// one this device holds on the server. Both end up in one list — a person
/// sees them and edits them without caring which is which.</summary>
public sealed class Observation
{
    /// <summary>
    /// A new observation gets its own identity at once, and that same value is sent to the server
    /// as guid.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>"local" or "server". It says where the checking happens, not
    /// something the user decides about each row.</summary>
    public string Scope { get; set; } = "local";

    public string Title { get; set; } = "";

    /// <summary>The case number or the person — whatever <see cref="Kind"/> says.</summary>
    public string Input { get; set; } = "";
    public string CourtUrl { get; set; } = "";
    public string CourtName { get; set; } = "";

    /// <summary>The courts the query was made with, exactly as the site lists
    /// them. Kept whole rather than flattened to names.</summary>
    public List<CourtSetItem> Courts { get; set; } = new();

    /// <summary>The case kinds, as the wire stores them: the string "all", or an
    /// array of kind names. JSON, like everything else on the wire.</summary>
    public string CaseKinds { get; set; } = "\"all\"";

    public MonitoringRequestKind Kind { get; set; }
    public DateTime? From { get; set; }
    public DateTime? Until { get; set; }
    public bool Active { get; set; } = true;
    public bool IsServer { get; set; }

    /// <summary>How often the server checks it.</summary>
    public int Schedule { get; set; }

    /// <summary>The wire object the server sent for this observation, kept whole
    /// so it can be sent back unchanged.</summary>
    public string ServerWireJson { get; set; }

    /// <summary>
    /// -1 marks an observation the server has not yet given a number to.
    /// </summary>
    public long ServerUsn { get; set; } = -1;
    /// <summary>
    /// PendingOperationId and PendingBodyJson hold an unsent change; Conflict is set when the
    /// server's copy moved on beneath it.
    /// </summary>
    public string PendingOperationId { get; set; }
    public string PendingBodyJson { get; set; }
    public bool Conflict { get; set; }

    public string LastRunSummary { get; set; } = "Ещё не проверялось";
    public DateTimeOffset? LastRunAt { get; set; }
    public string LastStartError { get; set; }
    public string LastStartErrorCode { get; set; }
    public DateTimeOffset? LastStartErrorAt { get; set; }
    public string LastError { get; set; }
    public List<Guid> CaseIds { get; set; } = new();

    /// <summary>
    /// Only the filter matching Kind is filled; the other two stay null, so the parser sees exactly
    /// one kind of query.
    /// </summary>
    public LocalMonitoringRequest ParserRequest()
    {
        return new LocalMonitoringRequest
        {
            Kind = Kind,
            FilterDirectCaseUrl = Kind == MonitoringRequestKind.DirectUrl ? Input : null,
            FilterUid = Kind == MonitoringRequestKind.Uid ? Input : null,
            FilterPerson = Kind == MonitoringRequestKind.Filter ? Input : null,
            FilterCourtUrl = string.IsNullOrWhiteSpace(CourtUrl) ? null : CourtUrl,
            FilterCourtName = CourtName,
            Courts = Courts,
            FilterCaseKinds = CaseKinds,
            FilterDateStart = From,
            FilterDateStop = Until,
        };
    }

    /// <summary>The request body for creating or updating this observation on
    /// the server. This starts from <see cref="ServerWireJson"/> — kept whole
    /// from the server's own response — and lays this observation's local edits
    /// on top, instead of reconstructing the field set from local edits alone
    /// and risking silently dropping a field the client doesn't model.</summary>
    public JsonObject ToWire()
    {
        // An empty or blank ServerWireJson starts a fresh object; otherwise the server's last
        // object must be a JSON object, or AsObject throws.
        var wire = string.IsNullOrWhiteSpace(ServerWireJson)
            ? new JsonObject()
            : JsonNode.Parse(ServerWireJson).AsObject();

        // Fields this device owns, laid over whatever the server last sent.
        // Always present, as null rather than omitted, even when the observation
        // has never had one of these set.
        wire["guid"] = Id.ToString();
        // base_usn is sent only once the server has assigned a number; -1 means never synced, so a
        // create carries no base.
        if (ServerUsn >= 0) wire["base_usn"] = ServerUsn;
        wire["title"] = Title;
        // A case number that Normalize cannot read is sent as typed rather than dropped.
        wire["filter_uid"] = Kind == MonitoringRequestKind.Uid
            ? ArbitrCaseNumber.Normalize(Input) ?? Input
            : null;
        wire["filter_person"] = Kind == MonitoringRequestKind.Filter ? Input : null;
        wire["filter_direct_case_url"] = Kind == MonitoringRequestKind.DirectUrl ? Input : null;
        wire["is_used_direct_case_url"] = Kind == MonitoringRequestKind.DirectUrl ? 1 : 0;
        wire["filter_court_url"] = string.IsNullOrWhiteSpace(CourtUrl) ? null : CourtUrl;
        wire["filter_court_name"] = string.IsNullOrWhiteSpace(CourtName) ? null : CourtName;
        // CaseKinds must hold valid JSON text, like the default "\"all\"", or Parse throws and no
        // body is built.
        wire["filter_case_kinds"] = JsonNode.Parse(CaseKinds);
        // Dates go out as date-only strings, for example 2024-03-05, with no time or zone.
        wire["filter_date_start"] = From?.ToString("yyyy-MM-dd");
        wire["filter_date_stop"] = Until?.ToString("yyyy-MM-dd");
        wire["filter_type_num"] = Schedule;
        wire["is_active"] = Active ? 1 : 0;

        // The court set goes out only when there is something to say: sending
        // an empty object would wipe a court set the server already holds.
        if (Courts.Count > 0 || wire["court_list"] is JsonObject)
        {
            // The existing court_list is cloned before editing, since a node already attached to
            // wire cannot be reused elsewhere; its guid is kept if present.
            var list = wire["court_list"]?.DeepClone() as JsonObject ?? new JsonObject();
            list["guid"] ??= Id.ToString();
            list["items"] = JsonSerializer.SerializeToNode(Courts);
            wire["court_list"] = list;
            // Once a court set is sent, the single-court fields are cleared so the server does not
            // get two court filters at once.
            // An empty set clears the server's list and keeps a single court picked instead.
            if (Courts.Count > 0)
            {
                wire["filter_court_url"] = null;
                wire["filter_court_name"] = null;
            }
            wire["filter_court_code"] = null;
        }

        // The server owns these; echoing last response's values back is just
        // dead weight.
        foreach (var serverOwned in new[] { "usn", "created", "updated", "created_at",
            "updated_at", "created_by", "updated_by", "request_case_count",
            "filter_court_list_guid" })
        {
            // Removing a key that is absent does nothing, so this list may name fields the server
            // never sent.
            wire.Remove(serverOwned);
        }
        return wire;
    }
}
