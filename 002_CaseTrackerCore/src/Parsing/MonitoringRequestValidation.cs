using System.Text.RegularExpressions;

namespace CaseTracker.Core.Parsing;

/// <summary>
/// Shared case-identifier rules for monitoring requests.
/// </summary>
public static partial class MonitoringRequestValidation
{
    /// <summary>
    /// Drops all whitespace and uppercases, so " 12ab3456-01 " becomes "12AB3456-01".
    /// </summary>
    public static string NormalizeUid(string value) => Whitespace().Replace(value.Trim(), "").ToUpperInvariant();

    public static bool IsValidUid(string value) => Uid().IsMatch(NormalizeUid(value));

    /// <summary>Returns the normalized case number or case UID, or null when the text is neither.</summary>
    public static string? NormalizeCaseIdentifier(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var caseNumber = ArbitrCaseNumber.Normalize(value);
        if (caseNumber is null)
        {
            // Text that is not a case number falls back to the UID rule; anything failing both
            // yields null.
            if (!IsValidUid(value)) return null;
            caseNumber = NormalizeUid(value);
        }
        return caseNumber;
    }

    /// <summary>
    /// Matched against uppercased input, so IgnoreCase only matters for callers passing raw text
    /// directly.
    /// </summary>
    [GeneratedRegex(@"^[A-Z]?[0-9]{2}[A-Z]{2}[0-9]{4}-[0-9]{2}-[0-9]{4}-[0-9]{4,7}-[0-9]{1,3}$", RegexOptions.IgnoreCase)]
    private static partial Regex Uid();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
