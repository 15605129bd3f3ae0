/*
 * Merges incoming case data with stored data: if a previous check time exists and incoming
 * ParsedAt is unparseable or earlier than it, stored values win; otherwise incoming values win,
 * with gaps filled.
 */
namespace CaseTracker.Core;

using CaseTracker.Core.Parsing;

public static class CaseDataMerge
{
    public static CanonicalCase Apply(CanonicalCase previous, CanonicalCase incoming, DateTimeOffset? previousCheckedAt)
    {
        var incomingParsed = DateTimeOffset.TryParse(incoming.ParsedAt, out var parsed)
            ? parsed
            : (DateTimeOffset?)null;
        return previousCheckedAt is not null && (incomingParsed is null || incomingParsed < previousCheckedAt.Value)
            ? CaseFacts.MergeMissing(incoming, previous)
            : CaseFacts.MergeMissing(previous, incoming);
    }
}
