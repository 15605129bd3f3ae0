/*
 * Turns raw response bytes into text, choosing the encoding in a fixed order. A byte order mark
 * comes first, then the supplied charset. With no charset, a meta tag in the page is used, then
 * strict UTF-8. A per-portal default applies last, including when the charset name is
 * unrecognized.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace CaseTracker.Core.Parsing;

/// <summary>Returns properly decoded text, preserving the page HTML without altering it.</summary>
public static class CourtPageEncoding
{
    /// <summary>
    /// Registers the code-page provider so Encoding.GetEncoding(1251) and other legacy charsets
    /// resolve on .NET Core.
    /// </summary>
    static CourtPageEncoding() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static string Decode(byte[] bytes, string? charset, CourtPortal portal)
    {
        // A byte order mark overrides any charset argument, and the mark itself is stripped from
        // the result.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE })) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF })) return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        if (string.IsNullOrWhiteSpace(charset))
        {
            // Reads only the first 4096 bytes as Latin1, which maps every byte to a character, so
            // an ASCII meta charset declaration is found whatever the real encoding is.
            var marker = Regex.Match(Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, 4096)), "<meta[^>]+charset\\s*=\\s*[\\\"']?([a-zA-Z0-9_-]+)", RegexOptions.IgnoreCase);
            if (marker.Success) charset = marker.Groups[1].Value;
            else
            {
                // The throwing UTF-8 decoder rejects invalid sequences. Any failure falls through
                // to the portal default.
                try { return new UTF8Encoding(false, true).GetString(bytes); }
                catch (DecoderFallbackException) { }
            }
        }
        charset = charset?.Trim('"', '\'', ' ').ToLowerInvariant();
        Encoding encoding;
        // An unknown charset name throws ArgumentException and also drops to the portal default.
        try { encoding = !string.IsNullOrWhiteSpace(charset) ? Encoding.GetEncoding(charset) : Fallback(portal); }
        catch (ArgumentException) { encoding = Fallback(portal); }
        return encoding.GetString(bytes);
    }

    /// <summary>
    /// Three portals default to Windows-1251, and all others default to UTF-8.
    /// </summary>
    private static Encoding Fallback(CourtPortal portal) => portal is CourtPortal.KadArbitr or CourtPortal.KasSudrf or CourtPortal.FederalMagistrate ? Encoding.GetEncoding(1251) : Encoding.UTF8;
}
