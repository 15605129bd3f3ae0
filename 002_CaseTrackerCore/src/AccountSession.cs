/*
 * Immutable records hold a signed-in account's tokens and expiry, optional access details, and
 * per-case notes and pins.
 */
namespace CaseTracker.Core;

public sealed record CourtCoverage(string Name, string Local, string Server, string Note);

public sealed record AccountSession(string AccountId, string FullName, string Server,
    string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt)
{
    public string CabinetRefreshToken { get; init; }
    public string CabinetAccessToken { get; init; }
    public AccountAccess? Access { get; init; }

    /// <summary>
    /// Trailing slashes are trimmed and both parts lowercased, so server "Host/" with account "AB"
    /// yields "soltedex:host:ab".
    /// </summary>
    public string Scope => $"soltedex:{Server.TrimEnd('/').ToLowerInvariant()}:{AccountId.ToLowerInvariant()}";
}

public sealed record CasePreference(Guid CaseId, string Note = "", bool Pinned = false, DateTimeOffset UpdatedAt = default);
