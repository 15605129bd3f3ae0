/*
 * Rebuilds a tracked case's parsed data from its stored server snapshot. When no snapshot is
 * stored and the card has neither succeeded nor been imported, it falls back to the best
 * successful server track. The snapshot is deserialized and merged into card.Data with
 * CaseDataMerge.Apply. Its parse time moves LastSuccessAt and LastAttemptAt forward, never back.
 */
using System.Text.Json;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core;

internal static class StoredCaseSnapshot
{
    internal const string UnreadableMessage = "Данные карточки получены из Soltedex, но их формат не удалось прочитать.";

    internal static void Restore(TrackedCase card)
    {
        var snapshotJson = card.ServerSnapshotJson;
        if (string.IsNullOrWhiteSpace(snapshotJson))
        {
            // Cards that already succeeded or were imported keep their current data; only fresh
            // cards search the tracks.
            if (card.LastSuccessAt is not null) return;
            if (card.ImportedAt is not null) return;
            // Takes object tracks not flagged as failures, highest track_shot_number first
            // (missing counts as -1), then latest created_at (unparsable counts as earliest), and
            // uses the first non-blank track_shot.
            snapshotJson = card.ServerTracks
                .Where(track => track.ValueKind == JsonValueKind.Object && SoltedexClient.Number(track, "track_is_failure", 0) == 0)
                .OrderByDescending(track => SoltedexClient.Number(track, "track_shot_number", -1))
                .ThenByDescending(track => DateTimeOffset.TryParse(SoltedexClient.String(track, "created_at"), out var createdAt) ? createdAt : DateTimeOffset.MinValue)
                .Select(track => SoltedexClient.String(track, "track_shot"))
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }
        if (string.IsNullOrWhiteSpace(snapshotJson)) return;
        // Storing the chosen track as the snapshot means later calls skip the track search.
        card.ServerSnapshotJson = snapshotJson;
        var result = MonitoringSnapshotSerializer.Deserialize(
            snapshotJson,
            DateTimeOffset.MinValue,
            card.Url);
        // An unreadable snapshot sets the error message and leaves Data untouched; a readable one
        // clears any earlier error.
        card.SnapshotReadError = result?.Canonical is null ? UnreadableMessage : null;
        var parsed = result?.Canonical;
        if (parsed is null) return;
        card.Data = CaseDataMerge.Apply(card.Data, parsed, card.LastSuccessAt);
        if (DateTimeOffset.TryParse(parsed.ParsedAt, out var checkedAt))
        {
            if (card.LastSuccessAt is null || checkedAt > card.LastSuccessAt)
                card.LastSuccessAt = checkedAt;
            if (card.LastAttemptAt is null || checkedAt > card.LastAttemptAt)
                card.LastAttemptAt = checkedAt;
        }
    }
}
