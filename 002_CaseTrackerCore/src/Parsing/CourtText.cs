/*
 * Normalizes text and URLs from court portals. CourtText collapses whitespace into one comparable
 * form. CourtUrl rewrites the 7mos-sud.ru mirror host to mos-sud.ru, builds deduplication keys for
 * case-card links, and chooses the host for network fetches versus opening in a browser.
 */
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace CaseTracker.Core.Parsing;

public static partial class CourtText
{
    /// <summary>
    /// Null or whitespace gives ""; otherwise non-breaking spaces become spaces, '∼' becomes '~',
    /// whitespace runs collapse to one space and the ends are trimmed.
    /// </summary>
    public static string Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? "" : WhitespaceRegex().Replace(value.Replace('\u00A0', ' ').Replace('∼', '~'), " ").Trim();
    public static string? NullIfEmpty(string? value) { string clean = Normalize(value); return clean.Length == 0 ? null : clean; }
    [GeneratedRegex(@"\s+")] private static partial Regex WhitespaceRegex();
}

public static class CourtUrl
{
    public static string CardKey(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return value;
        uri = NormalizeCanonical(uri);
        var builder = new UriBuilder(uri) { Fragment = "" }; string host = uri.IdnHost;
        if ((host.Equals("mos-gorsud.ru", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".mos-gorsud.ru", StringComparison.OrdinalIgnoreCase) || host.Equals("mos-sud.ru", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".mos-sud.ru", StringComparison.OrdinalIgnoreCase)) && uri.AbsolutePath.Contains("/details/", StringComparison.OrdinalIgnoreCase)) { builder.Query = ""; if (builder.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) builder.Host = builder.Host[4..]; }
        if (IsKadHost(uri.IdnHost))
        {
            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // GUID card paths on any KAD host, mkad included, collapse to one kad.arbitr.ru form
            // with a lower-case hyphenated id. Number-based links use the number only when
            // ArbitrCaseNumber.Normalize returns one; otherwise the generic rebuilt URL is
            // returned.
            if (segments.Length >= 2 && segments[0].Equals("Card", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(segments[1], out var id)) return "https://kad.arbitr.ru/Card/" + id.ToString("D");
            if (segments.Length >= 2 && segments[0].Equals("Kad", StringComparison.OrdinalIgnoreCase) && segments[1].Equals("Card", StringComparison.OrdinalIgnoreCase) && ArbitrCaseNumber.Normalize(QueryValue(uri, "number")) is { } number) return "https://kad.arbitr.ru/Kad/Card?number=" + Uri.EscapeDataString(number);
        }
        return builder.Uri.AbsoluteUri;
    }
    private static bool IsKadHost(string host) { host = host.TrimEnd('.').ToLowerInvariant(); return host.Equals("kad.arbitr.ru", StringComparison.Ordinal) || host.EndsWith(".kad.arbitr.ru", StringComparison.Ordinal) || host.Equals("mkad.arbitr.ru", StringComparison.Ordinal) || host.EndsWith(".mkad.arbitr.ru", StringComparison.Ordinal); }
    /// <summary>
    /// The first case-insensitive key match wins; a key without '=' or a missing key gives "".
    /// </summary>
    private static string QueryValue(Uri uri, string key) { foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) { string[] parts = pair.Split('=', 2); if (Uri.UnescapeDataString(parts[0]).Equals(key, StringComparison.OrdinalIgnoreCase)) return parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : ""; } return ""; }
    /// <summary>
    /// Only mirror hosts, subdomains included, are rewritten, to bare mos-sud.ru with the scheme's
    /// default port; every other host passes through unchanged.
    /// </summary>
    public static Uri NormalizeCanonical(Uri uri) { return !IsMosSudFamily(uri.IdnHost, out bool mirror) || !mirror ? uri : new UriBuilder(uri) { Host = "mos-sud.ru", Port = -1 }.Uri; }
    public static Uri ForNetworkFetch(Uri uri) => NormalizeCanonical(uri);
    /// <summary>
    /// After canonicalizing, non-mirror mos-sud hosts are switched to 7mos-sud.ru for opening in a
    /// browser, except the /search page, which stays as it is.
    /// </summary>
    public static Uri ForUserOpen(Uri uri) { uri = NormalizeCanonical(uri); if (!IsMosSudFamily(uri.IdnHost, out bool mirror) || mirror) return uri; return uri.AbsolutePath.TrimEnd('/').Equals("/search", StringComparison.OrdinalIgnoreCase) ? uri : new UriBuilder(uri) { Host = "7mos-sud.ru", Port = -1 }.Uri; }
    private static bool IsMosSudFamily(string host, out bool isMirror) { host = host.TrimEnd('.').ToLowerInvariant(); if (host.Equals("7mos-sud.ru", StringComparison.Ordinal) || host.EndsWith(".7mos-sud.ru", StringComparison.Ordinal)) { isMirror = true; return true; } if (host.Equals("mos-sud.ru", StringComparison.Ordinal) || host.EndsWith(".mos-sud.ru", StringComparison.Ordinal)) { isMirror = false; return true; } isMirror = false; return false; }
}
