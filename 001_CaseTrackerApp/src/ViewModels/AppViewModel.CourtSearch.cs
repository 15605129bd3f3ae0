/*
 * Holds one page of court search results, with a total and the next offset.
 */
using CaseTracker.Core.Parsing;

namespace CaseTracker.App.ViewModels;

public sealed record CourtSearchPage(
    IReadOnlyList<CourtSetCourt> Items,
    int Total,
    int NextOffset);
