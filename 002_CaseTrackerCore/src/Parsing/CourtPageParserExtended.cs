/*
 * Adds three more portal parsers and small JSON helpers. ParseMagistrate reuses ParseSudrf, then
 * relabels the result, fills in a missing number and missing parties from a grid table, and adds
 * text-only tab panes as documents. ParseTatarstan builds the case from "info-table" rows and from
 * the tables that follow h3 headings. ParseVsrfNext reads the JSON in the "__NEXT_DATA__" element,
 * picks the claim whose id equals the URL's last segment, and maps its fields, parties and events.
 * It then walks the whole claim for downloadable documents. The helpers S, First and Date return
 * "" instead of failing on missing values.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace CaseTracker.Core.Parsing;

// CourtPageParserExtended.cs — разбор карточек Верховного Суда, суда магистратов/
// мировых судей РФ и мировых судей субъекта (Татарстан).
public sealed partial class CourtPageParser
{
    /// <summary>
    /// Federal magistrate pages share the Sudrf layout, so this parser starts from ParseSudrf and
    /// only fills in what that parser left out.
    /// </summary>
    private static CanonicalCase ParseMagistrate(HtmlDocument document, ValidatedCourtAddress address)
    {
        CanonicalCase parsed = ParseSudrf(document, address);
        parsed.Source = "msudrf";
        parsed.ParserId = "federal_magistrate";
        // Number fallback: the first "ДЕЛО № token" anywhere in the page text, ignoring case.
        if (parsed.Case.Number.Length == 0)
        {
            Match match = System.Text.RegularExpressions.Regex.Match(
                CleanText(document.DocumentNode),
                @"ДЕЛО\s*№\s*([^\s]+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success)
            {
                parsed.Case.Number = match.Groups[1].Value;
            }
        }

        // The "cont3" tables are used for parties only when ParseSudrf found no parties.
        List<HtmlNode> parties = document.GetElementbyId("cont3")?.Descendants("table").ToList()
            ?? [];
        if (parsed.Parties.Count == 0)
        {
            foreach (HtmlNode table in parties)
            {
                // Each row becomes its td texts. Rows with fewer than two cells are dropped, and a
                // table needs at least two remaining rows.
                List<List<string>> rows = table.Descendants("tr")
                    .Select(r => r.Elements("td").Select(CleanText).ToList())
                    .Where(r => r.Count > 1)
                    .ToList();
                if (rows.Count < 2)
                {
                    continue;
                }

                // One row, whose first cell contains "Вид лица", holds the roles; another, whose
                // first cell contains "Лицо, участвующее", holds the names. They are paired by
                // column from index 1 up to the shorter row. For example, roles [label, Истец,
                // Ответчик] and names [label, A, B] give two parties.
                List<string>? typeRow = rows.FirstOrDefault(r =>
                    r[0].Contains("Вид лица", StringComparison.OrdinalIgnoreCase));
                List<string>? nameRow = rows.FirstOrDefault(r =>
                    r[0].Contains("Лицо, участвующее", StringComparison.OrdinalIgnoreCase));
                if (typeRow is null || nameRow is null)
                {
                    continue;
                }

                for (int index = 1; index < Math.Min(typeRow.Count, nameRow.Count); index++)
                {
                    (string role, string roleRaw) = CourtRoleMap.Normalize(typeRow[index]);
                    if (nameRow[index].Length > 0)
                    {
                        parsed.Parties.Add(new CanonicalParty
                        {
                            Role = role,
                            RoleRaw = roleRaw,
                            Name = nameRow[index],
                        });
                    }
                }
            }
        }

        // Each "tab-content" pane with no table inside and non-empty text is added as a "Судебный
        // акт" document.
        foreach (HtmlNode pane in document.DocumentNode.Descendants()
            .Where(node => HasClass(node, "tab-content") && !node.Descendants("table").Any()))
        {
            if (CleanText(pane).Length > 0)
            {
                parsed.Documents.Add(new CanonicalDocument
                {
                    Type = "Судебный акт",
                    Text = CleanText(pane),
                });
            }
        }
        return parsed;
    }

    /// <summary>
    /// Parses Tatarstan magistrate cards, which use an info table plus h3-headed tables. The number
    /// is mandatory.
    /// </summary>
    private static CanonicalCase ParseTatarstan(HtmlDocument document, ValidatedCourtAddress address)
    {
        var result = new CanonicalCase
        {
            Source = "mirsud-tatar",
            ParserId = "tatarstan_magistrate",
            Url = address.Uri.AbsoluteUri,
        };
        // The court name is the title text before the first '|'.
        result.Case.CourtName = CleanText(document.DocumentNode.SelectSingleNode("//title")).Split('|')[0].Trim();
        // SelectNodes returns null when nothing matches, so the ?? turns an absent info table into
        // an empty loop.
        foreach (HtmlNode row in document.DocumentNode.SelectNodes("//table[contains(@class,'info-table')]//tr")?.ToList()
            ?? [])
        {
            var cells = row.Elements("td").ToList();
            if (cells.Count < 2)
            {
                continue;
            }

            string label = CleanText(cells[0]);
            if (label == "Стороны")
            {
                foreach (HtmlNode roleNode in cells[1].Descendants("div")
                    .Where(div => HasClass(div, "list-table__small-heading")))
                {
                    // The name is the next element sibling of the role heading, skipping the text
                    // nodes in between. When there is none, CleanText(null) supplies the name.
                    HtmlNode? value = roleNode.NextSibling;
                    while (value is not null && value.NodeType != HtmlNodeType.Element)
                    {
                        value = value.NextSibling;
                    }
                    (string role, string roleRaw) = CourtRoleMap.Normalize(CleanText(roleNode));
                    string name = CleanText(value);
                    if (name.Length > 0)
                    {
                        result.Parties.Add(new CanonicalParty { Role = role, RoleRaw = roleRaw, Name = name });
                    }
                }
            }
            else
            {
                ApplyHeaderRow(result.Case, result.Extra, label, CleanText(cells[1]));
            }
        }

        foreach (HtmlNode heading in document.DocumentNode.Descendants("h3"))
        {
            // "following::table[1]" is the first table after the heading in document order, even
            // when another heading comes before it.
            HtmlNode? table = heading.SelectSingleNode("following::table[1]");
            if (table is null)
            {
                continue;
            }
            (List<string> headers, List<List<string>> rows) = CourtTable.Read(table, address.Uri);
            // A heading containing "документ" marks a documents table. Any other heading's rows
            // with at least two cells become events: date, name and an optional third-column
            // comment.
            if (CleanText(heading).Contains("документ", StringComparison.OrdinalIgnoreCase))
            {
                result.Documents.AddRange(CourtTable.Documents(headers, rows));
            }
            else
            {
                foreach (List<string> cells in rows.Where(v => v.Count >= 2))
                {
                    result.Events.Add(new CanonicalEvent
                    {
                        Date = CourtDates.ToIsoDate(cells[0]),
                        Name = cells[1],
                        Comment = cells.Count > 2 ? cells[2] : "",
                    });
                }
            }
        }

        if (result.Case.Number.Length == 0)
        {
            throw new CourtMonitoringException(
                "На странице не найден номер дела мирового судьи Татарстана.",
                isTransient: true);
        }
        return result;
    }

    /// <summary>
    /// Reads the JSON form of Supreme Court cards. Dispatch in ParseCanonical sends pages here only
    /// when "__NEXT_DATA__" exists, and the JSON must contain an array at props.pageProps.claims.
    /// The JsonDocument is disposed when the method returns, so the raw claim text is copied into
    /// the extra map before then.
    /// </summary>
    private static CanonicalCase ParseVsrfNext(HtmlDocument document, ValidatedCourtAddress address)
    {
        using JsonDocument json = JsonDocument.Parse(document.GetElementbyId("__NEXT_DATA__").InnerText);
        if (!json.RootElement.TryGetProperty("props", out JsonElement props)
            || !props.TryGetProperty("pageProps", out JsonElement pageProps)
            || !pageProps.TryGetProperty("claims", out JsonElement claims)
            || claims.ValueKind != JsonValueKind.Array)
        {
            throw new CourtMonitoringException(
                "На странице Верховного Суда нет данных карточки. Сохранённые сведения не изменены.",
                isTransient: true);
        }

        // The claim id is compared ordinally with the text of each claim's "id". When nothing
        // matches, FirstOrDefault returns a default element whose ValueKind is not Object.
        string requestedId = address.Uri.AbsolutePath.TrimEnd('/').Split('/').Last();
        JsonElement claim = claims.EnumerateArray()
            .FirstOrDefault(c => S(c, "id") == requestedId);
        if (claim.ValueKind != JsonValueKind.Object)
        {
            throw new CourtMonitoringException(
                "На странице Верховного Суда не найдена запрошенная карточка.",
                isTransient: true);
        }

        var result = new CanonicalCase { Source = "vsrf", ParserId = "vsrf", Url = address.Uri.AbsoluteUri };
        // A missing "finalAct" leaves a default element, for which S returns "", so the decision
        // fields simply stay empty.
        JsonElement final = claim.TryGetProperty("finalAct", out JsonElement finalAct)
            ? finalAct
            : default;
        // The number prefers "subcourseNum" over "sddId", and the category prefers "claimSubject"
        // over "subject".
        result.Case = new CanonicalCaseHeader
        {
            Number = First(S(claim, "subcourseNum"), S(claim, "sddId")),
            Uid = S(claim, "uniqueNumber"),
            InstanceId = S(claim, "id"),
            CourtName = "Верховный Суд Российской Федерации",
            Category = First(S(claim, "claimSubject"), S(claim, "subject")),
            Type = S(claim, "caseType"),
            ReceiptDate = Date(S(claim, "registerDate")),
            DecisionDate = Date(S(final, "createDate")),
            Result = S(final, "judgementTypeName"),
            Judge = S(final, "reporterName"),
        };
        result.Case.Extra["Коллегия"] = S(claim, "departmentName");
        result.Case.Extra["Инстанция"] = S(claim, "instance");
        // Тип производства отдаётся кодом (CRIMINAL, …).
        result.Case.Type = result.Case.Type switch
        {
            "CIVIL" => "Гражданское судопроизводство",
            "CRIMINAL" => "Уголовное судопроизводство",
            "ADMINISTRATIVE" => "Административное судопроизводство",
            "ADMINISTRATIVE_INFRACTION" => "Дела об административных правонарушениях",
            "ECONOMIC" => "Экономическое судопроизводство",
            "DISCIPLINARY_DISPUTE" => "Дисциплинарные споры",
            _ => result.Case.Type,
        };
        // The "declarants" and "defendants" arrays may hold plain strings or objects; for objects
        // the short name is preferred over the full name.
        foreach ((string key, string role, string roleRaw) in new[]
        {
            ("declarants", "plaintiff", "Заявитель"),
            ("defendants", "defendant", "Ответчик"),
        })
        {
            if (claim.TryGetProperty(key, out JsonElement people) && people.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in people.EnumerateArray())
                {
                    string name = item.ValueKind == JsonValueKind.String
                        ? item.GetString() ?? ""
                        : First(S(item, "shortName"), S(item, "name"));
                    if (name.Length > 0)
                    {
                        result.Parties.Add(new CanonicalParty { Name = name, Role = role, RoleRaw = roleRaw });
                    }
                }
            }
        }
        if (claim.TryGetProperty("personalities", out JsonElement personalities)
            && personalities.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement group in personalities.EnumerateArray())
            {
                // Each personalities group carries a status that sets the role for every person in
                // its nested list. Unknown statuses keep the status text as the raw role.
                string status = S(group, "status");
                (string role, string roleRaw) = status switch
                {
                    "DECLARANT_CLAIMANT" => ("plaintiff", "Заявитель / истец"),
                    "ACCUSED" => ("defendant", "Ответчик"),
                    "INTERESTED_PARTY" => ("third", "Заинтересованное лицо"),
                    "REPRESENTATIVE" => ("other", "Представитель"),
                    _ => ("other", status),
                };
                if (group.TryGetProperty("personalities", out JsonElement items)
                    && items.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in items.EnumerateArray())
                    {
                        string name = First(S(item, "shortName"), S(item, "name"));
                        if (name.Length > 0)
                        {
                            result.Parties.Add(new CanonicalParty
                            {
                                Name = name,
                                Role = role,
                                RoleRaw = roleRaw,
                                Extra = new Dictionary<string, string> { ["Представляет"] = S(item, "nameRepresentativeOf") },
                            });
                        }
                    }
                }
            }
        }
        if (claim.TryGetProperty("events", out JsonElement events) && events.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in events.EnumerateArray())
            {
                // A timestamp such as "yyyy-MM-ddTHH:mm:ss" gives "HH:mm" from characters 11 to
                // 15. A time of "00:00" is treated as no time at all.
                string full = First(S(item, "eventDateTime"), S(item, "eventDate"));
                string hour = full.Length >= 16 ? full.Substring(11, 5) : "";
                result.Events.Add(new CanonicalEvent
                {
                    Name = S(item, "eventTypeName"),
                    Date = Date(full),
                    Time = hour == "00:00" ? "" : hour,
                    Place = S(item, "eventRoomName"),
                    Result = S(item, "judgementTypeName"),
                    Comment = S(item, "judgeName"),
                });
                // The first non-empty event judge fills the case judge only when the final act
                // named no reporter.
                if (result.Case.Judge.Length == 0)
                {
                    result.Case.Judge = S(item, "judgeName");
                }
            }
        }
        // A single "event" object is used only when the events array produced nothing.
        if (result.Events.Count == 0 && claim.TryGetProperty("event", out JsonElement eventItem)
            && eventItem.ValueKind == JsonValueKind.Object)
        {
            result.Events.Add(new CanonicalEvent
            {
                Name = S(eventItem, "judgementTypeName"),
                Date = Date(S(eventItem, "eventDate")),
            });
        }
        // The decision is added as an event unless some event already falls on the decision date.
        if (result.Case.DecisionDate.Length > 0
            && !result.Events.Any(e => e.Date == result.Case.DecisionDate))
        {
            result.Events.Add(new CanonicalEvent
            {
                Name = First(S(final, "actTypeName"), S(final, "judgementTypeName")),
                Date = result.Case.DecisionDate,
                Result = S(final, "judgementTypeName"),
            });
        }

        // Документы: рекурсивный обход всего claim в поисках полей downloadLink.
        var documentUrls = new HashSet<string>(StringComparer.Ordinal);
        // Walks the claim recursively and records each object's path, such as
        // "events[2].finalAct". Links are resolved against the page address and kept only for http
        // or https. documentUrls makes each absolute URL appear once, and an object's children are
        // walked even after its own link is taken.
        void AddDocumentsFrom(JsonElement item, string path)
        {
            if (item.ValueKind == JsonValueKind.Array)
            {
                var index = 0;
                foreach (JsonElement child in item.EnumerateArray())
                {
                    AddDocumentsFrom(child, $"{path}[{index++}]");
                }
            }
            else if (item.ValueKind == JsonValueKind.Object)
            {
                string link = S(item, "downloadLink");
                if (link.Length > 0 && Uri.TryCreate(address.Uri, link, out Uri? uri)
                    && uri.Scheme is "https" or "http" && documentUrls.Add(uri.AbsoluteUri))
                {
                    result.Documents.Add(new CanonicalDocument
                    {
                        Type = First(S(item, "actTypeName"), S(item, "judgementTypeName"), "Судебный акт"),
                        Date = Date(First(S(item, "createDate"), S(item, "eventDate"))),
                        Url = uri.AbsoluteUri,
                        Extra = new Dictionary<string, string>
                        {
                            ["result"] = S(item, "judgementTypeName"),
                            ["reporter"] = S(item, "reporterName"),
                            ["path"] = path,
                        },
                    });
                }
                foreach (JsonProperty property in item.EnumerateObject())
                {
                    AddDocumentsFrom(property.Value, path.Length == 0 ? property.Name : $"{path}.{property.Name}");
                }
            }
        }
        AddDocumentsFrom(claim, "");
        // The raw claim JSON is kept under "source_claim_json".
        result.Extra["source_claim_json"] = claim.GetRawText();
        return result;
    }

    /// <summary>
    /// Returns "" for a non-object element, a missing key or a JSON null. Any other value is turned
    /// into text by ToString.
    /// </summary>
    private static string S(JsonElement item, string key) =>
        item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty(key, out JsonElement value)
            && value.ValueKind != JsonValueKind.Null
                ? value.ToString()
                : "";

    /// <summary>
    /// Returns the first non-empty value, or "" when every value is empty.
    /// </summary>
    private static string First(params string[] values) =>
        values.FirstOrDefault(v => v.Length > 0) ?? "";

    /// <summary>
    /// Strings of at least 10 characters with '-' at index 4 are cut to their first 10 characters,
    /// so "yyyy-MM-ddTHH:mm" gives "yyyy-MM-dd". The length test runs first, so a short value never
    /// reaches the index check.
    /// </summary>
    private static string Date(string value) =>
        value.Length < 10 || value[4] != '-'
            ? CourtDates.ToIsoDate(value)
            : CourtDates.ToIsoDate(value[0..10]);
}
