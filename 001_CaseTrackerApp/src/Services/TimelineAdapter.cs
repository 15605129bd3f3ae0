/*
 * Turns tracked case cards into one CourtTimelineData of stages and events for the timeline view.
 * For each card, PublishedKadInstances first tries to build one stage per published instance. Only
 * when it returns false does Build fall back to a single stage running from the receipt date to
 * the decision date, holding the card's scheduled events. Events are assigned to instances through
 * MatchesInstance, and kad events that fit no instance go to one extra stage. Build then sets the
 * visible range from every stage and event date, and returns null when no card yields a stage.
 */
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using CourtTimeline;
using System.Text.Json;

namespace CaseTracker.App.Services;

public static class TimelineAdapter
{
    /// <summary>
    /// An empty card list yields no stages, so null is returned before cards.First() is reached.
    /// </summary>
    public static CourtTimelineData? Build(IReadOnlyList<TrackedCase> cards)
    {
        var stages = new List<CourtStage>();
        var events = new List<CourtEvent>();
        foreach (var card in cards)
        {
            if (!PublishedKadInstances(card, stages, events))
            {
                // The scheduled list is built once because it is read by Min, by Any and by the
                // indexed loop below.
                List<ScheduledEvent> scheduled = [.. CaseFacts.Events(card)];
                // The stage starts on the receipt date, or else on the earliest scheduled event; a
                // card with neither is skipped.
                DateOnly? start = CaseFacts.Date(card.Data.Case.ReceiptDate)
                    ?? (scheduled.Count == 0 ? null : scheduled.Min(e => e.Date));
                if (start is null)
                {
                    continue;
                }
                DateOnly? end = CaseFacts.Date(card.Data.Case.DecisionDate);
                // A decision date before the start, or one followed by any scheduled event, is
                // dropped so the stage stays Active; with end already null both tests are false.
                if (end < start || scheduled.Any(e => end is DateOnly d && e.Date > d))
                {
                    end = null;
                }
                // The record key is the stage id, and each event id is that key plus ":" and its
                // position in the scheduled list.
                string id = MonitoringWorkspace.RecordKey(card.Scope, card.Id);
                stages.Add(new CourtStage
                {
                    Id = id, Title = card.Data.Case.Number, Court = card.Data.Case.CourtName,
                    Start = start.Value, Closed = end, State = end is null ? CourtStageState.Active : CourtStageState.Closed,
                    Status = card.Data.Case.CurrentState,
                    Note = CaseFacts.Date(card.Data.Case.ReceiptDate) is null
                        ? "Начало по первому опубликованному событию" : ""
                });
                for (int index = 0; index < scheduled.Count; index++)
                {
                    ScheduledEvent item = scheduled[index];
                    events.Add(new CourtEvent
                    {
                        Id = id + ":" + index, StageId = id, Date = item.Date,
                        Title = item.Title, Time = item.Time ?? "", Location = item.Place ?? "",
                        Planned = item.Date >= DateOnly.FromDateTime(DateTime.Today)
                    });
                }
            }
        }
        if (stages.Count == 0)
        {
            return null;
        }
        // The range covers every stage start, every closing date and every event date.
        var dates = stages.Select(s => s.Start).Concat(stages.Where(s => s.Closed is not null).Select(s => s.Closed!.Value))
            .Concat(events.Select(e => e.Date)).ToList();
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        return new CourtTimelineData
        {
            Start = dates.Min().AddDays(-5), End = dates.Max() > today ? dates.Max().AddDays(15) : today.AddDays(15),
            Number = cards.First().Data.Case.Number, Title = cards.First().Title,
            Stages = stages, Events = events
        };
    }

