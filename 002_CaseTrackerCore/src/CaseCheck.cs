namespace CaseTracker.Core;

using CaseTracker.Core.Parsing;

public sealed class CaseCheck
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Scope { get; set; } = "local";
    public Guid CaseId { get; set; }
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; set; }
    public DateTimeOffset? CheckedAt { get; set; }
    public DateTimeOffset? ReceivedAt { get; set; }
    public CaseCheckStatus Status { get; set; }
    public string Executor { get; set; } = "local";
    public bool Changed { get; set; }
    public bool OlderSnapshot { get; set; }
    public string Error { get; set; } = string.Empty;
    public string SnapshotJson { get; set; } = string.Empty;
    public bool HistoricalSnapshot { get; set; }
    public string? TrackPublicationJson { get; set; }
    public DateTimeOffset? SnapshotStoredAt { get; set; }
    public bool PendingPublication { get; set; }
    public bool Published { get; set; }
    public bool TrackPublished { get; set; }
    public string? CasePublicationJson { get; set; }
    public string? CasePublicationOperationId { get; set; }
    public string? PublicationError { get; set; }
    /// <summary>Idempotency key of the check's publication; fixed when the check is made.</summary>
    public string? OperationId { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Form of SnapshotJson on the wire: 2, for checks made here, sends it as the gzip envelope
    /// track_shot_z; 1 sends it raw as track_shot.
    /// </summary>
    public int SnapshotVersion { get; set; } = 2;
}
