using System.Globalization;
using System.Text.Json;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;

namespace CaseTracker.App.ViewModels;

/// <summary>
/// One case of the portfolio: the cards (stages) that share a group key. Card is the last stage,
/// the one the page selects by default.
/// </summary>
public sealed class CaseRow(IReadOnlyList<TrackedCase> cards, Dictionary<Guid, CasePreference>? prefs = null)
{
    public IReadOnlyList<TrackedCase> Cards { get; } = cards;
    public TrackedCase Card => Cards[^1];
    public bool Pinned { get; } = prefs is not null && cards.Any(c => prefs.GetValueOrDefault(c.Id)?.Pinned == true);
    public string Title => Card.Title;
    public string Number => Card.Data.Case.Number;
    public string Court => Card.Data.Case.CourtName;
    public string State => new[] { Card.Data.Case.CurrentState, Card.Data.Case.Result, Card.Data.Case.Consideration }
        .FirstOrDefault(s => s.Length > 0) ?? "Состояние не указано";
    public string Freshness => Card.LastSuccessAt is { } at
        ? "Сведения получены " + at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
        : Card.ImportedAt is not null ? "Карточка загружена из файла" : "Карточка ещё не проверялась";
    /// <summary>The nearest event from today on, of any stage.</summary>
    public string Next => Coming(_ => true) is { } e ? $"Далее: {When(e)} · {e.Title}" : "";
    /// <summary>The nearest hearing from today on, of any stage.</summary>
    public string Upcoming => Coming(e => IsHearing(e.Title)) is { } e
        ? $"Заседание {When(e)}" + (string.IsNullOrWhiteSpace(e.Place) ? "" : " · " + e.Place) : "";

    public static bool IsHearing(string title) => LegalControl.IsHearing(title);

    private ScheduledEvent? Coming(Func<ScheduledEvent, bool> filter) => Cards.SelectMany(CaseFacts.Events)
        .Where(e => e.Date >= DateOnly.FromDateTime(DateTime.Today) && filter(e))
        .OrderBy(e => e.Date).ThenBy(e => e.Time).FirstOrDefault();

    internal static string When(ScheduledEvent e) =>
        e.Date.ToString("d MMMM yyyy", CultureInfo.CurrentCulture) + (string.IsNullOrWhiteSpace(e.Time) ? "" : " " + e.Time);

    public override string ToString() => Number.Length > 0 ? $"{Title} · {Number}" : Title;
}

/// <summary>One stage (court card) of the selected case.</summary>
public sealed class StageRow(TrackedCase card)
{
    public TrackedCase Card { get; } = card;
    public string Label => string.Join(" · ", new[] { Card.Data.Case.CourtName, Card.Data.Case.Number }.Where(s => s.Length > 0));
    public override string ToString() => Label;
}

/// <summary>A hearing or other dated event of a tracked case.</summary>
public sealed class EventRow(ScheduledEvent item)
{
    public ScheduledEvent Item { get; } = item;
    public string Date => CaseRow.When(Item);
    public string Title => Item.Title;
    public string Detail => string.Join(" · ", new[] { Item.Number, Item.Court, Item.Place ?? "" }.Where(s => s.Length > 0));
    public override string ToString() => $"{Date} · {Title}";
}

public sealed class ObservationRow(Observation item)
{
    public Observation Item { get; } = item;
    public string Text => EditableText(Item.Title.Length > 0 ? Item.Title : Item.Input);

    /// <summary>The text as one line, runs of white space collapsed to one space.</summary>
    public static string EditableText(string value) =>
        string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    public override string ToString() => $"{Text} · {KnownCase.KindCaption(Item)} · {Item.LastRunSummary}";
}

public sealed record FactRow(string Label, string Value);

/// <summary>One entry of a history list: a check, a saved version, a change or a server run.</summary>
public sealed record HistoryRow(string Title, string Detail, DateTimeOffset OccurredAt, bool IsError = false, string Source = "")
{
    /// <summary>A server run of a request, as SoltedexSync stores it.</summary>
    public HistoryRow(JsonElement run, string title) : this(
        title,
        string.Join(" · ", new[] { SoltedexSync.RunSummary(run), SoltedexClient.String(run, "error_message") ?? "" }.Where(s => s.Length > 0)),
        DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(SoltedexClient.Number(run, "started_at"), 0L, 253402300799L)),
        SoltedexClient.Number(run, "status") == 2,
        "Soltedex")
    {
    }

    public string Date => OccurredAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>True for the summary of a run that is still going.</summary>
    public static bool IsActiveText(string text) => text.StartsWith("Проверка выполняется", StringComparison.Ordinal);

    public override string ToString() => $"{Date} · {Title} · {Detail}";
}

public sealed class DocumentRow(CanonicalDocument item)
{
    public string Title => CanonicalCaseProjection.DocumentTitle(item);
    public string Date => CanonicalCaseProjection.ToDisplayDate(CourtDates.ToIsoDate(item.Date));
    public string Url => item.Url;
    public override string ToString() => $"{Date} · {Title}";
}

/// <summary>Hearings in one week; Max is the busiest week's count and may be 0.</summary>
public sealed record WeekLoad(string Label, int Count, int Max);

public sealed class LegalHistoryRow(LegalControlEntry item)
{
    public string Text => $"{item.CreatedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)} · {item.Status} · {LegalControl.HistoryScope(item)} · {item.Provider}";
    public override string ToString() => Text;
}

public sealed class CoverageRow(CourtCoverage item)
{
    public CourtCoverage Item { get; } = item;
    public override string ToString() => $"{Item.Name}: {Item.Local}";
}

public sealed class ChangeRow(CaseChange item)
{
    public CaseChange Item { get; } = item;
    public string Date => Item.At.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    public override string ToString() => $"{Date} · {Item.Title}" + (Item.Description.Length > 0 ? " · " + Item.Description : "");
}

/// <summary>A change of the selected case with the stage it was found in.</summary>
public sealed class CaseChangeHistoryRow(CaseChange item, TrackedCase card)
{
    public CaseChange Item { get; } = item;
    public string Title => Item.Title;
    public string DetectedAt => Item.At.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    public string Card => new StageRow(card).Label;
    public string Description => Item.Description;
    public IReadOnlyList<ChangedField> Fields { get; } = [.. item.Fields.Select(f => new ChangedField(f.Field, f.Before, f.After))];
    /// <summary>Shown for a change that came without compared fields.</summary>
    public string ComparisonNotice => Item.Fields.Count == 0 ? "Сравнение полей для этого изменения не передано." : "";

    /// <summary>A change of the case itself rather than of its checking.</summary>
    public static bool IsPortfolioEvent(CaseChange change) => !IsCheckEvent(change);

    /// <summary>A failed check, or the server's note that checking works again.</summary>
    public static bool IsCheckEvent(CaseChange change) => change.IsError || change.EventKind == "recovered";
}

public sealed record ChangedField(string Label, string Before, string After);
