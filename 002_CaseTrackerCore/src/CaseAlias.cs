/*
 * Holds two case Guids, From and To, as an immutable value record.
 */
namespace CaseTracker.Core;

public sealed record CaseAlias(Guid From, Guid To);