    /// <summary>
    /// Returns false only when the card has no instances or nothing marks it as kad, which sends
    /// Build to its fallback; otherwise it returns true even if no stage was added.
    /// </summary>
    private static bool PublishedKadInstances(TrackedCase card, List<CourtStage> stages, List<CourtEvent> events)
    {
        if (card.Data.Instances.Count == 0)
        {
            return false;
        }
        // Any one of four signals is enough: the parser id, the source, or either of the two URLs.
        bool kAD = string.Equals(card.Data.ParserId, "kad", StringComparison.OrdinalIgnoreCase)
            || string.Equals(card.Data.Source, "kad", StringComparison.OrdinalIgnoreCase)
            || KnownCase.IsKadCaseUrl(card.Data.Url) || KnownCase.IsKadCaseUrl(card.Url);
        if (!kAD)
        {
            return false;
        }
        List<string> limitations = [];
        // Only events whose SourceType is listed in ParserCatalog.KadPlugin.Types are considered.
        List<CanonicalEvent> all = [.. card.Data.Events
            .Where(static e => ParserCatalog.KadPlugin.Types.Contains(e.SourceType))];
        // An event whose date is empty or does not parse is left out, so the unwrapping cannot fail.
        all.RemoveAll(static e => CaseFacts.Date(e.Date) is null);
        // Events placed under an instance are recorded here, so that rest later collects only the
        // unplaced ones.
        var assigned = new HashSet<CanonicalEvent>();
        // Despite its name, this holds the index of the most recently added stage; limitation
        // notes are attached to that stage.
        int firstStage = -1;
        // n counts every instance, dated or not, so a stage id keeps its instance's position: the
        // third instance gets ":3" even when the second was skipped.
        int n = 0;
        foreach (Dictionary<string, string> instance in card.Data.Instances)
        {
            n++;
            List<JsonElement> items = ReadItems(instance);
            List<CanonicalEvent> itemEvents = [.. all.Where(e => MatchesInstance(e, instance, card.Data.Instances))];
            // Dates come from each item's parseable "date" field and from the matched events; the
            // ! cannot fail because undated events were removed above.
            List<DateOnly> dates = [.. items.Select(static item => CaseFacts.Date(Field(item, "date"))).OfType<DateOnly>(),
                .. itemEvents.Select(static e => CaseFacts.Date(e.Date)!.Value)];
            // The label joins the non-empty type, case number, court and result with " · ", and is
            // used only for the undated-instance note.
            string label = string.Join(" · ", new[] { Field(instance, "type"), Field(instance, "case_number"), Field(instance, "court"), Field(instance, "result") }
                .Where(static part => part.Length > 0));
            // An instance without any date gets no stage; its label, followed by a fixed note, is
            // queued in limitations.
            if (dates.Count == 0)
            {
                if (label.Length > 0) limitations.Add(label + ". Дата не опубликована.");
                continue;
            }
            string id = MonitoringWorkspace.RecordKey(card.Scope, card.Id) + ":" + n;
            stages.Add(new CourtStage
            {
                Id = id,
                Title = Field(instance, "case_number") is { Length: > 0 } number ? number : card.Data.Case.Number,
                Court = Field(instance, "court"), Status = Field(instance, "result"),
                Start = dates.Min(), State = CourtStageState.Active, Note = Field(instance, "type")
            });
            firstStage = stages.Count - 1;
            // One counter numbers both matched events and extra items, so ids stay unique within
            // the stage: two events become :1 and :2, and the first extra item becomes :3.
            int itemIndex = 0;
            foreach (CanonicalEvent e in itemEvents)
            {
                assigned.Add(e);
                events.Add(PublishedEvent(e, id, ++itemIndex));
            }
            foreach (JsonElement item in items)
            {
                // An item is added only if its date parses and no matched event already has the
                // same date and name with an empty time, so a hearing that appears in both sources
                // is shown once.
                if (CaseFacts.Date(Field(item, "date")) is DateOnly day && !itemEvents.Any(e =>
                    CaseFacts.Date(e.Date) == day && e.Name == Field(item, "type") && e.Time.Length == 0))
                {
                    events.Add(new CourtEvent { Id = id + ":" + ++itemIndex, StageId = id, Date = day,
                        Title = Field(item, "type"), Note = Field(item, "url") });
                }
            }
        }
        List<CanonicalEvent> rest = [.. all.Where(e => !assigned.Contains(e))];
        if (rest.Count > 0)
        {
            // The ":events" suffix keeps this stage's id apart from the numbered instance stages.
            string id = MonitoringWorkspace.RecordKey(card.Scope, card.Id) + ":events";
            stages.Add(new CourtStage
            {
                Id = id, Title = card.Data.Case.Number, Court = card.Data.Case.CourtName,
                Start = rest.Min(static e => CaseFacts.Date(e.Date)!.Value), State = CourtStageState.Active,
                Note = "События карточки без однозначной привязки к инстанции"
            });
            firstStage = stages.Count - 1;
            for (int i = 0; i < rest.Count; i++) events.Add(PublishedEvent(rest[i], id, i + 1));
        }
        // Notes for undated instances are appended to the latest stage, joined by spaces with
        // empty parts skipped. If this card added no stage, a receipt-date stage carries the notes
        // instead; without a receipt date nothing is added, yet true is still returned, so the
        // card gets no stage at all.
        if (limitations.Count > 0)
        {
            if (firstStage >= 0)
            {
                string note = string.Join(" ", new[] { stages[firstStage].Note }.Concat(limitations).Where(static s => s.Length > 0));
                // The list entry is replaced with a copy made by the with expression, carrying the
                // combined note.
                stages[firstStage] = stages[firstStage] with { Note = note };
            }
            else if (CaseFacts.Date(card.Data.Case.ReceiptDate) is DateOnly start)
            {
                stages.Add(new CourtStage { Id = MonitoringWorkspace.RecordKey(card.Scope, card.Id), Title = card.Data.Case.Number,
                    Court = card.Data.Case.CourtName, Start = start, State = CourtStageState.Active, Note = string.Join(" ", limitations) });
            }
        }
        return true;
    }

