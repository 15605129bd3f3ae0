/*
 * Carries one monitoring request as settable properties: a request kind, optional filters that
 * stay null when unused, and a list of courts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaseTracker.Core.Parsing;

public sealed class LocalMonitoringRequest
{
    public MonitoringRequestKind Kind { get; set; }
    public string? FilterDirectCaseUrl { get; set; }
    public string? FilterUid { get; set; }
    public string? FilterPerson { get; set; }
    public string? FilterCourtName { get; set; }
    public string? FilterCourtUrl { get; set; }
    public string? FilterCourtCode { get; set; }
    public Guid? FilterCourtListGuid { get; set; }
    public string? FilterCaseKinds { get; set; }
    public List<string>? FilterInstances { get; set; }
    public int? FilterCaseType { get; set; }
    public DateTime? FilterDateStart { get; set; }
    public DateTime? FilterDateStop { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a fresh request can be enumerated or extended
    /// without a null check.
    /// </summary>
    public List<CourtSetItem> Courts { get; set; } = [];
}
