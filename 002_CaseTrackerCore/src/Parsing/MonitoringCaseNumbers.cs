using System.Text.RegularExpressions;

namespace CaseTracker.Core.Parsing;

/// <summary>
/// Canonical case-identity comparison keys. Cosmetic separators and casing never
/// create a different monitoring item.
/// </summary>
public static partial class MonitoringCaseNumbers
{
    /// <summary>
    /// Removing every whitespace run means "А 40 - 123/2024" and "А40-123/2024" produce the same
    /// key.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    public static string Normalize(string raw) =>
        WhitespaceRegex().Replace(raw, "").ToUpperInvariant();

    /// <summary>
    /// Leading zeroes are not part of a court-assigned number.
    /// </summary>
    [GeneratedRegex(@"(^|[^\dА-ЯA-Z])0+(\d)", RegexOptions.IgnoreCase)]
    private static partial Regex LeadingZeroRegex();

    /// <summary>
    /// Null or blank input yields an empty key. Zero runs are dropped only after a start or a
    /// non-alphanumeric character, so "А40-0123/2024" becomes "А40-123/2024" and a lone "0" is
    /// kept.
    /// </summary>
    public static string LooseKey(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? "" : LeadingZeroRegex().Replace(Normalize(raw), "$1$2");

    [GeneratedRegex(@"[()\[\]{}∼~,;|\s]+")]
    private static partial Regex AtomSeparatorRegex();

    /// <summary>
    /// A cell may carry several numbers separated by tildes, brackets or punctuation.
    /// Only atoms shaped like a case number (a digit plus a dash or a slash) are
    /// usable monitoring identities.
    /// </summary>
    public static IReadOnlyList<string> ExtractAtoms(string? caseNumber)
    {
        if (string.IsNullOrWhiteSpace(caseNumber))
            return Array.Empty<string>();

        // Atoms are deduplicated on their normalized form, while the first raw spelling is what
        // gets returned, in input order.
        HashSet<string> atoms = new(StringComparer.Ordinal);
        List<string> ordered = [];
        foreach (string raw in AtomSeparatorRegex().Split(caseNumber))
        {
            string atom = raw.Trim();
            // Atoms need a digit plus a dash or slash, so plain words and bare numbers are
            // dropped.
            if (atom.Length == 0 || !atom.Any(char.IsDigit) || (!atom.Contains('-') && !atom.Contains('/')))
                continue;

            string key = Normalize(atom);
            if (key.Length > 0 && atoms.Add(key))
                ordered.Add(atom);
        }
        return ordered;
    }
}
