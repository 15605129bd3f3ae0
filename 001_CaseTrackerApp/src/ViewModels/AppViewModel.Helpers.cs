using CaseTracker.Core.Parsing;

namespace CaseTracker.App.ViewModels;

public sealed record SnapshotView(DateTimeOffset At, string Source, string Json, string? Prior)
{
    /// <summary>
    /// MinValue marks an unknown date.
    /// </summary>
    public string Caption => (At == DateTimeOffset.MinValue ? "Дата неизвестна" : At.ToLocalTime().ToString("g")) + " · " + Source;
    /// <summary>Position in the case's history, oldest first, starting at 1.</summary>
    public int VersionNo { get; init; }
    public string? SourceUrl => Canonical?.Url is { Length: > 0 } url ? url : null;
    /// <summary>The first document link the version lists.</summary>
    public string? DocumentsUrl => Canonical?.Documents.FirstOrDefault(d => d.Url.Length > 0)?.Url;
    private CanonicalCase? Canonical => MonitoringSnapshotSerializer.Deserialize(Json, At)?.Canonical;
    public override string ToString() => Caption;
}