    /// <summary>
    /// Callers pass only events whose date parses; Note joins the non-empty Result and Comment with
    /// " · ".
    /// </summary>
    private static CourtEvent PublishedEvent(CanonicalEvent item, string stageId, int index) => new()
    {
        Id = stageId + ":" + index, StageId = stageId, Date = CaseFacts.Date(item.Date)!.Value,
        Title = item.Name, Time = item.Time, Location = item.Place,
        Note = string.Join(" · ", new[] { item.Result, item.Comment }.Where(static s => s.Length > 0)),
        Planned = CaseFacts.Date(item.Date)!.Value >= DateOnly.FromDateTime(DateTime.Today)
    };

    /// <summary>
    /// An instance_id in the event's Extra decides alone. Without one, an event with no "instance"
    /// label matches only when the card has exactly one instance. Otherwise the label must equal
    /// this instance's type, ignoring case, and must name just one instance; two instances of the
    /// same type therefore match neither, and the event lands in rest.
    /// </summary>
    private static bool MatchesInstance(CanonicalEvent item, Dictionary<string, string> instance,
        List<Dictionary<string, string>> instances)
    {
        string id = Field(item.Extra, "instance_id");
        if (id.Length > 0)
        {
            return id == Field(instance, "instance_id");
        }
        string label = Field(item.Extra, "instance");
        if (label.Length == 0)
        {
            return instances.Count == 1;
        }
        return string.Equals(Field(instance, "type"), label, StringComparison.OrdinalIgnoreCase)
            && instances.Count(row => string.Equals(Field(row, "type"), label, StringComparison.OrdinalIgnoreCase)) == 1;
    }

    /// <summary>
    /// A missing key reads as an empty string.
    /// </summary>
    private static string Field(IReadOnlyDictionary<string, string> map, string key) => map.TryGetValue(key, out string? value) ? value : "";

    /// <summary>
    /// Only a string property of a JSON object is returned; any other kind, or a missing property,
    /// gives an empty string.
    /// </summary>
    private static string Field(JsonElement item, string key) => item.ValueKind == JsonValueKind.Object
        && item.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// The "items" value is JSON text; only text starting with '[' is parsed, and malformed JSON
    /// gives an empty list.
    /// </summary>
    private static List<JsonElement> ReadItems(IReadOnlyDictionary<string, string> instance)
    {
        if (!instance.TryGetValue("items", out string? text) || text.Length == 0 || text[0] != '[')
        {
            return [];
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Array
                ? [.. document.RootElement.EnumerateArray().Select(static item => item.Clone())] : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}

/// <summary>
/// The event source types each court parser writes into CanonicalEvent.SourceType.
/// </summary>
public static class ParserCatalog
{
    public static class KadPlugin
    {
        /// <summary>Hearings that CourtJsonParser.ParseKad reads from the card's instance documents.</summary>
        public static IReadOnlySet<string> Types { get; } = new HashSet<string> { "kad.hearing" };
    }
}
