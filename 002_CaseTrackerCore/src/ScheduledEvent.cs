namespace CaseTracker.Core;

/// <summary>One hearing or meeting somewhere in the system, in the shape the
/// calendar and the event notification both need.</summary>
public sealed record ScheduledEvent(
    Guid CaseId,
    string CaseTitle,
    string Number,
    string Court,
    DateOnly Date,
    string? Time,
    string Title,
    string? Place)
{
    /// <summary>
    /// Defaults to local; set it to server for hearings found by the server.
    /// </summary>
    public string Scope { get; init; } = "local";
}
