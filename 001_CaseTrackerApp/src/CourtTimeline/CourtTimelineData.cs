namespace CourtTimeline;

/// <summary>What the timeline shows: the date range it spans, the case header and its stages and
/// events.</summary>
public sealed class CourtTimelineData
{
    public DateOnly Start { get; init; }
    public DateOnly End { get; init; }
    public string Number { get; init; } = "";
    public string Title { get; init; } = "";
    public IReadOnlyList<CourtStage> Stages { get; init; } = [];
    public IReadOnlyList<CourtEvent> Events { get; init; } = [];
}

public enum CourtStageState { Active, Closed }

/// <summary>One stage of the proceedings, drawn as a bar from Start to Closed, or to the end of the
/// range while it is still active.</summary>
public sealed record CourtStage
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Court { get; init; } = "";
    public string Status { get; init; } = "";
    public string Note { get; init; } = "";
    public DateOnly Start { get; init; }
    public DateOnly? Closed { get; init; }
    public CourtStageState State { get; init; }
}

/// <summary>A hearing or other dated event, drawn as a mark on the row of the stage it belongs
/// to.</summary>
public sealed record CourtEvent
{
    public string Id { get; init; } = "";
    public string StageId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Time { get; init; } = "";
    public string Location { get; init; } = "";
    public string Note { get; init; } = "";
    public DateOnly Date { get; init; }
    public bool Planned { get; init; }
}

/// <summary>Selection is the id of the tapped stage or event. For an event, Stage is the stage it
/// belongs to.</summary>
public sealed class CourtTimelineSelectionChangedEventArgs(string? selection, CourtEvent? @event, CourtStage? stage) : EventArgs
{
    public string? Selection { get; } = selection;
    public CourtEvent? Event { get; } = @event;
    public CourtStage? Stage { get; } = stage;
}

/// <summary>Rebuilt is true when the render drew data set since the previous render, false when the
/// same data was drawn again for a new size or palette.</summary>
public sealed class CourtTimelineRenderCompletedEventArgs(bool rebuilt, TimeSpan elapsed, int canvasChildren) : EventArgs
{
    public bool Rebuilt { get; } = rebuilt;
    public TimeSpan Elapsed { get; } = elapsed;
    public int CanvasChildren { get; } = canvasChildren;
}
