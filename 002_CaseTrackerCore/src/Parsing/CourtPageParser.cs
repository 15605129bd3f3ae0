/*
 * Turns a fetched court-case HTML page into a CanonicalCase and then into a snapshot.
 * ParseCanonical rejects blank input, loads the HTML and runs ThrowIfBlocked before any portal
 * logic. It then dispatches on the address's portal to a per-portal parser, stamps the URL and
 * parse time, and rejects results without a case number. The per-portal parsers share a few
 * helpers: ApplyHeaderRow routes labelled values into header fields or an extra dictionary,
 * FinishHeader fills a missing result, and the text helpers strip clipboard captions and
 * case-number prefixes. Every failure is a CourtMonitoringException whose isTransient flag
 * separates retryable conditions from permanent ones.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace CaseTracker.Core.Parsing;

// CourtPageParser.cs — оболочка общего парсера судов: точка входа Parse, разбор
// головной/табличных частей каждого портала и вспомогательные функции карточки.
public sealed partial class CourtPageParser
{
    /// <summary>
    /// Exact labels that ParseVsrf treats as party rows. Plural labels such as "Заявители…" and
    /// "Ответчики…" are matched separately there by prefix, and "Представители" and
    /// "Заинтересованные лица" by literal comparison.
    /// </summary>
    private static readonly HashSet<string> VsrfPartyLabels = new(StringComparer.Ordinal)
    {
        "Заявитель",
        "В интересах",
        "Лицо, подавшее жалобу",
    };
    /// <summary>
    /// Phrases that ThrowIfBlocked looks for in the lower-cased visible page text to detect captcha
    /// or rate-limit pages. They must stay lower-case because the search is ordinal against text
    /// already passed through ToLowerInvariant.
    /// </summary>
    private static readonly string[] BlockedMarkers =
    [
        "правокапча",
        "я не робот",
        "проверка, что вы не робот",
        "введите код с картинки",
        "проверочный код",
        "доступ к сайту временно ограничен",
        "слишком много запросов",
    ];
    /// <summary>
    /// Phrases that mark a maintenance or "temporarily unavailable" page. ThrowIfBlocked checks
    /// them only after the blocked markers, using the same lower-cased, ordinal search.
    /// </summary>
    private static readonly string[] MaintenanceMarkers =
    [
        "информация на сайте суда временно недоступна",
        "информация временно недоступна",
        "сервис временно недоступен",
        "сайт временно недоступен",
        "ведутся технические работы",
        "техническое обслуживание",
    ];
    /// <summary>
    /// Elements whose whole subtree AppendVisibleText skips, so that words inside scripts or styles
    /// cannot trigger the blocked or maintenance markers. The set compares case-insensitively
    /// because HTML tag names may come in either case.
    /// </summary>
    private static readonly HashSet<string> NonVisibleTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "script",
        "style",
        "noscript",
        "template",
    };

    /// <summary>
    /// Parses the page into the canonical model and projects it into a snapshot. A projected
    /// content shorter than 20 characters is rejected as transient, because a page whose markup no
    /// longer matches the parser would otherwise be stored as an almost empty card.
    /// </summary>
    public CourtCaseSnapshot Parse(string html, ValidatedCourtAddress address, DateTimeOffset capturedAt)
    {
        CanonicalCase canonical = ParseCanonical(html, address, capturedAt);
        CourtCaseSnapshot snapshot = CanonicalCaseProjection.ToSnapshot(canonical, capturedAt);
        if (snapshot.CanonicalContent.Length < 20)
        {
            throw new CourtMonitoringException(
                "На странице не найдены данные карточки дела. Возможно, сайт изменил разметку.",
                isTransient: true);
        }

        return snapshot;
    }

    public CanonicalCase ParseCanonical(
        string html,
        ValidatedCourtAddress address,
        DateTimeOffset capturedAt)
    {
        // A null, empty or whitespace-only body is treated as a transient failure, so it is
        // retried rather than parsed.
        if (string.IsNullOrWhiteSpace(html))
        {
            throw new CourtMonitoringException("Сайт суда вернул пустую страницу.", isTransient: true);
        }

        var document = new HtmlDocument();
        document.LoadHtml(html);
        // The block check runs before dispatch so that a captcha or maintenance page produces its
        // own message instead of a per-portal "card not found" error.
        ThrowIfBlocked(document);
        // Supreme Court pages come in two forms: pages carrying a "__NEXT_DATA__" element go to
        // the JSON parser, and all others go to the HTML parser. The guarded arm must stay above
        // the plain Vsrf arm, because switch arms are tried in order. Portals without an arm are
        // reported as permanent (non-transient) failures.
        CanonicalCase result = address.Portal switch
        {
            CourtPortal.MosGorsud or CourtPortal.MosSud => ParseMoscow(document, address),
            CourtPortal.Sudrf or CourtPortal.KasSudrf => ParseSudrf(document, address),
            CourtPortal.Vsrf when document.GetElementbyId("__NEXT_DATA__") is not null =>
                ParseVsrfNext(document, address),
            CourtPortal.Vsrf => ParseVsrf(document, address),
            CourtPortal.FederalMagistrate => ParseMagistrate(document, address),
            CourtPortal.TatarstanMagistrate => ParseTatarstan(document, address),
            _ => throw new CourtMonitoringException(
                "Автоматический парсер для этого судебного портала пока недоступен.",
                isTransient: false),
        };
        // The requested address overwrites whatever URL the portal parser set, so every result
        // carries the URL it was fetched from.
        result.Url = address.Uri.AbsoluteUri;
        // A card without a number cannot be identified, so the result is rejected as transient,
        // meaning the page may have been partial.
        if (string.IsNullOrWhiteSpace(result.Case.Number))
        {
            throw new CourtMonitoringException(
                "В ответе суда не найден номер запрошенной карточки.",
                isTransient: true);
        }

        // The capture time is written with seconds and a numeric UTC offset (for example
        // "+03:00"). InvariantCulture keeps digits and separators independent of the thread
        // culture.
        result.ParsedAt = capturedAt.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        return result;
    }

    /// <summary>
    /// Parses Moscow city-court and Moscow magistrate cards. Label/value rows supply the header and
    /// the parties, and every table on the page is sorted into file-location history, documents or
    /// events. URL-derived fields are filled last.
    /// </summary>
    private static CanonicalCase ParseMoscow(HtmlDocument document, ValidatedCourtAddress address)
    {
        HtmlNode? detail = document.DocumentNode
            .Descendants()
            .FirstOrDefault(node => HasClass(node, "detail-cart"));
        // When there is no "detail-cart" container, the whole document is used if it contains any
        // "row_card" row. Otherwise detail stays null and the page is rejected.
        detail ??= document.DocumentNode
            .Descendants()
            .Any(node => HasClass(node, "row_card"))
            ? document.DocumentNode
            : null;
        if (detail is null)
        {
            throw new CourtMonitoringException(
                "На странице не найдена карточка дела mos-gorsud/mos-sud. Возможно, сайт показал проверку доступа.",
                isTransient: true);
        }

        var header = new CanonicalCaseHeader { CourtName = MoscowCourtName(document, address.Uri) };
        var extra = new Dictionary<string, string>(StringComparer.Ordinal);
        var parties = new List<CanonicalParty>();
        var events = new List<CanonicalEvent>();
        var documents = new List<CanonicalDocument>();
        // The page title is split on '|' and empty pieces are dropped. For a title "A | B | C" the
        // case type becomes "B"; a single-piece title is used whole.
        string[] titleParts = CleanText(document.DocumentNode.Descendants("title").FirstOrDefault())
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (titleParts.Length > 1)
        {
            header.Type = titleParts[1];
        }
        else if (titleParts.Length == 1)
        {
            header.Type = titleParts[0];
        }

        // Rows marked "row_card" are preferred. When there are none, any "row" element that has
        // both a "left" and a "right" child is used instead.
        List<HtmlNode> rows = detail.Descendants().Where(node => HasClass(node, "row_card")).ToList();
        if (rows.Count == 0)
        {
            rows = detail.Descendants()
                .Where(node => HasClass(node, "row"))
                .Where(node => FindByClass(node, "left") is not null && FindByClass(node, "right") is not null)
                .ToList();
        }

        foreach (HtmlNode row in rows)
        {
            HtmlNode? left = FindByClass(row, "left");
            HtmlNode? right = FindByClass(row, "right");
            if (left is null || right is null)
            {
                continue;
            }

            string label = CleanText(left);
            // Rows labelled "Стороны" or "Лицо" hold the parties and never reach the header
            // mapping.
            if (label == "Стороны" || label == "Лицо")
            {
                parties.AddRange(MoscowParties(right));
                continue;
            }

            // The value is passed with clipboard button captions removed, so that text does not
            // end up in header fields.
            ApplyHeaderRow(header, extra, label, CleanRightText(right));
            // Lower- and higher-court number rows that contain a link also keep that link's URL,
            // under "lower_court_url" or "higher_court_url".
            string mapped = CourtFieldMap.MapField(label, out _);
            if (mapped is "lower_court_number" or "higher_court_number"
                && right.Descendants("a").Any())
            {
                extra[mapped == "lower_court_number"
                    ? "lower_court_url"
                    : "higher_court_url"] = CourtHtml.LinkUrl(right, address.Uri);
            }
        }

        // Number fallback: the token after "№" in the first h1, ending at whitespace or '|'. For
        // example, "Дело № 2-15/7 | …" gives "2-15/7".
        if (header.Number.Length == 0)
        {
            string heading = CleanText(document.DocumentNode.Descendants("h1").FirstOrDefault());
            Match numberMatch = CaseNumberInHeadingRegex().Match(heading);
            if (numberMatch.Success)
            {
                header.Number = numberMatch.Groups[1].Value;
            }
        }

        // This loop scans every table in the document, not only the ones inside the detail
        // container. Tables with no headers or no data rows are skipped.
        foreach (HtmlNode table in document.DocumentNode.Descendants("table"))
        {
            (List<string> headers, List<List<string>> dataRows) = CourtTable.Read(table, address.Uri);
            if (headers.Count == 0 || dataRows.Count == 0)
            {
                continue;
            }

            // Ancestors runs from the parent upward, so this is the nearest non-empty id among the
            // table's ancestors. FirstOrDefault yields null when there is none, which the ?? turns
            // into "".
            string tableClass = table.Ancestors()
                    .Select(node => node.GetAttributeValue("id", ""))
                    .FirstOrDefault(id => id.Length > 0)
                ?? "";
            // A table with a "Местонахождение" column is stored as JSON under "file_location"
            // instead of being added to the events.
            if (headers.Contains("Местонахождение"))
            {
                extra["file_location"] = System.Text.Json.JsonSerializer.Serialize(
                    CourtTable.Events(headers, dataRows, ""));
            }
            else if (tableClass.Equals("act-documents", StringComparison.OrdinalIgnoreCase)
                || headers.Any(item => CourtFieldMap.MapField(item, out _) == "type"))
            {
                documents.AddRange(CourtTable.Documents(headers, dataRows));
            }
            else
            {
                events.AddRange(CourtTable.Events(headers, dataRows, ""));
            }
        }

        FinishHeader(header);
        // The instance id is the last path segment, taken after trailing slashes are trimmed, so
        // "/x/abc/" gives "abc".
        header.InstanceId = address.Uri.AbsolutePath.TrimEnd('/').Split('/').Last();
        // Records whether a UID was found on the page ("printed") or not ("absent").
        extra["uid_source"] = header.Uid.Length > 0 ? "printed" : "absent";
        // Paths containing "/claim-" are material cards, and only those are flagged as possibly
        // superseded.
        extra["card_kind"] = address.Uri.AbsolutePath.Contains("/claim-", StringComparison.OrdinalIgnoreCase)
            ? "material"
            : "case";
        extra["url_may_be_superseded"] = extra["card_kind"] == "material" ? "true" : "false";
        return new CanonicalCase
        {
            Source = address.Portal == CourtPortal.MosSud ? "mos-sud" : "mos-gorsud",
            ParserId = address.Portal == CourtPortal.MosSud ? "moscow_magistrate" : "moscow",
            Case = header,
            Parties = parties,
            Events = events,
            Documents = documents,
            Extra = extra,
        };
    }

    /// <summary>
    /// Parses Sudrf-style and cassation-court pages. Tables inside the tab containers are
    /// classified by section heading, and, when there is no heading, by their mapped column names.
    /// Act texts are then collected from the document tab blocks.
    /// </summary>
    private static CanonicalCase ParseSudrf(HtmlDocument document, ValidatedCourtAddress address)
    {
        // Tables are taken from containers whose id is "cont" plus digits, whose id starts with
        // "tab_content_", or that have the class "tab-content". Nested containers can yield the
        // same table twice, which Distinct removes.
        List<HtmlNode> tables = document.DocumentNode.Descendants()
            .Where(node => System.Text.RegularExpressions.Regex.IsMatch(node.GetAttributeValue("id", ""), @"^cont\d+$")
                || node.GetAttributeValue("id", "").StartsWith("tab_content_", StringComparison.Ordinal)
                || HasClass(node, "tab-content"))
            .ToList()
            .SelectMany(node => node.Descendants("table"))
            .Distinct()
            .ToList();
        if (tables.Count == 0)
        {
            throw new CourtMonitoringException(
                "На странице ГАС «Правосудие» не найдены таблицы карточки дела. Возможно, получена captcha.",
                isTransient: true);
        }

        // The instance id comes from the "case_uid" query parameter. The court name comes from the
        // h5 with class "heading_title", or else from the first h5 on the page.
        var header = new CanonicalCaseHeader
        {
            InstanceId = QueryValue(address.Uri, "case_uid"),
            CourtName = CleanText(document.DocumentNode.Descendants("h5")
                .FirstOrDefault(node => HasClass(node, "heading_title"))
                ?? document.DocumentNode.Descendants("h5").FirstOrDefault()),
        };
        // Cassation pages without a heading take their court name from the host. Other portals
        // keep an empty name at this point, which a later header row may still fill.
        if (header.CourtName.Length == 0)
        {
            header.CourtName = address.Portal == CourtPortal.KasSudrf
                ? KasCourtName(address.Uri.IdnHost)
                : "";
        }

        // The number comes from the "casenumber" element, with any leading "ДЕЛО №"/"МАТЕРИАЛ №"
        // prefix removed.
        header.Number = StripCaseNumberPrefix(CleanText(document.DocumentNode.Descendants()
            .FirstOrDefault(node => HasClass(node, "casenumber"))));
        var extra = new Dictionary<string, string>(StringComparer.Ordinal);
        var parties = new List<CanonicalParty>();
        var events = new List<CanonicalEvent>();
        var writs = new List<CanonicalWrit>();
        var appeals = new List<Dictionary<string, string>>();
        var lowerCourt = new Dictionary<string, string>(StringComparer.Ordinal);
        var unmapped = new List<string>();
        var documents = new List<CanonicalDocument>();
        // The checks below are ordered and the first match wins. Appeal ancestry is tested before
        // the section name, and the header-based guesses run only for tables that have no section
        // name.
        foreach (HtmlNode table in tables)
        {
            string section = CourtTable.SectionName(table);
            (List<string> headers, List<List<string>> rows) = CourtTable.Read(table, address.Uri);
            // A table with no section heading whose first column maps to uid, receipt date,
            // category or number is read as label/value pairs for the header.
            bool infoTable = section.Length == 0
                && headers.Count > 0
                && CourtFieldMap.MapField(headers[0], out _) is "uid" or "receipt_date" or "category" or "number";
            if (infoTable)
            {
                foreach (KeyValuePair<string, string> pair in InfoPairs(table))
                {
                    ApplyHeaderRow(header, extra, pair.Key, pair.Value);
                }

                continue;
            }

            // Tables nested inside an appeal section table are taken as appeal rows, tagged with
            // that outer section's name.
            string? appealSection = table.Ancestors("table").Select(CourtTable.SectionName).FirstOrDefault(IsAppealSection);
            if (appealSection is not null)
            {
                appeals.AddRange(rows.Select(cells => WithSection(CourtTable.RawRow(headers, cells), appealSection)));
                continue;
            }

            if (section.StartsWith("ДЕЛО", StringComparison.Ordinal)
                || section.StartsWith("МАТЕРИАЛ", StringComparison.Ordinal))
            {
                foreach (KeyValuePair<string, string> pair in InfoPairs(table))
                {
                    ApplyHeaderRow(header, extra, pair.Key, pair.Value);
                }

                continue;
            }

            // Lower-court details go into their own dictionary. When a label repeats, the later
            // value overwrites the earlier one.
            if (section.Contains("НИЖЕСТОЯЩ", StringComparison.Ordinal))
            {
                foreach (KeyValuePair<string, string> pair in InfoPairs(table))
                {
                    lowerCourt[pair.Key] = pair.Value;
                }

                continue;
            }

            // Every remaining kind of table needs both headers and data rows.
            if (headers.Count == 0 || rows.Count == 0)
            {
                continue;
            }

            // Section names are matched by upper-case word stems. Movement or hearing sections
            // become events, and party sections become parties with "иное лицо" as the default
            // role.
            if (section.Contains("ДВИЖЕНИЕ", StringComparison.Ordinal)
                || section.Contains("СЛУШАНИ", StringComparison.Ordinal))
            {
                events.AddRange(CourtTable.Events(headers, rows, ""));
            }
            else if (section.Contains("СТОРОН", StringComparison.Ordinal)
                || section.Contains("УЧАСТНИК", StringComparison.Ordinal)
                || section.StartsWith("ЛИЦА", StringComparison.Ordinal))
            {
                parties.AddRange(CourtTable.Parties(headers, rows, "иное лицо"));
            }
            else if (section.Contains("ИСПОЛНИТЕЛЬН", StringComparison.Ordinal))
            {
                writs.AddRange(CourtTable.Writs(headers, rows));
            }
            else if (IsAppealSection(section))
            {
                // An appeal table with at least three columns is read row by row. A narrower table
                // is read as label/value pairs merged into a single appeal, keeping the first
                // value when a label repeats.
                if (headers.Count >= 3)
                {
                    appeals.AddRange(rows.Select(cells => WithSection(CourtTable.RawRow(headers, cells), section)));
                }
                else
                {
                    List<KeyValuePair<string, string>> pairs = InfoPairs(table);
                    if (pairs.Count > 0)
                    {
                        appeals.Add(WithSection(pairs
                            .GroupBy(pair => pair.Key, StringComparer.Ordinal)
                            .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.Ordinal), section));
                    }
                }
            }
            else if (section.Length > 0)
            {
                unmapped.Add(section);
            }
            else if (headers.Any(item => CourtFieldMap.MapField(item, out _) == "role"))
            {
                parties.AddRange(CourtTable.Parties(headers, rows, "иное лицо"));
            }
            else if (LooksLikeEvents(headers))
            {
                events.AddRange(CourtTable.Events(headers, rows, ""));
            }
            else if (headers.Any(item => CourtFieldMap.MapField(item, out _) == "series"))
            {
                writs.AddRange(CourtTable.Writs(headers, rows));
            }
        }

        // Unmapped section names are deduplicated and joined with " · ".
        if (unmapped.Count > 0)
        {
            extra["unmapped_sections"] = string.Join(" · ", unmapped.Distinct(StringComparer.Ordinal));
        }

        // Копии актов/судебных постановлений лежат в блоках doctab_content_* или
        // cont_doc{N}: берём текст каждого такого блока и его ссылки, отбрасывая
        // пустые и повторные.
        foreach (HtmlNode docBlock in document.DocumentNode.Descendants()
            .Where(node => System.Text.RegularExpressions.Regex
                .IsMatch(node.Id, @"^(?:doctab_content_.+|cont_doc\d+)$")))
        {
            // A block with neither text nor links is skipped.
            string text = CourtHtml.DocumentText(docBlock);
            List<Dictionary<string, string>> links = CourtHtml.DocumentLinks(docBlock, address.Uri);
            if (text.Length == 0 && links.Count == 0)
            {
                continue;
            }

            // A "cont_docN" block takes its title from the matching "tab_docN" element, so
            // "cont_doc3" pairs with "tab_doc3". Other blocks have no title.
            string title = docBlock.Id.StartsWith("cont_doc", StringComparison.Ordinal)
                ? CleanText(document.GetElementbyId(docBlock.Id.Replace("cont_doc", "tab_doc", StringComparison.Ordinal)))
                : "";
            // The text in the final parentheses of the title becomes the document type. For
            // example, "Акт (Решение)" gives "Решение"; with no such text the type is "Судебный
            // акт".
            string tail = System.Text.RegularExpressions.Regex.Match(title, @"\(([^()]+)\)\s*$").Groups[1].Value;
            Dictionary<string, object> documentExtra = new();
            if (title.Length > 0)
            {
                documentExtra["tab"] = title;
            }
            // The first link becomes the document URL, and the full list is kept in the extra map
            // only when there is more than one link.
            if (links.Count > 1)
            {
                documentExtra["links"] = links;
            }
            var parsed = new CanonicalDocument
            {
                Type = tail.Length > 0 ? tail.Trim() : "Судебный акт",
                Text = text,
                Url = links.FirstOrDefault()?["url"] ?? "",
                Extra = MonitoringSnapshotSerializer.CreateValueMap(documentExtra),
            };
            // A document is added only when no existing one has the same text, URL and type.
            if (!documents.Any(existing => existing.Text == parsed.Text
                && existing.Url == parsed.Url
                && existing.Type == parsed.Type))
            {
                documents.Add(parsed);
            }
        }

        FinishHeader(header);
        // Cassation pages are labelled "cassation" and every other portal routed here is labelled
        // "sudrf". ParseMagistrate relabels its results afterwards.
        return new CanonicalCase
        {
            Source = address.Portal == CourtPortal.KasSudrf ? "cassation" : "sudrf",
            ParserId = address.Portal == CourtPortal.KasSudrf ? "cassation" : "federal",
            Case = header,
            Parties = parties,
            Events = events,
            Writs = writs,
            Documents = documents,
            Appeals = appeals,
            LowerCourt = lowerCourt,
            Extra = extra,
        };
    }

    /// <summary>
    /// Parses the HTML form of Supreme Court cards. The page may list several items, so the one
    /// whose claim id matches the URL's last segment is chosen. Its detail rows are then split into
    /// hearings, parties and header fields.
    /// </summary>
    private static CanonicalCase ParseVsrf(HtmlDocument document, ValidatedCourtAddress address)
    {
        // The site's own "not found" heading is a permanent failure. A page without any item
        // bodies, by contrast, is treated as transient.
        if (document.DocumentNode.Descendants("h2").Any(node => HasClass(node, "vs-not-found")))
        {
            throw new CourtMonitoringException("Верховный Суд РФ не нашёл указанную карточку.", isTransient: false);
        }

        List<HtmlNode> items = document.DocumentNode.Descendants()
            .Where(node => HasClass(node, "vs-items-body"))
            .ToList();
        if (items.Count == 0)
        {
            throw new CourtMonitoringException(
                "На странице Верховного Суда не найдена карточка производства.",
                isTransient: true);
        }

        // Карточка выбирается по идентификатору из последнего сегмента адреса;
        // единственный блок без идентификатора принимается как есть.
        string? claimId = address.Uri.AbsolutePath
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault();
        // Items are matched by "data-subscribe-claim-id" against the last path segment, ignoring
        // case. When that fails, a lone item with no id is accepted. An empty path leaves claimId
        // null, which matches no item.
        HtmlNode? itemNode = items.FirstOrDefault(node => node
            .GetAttributeValue("data-subscribe-claim-id", "")
            .Equals(claimId, StringComparison.OrdinalIgnoreCase))
            ?? (items.Count == 1
                && items[0].GetAttributeValue("data-subscribe-claim-id", "").Length == 0
                    ? items[0]
                    : null);
        if (itemNode is null)
        {
            throw new CourtMonitoringException(
                "На странице Верховного Суда не найдена запрошенная карточка.",
                isTransient: false);
        }

        var header = new CanonicalCaseHeader
        {
            CourtName = "Верховный Суд Российской Федерации",
            InstanceId = itemNode.GetAttributeValue("data-subscribe-claim-id", ""),
        };
        var extra = new Dictionary<string, string>(StringComparer.Ordinal);
        var parties = new List<CanonicalParty>();
        var events = new List<CanonicalEvent>();
        HtmlNode? metadata = itemNode.Descendants()
            .FirstOrDefault(node => HasClass(node, "vs-items-additional-info"));
        // The number is the additional-info text with any trailing dots removed.
        header.Number = CleanText(metadata).TrimEnd('.').Trim();
        HtmlNode? title = itemNode.Descendants()
            .FirstOrDefault(node => HasClass(node, "vs-appeal-title")
                || HasClass(node, "vs-case-title"));
        if (title is not null)
        {
            header.ReceiptDate = CourtDates.ToIsoDate(CleanText(FindByClass(title, "vs-items-title-extra")));
            // The type is the last word of the title after removing the number and trimming spaces
            // and dots. For example, the title "Кассационная жалоба N." with number "N" gives
            // "жалоба".
            string withoutNumber = (header.Number.Length == 0 ? CleanText(title) : CleanText(title).Replace(header.Number, "", StringComparison.Ordinal))
                .Trim(' ', '.');
            header.Type = CourtText.Normalize(withoutNumber.Split(' ').LastOrDefault());
        }

        // Детали карточки: стороны, слушания без подписи и прочие поля заголовка.
        foreach (HtmlNode detail in itemNode.Descendants()
                     .Where(node => HasClass(node, "vs-item-detail")))
        {
            // Each detail row holds its label in the "col-md-3" column, without a trailing colon,
            // and its value in the "col-md-7" column. Rows with an empty value are skipped.
            string label = CleanText(detail.Descendants()
                .FirstOrDefault(child => HasClass(child, "col-md-3")))
                .TrimEnd(':')
                .Trim();
            string value = CleanText(detail.Descendants()
                .FirstOrDefault(child => HasClass(child, "col-md-7")));
            if (value.Length == 0)
            {
                continue;
            }

            // Блок без подписи — слушание: дата берётся из жирного текста или
            // первого div с датой, время и зал — из текста блока.
            if (label.Length == 0)
            {
                string source = CleanText(detail.Descendants()
                    .FirstOrDefault(child => HasClass(child, "lato-bold-text")));
                if (source.Length == 0)
                {
                    source = detail.Elements("div").Select(CleanText)
                        .FirstOrDefault(text => System.Text.RegularExpressions.Regex
                            .IsMatch(text, @"^\d{2}\.\d{2}\.\d{4}")) ?? "";
                }
                if (source.Length > 0)
                {
                    events.Add(new CanonicalEvent
                    {
                        Name = value,
                        Date = CourtDates.ToIsoDate(source),
                        Time = System.Text.RegularExpressions.Regex
                            .Match(value, @"Начало заседания:\s*(\d{1,2}:\d{2})",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                            .Groups[1].Value,
                        Place = System.Text.RegularExpressions.Regex
                            .Match(value, @"Зал судебных заседаний:\s*([^.;]+)",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                            .Groups[1].Value.Trim(),
                    });
                }
                continue;
            }

            // Стороны: каждый div колонки — отдельное лицо; у представителя в
            // extra сохраняется, кого он представляет.
            if (VsrfPartyLabels.Contains(label)
                    || label.StartsWith("Заявители", StringComparison.Ordinal)
                    || label.StartsWith("Ответчики", StringComparison.Ordinal)
                    || label is "Представители" or "Заинтересованные лица")
            {
                // The role-map result is replaced by a fixed role for the plural labels, because
                // those are matched by prefix rather than as exact labels.
                string role = CourtRoleMap.Normalize(label).Item1;
                role = label.StartsWith("Заявители", StringComparison.Ordinal) ? "plaintiff"
                    : label.StartsWith("Ответчики", StringComparison.Ordinal) ? "defendant"
                    : label == "Заинтересованные лица" ? "third"
                    : role;
                HtmlNode column = detail.Descendants().First(child => HasClass(child, "col-md-7"));
                // Each div directly inside the value column is one person. When there are none,
                // the whole column is read as a single person.
                List<HtmlNode> cells = column.Elements("div").ToList();
                if (cells.Count == 0)
                {
                    cells.Add(column);
                }
                foreach (HtmlNode cell in cells)
                {
                    // A representative's name is the first span in the cell, falling back to the
                    // whole cell text. Cells that are still empty are skipped.
                    string name = label == "Представители"
                        ? CleanText(cell.Descendants("span").FirstOrDefault())
                        : CleanText(cell);
                    if (name.Length == 0)
                    {
                        name = CleanText(cell);
                    }
                    if (name.Length == 0)
                    {
                        continue;
                    }
                    var party = new CanonicalParty { Role = role, RoleRaw = label, Name = name };
                    if (label == "Представители")
                    {
                        // What a representative stands for is the cell text minus the name,
                        // trimmed of spaces and parentheses, so "Name (Company)" gives "Company".
                        party.Extra["Представляет"] = CleanText(cell)
                            .Replace(name, "", StringComparison.Ordinal)
                            .Trim(' ', '(', ')');
                    }
                    parties.Add(party);
                }
            }
            else if (label == "Лица по делу")
            {
                // A "Лица по делу" row becomes one party named by the text before "УК РФ". The
                // full text is kept under "source_text".
                parties.Add(new CanonicalParty
                {
                    Role = "other",
                    RoleRaw = label,
                    Name = value.Split("УК РФ")[0].Trim(),
                    Extra = new Dictionary<string, string> { ["source_text"] = value },
                });
            }
            else
            {
                ApplyHeaderRow(header, extra, label, value);
            }
        }

        FinishHeader(header);
        return new CanonicalCase
        {
            Source = "vsrf",
            ParserId = "vsrf",
            Case = header,
            Parties = parties,
            Events = events,
            Extra = extra,
        };
    }

    /// <summary>
    /// Applies one label/value pair to the header. Both sides are normalised first, and the pair is
    /// ignored when either is empty. Type and UID are overwritten on every call, while most other
    /// fields keep their first value. A second court name goes to the extra map under its label,
    /// and unmapped labels are kept under their mapped key when recognised or under the raw label
    /// otherwise. The guarded cases must come before the unguarded court_name case and the drop
    /// case.
    /// </summary>
    private static void ApplyHeaderRow(
        CanonicalCaseHeader header,
        Dictionary<string, string> extra,
        string label,
        string value)
    {
        label = CourtText.Normalize(label);
        value = CourtText.Normalize(value);
        if (label.Length == 0 || value.Length == 0)
        {
            return;
        }

        string mapped = CourtFieldMap.MapField(label, out bool recognized);
        switch (mapped)
        {
            case "type":
                header.Type = value;
                break;
            case "uid":
                header.Uid = ExtractUid(value);
                break;
            case "number" when header.Number.Length == 0:
                header.Number = StripCaseNumberPrefix(value);
                break;
            case "category" when header.Category.Length == 0:
                header.Category = value;
                break;
            case "judge" when header.Judge.Length == 0:
                header.Judge = value;
                break;
            case "receipt_date" when header.ReceiptDate.Length == 0:
                header.ReceiptDate = CourtDates.ToIsoDate(value);
                break;
            case "decision_date" when header.DecisionDate.Length == 0:
                header.DecisionDate = CourtDates.ToIsoDate(value);
                break;
            case "result" when header.Result.Length == 0:
                header.Result = value;
                break;
            case "consideration" when header.Consideration.Length == 0:
                header.Consideration = value;
                break;
            case "current_state" when header.CurrentState.Length == 0:
                header.CurrentState = value;
                break;
            case "court_name" when header.CourtName.Length == 0:
                header.CourtName = value;
                break;
            case "court_name":
                extra[label] = value;
                break;
            // Once these fields are filled, later values are dropped rather than being copied into
            // the extra map.
            case "number" or "category" or "judge" or "receipt_date" or "decision_date" or "result"
                or "consideration" or "current_state":
                break;
            default:
                extra[recognized ? mapped : label] = value;
                break;
        }
    }

    /// <summary>
    /// Matches upper-case stems for appeal and complaint sections; a null section is never an
    /// appeal section.
    /// </summary>
    private static bool IsAppealSection(string? section) =>
        section is not null
        && (section.Contains("ОБЖАЛОВ", StringComparison.Ordinal)
            || section.Contains("ЖАЛОБ", StringComparison.Ordinal));

    /// <summary>
    /// Changes the given row in place by adding "_section", and returns the same dictionary.
    /// </summary>
    private static Dictionary<string, string> WithSection(Dictionary<string, string> row, string section)
    {
        row["_section"] = section;
        return row;
    }

    /// <summary>
    /// When there is no result, the current state is used as the result.
    /// </summary>
    private static void FinishHeader(CanonicalCaseHeader header)
    {
        if (header.Result.Length == 0 && header.CurrentState.Length > 0)
        {
            header.Result = header.CurrentState;
        }
    }

    /// <summary>
    /// Reads the Moscow parties cell in two ways. First, bold or strong nodes are treated as role
    /// labels, and the text of the siblings that follow each label, up to the next label, forms the
    /// name. If that yields no party, the flattened text is split on role words found by a regular
    /// expression. With no role words at all, the whole non-empty text becomes a single party.
    /// </summary>
    private static List<CanonicalParty> MoscowParties(HtmlNode right)
    {
        var parties = new List<CanonicalParty>();
        var nameNodes = right.Descendants()
            .Where(node => HasClass(node, "table-bold-text")
                || node.Name.Equals("strong", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (nameNodes.Count > 0)
        {
            foreach (HtmlNode roleNode in nameNodes)
            {
                var chunks = new List<string>();
                foreach (HtmlNode item in Siblings(roleNode))
                {
                    // Collection stops at the next label node, so each name only takes in the text
                    // that belongs to its own role.
                    if (nameNodes.Contains(item))
                    {
                        break;
                    }

                    string text = CleanText(item);
                    if (text.Length > 0)
                    {
                        chunks.Add(text);
                    }
                }

                if (chunks.Count == 0)
                {
                    continue;
                }

                (string role, string roleRaw) = CourtRoleMap.Normalize(CleanText(roleNode));
                parties.Add(new CanonicalParty
                {
                    Role = role,
                    RoleRaw = roleRaw,
                    Name = string.Join(" ", chunks),
                });
            }

            if (parties.Count > 0)
            {
                return parties;
            }
        }

        string text2 = CleanRightText(right);
        MatchCollection matches = MoscowRoleRegex().Matches(text2);
        if (matches.Count == 0)
        {
            if (text2.Length > 0)
            {
                (string role, string roleRaw) = CourtRoleMap.Normalize("участник");
                parties.Add(new CanonicalParty { Role = role, RoleRaw = roleRaw, Name = text2 });
            }

            return parties;
        }

        // Each name is the text between the end of one role match and the start of the next, or
        // the end of the text. For example, "Истец: A Ответчик: B" gives A as plaintiff and B as
        // defendant.
        for (int i = 0; i < matches.Count; i++)
        {
            int start = matches[i].Index + matches[i].Length;
            int end = i + 1 < matches.Count ? matches[i + 1].Index : text2.Length;
            string name = text2[start..end].Trim(' ', ',', ';', ':', '-');
            if (name.Length == 0)
            {
                continue;
            }

            (string role, string roleRaw) = CourtRoleMap.Normalize(matches[i].Groups[1].Value);
            parties.Add(new CanonicalParty { Role = role, RoleRaw = roleRaw, Name = name });
        }

        return parties;
    }

    /// <summary>
    /// Lazily yields the node's following siblings, in document order.
    /// </summary>
    private static IEnumerable<HtmlNode> Siblings(HtmlNode node)
    {
        HtmlNode? next = node.NextSibling;
        while (next is not null)
        {
            yield return next;
            next = next.NextSibling;
        }
    }

    /// <summary>
    /// Reads one table as label/value pairs. Rows are kept only when this table is their nearest
    /// table ancestor, so rows of nested tables are excluded. Only direct td children count, rows
    /// with fewer than two of them are dropped, and a pair is kept only when both its first and
    /// second cell have text.
    /// </summary>
    private static List<KeyValuePair<string, string>> InfoPairs(HtmlNode table)
    {
        return table.Descendants("tr")
            .Where(row => row.Ancestors("table").FirstOrDefault() == table)
            .Select(row => row.ChildNodes
                .Where(node => node.Name.Equals("td", StringComparison.OrdinalIgnoreCase))
                .ToList())
            .Where(cells => cells.Count >= 2)
            .Select(cells => new KeyValuePair<string, string>(CleanText(cells[0]), CleanText(cells[1])))
            .Where(pair => pair.Key.Length > 0 && pair.Value.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Headers look like events when they include a date column plus a name or result column.
    /// </summary>
    private static bool LooksLikeEvents(List<string> headers)
    {
        List<string> mapped = headers
            .Select(item => CourtFieldMap.MapField(item, out _))
            .ToList();
        return mapped.Contains("date") && (mapped.Contains("name") || mapped.Contains("result"));
    }

    /// <summary>
    /// Returns the first substring shaped like a UID. When there is none, the cleaned full value is
    /// returned instead.
    /// </summary>
    private static string ExtractUid(string value)
    {
        Match match = UidRegex().Match(value);
        return match.Success ? match.Value : CleanRightText(value);
    }

    /// <summary>
    /// Finds the court name from, in order, a "currentCourt" value in a script, a matching
    /// breadcrumb link, or a numeric first path segment on a mos-sud host. If all of these fail, a
    /// generic name is returned.
    /// </summary>
    private static string MoscowCourtName(HtmlDocument document, Uri uri)
    {
        foreach (HtmlNode script in document.DocumentNode.Descendants("script"))
        {
            Match match = CurrentCourtRegex().Match(script.InnerText);
            if (match.Success)
            {
                return CourtText.Normalize(match.Groups[1].Value);
            }
        }

        foreach (HtmlNode link in document.DocumentNode.Descendants("a")
            .Where(node => node.Ancestors("ul").Any(ancestor => HasClass(ancestor, "breadcrumb"))))
        {
            string text = CleanText(link);
            string href = link.GetAttributeValue("href", "");
            if (text.Contains("Судебный участок мирового судьи", StringComparison.OrdinalIgnoreCase)
                || System.Text.RegularExpressions.Regex.IsMatch(href, @"^/rs/[^/]+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || href.Equals("/mgs", StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
        }

        if (uri.IdnHost.EndsWith("mos-sud.ru", StringComparison.OrdinalIgnoreCase)
            || uri.IdnHost.EndsWith("7mos-sud.ru", StringComparison.OrdinalIgnoreCase))
        {
            string segment = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // int.TryParse ignores leading zeros, so a first segment "007" gives "№ 7".
            if (int.TryParse(segment, out int number))
            {
                return $"Судебный участок мирового судьи № {number}";
            }
        }

        return "Московский суд";
    }

    /// <summary>
    /// Returns the first query value whose key matches the given key, ignoring case, with both key
    /// and value unescaped. For "?case_uid=abc&amp;x=1" the value is "abc". A key without '='
    /// yields "", as does a key that is absent.
    /// </summary>
    private static string QueryValue(Uri uri, string key)
    {
        foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            if (Uri.UnescapeDataString(parts[0]).Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : "";
            }
        }

        return "";
    }

    private static HtmlNode? FindByClass(HtmlNode node, string className) =>
        CourtHtml.FindByClass(node, className);

    private static bool HasClass(HtmlNode node, string className) =>
        CourtHtml.HasClass(node, className);

    private static string CleanRightText(HtmlNode node) =>
        CleanRightText(CleanText(node));

    private static string CleanRightText(string text) =>
        CourtText.Normalize(text
            .Replace("Скопировать в буфер обмена", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Скопировано в буфер обмена", "", StringComparison.OrdinalIgnoreCase));

    private static string CleanText(HtmlNode? node) => CourtHtml.CleanText(node);

    private static string StripCaseNumberPrefix(string value) =>
        CourtText.Normalize(CasePrefixRegex().Replace(value, ""));

    // N-й кассационный суд общей юрисдикции по первой цифре узла *kas.
    private static string KasCourtName(string host)
    {
        Match match = System.Text.RegularExpressions.Regex.Match(host, @"^(?<number>[1-9])kas\.", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success
            ? match.Groups["number"].Value + "-й кассационный суд общей юрисдикции"
            : "Кассационный суд общей юрисдикции";
    }

    /// <summary>
    /// Checks run in order: a captcha input field raises a permanent error, blocked-marker text
    /// raises a transient one, and maintenance text raises a transient one.
    /// </summary>
    internal static void ThrowIfBlocked(HtmlDocument document)
    {
        if (HasCaptchaField(document))
        {
            throw new CourtMonitoringException(
                "Сайт суда показал форму с проверочным кодом; автоматическая проверка этого портала пока не поддержана.",
                isTransient: false);
        }

        string normalized = VisibleText(document.DocumentNode).ToLowerInvariant();
        if (BlockedMarkers.Any(marker => normalized.Contains(marker, StringComparison.Ordinal)))
        {
            throw new CourtMonitoringException(
                "Сайт суда потребовал captcha или временно ограничил автоматические запросы.",
                isTransient: true);
        }

        if (MaintenanceMarkers.Any(marker => normalized.Contains(marker, StringComparison.Ordinal)))
        {
            throw new CourtMonitoringException(
                "Сайт суда сообщает, что сведения временно недоступны. Попробуйте позже.",
                isTransient: true);
        }
    }

    private static bool HasCaptchaField(HtmlDocument document) =>
        document.DocumentNode.Descendants("input").Any(node =>
            IsCaptchaName(node.GetAttributeValue("name", ""))
            || IsCaptchaName(node.GetAttributeValue("id", "")));

    /// <summary>
    /// Surrounding whitespace is ignored and case does not matter, so " Captcha " also counts.
    /// </summary>
    private static bool IsCaptchaName(string value) =>
        value.Trim().Equals("captcha", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Collects the visible text, decodes HTML entities and normalises the result.
    /// </summary>
    internal static string VisibleText(HtmlNode root)
    {
        var builder = new StringBuilder();
        AppendVisibleText(root, builder);
        return CourtText.Normalize(HtmlEntity.DeEntitize(builder.ToString()));
    }

    private static void AppendVisibleText(HtmlNode node, StringBuilder builder)
    {
        foreach (HtmlNode child in node.ChildNodes)
        {
            switch (child.NodeType)
            {
                case HtmlNodeType.Comment:
                    continue;
                case HtmlNodeType.Text:
                    // A space follows every text node so that words from neighbouring elements are
                    // not glued together.
                    builder.Append(child.InnerText).Append(' ');
                    break;
                default:
                    if (!NonVisibleTags.Contains(child.Name))
                    {
                        AppendVisibleText(child, builder);
                    }

                    break;
            }
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:ДЕЛО|МАТЕРИАЛ)\s*(?:№|N)\s*", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex CasePrefixRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"currentCourt:\s*""([^""]+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex CurrentCourtRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\d{2}[A-Z]{2}\d{4}-\d{2}-\d{4}-\d{6}-\d{2}", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex UidRegex();

    /// <summary>
    /// Captures the token after "№", stopping at whitespace or '|'.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"№\s*([^\s|]+)")]
    private static partial System.Text.RegularExpressions.Regex CaseNumberInHeadingRegex();

    /// <summary>
    /// The role words are searched with IgnoreCase, and group 1 holds the word that is passed to
    /// CourtRoleMap. An optional colon after the word is included in the match, so it is not part
    /// of the name.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(истец|ответчик|заявитель|административный истец|административный ответчик|заинтересованное лицо|третье лицо|привлекаемое лицо|лицо, привлеч[её]нное к ответственности)\s*:?", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex MoscowRoleRegex();
}
