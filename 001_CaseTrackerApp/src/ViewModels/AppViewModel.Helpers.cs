namespace CaseTracker.App.ViewModels;

public sealed record SnapshotView(DateTimeOffset At, string Source, string Json, string Prior)
{
    /// <summary>
    /// MinValue marks an unknown date.
    /// </summary>
    public string Caption => (At == DateTimeOffset.MinValue ? "Дата неизвестна" : At.ToLocalTime().ToString("g")) + " · " + Source;
    public override string ToString() => Caption;
}
