using System.IO.Compression;
using System.Text;

namespace CaseTracker.Core;

/// <summary>
/// The envelope of a check snapshot sent as track_shot_z: {"format", "schema", "body"}, where body
/// is the canonical case JSON.
/// </summary>
public static class CourtSnapshotDocument
{
    public const string Format = "court-snapshot";
    public const string Schema = Parsing.CanonicalCase.SchemaVersion;
    /// <summary>UTF-8 JSON, gzip-compressed, then base64-encoded.</summary>
    public const string CompressedJsonEncoding = "gzip+base64";
}

public static class Compression
{
    public static class Gzip
    {
        public static string CompressBase64(string text)
        {
            using var buffer = new MemoryStream();
            using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal))
                gzip.Write(Encoding.UTF8.GetBytes(text));
            return Convert.ToBase64String(buffer.ToArray());
        }
    }
}
