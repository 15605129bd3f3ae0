/*
 * Holds one captured court case as settable properties: the source URL and capture time, a case
 * number and court name with placeholder defaults, canonical content with a content hash, and
 * optional details that stay null when absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CaseTracker.Core.Parsing;
using Microsoft.Data.Sqlite;

namespace CaseTracker.Core.Parsing;

public sealed class CourtCaseSnapshot
{
    public string SourceUrl { get; set; } = "";
    public DateTimeOffset CapturedAt { get; set; }
    public string CaseNumber { get; set; } = "Не указан";
    public string CourtName { get; set; } = "Не удалось определить суд";
    public string CanonicalContent { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public string? CaseUid { get; set; }
    public string? Category { get; set; }
    public string? Judge { get; set; }
    public string? Status { get; set; }
    public string? FiledDate { get; set; }
    public string? Participants { get; set; }
    public string? LatestHearing { get; set; }

    /// <summary>
    /// System.Text.Json skips this property, so JSON copies carry only the flat fields and come
    /// back with Canonical set to null.
    /// </summary>
    [JsonIgnore]
    public CanonicalCase? Canonical { get; set; }
}
