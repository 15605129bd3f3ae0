namespace CaseTracker.Core;

/// <summary>One thing that happened in a case's proceedings, in the words the
/// person follows the case in.</summary>
public sealed class CaseChange
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Null when the change is not tied to a stored case.
    /// </summary>
    public Guid? CaseId { get; set; }

    /// <summary>"local" or "server": where the change was found.</summary>
    public string Scope { get; set; } = "local";
    /// <summary>
    /// Set to creation time in UTC unless a stored value overrides it.
    /// </summary>
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Word for word what the page says happened — "Вынесено
    /// определение" and the like. This is what a person recognises the change
    /// by.</summary>
    public string Title { get; set; } = "";

    /// <summary>The proceedings item's own description — what it adds to the
    /// title — when there is one.</summary>
    public string Description { get; set; } = "";

    /// <summary>The kind of event the change stands for.</summary>
    public string EventKind { get; set; } = "";
    /// <summary>
    /// Marks a change that records a failure rather than something in the case.
    /// </summary>
    public bool IsError { get; set; }
    public bool IsRead { get; set; }
    /// <summary>
    /// Empty when the change is an event with no compared strings.
    /// </summary>
    public List<FieldChange> Fields { get; set; } = new();
}

/// <summary>One string whose old and new values differ between two copies of
/// a case.</summary>
public sealed record FieldChange(string Field, string Before, string After);

/// <summary>One stored version of a case: what the case page looked like at a
/// moment, kept so two moments can be compared.</summary>
public sealed record SnapshotRecord(Guid CaseId, DateTimeOffset At, string Json, string Hash);

/// <summary>
/// Identifies a stored version without carrying its JSON body, so many can be listed cheaply.
/// </summary>
public sealed record SnapshotHeader(string Scope, Guid CaseId, DateTimeOffset At);

/// <summary>One stored part of a case — a document header, part, attachment,
/// meeting or flag.</summary>
public sealed record StoredRecord(string Kind, string Id, string Json);
