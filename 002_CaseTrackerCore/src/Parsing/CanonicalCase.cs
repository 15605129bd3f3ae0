using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaseTracker.Core.Parsing;

/// <summary>
/// Common case model; property names are fixed by the JSON wire names, so renaming a C# property is
/// safe but changing a JsonPropertyName breaks stored snapshots.
/// </summary>
public sealed class CanonicalCase
{
    /// <summary>
    /// Written into every new instance; deserialized data keeps whatever version it was stored
    /// with.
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

    [JsonPropertyName("parsed_at")]
    public string ParsedAt { get; set; } = "";

    [JsonPropertyName("case")]
    public CanonicalCaseHeader Case { get; set; } = new();

    [JsonPropertyName("parties")]
    public List<CanonicalParty> Parties { get; set; } = [];

    [JsonPropertyName("events")]
    public List<CanonicalEvent> Events { get; set; } = [];

    [JsonPropertyName("documents")]
    public List<CanonicalDocument> Documents { get; set; } = [];

    [JsonPropertyName("appeals")]
    public List<Dictionary<string, string>> Appeals { get; set; } = [];

    [JsonPropertyName("lower_court")]
    public Dictionary<string, string> LowerCourt { get; set; } = [];

    [JsonPropertyName("writs")]
    public List<CanonicalWrit> Writs { get; set; } = [];

    [JsonPropertyName("instances")]
    public List<Dictionary<string, string>> Instances { get; set; } = [];

    [JsonPropertyName("extra")]
    public Dictionary<string, string> Extra { get; set; } = [];
}
