/*
 * Decides whether a freshly parsed court-case snapshot differs from a stored JSON snapshot.
 * HasChanges first treats a schema-version mismatch as no change, then deserializes the stored
 * text and picks a comparison shape from its JSON root. A wrapped "_canonical" payload is
 * unwrapped and compared again, a "case_details" payload is cut down to a legacy field subset, a
 * nested canonical goes through ComparisonNode, and anything else is compared on flat summary
 * fields. Each comparing path ends in Key, which drops blanks, orders properties and deduplicates
 * the main collections, so ordering and empty fields alone never count as a change.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CaseTracker.Core.Parsing;

public static class MonitoringSnapshotComparison
{
    public static bool HasChanges(string? previousShot, CourtCaseSnapshot current)
    {
        // A format change is not reported as a case change. Stored version "1" against current "2"
        // returns false, but if either version is empty the comparison goes on.
        if (FormatChanged(previousShot, current))
            return false;

        CourtCaseSnapshot? prior = MonitoringSnapshotSerializer.Deserialize(previousShot!, current.CapturedAt, current.SourceUrl);
        // A stored text that the serializer cannot turn into a snapshot is treated as unchanged.
        if (prior is null)
            return false;

        // A storage snapshot may wrap the canonical snapshot with frontend metadata;
        // in that case the wrapped canonical form is compared.
        using JsonDocument priorDocument = JsonDocument.Parse(previousShot!);
        JsonElement priorRoot = priorDocument.RootElement;
        if (!priorRoot.TryGetProperty("case", out _)
            && !priorRoot.TryGetProperty("case_details", out _)
            && priorRoot.TryGetProperty("_canonical", out JsonElement legacyCanonical))
        {
            // A string-valued "_canonical" is compared by its string content, and any other kind
            // by its raw JSON text. The recursive call repeats the version check against the inner
            // payload.
            return HasChanges(legacyCanonical.ValueKind == JsonValueKind.String
                ? legacyCanonical.GetString()
                : legacyCanonical.GetRawText(), current);
        }

        if (priorRoot.TryGetProperty("case_details", out _))
        {
            JsonObject priorNode = ComparisonNode(prior);
            JsonObject currentNode = ComparisonNode(current);
            // Both sides are restricted using the prior root, so the current snapshot is trimmed
            // to exactly the subset the stored one carried.
            RestrictToLegacyFields(priorNode, prior, priorRoot);
            RestrictToLegacyFields(currentNode, current, priorRoot);
            return Key(priorNode) != Key(currentNode);
        }

        // Counts as nested when there is a "case" property or an object-valued property named
        // "canonical" in any casing.
        bool nested = priorRoot.TryGetProperty("case", out _)
            || priorRoot.EnumerateObject().Any(property => property.Name.Equals("canonical", StringComparison.OrdinalIgnoreCase)
                && property.Value.ValueKind == JsonValueKind.Object);
        if (!nested)
            return FlatKey(prior) != FlatKey(current);

        return Key(ComparisonNode(prior)) != Key(ComparisonNode(current));
    }

    /// <summary>
    /// Builds the comparison form of a snapshot. Frontend extras, parser metadata
    /// and source-tracking extras are not comparison claims.
    /// </summary>
    private static JsonObject ComparisonNode(CourtCaseSnapshot snapshot)
    {
        // Round-tripping through the serializer yields a mutable tree in the same shape for both
        // snapshots.
        JsonObject node = JsonNode.Parse(MonitoringSnapshotSerializer.Serialize(snapshot))!.AsObject();
        foreach (string name in new[] { "schema_version", "source", "parser_id", "parsed_at", "_frontend_extra", "url" })
            node.Remove(name);
        // The instance id is always dropped, and for kad snapshots the case update time is dropped
        // as well.
        node["case"]?.AsObject().Remove("instance_id");
        if (IsKad(snapshot) && node["case"] is JsonObject kadCase)
            kadCase.Remove("updated_at");

        if (node["extra"] is JsonObject caseExtra)
        {
            foreach (string name in new[] { "uid_source", "card_kind", "url_may_be_superseded", "previous_url", "previous_number", "source_claim_json", "source_card_json" })
                caseExtra.Remove(name);
        }

        JsonArray events = node["events"]!.AsArray();
        // An empty result is filled from the extra "Результат" value. The extra copy is removed
        // when it was used or is equal, so result "" with extra "X" gives result "X" and no extra
        // key, while "A" with "B" keeps both.
        foreach (JsonObject value in events.OfType<JsonObject>())
        {
            value.Remove("source_type");
            JsonObject? extra = value["extra"] as JsonObject;
            string result = Text(value["result"]);
            string source = Text(extra?["Результат"]);
            if (result.Length == 0)
                value["result"] = source;
            if (result.Length == 0 || result == source)
                extra?.Remove("Результат");
        }

        JsonArray documents = node["documents"]!.AsArray();
        // Walking backwards keeps the indices still to be visited valid after RemoveAt. Moved
        // entries are appended after the event pass above, so they do not go through it.
        for (int index = documents.Count - 1; index >= 0; index--)
        {
            JsonObject document = documents[index]!.AsObject();
            string type = Text(document["type"]);
            JsonObject? extra = document["extra"] as JsonObject;

            // A dated, typed entry without url or text is an event carried as a
            // document, so it is moved into the events.
            if (Text(document["date"]).Length > 0 && type.Length > 0 && type != "Документ"
                && Text(document["url"]).Length == 0 && Text(document["text"]).Length == 0)
            {
                // The basis-document value becomes "reason" and the rest of extra travels with the
                // event. The clone is needed because a JsonNode can have only one parent.
                JsonObject? service = extra?.DeepClone().AsObject();
                service?.Remove("Документ-основание");
                events.Add(new JsonObject
                {
                    ["date"] = Text(document["date"]),
                    ["name"] = type,
                    ["reason"] = Text(extra?["Документ-основание"]),
                    ["extra"] = service
                });
                documents.RemoveAt(index);
                continue;
            }

            // A non-empty document kind in extra overrides "type", and the key is removed either
            // way so it is not compared twice.
            if (Text(extra?["Вид документа"]).Length > 0)
                document["type"] = Text(extra?["Вид документа"]);
            extra?.Remove("Вид документа");
        }

        foreach (JsonObject party in node["parties"]!.AsArray().OfType<JsonObject>())
        {
            string raw = Text(party["role_raw"]);
            if (raw.Length == 0)
                continue;
            // The role is recomputed from the raw text and the raw text is upper-cased, so casing
            // differences in the source do not count as changes.
            party["role"] = CourtRoleMap.Normalize(raw).Role;
            party["role_raw"] = raw.ToUpperInvariant();
        }

        return node;
    }

    /// <summary>
    /// A canonical payload is trusted only as the declared legacy subset.
    /// </summary>
    private static void RestrictToLegacyFields(JsonObject node, CourtCaseSnapshot snapshot, JsonElement prior)
    {
        Keep(node["case"]!.AsObject(), "uid", "number", "category", "court_name", "judge", "receipt_date", "decision_date", "result", "consideration", "current_state");
        // Status and filed date are overwritten from the snapshot's own properties, so both sides
        // derive them the same way.
        node["case"]!["current_state"] = snapshot.Status;
        node["case"]!["receipt_date"] = CourtDates.ToIsoDate(snapshot.FiledDate);
        foreach (JsonObject party in node["parties"]!.AsArray().OfType<JsonObject>())
            Keep(party, "role", "role_raw", "name", "inn", "kpp", "ogrn", "ogrnip");
        foreach (JsonObject evt in node["events"]!.AsArray().OfType<JsonObject>())
            Keep(evt, "name", "date", "time", "place", "result", "reason", "comment", "published_at");
        foreach (JsonObject document in node["documents"]!.AsArray().OfType<JsonObject>())
            Keep(document, "type", "date", "url");
        foreach (JsonObject writ in node["writs"]!.AsArray().OfType<JsonObject>())
            Keep(writ, "date", "series", "electronic_id", "status", "issued_to");
        node.Remove("instances");

        // Writs, appeals, lower court and extra stay only when the prior frontend object has the
        // matching canonical_* marker. Without a frontend object, all four are removed.
        if (prior.TryGetProperty("_frontend_extra", out JsonElement priorFrontend) && priorFrontend.ValueKind == JsonValueKind.Object)
        {
            foreach ((string fact, string present) in new[]
            {
                ("writs", "canonical_writs"),
                ("appeals", "canonical_appeals"),
                ("lower_court", "canonical_lower_court"),
                ("extra", "canonical_extra")
            })
            {
                if (!priorFrontend.TryGetProperty(present, out _))
                    node.Remove(fact);
            }
        }
        else
        {
            foreach (string fact in new[] { "writs", "appeals", "lower_court", "extra" })
                node.Remove(fact);
        }
    }

    private static void Keep(JsonObject node, params string[] names)
    {
        // Keys are copied with ToArray first because removing from a JsonObject while enumerating
        // it would throw. Names match ordinally and case-sensitively.
        foreach (string key in node.Select(pair => pair.Key).ToArray())
            if (!names.Contains(key, StringComparer.Ordinal))
                node.Remove(key);
    }

    private static string FlatKey(CourtCaseSnapshot value) => Key(new JsonObject
    {
        ["number"] = value.CaseNumber,
        ["uid"] = value.CaseUid,
        ["court"] = value.CourtName,
        ["category"] = value.Category,
        ["judge"] = value.Judge,
        ["status"] = value.Status,
        ["filed"] = CourtDates.ToIsoDate(value.FiledDate),
        ["participants"] = value.Participants,
        ["hearing"] = value.LatestHearing
    });

    private static bool FormatChanged(string? previousShot, CourtCaseSnapshot current)
    {
        string previousVersion = SchemaVersion(previousShot);
        string currentVersion = current.Canonical?.Version ?? "";
        // Returns true only when both versions are non-empty and differ ordinally.
        return previousVersion.Length > 0 && currentVersion.Length > 0
            && !string.Equals(previousVersion, currentVersion, StringComparison.Ordinal);
    }

    private static string SchemaVersion(string? json)
    {
        // Returns "" for blank or malformed JSON, a non-object root, or a missing or non-string
        // schema_version, and trims the value otherwise.
        if (string.IsNullOrWhiteSpace(json))
            return "";

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("schema_version", out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString()?.Trim() ?? ""
                    : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    private static bool IsKad(CourtCaseSnapshot snapshot) =>
        string.Equals(snapshot.Canonical?.ParserId, "kad", StringComparison.OrdinalIgnoreCase)
        || string.Equals(snapshot.Canonical?.Source, "kad", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only string scalars yield text, so numbers, booleans and objects give "".
    /// </summary>
    private static string Text(JsonNode? value) =>
        value is JsonValue scalar && scalar.TryGetValue(out string? text)
            ? CourtText.Normalize(text) : "";

    /// <summary>
    /// A node that cleans down to nothing produces "" as its key.
    /// </summary>
    private static string Key(JsonNode? node) => Clean(node, true)?.ToJsonString() ?? "";

    /// <summary>
    /// sortCollections reaches only the top-level object, because nested calls use the default
    /// false. Collection order inside nested objects therefore still matters.
    /// </summary>
    private static JsonNode? Clean(JsonNode? node, bool sortCollections = false)
    {
        switch (node)
        {
        case JsonObject value:
            JsonObject result = [];
            foreach (KeyValuePair<string, JsonNode?> pair in value.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                // parsed_at is skipped at every depth, not only at the root.
                if (pair.Key == "parsed_at")
                {
                    continue;
                }
                JsonNode? child = Clean(pair.Value);
                if (sortCollections && child is JsonArray sortedCollection
                    && pair.Key is "parties" or "events" or "documents" or "writs" or "appeals"
                        or "instances")
                {
                    // Items are deduplicated and ordered by their JSON text, so events [B, A, B]
                    // become [A, B].
                    JsonArray sorted = [];
                    foreach (JsonNode? item in sortedCollection
                        .DistinctBy(item => item?.ToJsonString())
                        .OrderBy(item => item?.ToJsonString(), StringComparer.Ordinal))
                        sorted.Add(item?.DeepClone());
                    child = sorted;
                }
                if (child is not null)
                    result[pair.Key] = child;
            }

            // An object with no surviving members becomes null, and its parent then omits the key
            // entirely.
            return result.Count > 0 ? result : null;
        case JsonArray value:
            JsonArray values = [];
            // Null items and items that clean to nothing are dropped, so ["", null] cleans to
            // null.
            foreach (JsonNode? item in value.Select(item => Clean(item)).Where(value => value is not null))
                values.Add(item);
            return values.Count > 0 ? values : null;
        case JsonValue value when value.TryGetValue(out string? text):
            string normalized = CourtText.Normalize(text);
            // Strings are normalized, and one that is empty afterwards is removed like a missing
            // value.
            return normalized?.Length > 0 ? JsonValue.Create(normalized) : null;
        default:
            // Numbers and booleans are copied unchanged.
            return node?.DeepClone();
        }
    }
}
