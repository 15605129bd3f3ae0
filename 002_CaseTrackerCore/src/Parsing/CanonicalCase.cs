/*
 * Defines the parser-neutral JSON shape of a parsed court case. It has a header, parties, events,
 * documents, writs and free-form string maps, all serialized under fixed snake_case names. Every
 * string defaults to empty and every collection to empty, so a partly filled parse still
 * serializes without nulls. LocalUpload reads the header fields into upload rows.
 * StoredCaseSnapshot reads ParsedAt to move the card's timestamps forward.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaseTracker.Core.Parsing;

public sealed class CanonicalCase
{
    /// <summary>
    /// Version defaults to this constant, so a newly built case is stamped with the current schema
    /// unless deserialized JSON overwrites it.
    /// </summary>
    public const string SchemaVersion = "1.0";

    [JsonPropertyName("schema_version")]
    public string Version { get; set; } = SchemaVersion;

    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    [JsonPropertyName("parser_id")]
    public string ParserId { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    /// <summary>
    /// Kept as text; StoredCaseSnapshot parses it with DateTimeOffset.TryParse, and a value that
    /// fails to parse leaves the card's timestamps unchanged.
    /// </summary>
    [JsonPropertyName("parsed_at")]
    public string ParsedAt { get; set; } = "";

    /// <summary>
    /// Number, Uid, CourtName, CourtId, Judge, Category, CurrentState and Result from here are
    /// copied into LocalUpload.Case rows.
    /// </summary>
    [JsonPropertyName("case")]
    public CanonicalCaseHeader Case { get; set; } = new();

    [JsonPropertyName("parties")]
    public List<CanonicalParty> Parties { get; set; } = [];

    [JsonPropertyName("events")]
    public List<CanonicalEvent> Events { get; set; } = [];

    [JsonPropertyName("documents")]
    public List<CanonicalDocument> Documents { get; set; } = [];

    /// <summary>
    /// Appeals and Instances are lists of plain string maps with no fixed keys, so readers must
    /// handle any key being absent.
    /// </summary>
    [JsonPropertyName("appeals")]
    public List<Dictionary<string, string>> Appeals { get; set; } = [];

    [JsonPropertyName("lower_court")]
    public Dictionary<string, string> LowerCourt { get; set; } = [];

    [JsonPropertyName("writs")]
    public List<CanonicalWrit> Writs { get; set; } = [];

    [JsonPropertyName("instances")]
    public List<Dictionary<string, string>> Instances { get; set; } = [];

    /// <summary>
    /// Extra holds values with no dedicated property; the header, parties and events each have
    /// their own Extra map too.
    /// </summary>
    [JsonPropertyName("extra")]
    public Dictionary<string, string> Extra { get; set; } = [];
}

/// <summary>
/// Every field is a string. Dates stay text until a reader parses them.
/// </summary>
public sealed class CanonicalCaseHeader
{
    /// <summary>
    /// Sent as case_num in the case upload row.
    /// </summary>
    [JsonPropertyName("number")]
    public string Number { get; set; } = "";

    [JsonPropertyName("uid")]
    public string Uid { get; set; } = "";

    [JsonPropertyName("instance_id")]
    public string InstanceId { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("category")]
    public string Category { get; set; } = "";

    [JsonPropertyName("court_id")]
    public string CourtId { get; set; } = "";

    [JsonPropertyName("court_name")]
    public string CourtName { get; set; } = "";

    [JsonPropertyName("judge")]
    public string Judge { get; set; } = "";

    /// <summary>ISO date (yyyy-MM-dd).</summary>
    [JsonPropertyName("receipt_date")]
    public string ReceiptDate { get; set; } = "";

    /// <summary>
    /// Read through CaseFacts.Date and sent as trial_date only when that yields a date.
    /// </summary>
    [JsonPropertyName("decision_date")]
    public string DecisionDate { get; set; } = "";

    [JsonPropertyName("result")]
    public string Result { get; set; } = "";

    [JsonPropertyName("consideration")]
    public string Consideration { get; set; } = "";

    /// <summary>
    /// Sent as trial_mark in the case upload row.
    /// </summary>
    [JsonPropertyName("current_state")]
    public string CurrentState { get; set; } = "";

    [JsonPropertyName("updated_at")]
    public string UpdatedAt { get; set; } = "";

    [JsonPropertyName("extra")]
    public Dictionary<string, string> Extra { get; set; } = new();
}

/// <summary>
/// One participant of the case. Role holds a normalized value and RoleRaw the text as given.
/// </summary>
public sealed class CanonicalParty
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "";

    [JsonPropertyName("role_raw")]
    public string RoleRaw { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Registration codes are strings, so leading zeros survive serialization.
    /// </summary>
    [JsonPropertyName("inn")]
    public string Inn { get; set; } = "";

    [JsonPropertyName("kpp")]
    public string Kpp { get; set; } = "";

    [JsonPropertyName("ogrn")]
    public string Ogrn { get; set; } = "";

    [JsonPropertyName("ogrnip")]
    public string Ogrnip { get; set; } = "";

    [JsonPropertyName("address")]
    public string Address { get; set; } = "";

    /// <summary>
    /// Id is free text and need not be unique across parties.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("extra")]
    public Dictionary<string, string> Extra { get; set; } = new();
}

/// <summary>
/// One entry in the case history. Date and Time are separate strings, so either can be empty on its
/// own.
/// </summary>
public sealed class CanonicalEvent
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("time")]
    public string Time { get; set; } = "";

    [JsonPropertyName("place")]
    public string Place { get; set; } = "";

    [JsonPropertyName("result")]
    public string Result { get; set; } = "";

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";

    [JsonPropertyName("comment")]
    public string Comment { get; set; } = "";

    [JsonPropertyName("published_at")]
    public string PublishedAt { get; set; } = "";

    /// <summary>Which parser made the event, e.g. "kad.hearing"; provenance, not a case fact.</summary>
    [JsonPropertyName("source_type")]
    public string SourceType { get; set; } = "";

    [JsonPropertyName("extra")]
    public Dictionary<string, string> Extra { get; set; } = new();
}
