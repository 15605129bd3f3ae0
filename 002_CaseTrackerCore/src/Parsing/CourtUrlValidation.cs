namespace CaseTracker.Core.Parsing;

/// <summary>A court address after validation.</summary>
public sealed record ValidatedCourtAddress(Uri Uri, CourtPortal Portal, string DisplayHost);

/// <summary>A case discovered by court-source monitoring.</summary>
public sealed record CourtSearchHit(
    string? DetailUrl,
    string CaseNumber,
    string? CaseUid,
    string CourtName,
    string SourceHost);

/// <summary>Snapshot of discovery breadth.</summary>
public sealed record CourtDiscoveryResult(
    IReadOnlyList<CourtSearchHit> Hits,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Defaults to one succeeded target, so a result built from hits alone reads as a single
    /// successful lookup.
    /// </summary>
    public int TargetsSucceeded { get; init; } = 1;
    public int TargetsFailed { get; init; }
    /// <summary>
    /// Set when some targets failed, meaning Hits may not cover every court searched.
    /// </summary>
    public bool IsIncomplete { get; init; }
}

/// <summary>Raised when a court address cannot be monitored.</summary>
public sealed class CourtMonitoringException : Exception
{
    /// <summary>
    /// Retryable defaults to true; pass false when retrying the same address cannot succeed.
    /// </summary>
    public CourtMonitoringException(string message, bool isTransient = true, Exception? innerException = null)
        : base(message, innerException)
    {
        Retryable = isTransient;
    }

    public bool Retryable { get; }
}
