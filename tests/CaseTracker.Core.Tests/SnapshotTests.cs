/*
 * Checks how a parsed case becomes a stored snapshot, how stored JSON in current and older shapes
 * is read back, and how a stored snapshot is compared with a fresh one. ToSnapshot builds the
 * snapshot and its content hash, Serialize and Deserialize round-trip it, and HasChanges compares
 * stored JSON with a new snapshot. The hash and the comparison ignore ordering and provenance
 * fields but react to facts. Stored shapes without a case identity are not read, and a comparison
 * across schema versions or against unreadable stored text reports no change.
 */
using System.Text.Json;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core.Tests;

public class SnapshotTests
{
    static readonly DateTimeOffset At = new(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The reversed variant reverses parties and events and rebuilds Extra with its keys in the
    /// opposite order, giving the same facts in a different order.
    /// </summary>
    static CanonicalCase Case(string judge = "Сидоров С. С.", bool reversed = false)
    {
        var data = new CanonicalCase
        {
            Source = "sudrf", ParserId = "federal", Url = "https://a.sudrf.ru/modules.php?name_op=case&case_id=1", ParsedAt = "2024-05-01T12:00:00+00:00",
            Case = new CanonicalCaseHeader { Number = "2-1/2024", Uid = "66RS0004-01-2024-000123-45", CourtName = "Ленинский районный суд", Judge = judge, ReceiptDate = "2024-01-10", CurrentState = "Назначено" },
            Parties = [new() { Role = "plaintiff", RoleRaw = "Истец", Name = "ООО «Альфа»" }, new() { Role = "defendant", RoleRaw = "Ответчик", Name = "Орлов О. О." }],
            Events = [new() { Name = "Подготовка", Date = "2024-01-20" }, new() { Name = "Заседание", Date = "2024-02-20", Time = "11:00" }],
            Extra = { ["a"] = "1", ["b"] = "2" },
        };
        if (reversed)
        {
            data.Parties.Reverse();
            data.Events.Reverse();
            data.Extra = new() { ["b"] = "2", ["a"] = "1" };
        }
        return data;
    }

    [Fact]
    public void StoredSnapshotReadsBackAsTheSameCase()
    {
        CourtCaseSnapshot snapshot = CanonicalCaseProjection.ToSnapshot(Case(), At);
        string json = MonitoringSnapshotSerializer.Serialize(snapshot);

        // Reading back gives the same hash and the same serialized text. Dates come out in
        // day.month.year form, the latest hearing includes its name, and participants are listed
        // as role–name pairs.
        CourtCaseSnapshot read = MonitoringSnapshotSerializer.Deserialize(json, At)!;

        Assert.Equal(snapshot.ContentHash, read.ContentHash);
        Assert.Equal(json, MonitoringSnapshotSerializer.Serialize(read));
        Assert.Equal(("2-1/2024", "10.01.2024", "20.02.2024 Заседание"), (read.CaseNumber, read.FiledDate, read.LatestHearing));
        Assert.Equal("Истец: ООО «Альфа» · Ответчик: Орлов О. О.", read.Participants);
        Assert.Contains("\"court_name\":", json);
        Assert.Equal(MonitoringSnapshotSerializer.CurrentShotVersion, MonitoringSnapshotSerializer.ShotVersion(json));
        // A round-tripped snapshot compared with its own JSON shows no changes.
        Assert.False(MonitoringSnapshotComparison.HasChanges(json, read));
    }

    [Fact]
    public void ExtraValuesKeepTheirJsonKind()
    {
        // Numbers, booleans and arrays in extra stay JSON values instead of becoming strings,
        // while a top-level extra that is an array makes the whole shot unreadable.
        const string json = """{"schema_version":"1.0","case":{"number":"2-1/2024","extra":{"count":5,"flag":true}},"extra":{"list":[1,2],"empty":[]}}""";
        string written = MonitoringSnapshotSerializer.Serialize(MonitoringSnapshotSerializer.Deserialize(json, At)!);
        Assert.Contains("\"extra\":{\"count\":5,\"flag\":true}", written);
        Assert.Contains("\"list\":[1,2]", written);
        Assert.Null(MonitoringSnapshotSerializer.Deserialize("""{"case":{"number":"1"},"extra":[1]}""", At));
    }

    [Fact]
    public void FingerprintIgnoresOrderAndProvenanceButNotFacts()
    {
        // Reordering parties and events, changing the URL, clearing ParsedAt and adding a
        // parsed_at extra leave the hash unchanged; a different judge changes it. The hash is 64
        // characters long.
        string hash = CanonicalCaseProjection.ToSnapshot(Case(), At).ContentHash;
        CanonicalCase moved = Case(reversed: true);
        moved.Url = "https://b.sudrf.ru/";
        moved.ParsedAt = "";
        moved.Extra["parsed_at"] = "now";

        Assert.Equal(hash, CanonicalCaseProjection.ToSnapshot(moved, At).ContentHash);
        Assert.NotEqual(hash, CanonicalCaseProjection.ToSnapshot(Case("Петров П. П."), At).ContentHash);
        Assert.Equal(64, hash.Length);
    }

    [Fact]
    public void ChangesAreFoundInFactsOnlyAndNotAcrossFormats()
    {
        string stored = MonitoringSnapshotSerializer.Serialize(CanonicalCaseProjection.ToSnapshot(Case(), At));
        CanonicalCase reordered = Case(reversed: true);
        reordered.Source = "other";
        reordered.Case.InstanceId = "new-id";
        reordered.Extra["card_kind"] = "case";

        // Source, instance id and a card_kind extra are not compared as facts, so a reordered case
        // with them changed still shows no change.
        Assert.False(MonitoringSnapshotComparison.HasChanges(stored, CanonicalCaseProjection.ToSnapshot(reordered, At)));
        Assert.True(MonitoringSnapshotComparison.HasChanges(stored, CanonicalCaseProjection.ToSnapshot(Case("Петров П. П."), At)));
        CanonicalCase newFormat = Case("Петров П. П.");
        // The same judge change under schema 2.0 reports no change, because snapshots of different
        // formats are not compared; unreadable stored text also reports no change.
        newFormat.Version = "2.0";
        Assert.False(MonitoringSnapshotComparison.HasChanges(stored, CanonicalCaseProjection.ToSnapshot(newFormat, At)));
        Assert.False(MonitoringSnapshotComparison.HasChanges("not json", CanonicalCaseProjection.ToSnapshot(Case(), At)));
    }

    /// <summary>
    /// A parser-style card with its own field names, day.month.year dates, a document link, and
    /// status and URL kept under a frontend extra.
    /// </summary>
    const string ParserCard = """
        {"case_details":{"case_num":"2-1/2024","case_id":"66RS0004-01-2024-000123-45","court_name":"Ленинский районный суд","judge":"Сидоров С. С.","receipt_date":"10.01.2024"},
         "case_parties":[{"party_type":"Истец","party_name":"ООО «Альфа»"},{"party_type":"Ответчик","party_name":"Орлов О. О."}],
         "case_documents":[{"type":"Решение","download_url":"https://x.example/1"}],
         "case_progress":[{"event_name":"Подготовка","event_date":"20.01.2024"},{"event_name":"Заседание","event_date":"20.02.2024","event_time":"11:00"}],
         "_frontend_extra":{"status":"Назначено","url":"https://a.sudrf.ru/modules.php?name_op=case&case_id=1"}}
        """;

    /// <summary>
    /// Four older shapes map to the same canonical case. The parser card takes its URL from its own
    /// extra, while the other three end up with the given fallback URL, and a stored contentHash is
    /// recomputed from the canonical case.
    /// </summary>
    [Theory]
    [InlineData(ParserCard, "https://a.sudrf.ru/modules.php?name_op=case&case_id=1")]
    [InlineData("""{"Ссылка":"https://a.sudrf.ru/1","_canonical":"{\"case\":{\"number\":\"2-1/2024\",\"court_name\":\"Ленинский районный суд\"},\"parties\":[{\"role\":\"plaintiff\",\"role_raw\":\"Истец\",\"name\":\"ООО «Альфа»\"},{\"role\":\"defendant\",\"role_raw\":\"Ответчик\",\"name\":\"Орлов О. О.\"}]}"}""", "https://fallback.example/")]
    [InlineData("""{"УИД":"66RS0004-01-2024-000123-45","Номер дела":"2-1/2024","Суд":"Ленинский районный суд","Истец":"ООО «Альфа»","Ответчик":"Орлов О. О.","Дата подачи":"10.01.2024","Своё":"x"}""", "https://fallback.example/")]
    [InlineData("""{"caseNumber":"2-1/2024","courtName":"Ленинский районный суд","participants":"Истец: ООО «Альфа» · Ответчик: Орлов О. О.","filedDate":"10.01.2024","contentHash":"stale"}""", "https://fallback.example/")]
    public void LegacyStoredShapesAreRead(string json, string url)
    {
        CourtCaseSnapshot read = MonitoringSnapshotSerializer.Deserialize(json, At, "https://fallback.example/")!;

        Assert.Equal(("2-1/2024", "Ленинский районный суд", url), (read.Canonical!.Case.Number, read.Canonical.Case.CourtName, read.Canonical.Url));
        Assert.Equal([("plaintiff", "ООО «Альфа»"), ("defendant", "Орлов О. О.")], read.Canonical.Parties.Select(p => (p.Role, p.Name)));
        Assert.Equal(CanonicalCaseProjection.ToSnapshot(read.Canonical, At).ContentHash, read.ContentHash);
    }

    /// <summary>
    /// Each of these lacks a usable identity and reads as null: a blank number, no number, a
    /// canonical object without a case, a non-string court, and a bare array.
    /// </summary>
    [Theory]
    [InlineData("""{"case":{"number":" "}}""")]
    [InlineData("""{"case_details":{"judge":"Сидоров"}}""")]
    [InlineData("""{"_canonical":{"other":1}}""")]
    [InlineData("""{"Суд":5,"Номер дела":"1"}""")]
    [InlineData("[]")]
    public void ShotsWithoutAnIdentityAreNotRead(string json)
    {
        Assert.Null(MonitoringSnapshotSerializer.Deserialize(json, At));
    }

    [Fact]
    public void ParserCardIsComparedOnlyOnWhatItStored()
    {
        // The parser card stores no case type or document text, so adding them to the current case
        // does not count as a change.
        CanonicalCase current = Case();
        current.ParsedAt = "";
        current.Case.Type = "Гражданское";
        current.Documents = [new() { Type = "Решение", Url = "https://x.example/1", Text = "полный текст" }];
        Assert.False(MonitoringSnapshotComparison.HasChanges(ParserCard, CanonicalCaseProjection.ToSnapshot(current, At)));

        // The status is stored, so changing the current state counts as a change, also when the
        // card is wrapped as a _canonical string; the parser card itself has no shot version.
        current.Case.CurrentState = "Рассмотрено";
        Assert.True(MonitoringSnapshotComparison.HasChanges(ParserCard, CanonicalCaseProjection.ToSnapshot(current, At)));
        Assert.True(MonitoringSnapshotComparison.HasChanges(JsonSerializer.Serialize(new { _canonical = ParserCard }), CanonicalCaseProjection.ToSnapshot(current, At)));
        Assert.Equal("", MonitoringSnapshotSerializer.ShotVersion(ParserCard));
    }
}
