/*
 * Converts court case snapshots to and from stored JSON. It writes the canonical case shape and
 * can read several other shapes. Serialize takes or builds a CanonicalCase, normalizes it, and
 * writes it with the shared JsonOptions. Those options carry a converter that sorts map keys and
 * keeps non-string map values as they were read. Deserialize checks the root object's keys in a
 * fixed order (case, case_details, _canonical, Russian display labels, then flat camelCase
 * fields), turns the matching shape into a normalized CanonicalCase, and projects it into a
 * CourtCaseSnapshot through CanonicalCaseProjection. A JsonException during reading yields null
 * rather than escaping, and ShotVersion and Hash work on the same stored text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace CaseTracker.Core.Parsing;

public static class MonitoringSnapshotSerializer
{
    public const string CanonicalVersionKey = "canonical_version";
    /// <summary>
    /// Key looked up inside _frontend_extra by ShotVersion when the root has no object-valued case
    /// property.
    /// </summary>
    public const string ShotVersionKey = "shot_version";
    /// <summary>
    /// Returned by ShotVersion for any document whose root holds an object-valued case property.
    /// </summary>
    public const string CurrentShotVersion = "3";

    /// <summary>
    /// String map that also remembers each value's JSON element as read. A number, boolean or
    /// nested object can then be written back in its own JSON form instead of as a quoted string.
    /// </summary>
    private sealed class CanonicalValueMap : Dictionary<string, string>
    {
        /// <summary>
        /// Keyed by property name with ordinal comparison; Text is the string the map held at read
        /// time and is used to detect later edits.
        /// </summary>
        public Dictionary<string, (JsonElement Value, string Text)> OriginalValues { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Registered in JsonOptions, so it handles every Dictionary&lt;string, string&gt; the options
    /// touch: top-level extras, nested Extra maps, and list elements such as appeals.
    /// </summary>
    private sealed class CanonicalMapConverter : JsonConverter<Dictionary<string, string>>
    {
        public override Dictionary<string, string>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // An empty JSON array is accepted as an empty map; any other array is rejected.
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                // ParseValue consumes the whole array, leaving the reader past it as the
                // serializer expects.
                using var empty = JsonDocument.ParseValue(ref reader);
                return empty.RootElement.GetArrayLength() == 0
                    ? new CanonicalValueMap()
                    : throw new JsonException("Вместо данных версии карточки получен непустой массив JSON.");
            }
            if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException("Поле extra должно быть объектом JSON.");
            using var document = JsonDocument.ParseValue(ref reader);
            var result = new CanonicalValueMap();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Strings keep their text and null becomes an empty string; other kinds keep raw
                // JSON text. For example, 5 becomes "5" and {"a":1} becomes its literal text.
                var text = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString() ?? "",
                    JsonValueKind.Null => "",
                    _ => property.Value.GetRawText()
                };
                result[property.Name] = text;
                // Clone is needed because the element must outlive the JsonDocument, which is
                // disposed when Read returns.
                result.OriginalValues[property.Name] = (property.Value.Clone(), text);
            }
            return result;
        }

        public override void Write(Utf8JsonWriter writer, Dictionary<string, string> value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            // Ordinal key order makes the output independent of insertion order, so equal content
            // serializes to equal text and hashes the same.
            foreach (var pair in value.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                writer.WritePropertyName(pair.Key);
                // The original element is written only while the current value still equals the
                // text read. A value read as 5 is written back as 5, but after a change to "6" it
                // is written as the string "6".
                if (value is CanonicalValueMap preserved
                    && preserved.OriginalValues.TryGetValue(pair.Key, out var original)
                    && string.Equals(pair.Value, original.Text, StringComparison.Ordinal))
                    original.Value.WriteTo(writer);
                else
                    writer.WriteStringValue(pair.Value);
            }
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching; Never keeps null
    /// and default members in the output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new CanonicalMapConverter() }
    };

    /// <summary>
    /// Round-trips the object map through JSON so every value goes through the converter.
    /// Non-string values become raw text, and the returned map is a CanonicalValueMap that keeps
    /// their originals.
    /// </summary>
    internal static Dictionary<string, string> CreateValueMap(IReadOnlyDictionary<string, object?> values) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(JsonSerializer.Serialize(values), JsonOptions)!;

    /// <summary>
    /// Returns a separate copy, so changes a caller makes to it never reach the shared JsonOptions.
    /// </summary>
    internal static JsonSerializerOptions CreateStorageOptions() => new(JsonOptions);

    /// <summary>
    /// Uses the snapshot's own Canonical when it is set and otherwise rebuilds one from the flat
    /// fields; either way it is normalized before writing.
    /// </summary>
    public static string Serialize(CourtCaseSnapshot snapshot)
    {
        var canonical = NormalizeCanonical(snapshot.Canonical ?? FromFlat(snapshot));
        // A blank canonical URL is replaced by the snapshot's SourceUrl; a non-blank one is
        // trimmed.
        canonical.Url = EmptyToFallback(canonical.Url, snapshot.SourceUrl);
        return JsonSerializer.Serialize(canonical, JsonOptions);
    }

    /// <summary>
    /// Returns null for blank text, a non-object root, a shape without identity fields, or any
    /// JsonException. fallbackUrl fills a blank URL in whichever shape is found.
    /// </summary>
    public static CourtCaseSnapshot? Deserialize(string? json, DateTimeOffset capturedAt, string? fallbackUrl = null)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Each branch needs at least one non-blank string identity field in its part of the
            // document before it deserializes anything.
            if (root.TryGetProperty("case", out var canonical))
            {
                if (canonical.ValueKind != JsonValueKind.Object || !HasIdentity(canonical, "uid", "number", "court_name")) return null;
                // The whole root is bound to CanonicalCase, not just the case element, so
                // top-level members such as parties and extras are read as well.
                var canonicalValue = JsonSerializer.Deserialize<CanonicalCase>(json, JsonOptions);
                if (canonicalValue is null) return null;
                // Without schema_version at the root, any version value that was bound is cleared
                // to empty.
                if (!root.TryGetProperty("schema_version", out _)) canonicalValue.Version = "";
                var normalized = NormalizeCanonical(canonicalValue);
                normalized.Url = EmptyToFallback(normalized.Url, fallbackUrl);
                return CanonicalCaseProjection.ToSnapshot(normalized, capturedAt);
            }
            if (root.TryGetProperty("case_details", out var card))
            {
                if (card.ValueKind != JsonValueKind.Object || !HasIdentity(card, "case_id", "case_num", "court_name")) return null;
                var parsed = JsonSerializer.Deserialize<ParserCase>(json, JsonOptions);
                // An explicit JSON null for case_details overrides the property's default
                // instance, so this check is still needed.
                if (parsed?.CaseDetails is null) return null;
                var cardSnapshot = CanonicalCaseProjection.ToSnapshot(NormalizeCanonical(ToCanonical(parsed, fallbackUrl)), capturedAt);
                // The frontend status is used only when the projection left Status null.
                cardSnapshot.Status ??= CourtText.NullIfEmpty(parsed.FrontendExtra?.Status);
                return cardSnapshot;
            }
            // Wrapper whose _canonical member holds either a JSON string with the real document or
            // that document as an object.
            if (root.TryGetProperty("_canonical", out var fixtureCanonical))
            {
                var canonicalJson = fixtureCanonical.ValueKind == JsonValueKind.String ? fixtureCanonical.GetString()
                    : fixtureCanonical.ValueKind == JsonValueKind.Object ? fixtureCanonical.GetRawText()
                    : null;
                if (string.IsNullOrWhiteSpace(canonicalJson)) return null;
                using var nested = JsonDocument.Parse(canonicalJson);
                // The nested document must have case or case_details, so the recursive call below
                // always stops in one of the first two branches and never recurses again.
                if (nested.RootElement.ValueKind != JsonValueKind.Object || (!nested.RootElement.TryGetProperty("case", out _) && !nested.RootElement.TryGetProperty("case_details", out _))) return null;
                var fixtureSourceUrl = root.TryGetProperty("Ссылка", out var linkValue) && linkValue.ValueKind == JsonValueKind.String
                    ? linkValue.GetString() : null;
                // The wrapper's Ссылка link is used only when the caller gave no non-blank
                // fallbackUrl.
                return Deserialize(canonicalJson, capturedAt, EmptyToFallback(fallbackUrl, fixtureSourceUrl));
            }
            // Display-label shape; FromDisplayMap throws JsonException on non-text values, and the
            // catch below turns that into null.
            if (HasIdentity(root, "УИД", "Номер дела", "Суд"))
            {
                return CanonicalCaseProjection.ToSnapshot(FromDisplayMap(root, fallbackUrl), capturedAt);
            }

            // Last shape tried: a flat snapshot in camelCase, identified by caseUid, caseNumber or
            // courtName.
            if (!HasIdentity(root, "caseUid", "caseNumber", "courtName")) return null;

            var snapshot = JsonSerializer.Deserialize<CourtCaseSnapshot>(json, JsonOptions);
            if (snapshot is not null)
            {
                snapshot.CapturedAt = capturedAt;
                snapshot.SourceUrl = EmptyToFallback(snapshot.SourceUrl, fallbackUrl);
                // Missing strings are set to empty so later code can rely on non-null values.
                snapshot.CaseNumber ??= "";
                snapshot.CourtName ??= "";
                snapshot.CanonicalContent ??= "";
                // The nested canonical object is found case-insensitively and parsed through this
                // same method. When it matches no known shape, the result is null and the flat
                // fields are used instead.
                foreach (var property in root.EnumerateObject())
                    if (property.Name.Equals("canonical", StringComparison.OrdinalIgnoreCase)
                        && property.Value.ValueKind == JsonValueKind.Object)
                    {
                        snapshot.Canonical = Deserialize(property.Value.GetRawText(), capturedAt, snapshot.SourceUrl)?.Canonical;
                        break;
                    }
                snapshot.Canonical = NormalizeCanonical(snapshot.Canonical ?? FromFlat(snapshot));
                // Any ContentHash stored in the JSON is replaced by one computed from the
                // normalized canonical data.
                snapshot.ContentHash = CanonicalCaseProjection.ToSnapshot(snapshot.Canonical, capturedAt).ContentHash;
            }
            return snapshot;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the string at _frontend_extra.shot_version when present, CurrentShotVersion for
    /// canonical case documents, and empty for blank, malformed or other input.
    /// </summary>
    public static string ShotVersion(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return "";
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("case", out var canonical)
                && canonical.ValueKind == JsonValueKind.Object)
                return CurrentShotVersion;
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("_frontend_extra", out var extra)
                && extra.ValueKind == JsonValueKind.Object
                && extra.TryGetProperty(ShotVersionKey, out var version)
                && version.ValueKind == JsonValueKind.String
                    ? version.GetString() ?? ""
                    : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes as uppercase hex, always 64 characters.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Builds a canonical case from a map keyed by Russian display labels. Known labels fill the
    /// header and parties, and every remaining key is kept in Extra.
    /// </summary>
    private static CanonicalCase FromDisplayMap(JsonElement root, string? fallbackUrl)
    {
        var knownFields = new[] { "УИД", "Номер дела", "Суд", "Судья", "Дата подачи", "Предмет", "Последний результат", "Истец", "Ответчик", "Ссылка" };
        // Known labels must hold text or null; anything else aborts with JsonException rather than
        // being stored as raw JSON.
        if (root.EnumerateObject().Any(property => knownFields.Contains(property.Name)
            && property.Value.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)))
            throw new JsonException("Поле сохранённой версии карточки должно содержать текст.");
        // Read through the converter, so unknown keys with non-string values keep their original
        // JSON for Extra.
        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(root.GetRawText(), JsonOptions)!;
        string Text(string key) => CourtText.Normalize(values.GetValueOrDefault(key));
        var canonical = new CanonicalCase
        {
            Version = "",
            Url = EmptyToFallback(Text("Ссылка"), fallbackUrl),
            Case = new CanonicalCaseHeader
            {
                Uid = Text("УИД"), Number = Text("Номер дела"), CourtName = Text("Суд"), Judge = Text("Судья"),
                ReceiptDate = CourtDates.ToIsoDate(Text("Дата подачи")), Category = Text("Предмет"), Result = Text("Последний результат")
            }
        };
        foreach (var field in new[] { "Истец", "Ответчик" })
        {
            // The label itself is the role source. Each line of its value becomes one party with
            // that role.
            var (role, roleRaw) = CourtRoleMap.Normalize(field);
            canonical.Parties!.AddRange(SplitParticipants(values.GetValueOrDefault(field))
                .Select(name => new CanonicalParty { Role = role, RoleRaw = roleRaw, Name = name }));
        }
        // Removing the known labels leaves only unrecognized keys, which become the case-level
        // Extra.
        foreach (var knownField in knownFields)
            values.Remove(knownField);
        canonical.Extra = values;
        return NormalizeCanonical(canonical);
    }

    /// <summary>
    /// Maps the parser's case_details layout onto the canonical model, normalizing each text and
    /// converting dates to ISO form. The result still goes through NormalizeCanonical at the call
    /// site.
    /// </summary>
    private static CanonicalCase ToCanonical(ParserCase value, string? fallbackUrl)
    {
        var card = value.CaseDetails;
        var canonical = new CanonicalCase
        {
            Version = CourtText.Normalize(value.FrontendExtra?.CanonicalVersion),
            Url = EmptyToFallback(value.FrontendExtra?.Url, fallbackUrl),
            Case = new CanonicalCaseHeader
            {
                Uid = CourtText.Normalize(card.CaseId), Number = CourtText.Normalize(card.CaseNum).Replace('∼', '~'),
                Category = CourtText.Normalize(card.Category), CourtName = CourtText.Normalize(card.CourtName),
                Judge = CourtText.Normalize(card.Judge), ReceiptDate = CourtDates.ToIsoDate(card.ReceiptDate),
                DecisionDate = CourtDates.ToIsoDate(card.TrialDate), Consideration = CourtText.Normalize(card.TrialMark),
                Result = CourtText.Normalize(card.TrialResult), CurrentState = CourtText.Normalize(value.FrontendExtra?.Status)
            },
            Parties = (value.CaseParties ?? new()).Where(item => item is not null).Select(item =>
            {
                // CourtRoleMap yields both a normalized role and the raw label; null list items
                // were filtered out above.
                var (role, roleRaw) = CourtRoleMap.Normalize(item.PartyType);
                return new CanonicalParty {
                    Role = role, RoleRaw = roleRaw, Name = CourtText.Normalize(item.PartyName),
                    Inn = CourtText.Normalize(item.PartyInn), Kpp = CourtText.Normalize(item.PartyKpp),
                    Ogrn = CourtText.Normalize(item.PartyOgrn), Ogrnip = CourtText.Normalize(item.PartyOgrnip)
                };
            }).ToList(),
            Events = (value.CaseProgress ?? new()).Where(item => item is not null).Select(item => new CanonicalEvent
            {
                Name = CourtText.Normalize(item.EventName), Date = CourtDates.ToIsoDate(item.EventDate),
                Time = CourtText.Normalize(item.EventTime), Place = CourtText.Normalize(item.EventPlace),
                Result = CourtText.Normalize(item.EventResult), Reason = CourtText.Normalize(item.EventGround),
                Comment = CourtText.Normalize(item.EventMark), PublishedAt = CourtDates.ToIsoDate(item.IssueDate)
            }).ToList(),
            Documents = (value.CaseDocuments ?? new()).Where(item => item is not null).Select(item => new CanonicalDocument
            {
                Type = CourtText.Normalize(item.Type), Date = CourtDates.ToIsoDate(item.Date),
                Url = CourtText.Normalize(item.DownloadUrl)
            }).ToList()
        };
        // Parser extras go in first. The two named keys then overwrite same-named entries, but
        // only when their normalized text is non-empty.
        foreach (var pair in value.FrontendExtra?.CanonicalExtra ?? new()) AddExtra(canonical, pair.Key, pair.Value);
        AddExtra(canonical, "first_instance_judge", value.FrontendExtra?.FirstInstanceCourtAndJudge);
        AddExtra(canonical, "lower_court_number", value.FrontendExtra?.RelatedCaseNumber);
        // Writ dates stay as normalized text here; NormalizeCanonical later converts them to ISO
        // form.
        canonical.Writs = (value.FrontendExtra?.CanonicalWrits ?? new()).Where(item => item is not null).Select(item =>
            new CanonicalWrit
            {
                Date = CourtText.Normalize(item.Date), Series = CourtText.Normalize(item.Series),
                ElectronicId = CourtText.Normalize(item.ElectronicId), Status = CourtText.Normalize(item.Status),
                IssuedTo = CourtText.Normalize(item.IssuedTo)
            }).ToList();
        // Sorted keeps CanonicalValueMap instances, so non-string appeal and lower-court values
        // still write back in their original JSON form.
        canonical.Appeals = (value.FrontendExtra?.CanonicalAppeals ?? new()).Where(item => item is not null)
            .Select(Sorted).ToList();
        canonical.LowerCourt = Sorted(value.FrontendExtra?.CanonicalLowerCourt ?? new());
        return canonical;
    }

    /// <summary>
    /// Rebuilds a canonical case from a flat snapshot. Missing strings become empty, and only the
    /// fields the flat form carries are filled.
    /// </summary>
    private static CanonicalCase FromFlat(CourtCaseSnapshot snapshot)
    {
        var canonical = new CanonicalCase { Url = snapshot.SourceUrl };
        canonical.Case = new CanonicalCaseHeader
        {
            Uid = snapshot.CaseUid ?? "", Number = snapshot.CaseNumber, CourtName = snapshot.CourtName,
            Category = snapshot.Category ?? "", Judge = snapshot.Judge ?? "", CurrentState = snapshot.Status ?? "",
            ReceiptDate = CourtDates.ToIsoDate(snapshot.FiledDate)
        };
        // Each participant line is split at its first colon into role and name by PartyFromLine.
        canonical.Parties = SplitParticipants(snapshot.Participants).Select(PartyFromLine).ToList();
        // The latest hearing, when present, becomes a single event with only its trimmed name set.
        canonical.Events = string.IsNullOrWhiteSpace(snapshot.LatestHearing) ? [] : [new CanonicalEvent { Name = snapshot.LatestHearing.Trim() }];
        return canonical;
    }

    /// <summary>
    /// Returns a new case in which every string is non-null, dates go through CourtDates.ToIsoDate,
    /// null list items are dropped, and every map is ordinally sorted. Serialized output and hashes
    /// then depend only on content.
    /// </summary>
    private static CanonicalCase NormalizeCanonical(CanonicalCase value)
    {
        var header = value.Case ?? new CanonicalCaseHeader();
        return new CanonicalCase
        {
            Version = Scalar(value.Version), Source = Scalar(value.Source), ParserId = Scalar(value.ParserId),
            Url = Scalar(value.Url), ParsedAt = Scalar(value.ParsedAt),
            Case = new CanonicalCaseHeader
            {
                Uid = Scalar(header.Uid), Number = Scalar(header.Number).Replace('∼', '~'), InstanceId = Scalar(header.InstanceId),
                Type = Scalar(header.Type), Category = Scalar(header.Category), CourtId = Scalar(header.CourtId),
                CourtName = Scalar(header.CourtName), Judge = Scalar(header.Judge),
                ReceiptDate = CourtDates.ToIsoDate(header.ReceiptDate), DecisionDate = CourtDates.ToIsoDate(header.DecisionDate),
                Result = Scalar(header.Result), Consideration = Scalar(header.Consideration),
                CurrentState = Scalar(header.CurrentState), UpdatedAt = header.UpdatedAt, Extra = Sorted(header.Extra)
            },
            Parties = (value.Parties ?? new()).Where(item => item is not null).Select(item => new CanonicalParty
            {
                Role = Scalar(item.Role), RoleRaw = Scalar(item.RoleRaw), Name = Scalar(item.Name),
                Inn = Scalar(item.Inn), Kpp = Scalar(item.Kpp), Ogrn = Scalar(item.Ogrn), Ogrnip = Scalar(item.Ogrnip),
                Address = Scalar(item.Address), Id = Scalar(item.Id), Extra = Sorted(item.Extra)
            }).ToList(),
            Events = (value.Events ?? new()).Where(item => item is not null).Select(item => new CanonicalEvent
            {
                Name = Scalar(item.Name), Date = CourtDates.ToIsoDate(item.Date), Time = Scalar(item.Time),
                Place = Scalar(item.Place), Result = Scalar(item.Result), Reason = Scalar(item.Reason),
                Comment = Scalar(item.Comment), PublishedAt = CourtDates.ToIsoDate(item.PublishedAt),
                SourceType = Scalar(item.SourceType),
                Extra = Sorted(item.Extra)
            }).ToList(),
            Documents = (value.Documents ?? new()).Where(item => item is not null).Select(item => new CanonicalDocument
            {
                Type = Scalar(item.Type), Date = CourtDates.ToIsoDate(item.Date), Url = Scalar(item.Url),
                Text = Scalar(item.Text), Extra = Sorted(item.Extra)
            }).ToList(),
            Writs = (value.Writs ?? new()).Where(item => item is not null).Select(item => new CanonicalWrit
            {
                Date = CourtDates.ToIsoDate(item.Date), Series = Scalar(item.Series),
                ElectronicId = Scalar(item.ElectronicId), Status = Scalar(item.Status),
                IssuedTo = Scalar(item.IssuedTo), Extra = Sorted(item.Extra)
            }).ToList(),
            Appeals = (value.Appeals ?? new()).Where(item => item is not null).Select(Sorted).ToList(),
            LowerCourt = Sorted(value.LowerCourt),
            Instances = (value.Instances ?? new()).Where(item => item is not null).Select(Sorted).ToList(),
            Extra = Sorted(value.Extra)
        };
    }

    /// <summary>
    /// Null becomes empty; other text, including whitespace, is kept unchanged.
    /// </summary>
    private static string Scalar(string? value) => value ?? "";

    /// <summary>
    /// Key names match case-insensitively, but the value must be a string with some non-whitespace
    /// text. {"UID":"x"} passes; {"uid":"  "} and {"uid":5} do not.
    /// </summary>
    private static bool HasIdentity(JsonElement value, params string[] keys) =>
        value.EnumerateObject().Any(property =>
            keys.Contains(property.Name, StringComparer.OrdinalIgnoreCase)
            && property.Value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(property.Value.GetString()));

    /// <summary>
    /// Blank values after normalization are skipped, so an empty input never removes or overwrites
    /// an existing entry.
    /// </summary>
    private static void AddExtra(CanonicalCase canonical, string key, string? value)
    {
        var normalized = CourtText.Normalize(value);
        if (normalized.Length > 0)
            canonical.Extra[key] = normalized;
    }

    /// <summary>
    /// Copies a possibly null map in ordinal key order with null values turned into empty strings.
    /// </summary>
    private static Dictionary<string, string> Sorted(Dictionary<string, string>? values)
    {
        // The map type is kept so that original JSON elements carried by a converter-read map are
        // not lost.
        Dictionary<string, string> result = values is CanonicalValueMap ? new CanonicalValueMap() : new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in (values ?? new()).OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            result.Add(pair.Key, Scalar(pair.Value));
            // Originals are copied only when both maps are CanonicalValueMap instances and the key
            // had one.
            if (values is CanonicalValueMap source && result is CanonicalValueMap destination
                && source.OriginalValues.TryGetValue(pair.Key, out var original))
                destination.OriginalValues[pair.Key] = original;
        }
        return result;
    }

    /// <summary>
    /// Splits on newlines and the middle dot, trims each piece and drops empty ones. "A · B\nC"
    /// gives A, B and C.
    /// </summary>
    private static IEnumerable<string> SplitParticipants(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : value.Split(['\n', '·'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Where(item => item.Length > 0);

    /// <summary>
    /// Only the first colon separates role from name, so "X: Y: Z" gives role source "X" and name
    /// "Y: Z".
    /// </summary>
    private static CanonicalParty PartyFromLine(string line)
    {
        var index = line.IndexOf(':');
        // A line without a colon gives an empty role source and the whole trimmed line as the
        // name.
        var (role, roleRaw) = CourtRoleMap.Normalize(index >= 0 ? line[..index] : "");
        return new CanonicalParty
        {
            Role = role,
            RoleRaw = roleRaw,
            Name = index >= 0 ? line[(index + 1)..].Trim() : line.Trim()
        };
    }

    /// <summary>
    /// A non-blank value is returned trimmed. Otherwise the fallback is returned as given, or empty
    /// when it is null.
    /// </summary>
    private static string EmptyToFallback(string? value, string? fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback ?? "" : value.Trim();

    /// <summary>
    /// Binding target for the parser's snake_case output. The defaults are non-null, but an
    /// explicit JSON null still sets a member to null, which callers guard against.
    /// </summary>
    private sealed class ParserCase
    {
        [JsonPropertyName("_frontend_extra")] public ParserFrontendExtra? FrontendExtra { get; set; }
        [JsonPropertyName("case_details")] public ParserCaseDetails CaseDetails { get; set; } = new();
        [JsonPropertyName("case_documents")] public List<ParserDocument> CaseDocuments { get; set; } = [];
        [JsonPropertyName("case_parties")] public List<ParserParty> CaseParties { get; set; } = [];
        [JsonPropertyName("case_progress")] public List<ParserProgress> CaseProgress { get; set; } = [];
    }

    private sealed class ParserCaseDetails
    {
        [JsonPropertyName("case_id")] public string CaseId { get; set; } = "";
        [JsonPropertyName("case_num")] public string CaseNum { get; set; } = "";
        [JsonPropertyName("category")] public string Category { get; set; } = "";
        [JsonPropertyName("court_name")] public string CourtName { get; set; } = "";
        [JsonPropertyName("judge")] public string Judge { get; set; } = "";
        [JsonPropertyName("receipt_date")] public string ReceiptDate { get; set; } = "";
        [JsonPropertyName("trial_date")] public string TrialDate { get; set; } = "";
        [JsonPropertyName("trial_mark")] public string TrialMark { get; set; } = "";
        [JsonPropertyName("trial_result")] public string TrialResult { get; set; } = "";
    }

    private sealed class ParserDocument
    {
        [JsonPropertyName("date")] public string Date { get; set; } = "";
        [JsonPropertyName("type")] public string Type { get; set; } = "";
        [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
    }

    private sealed class ParserParty
    {
        [JsonPropertyName("party_inn")] public string PartyInn { get; set; } = "";
        [JsonPropertyName("party_kpp")] public string PartyKpp { get; set; } = "";
        [JsonPropertyName("party_name")] public string PartyName { get; set; } = "";
        [JsonPropertyName("party_ogrn")] public string PartyOgrn { get; set; } = "";
        [JsonPropertyName("party_ogrnip")] public string PartyOgrnip { get; set; } = "";
        [JsonPropertyName("party_type")] public string PartyType { get; set; } = "";
    }

    private sealed class ParserWrit
    {
        [JsonPropertyName("date")] public string Date { get; set; } = "";
        [JsonPropertyName("series")] public string Series { get; set; } = "";
        [JsonPropertyName("electronic_id")] public string ElectronicId { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("issued_to")] public string IssuedTo { get; set; } = "";
    }

    private sealed class ParserProgress
    {
        [JsonPropertyName("event_date")] public string EventDate { get; set; } = "";
        [JsonPropertyName("event_ground")] public string EventGround { get; set; } = "";
        [JsonPropertyName("event_mark")] public string EventMark { get; set; } = "";
        [JsonPropertyName("event_name")] public string EventName { get; set; } = "";
        [JsonPropertyName("event_place")] public string EventPlace { get; set; } = "";
        [JsonPropertyName("event_result")] public string EventResult { get; set; } = "";
        [JsonPropertyName("event_time")] public string EventTime { get; set; } = "";
        [JsonPropertyName("issue_date")] public string IssueDate { get; set; } = "";
    }

    /// <summary>
    /// Frontend extras from the parser. Dictionary members here are read through
    /// CanonicalMapConverter, so their non-string values keep their JSON form.
    /// </summary>
    private sealed class ParserFrontendExtra
    {
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("canonical_version")] public string CanonicalVersion { get; set; } = "";
        [JsonPropertyName("shot_version")] public string ShotVersion { get; set; } = "";
        [JsonPropertyName("canonical_writs")] public List<ParserWrit> CanonicalWrits { get; set; } = [];
        [JsonPropertyName("canonical_appeals")] public List<Dictionary<string, string>> CanonicalAppeals { get; set; } = [];
        [JsonPropertyName("canonical_lower_court")] public Dictionary<string, string> CanonicalLowerCourt { get; set; } = new();
        [JsonPropertyName("canonical_extra")] public Dictionary<string, string> CanonicalExtra { get; set; } = new();
        [JsonPropertyName("related_case_number")] public string RelatedCaseNumber { get; set; } = "";
        [JsonPropertyName("related_case_url")] public string RelatedCaseUrl { get; set; } = "";
        [JsonPropertyName("higher_instance_links")] public List<object> HigherInstanceLinks { get; set; } = [];
        [JsonPropertyName("lower_instance_links")] public List<object> LowerInstanceLinks { get; set; } = [];
        [JsonPropertyName("first_instance_court_and_judge")] public string FirstInstanceCourtAndJudge { get; set; } = "";
        [JsonPropertyName("first_instance_review_date")] public string FirstInstanceReviewDate { get; set; } = "";
        [JsonPropertyName("first_instance_decision")] public string FirstInstanceDecision { get; set; } = "";
        [JsonPropertyName("appeal_decision")] public string AppealDecision { get; set; } = "";
        [JsonPropertyName("decision_effective_date")] public string DecisionEffectiveDate { get; set; } = "";
        [JsonPropertyName("date_case_closed")] public string DateCaseClosed { get; set; } = "";
        [JsonPropertyName("court_decision_basis")] public string CourtDecisionBasis { get; set; } = "";
        [JsonPropertyName("judicial_panel_number")] public string JudicialPanelNumber { get; set; } = "";
    }
}
