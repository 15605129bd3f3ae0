/*
 * Keeps the list of courts, portals and regional selections attached to an Observation request.
 * CourtRegion and CourtReferences supply fixed region and court lists for searching and picking.
 * CourtSelection copies the request's items when built, or falls back to the request's single
 * court URL, and rejects duplicate courts when adding. It also enforces the 200-item cap and
 * writes copies back through Apply, which clears the single-court fields. Regional checks region,
 * type, parent and exclusion codes, then builds or edits a "selection" item whose JSON holds them.
 */
using CaseTracker.Core.Parsing;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CaseTracker.Core;

public sealed record CourtRegion(string Code, string Name, params string[] Aliases)
{
    public override string ToString() => $"{Name} · {Code}";
    /// <summary>
    /// Trims the query and folds ё into е before matching. Code and aliases match by prefix and
    /// Name by substring, all case-insensitive: "77" matches by code and "пит" matches through the
    /// alias "питер". An empty or blank query matches every region, because every code starts with
    /// "".
    /// </summary>
    public bool Matches(string query)
    {
        var value = query.Trim().Replace('ё', 'е').Replace('Ё', 'Е');
        return Code.StartsWith(value, StringComparison.OrdinalIgnoreCase)
            || Name.Replace('ё', 'е').Contains(value, StringComparison.OrdinalIgnoreCase)
            || Aliases.Any(alias => alias.Replace('ё', 'е').StartsWith(value, StringComparison.OrdinalIgnoreCase));
    }
}

public static class CourtReferences
{
    /// <summary>
    /// Builds a district court entry of type "RS" whose Website is a fixed site prefix followed by
    /// the alias as the last path segment.
    /// </summary>
    static CourtSetCourt Local(string alias, string name) => new()
    {
        Name = name,
        Type = "RS",
        Website = "https://mos-gorsud.ru/rs/" + alias
    };
    public static IReadOnlyList<CourtRegion> Regions { get; } =
    [
        new("01", "Республика Адыгея"), new("02", "Республика Алтай"),
        new("03", "Республика Башкортостан", "башкирия"), new("04", "Республика Бурятия"),
        new("05", "Республика Дагестан"), new("06", "Республика Ингушетия"),
        new("07", "Кабардино-Балкарская Республика", "кбр"), new("08", "Республика Калмыкия"),
        new("09", "Карачаево-Черкесская Республика", "кчр"), new("10", "Республика Карелия"),
        new("11", "Республика Коми"), new("12", "Республика Марий Эл"),
        new("13", "Республика Мордовия"), new("14", "Республика Саха (Якутия)", "якутия"),
        new("15", "Республика Северная Осетия — Алания", "осетия"), new("16", "Республика Татарстан"),
        new("17", "Республика Тыва"), new("18", "Удмуртская Республика", "удмуртия"),
        new("19", "Республика Хакасия"), new("20", "Чеченская Республика", "чечня"),
        new("21", "Чувашская Республика", "чувашия"), new("22", "Алтайский край"),
        new("23", "Краснодарский край", "кубань"), new("24", "Красноярский край"),
        new("25", "Приморский край"), new("26", "Ставропольский край"),
        new("27", "Хабаровский край"), new("28", "Амурская область"),
        new("29", "Архангельская область"), new("30", "Астраханская область"),
        new("31", "Белгородская область"), new("32", "Брянская область"),
        new("33", "Владимирская область"), new("34", "Волгоградская область"),
        new("35", "Вологодская область"), new("36", "Воронежская область"),
        new("37", "Ивановская область"), new("38", "Иркутская область"),
        new("39", "Калининградская область"), new("40", "Калужская область"),
        new("41", "Камчатский край"), new("42", "Кемеровская область — Кузбасс", "кузбасс"),
        new("43", "Кировская область"), new("44", "Костромская область"),
        new("45", "Курганская область"), new("46", "Курская область"),
        new("47", "Ленинградская область"), new("48", "Липецкая область"),
        new("49", "Магаданская область"), new("50", "Московская область", "подмосковье"),
        new("51", "Мурманская область"), new("52", "Нижегородская область"),
        new("53", "Новгородская область"), new("54", "Новосибирская область"),
        new("55", "Омская область"), new("56", "Оренбургская область"),
        new("57", "Орловская область"), new("58", "Пензенская область"),
        new("59", "Пермский край"), new("60", "Псковская область"),
        new("61", "Ростовская область"), new("62", "Рязанская область"),
        new("63", "Самарская область"), new("64", "Саратовская область"),
        new("65", "Сахалинская область"), new("66", "Свердловская область", "екатеринбург"),
        new("67", "Смоленская область"), new("68", "Тамбовская область"),
        new("69", "Тверская область"), new("70", "Томская область"),
        new("71", "Тульская область"), new("72", "Тюменская область"),
        new("73", "Ульяновская область"), new("74", "Челябинская область"),
        new("75", "Забайкальский край"), new("76", "Ярославская область"),
        new("77", "Москва", "мск"), new("78", "Санкт-Петербург", "спб", "питер", "петербург"),
        new("79", "Еврейская автономная область"), new("83", "Ненецкий автономный округ"),
        new("86", "Ханты-Мансийский автономный округ — Югра", "хмао", "югра"),
        new("87", "Чукотский автономный округ"), new("89", "Ямало-Ненецкий автономный округ", "янао"),
        new("90", "Запорожская область"), new("91", "Республика Крым", "крым"),
        new("92", "Севастополь"), new("93", "Донецкая Народная Республика", "днр"),
        new("94", "Луганская Народная Республика", "лнр"), new("96", "Херсонская область")
    ];
    /// <summary>
    /// Twelve "RS" district entries plus one "OS" entry. All share the host that SupportsLocal
    /// accepts, with paths rs/&lt;alias&gt; or mgs, so every entry here passes that check.
    /// </summary>
    public static IReadOnlyList<CourtSetCourt> LocalCourts { get; } =
    [
        Local("nikulinsky", "Никулинский районный суд г. Москвы"),
        Local("tverskoy", "Тверской районный суд г. Москвы"),
        Local("presnensky", "Пресненский районный суд г. Москвы"),
        Local("khamovnichesky", "Хамовнический районный суд г. Москвы"),
        Local("basmanny", "Басманный районный суд г. Москвы"),
        Local("meshchansky", "Мещанский районный суд г. Москвы"),
        Local("tagansky", "Таганский районный суд г. Москвы"),
        Local("savelovsky", "Савёловский районный суд г. Москвы"),
        Local("gagarinsky", "Гагаринский районный суд г. Москвы"),
        Local("kuntsevsky", "Кунцевский районный суд г. Москвы"),
        Local("zamoskvoretsky", "Замоскворецкий районный суд г. Москвы"),
        Local("simonovsky", "Симоновский районный суд г. Москвы"),
        new() { Name = "Московский городской суд", Type = "OS", Website = "https://mos-gorsud.ru/mgs" },
    ];
}

