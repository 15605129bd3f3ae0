/*
 * Recognizes arbitration case numbers at the start of text and rewrites them in one canonical
 * form. Dash variants become ASCII hyphens and the edges are trimmed. The regex then captures the
 * digit groups, and the result is rebuilt with a fixed letter, a hyphen, a slash and a four-digit
 * year.
 */
using System.Text.RegularExpressions;

namespace CaseTracker.Core.Parsing;

public readonly record struct ArbitrCaseMatch(string Canonical, string YearDigits)
{
    /// <summary>
    /// YearDigits keeps the year as typed, so this shows whether "20" was prefixed.
    /// </summary>
    public bool ShortYear => YearDigits.Length == 2;
}

public static partial class ArbitrCaseNumber
{
    public static string? Normalize(string? input)
    {
        return Match(input)?.Canonical;
    }

    public static ArbitrCaseMatch? Match(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return null;
        }

        var text = TrimEdges(ReplaceDashes(input));
        var match = Number().Match(text);
        if (!match.Success)
        {
            return null;
        }

        var letter = "А";
        var part = match.Groups[1].Value;
        var suffix = match.Groups[2].Value;
        var year = match.Groups[3].Value;
        // For example, "a40 - 12345/23" becomes "А40-12345/2023" with YearDigits "23".
        var expandedYear = year.Length == 2 ? "20" + year : year;
        return new ArbitrCaseMatch($"{letter}{part}-{suffix}/{expandedYear}", year);
    }

    private static string ReplaceDashes(string value)
    {
        return value
            .Replace('\u2010', '-')
            .Replace('\u2011', '-')
            .Replace('\u2013', '-')
            .Replace('\u2014', '-');
    }

    private static string TrimEdges(string value)
    {
        // C#'s default: ASCII spaces/tabs plus the Unicode White_Space set
        // (NBSP, NNBSP, the U+2000 block, ideographic space).
        return value.Trim();
    }

    /// <summary>
    /// The lookahead rejects a year followed by a letter, digit or underscore. A three-digit year
    /// fails because backtracking to two digits leaves a digit next.
    /// </summary>
    [GeneratedRegex(@"^[АаAa]\s*([0-9]{1,3})\s*-\s*([0-9]{1,7})\s*/\s*([0-9]{2}(?:[0-9]{2})?)(?![0-9A-Za-z_])")]
    private static partial Regex Number();
}
