/*
 * Converts court date strings into yyyy-MM-dd and splits combined date-time values. Both methods
 * normalize the input with CourtText.Normalize. A leading date is read in d.m.yyyy or yyyy-MM-dd
 * form, and anything unrecognized is returned normalized and otherwise unchanged.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CaseTracker.Core.Parsing;

public static partial class CourtDates
{
    public static string ToIsoDate(string value)
    {
        string normalized = CourtText.Normalize(value);
        if (normalized.Length == 0)
        {
            return "";
        }

        Match dateTime = DateTimeRegex().Match(normalized);
        if (dateTime.Success)
        {
            // Keeps only the date part of a date-time value. Trailing text after a date is
            // ignored, because the patterns are anchored only at the start.
            normalized = dateTime.Groups[1].Value;
        }

        Match russian = RussianDateRegex().Match(normalized);
        if (russian.Success)
        {
            // These groups hold at most 1, 1 and 4 digits, so int.Parse cannot overflow.
            int day = int.Parse(russian.Groups[1].Value, CultureInfo.InvariantCulture);
            int month = int.Parse(russian.Groups[2].Value, CultureInfo.InvariantCulture);
            int year = int.Parse(russian.Groups[3].Value, CultureInfo.InvariantCulture);
            try
            {
                // Day and month are zero-padded on output. An impossible date, such as day 31 in a
                // 30-day month, throws here and is returned as normalized text.
                DateOnly date = new(year, month, day);
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (ArgumentOutOfRangeException)
            {
                return normalized;
            }
        }

        Match iso = IsoDateRegex().Match(normalized);
        return iso.Success
            ? $"{iso.Groups[1].Value}-{iso.Groups[2].Value}-{iso.Groups[3].Value}"
            : normalized;
    }

    /// <summary>
    /// The time is returned as matched, with no padding. Without a time part the whole value goes
    /// to ToIsoDate and Time is "".
    /// </summary>
    public static (string Date, string Time) SplitDateTime(string value)
    {
        string normalized = CourtText.Normalize(value);
        if (normalized.Length == 0)
        {
            return ("", "");
        }

        Match match = DateTimeRegex().Match(normalized);
        return match.Success
            ? (ToIsoDate(match.Groups[1].Value), match.Groups[2].Value)
            : (ToIsoDate(normalized), "");
    }

    [GeneratedRegex(@"^(\d{1,2}\.\d{1,2}\.\d{4})\s+(\d{1,2}:\d{2}(?::\d{2})?)")]
    private static partial Regex DateTimeRegex();

    [GeneratedRegex(@"^(\d{1,2})\.(\d{1,2})\.(\d{4})")]
    private static partial Regex RussianDateRegex();

    [GeneratedRegex(@"^(\d{4})-(\d{2})-(\d{2})")]
    private static partial Regex IsoDateRegex();
}