public sealed class CourtSelection(IEnumerable<CourtSetItem> items)
{
    public const int MaxItems = 200;
    public const string ItemLimitMessage = "В наборе судов не больше 200 элементов. Уберите лишние элементы.";
    /// <summary>
    /// Each item goes through Copy, so this list is separate from the source sequence and can be
    /// changed without touching it.
    /// </summary>
    public List<CourtSetItem> Items { get; } = items.Select(i => i.Copy()).ToList();
    /// <summary>
    /// When the request has no Courts but its CourtUrl is set, one court item is made from that
    /// URL. Its name is CourtName, or a fixed placeholder when CourtName is blank.
    /// </summary>
    public static CourtSelection From(Observation request)
    {
        var s = new CourtSelection(request.Courts);
        if (s.Items.Count == 0 && !string.IsNullOrWhiteSpace(request.CourtUrl))
            s.Items.Add(new CourtSetItem
            {
                Court = new CourtSetCourt
                {
                    Name = string.IsNullOrWhiteSpace(request.CourtName) ? "Суд из прежнего запроса" : request.CourtName,
                    Website = request.CourtUrl
                }
            });
        return s;
    }
    /// <summary>
    /// Picks an identity string by priority. Portals use the portal name and other non-court kinds
    /// use Id. Courts use the upper-cased Code, then a positive ExternalId, then the lower-cased
    /// Website without a trailing slash. Example: Code "33rs0006" gives "code:33RS0006". A court
    /// with no website gives just "site:".
    /// </summary>
    public static string Key(CourtSetItem item)
    {
        if (item.Kind == "portal") return "portal:" + item.Portal;
        if (item.Kind != "court") return "item:" + item.Id;
        var code = item.Court?.Code;
        if (!string.IsNullOrEmpty(code)) return "code:" + code.ToUpperInvariant();
        if (item.Court?.ExternalId is > 0) return "id:" + item.Court.ExternalId;
        return "site:" + item.Court?.Website?.TrimEnd('/').ToLowerInvariant();
    }
    /// <summary>
    /// Only "selection" items skip the duplicate check. The duplicate check runs before the limit
    /// check, so a duplicate offered at the cap returns false instead of throwing. The stored copy
    /// gets a new Guid when newIdentity is set or its Id already exists in the list.
    /// </summary>
    public bool Add(CourtSetItem item, bool newIdentity = true)
    {
        if (item.Kind != "selection" && Items.Any(i => SameCourt(i, item))) return false;
        if (Items.Count >= MaxItems)
            throw new ArgumentException(ItemLimitMessage);
        var copy = item.Copy();
        if (newIdentity || Items.Any(i => i.Id == copy.Id)) copy.Id = Guid.NewGuid();
        Items.Add(copy);
        return true;
    }
    /// <summary>
    /// Items of different kinds never match, and non-court kinds compare by Key. Courts compare by
    /// trimmed Code (ignoring case) when both have one, else by ExternalId when both are positive,
    /// else by normalized site. Two courts without a usable website never match.
    /// </summary>
    static bool SameCourt(CourtSetItem left, CourtSetItem right)
    {
        if (left.Kind != right.Kind) return false;
        if (left.Kind != "court") return Key(left) == Key(right);
        var a = left.Court;
        var b = right.Court;
        if (!string.IsNullOrWhiteSpace(a?.Code) && !string.IsNullOrWhiteSpace(b?.Code))
            return a.Code.Trim().Equals(b.Code.Trim(), StringComparison.OrdinalIgnoreCase);
        if (a?.ExternalId is > 0 && b?.ExternalId is > 0)
            return a.ExternalId == b.ExternalId;
        var left2 = Site(a?.Website);
        return left2 is not null && left2 == Site(b?.Website);
    }
    static string? Site(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        if (!text.Contains("://", StringComparison.Ordinal))
            text = text.StartsWith("//", StringComparison.Ordinal) ? "https:" + text : "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return null;
        return uri.IdnHost.ToLowerInvariant() + uri.AbsolutePath.TrimEnd('/').ToLowerInvariant();
    }
    /// <summary>
    /// Adds into a temporary selection, so each saved item is checked against current items and
    /// earlier saved ones. Only the new tail is then appended. If Add throws at the limit partway
    /// through, Items is left unchanged.
    /// </summary>
    public void AddSaved(IEnumerable<CourtSetItem> items)
    {
        var merged = new CourtSelection(Items);
        foreach (var item in items) merged.Add(item);
        Items.AddRange(merged.Items.Skip(Items.Count));
    }
    /// <summary>
    /// Throws ArgumentException above MaxItems. Clearing CourtUrl and CourtName stops From from
    /// adding the fallback court again on a later read.
    /// </summary>
    public void Apply(Observation request)
    {
        CheckLimit(Items.Count);
        request.Courts = Items.Select(i => i.Copy()).ToList();
        request.CourtUrl = "";
        request.CourtName = "";
    }
    /// <summary>
    /// Portals pass only when the portal is "moscow", and selection items never pass. A court needs
    /// an absolute https URL on the one accepted host or a subdomain of it. Its path must be empty,
    /// start with "mgs", or be "rs" plus at least one more segment: "/rs" alone fails,
    /// "/rs/tverskoy" passes.
    /// </summary>
    public static bool SupportsLocal(CourtSetItem item)
    {
        if (item.Kind == "portal") return item.Portal == "moscow";
        if (item.Kind != "court" || !Uri.TryCreate(item.Court?.Website, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
            !uri.IdnHost.Equals("mos-gorsud.ru", StringComparison.OrdinalIgnoreCase) &&
            !uri.IdnHost.EndsWith(".mos-gorsud.ru", StringComparison.OrdinalIgnoreCase))
            return false;
        var path = uri.AbsolutePath.Trim('/');
        var parts = path.Split('/');
        return path == "" || parts[0] == "mgs" || parts.Length > 1 && parts[0] == "rs";
    }
    /// <summary>
    /// A count equal to MaxItems is allowed; only larger counts throw.
    /// </summary>
    public static void CheckLimit(int count)
    {
        if (count > MaxItems) throw new ArgumentException(ItemLimitMessage);
    }
    /// <summary>
    /// Returns null when valid. Checks run in order: over the limit, empty, then, unless server is
    /// true, any item that SupportsLocal rejects, whose message asks the user to sign in and run
    /// the check on the server.
    /// </summary>
    public string? ValidationError(bool server)
    {
        if (Items.Count > MaxItems) return ItemLimitMessage;
        if (Items.Count == 0) return "Выберите хотя бы один суд, портал или региональную выборку.";
        return server || !Items.Any(i => !SupportsLocal(i)) ? null :
            "Для выбранных судов или региональных выборок требуется проверка в Soltedex. Войдите в аккаунт и выберите выполнение в Soltedex.";
    }
    /// <summary>
    /// Splits on commas, semicolons, spaces and line breaks, trims and upper-cases each part, and
    /// drops repeats. "33rs0006; 33RS0006,01" gives 33RS0006 and 01.
    /// </summary>
    public static string[] Codes(string value) => value.Split([',', ';', ' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => s.ToUpperInvariant()).Distinct().ToArray();

    public static CourtSetItem Regional(string title, string regions, IEnumerable<string> types, bool all, string excluded, CourtSetItem? original = null, string? parentCode = null)
    {
        var selected = Codes(regions);
        var selectedTypes = types.Where(s => s.Length > 0).Distinct().ToArray();
        var excludedCodes = Codes(excluded);
        // Starts from a copy of the original item's JSON object so keys this method does not set
        // survive the edit. Otherwise it starts from an empty object.
        var selectionValue = original?.Selection is { ValueKind: JsonValueKind.Object } value
            ? JsonNode.Parse(value.GetRawText())!.AsObject()
            : new JsonObject();
        // A null parentCode leaves any stored parent as it is. A blank one removes the parent. Any
        // other value must be two digits, two letters and four digits.
        if (parentCode is not null)
        {
            var parent = parentCode.Trim().ToUpperInvariant();
            if (parent.Length > 0 && !Regex.IsMatch(parent, "^[0-9]{2}[A-Z]{2}[0-9]{4}$"))
                throw new ArgumentException("Проверьте код вышестоящего суда, например 33OS0000.");
            if (parent.Length == 0)
            {
                selectionValue.Remove("parent_code");
                selectionValue.Remove("parent_name");
            }
            else
            {
                // The stored parent_name is dropped when the code changes, so it cannot stay
                // attached to a different parent.
                if (selectionValue["parent_code"]?.GetValue<string?>() != parent)
                    selectionValue.Remove("parent_name");
                selectionValue["parent_code"] = parent;
            }
        }
        // Every region must be a two-digit code. When all is false, at least one region or a
        // stored parent_code is required.
        if (selected.Any(c => !Regex.IsMatch(c, "^[0-9]{2}$")) || (!all && selected.Length == 0 && selectionValue["parent_code"] is null))
            throw new ArgumentException("Выберите регион или укажите его двухзначный код.");
        if (selectedTypes.Any(c => !Regex.IsMatch(c, "^[A-Z]{2}$")))
            throw new ArgumentException("Тип суда должен иметь двухбуквенный код.");
        // An excluded code that fails the court-code pattern is still accepted if the original
        // item's Exclude already lists it, ignoring case.
        if (excludedCodes.Any(c => !Regex.IsMatch(c, "^[0-9]{2}[A-Z]{2}[0-9]{4}$") &&
            !(original?.Exclude.Contains(c, StringComparer.OrdinalIgnoreCase) ?? false)))
            throw new ArgumentException("Для исключения укажите коды судов, например 33RS0006.");
        selectionValue["regions"] = JsonSerializer.SerializeToNode(selected);
        selectionValue["types"] = JsonSerializer.SerializeToNode(selectedTypes);
        // all_regions is written only when true and removed otherwise, never stored as false.
        if (all) selectionValue["all_regions"] = true; else selectionValue.Remove("all_regions");
        var result = original?.Copy() ?? new CourtSetItem { Kind = "selection" };
        // An explicit title is used trimmed. Otherwise all gives a fixed all-regions title,
        // regions "01 77" give "Регионы: 01, 77", and no regions give a subordinate-courts title
        // using parent_name or else parent_code.
        result.Title = !string.IsNullOrWhiteSpace(title) ? title.Trim() :
            !all ? selected.Length == 0 ? "Подчинённые суды: " + (selectionValue["parent_name"]?.GetValue<string>() ?? selectionValue["parent_code"]?.GetValue<string>()) : "Регионы: " + string.Join(", ", selected) : "Все регионы";
        result.Selection = JsonSerializer.SerializeToElement(selectionValue);
        // The exclusion list is replaced completely by the newly parsed codes.
        result.Exclude = [.. excludedCodes];
        return result;
    }
}
