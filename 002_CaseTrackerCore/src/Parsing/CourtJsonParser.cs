/*
 * Turns court JSON from two sources into one CanonicalCase shape: ParseKad reads an arbitration
 * case card, and ParseSpb reads a Saint Petersburg magistrate card. Each method parses the text
 * with JsonDocument and reads fields through a local helper that yields an empty string for
 * anything absent. It then fills the header, parties, events and documents, and keeps the raw card
 * JSON under "source_card_json". Last, it checks the card against the requested URL and throws
 * CourtMonitoringException when the two disagree.
 */
using System.Globalization;
using System.Text.Json;
namespace CaseTracker.Core.Parsing;

/// <summary>Детерминированный разбор JSON-источников КАД и API мировых судей Санкт-Петербурга в каноническую модель.</summary>
public static class CourtJsonParser
{
    /// <summary>Преобразует карточку дела КАД в каноническую модель с сохранением сырого JSON и ссылок на документы.</summary>
    public static CanonicalCase ParseKad(string json, string url)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // An array or bare value at the root is rejected before any field is read.
        if (root.ValueKind!=JsonValueKind.Object) throw new CourtMonitoringException("JSON КАД не содержит карточку дела.");
        var result = new CanonicalCase { Source="kad", ParserId="kad", Url=url };
        // StartDate keeps only the text before 'T', so a timestamp is reduced to its date part
        // before CourtDates converts it; an empty StartDate stays empty.
        result.Case = new CanonicalCaseHeader { Number=S(root,"CaseId"), InstanceId=S(root,"Uid"), Type=S(root,"TypeCase"), Category=S(root,"Type"), CurrentState=S(root,"CurrentState"), ReceiptDate=CourtDates.ToIsoDate(S(root,"StartDate").Split('T')[0]), UpdatedAt=S(root,"UpdateDate") };
        if (root.TryGetProperty("Courts", out var courts) && courts.ValueKind==JsonValueKind.Array)
        {
            // Only the first court is read. On an empty array FirstOrDefault gives a default
            // JsonElement of kind Undefined, so S returns "" and the Judges branch is skipped.
            var c = courts.EnumerateArray().FirstOrDefault(); result.Case.CourtName=S(c,"Name");
            if (c.ValueKind==JsonValueKind.Object && c.TryGetProperty("Judges",out var j) && j.ValueKind==JsonValueKind.Array) result.Case.Judge=string.Join(", ",j.EnumerateArray().Select(j=>j.ToString()));
        }
        if (root.TryGetProperty("CaseSides", out var sides) && sides.ValueKind==JsonValueKind.Object) foreach(var p in sides.EnumerateObject())
        {
            // Each CaseSides key maps to a pair of role code and Russian label, and any unlisted
            // key falls back to "other".
            var role = p.Name switch { "Plaintiffs"=>("plaintiff","Истец"), "Defendants"=>("defendant","Ответчик"), "Third"=>("third","Третье лицо"), _=>("other","Иное лицо") };
            if (p.Value.ValueKind==JsonValueKind.Array) foreach(var item in p.Value.EnumerateArray()) result.Parties.Add(new CanonicalParty { Name=S(item,"Name"), Role=role.Item1, RoleRaw=role.Item2, Inn=S(item,"INN"), Address=S(item,"Address"), Id=S(item,"Id") });
        }
        if (root.TryGetProperty("InstanceDocuments", out var instances) && instances.ValueKind==JsonValueKind.Array) foreach(var instance in instances.EnumerateArray())
        {
            // Each instance is stored as a flat name-to-text map, so nested values such as Items
            // are kept as raw JSON text.
            result.Instances.Add(instance.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.ToString()));
            if (instance.TryGetProperty("Items", out var items) && items.ValueKind==JsonValueKind.Array) foreach(var item in items.EnumerateArray())
            {
                result.Documents.Add(new CanonicalDocument { Type=S(item,"DocumentTypeName"), Date=CourtDates.ToIsoDate(S(item,"DisplayDate")), Url=S(item,"Url"), Extra=new Dictionary<string,string>{["id"]=S(item,"Id"),["file_name"]=S(item,"FileName"),["court_name"]=S(item,"CourtName")} });
                // HearingDate is parsed with the ru-RU culture, and an empty or unparsable value
                // adds no event. A time of exactly 00:00 leaves Time empty, so it reads the same
                // as a hearing with no time.
                if (DateTime.TryParse(S(item,"HearingDate"),CultureInfo.GetCultureInfo("ru-RU"),DateTimeStyles.None,out var hearing)) result.Events.Add(new CanonicalEvent { Name="Судебное заседание", Date=hearing.ToString("yyyy-MM-dd"), Time=hearing.TimeOfDay==TimeSpan.Zero?"":hearing.ToString("HH:mm"), Place=S(item,"HearingPlace"), Comment=S(item,"CourtName") });
            }
        }
        // Every event here is a hearing read from the card's instance documents.
        result.Events.ForEach(e => e.SourceType = "kad.hearing");
        // The raw text is copied into a string while the document is still alive, since the using
        // declaration disposes it when the method returns.
        result.Extra["source_card_json"] = root.GetRawText();
        // This is the only failure in ParseKad raised with the extra true argument.
        if (result.Case.Number.Length==0) throw new CourtMonitoringException("В JSON КАД не найден номер дела.",true);
        // Проверка соответствия отвергает карточку другого дела, если Uid в адресе не совпадает с Uid карточки.
        if (Guid.TryParse(new Uri(url).AbsolutePath.TrimEnd('/').Split('/').Last(),out var requestedUid) && Guid.TryParse(result.Case.InstanceId,out var parsedUid) && requestedUid!=parsedUid) throw new CourtMonitoringException("JSON КАД содержит карточку другого дела.");
        return result;

        // Returns "" for a non-object item, a missing key or a JSON null. Any other value comes
        // back through ToString, so strings lose their quotes and numbers keep their raw JSON
        // text.
        static string S(JsonElement item,string key) => item.ValueKind==JsonValueKind.Object && item.TryGetProperty(key,out var value) && value.ValueKind!=JsonValueKind.Null ? value.ToString() : "";
    }

    /// <summary>Разбирает официальный JSON мировых судей Санкт-Петербурга и проверяет, что карточка относится к запрошенному делу и участку.</summary>
    public static CanonicalCase ParseSpb(string json, string url)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind!=JsonValueKind.Object) throw new CourtMonitoringException("API мировых судей Санкт-Петербурга вернул ответ без карточки дела.",true);
        // A "result" wrapper is unwrapped, and only its first entry is used when it is an array.
        // An empty array yields an Undefined element, which the next check rejects.
        if (root.TryGetProperty("result",out var result)) root=result.ValueKind==JsonValueKind.Array ? result.EnumerateArray().FirstOrDefault() : result;
        if (root.ValueKind!=JsonValueKind.Object) throw new CourtMonitoringException("API мировых судей Санкт-Петербурга вернул ответ без карточки дела.",true);
        // Unlike ParseKad, this parser stamps ParsedAt with the current UTC time in round-trip "O"
        // format.
        var info = new CanonicalCase { Source="mirsud-spb", ParserId="spb_magistrate", Url=url, ParsedAt=DateTimeOffset.UtcNow.ToString("O") };
        info.Case = new CanonicalCaseHeader { Number=S(root,"id"), Uid=S(root,"judicial_uid"), Judge=S(root,"judge"), CourtName=S(root,"district_name")+" · участок № "+S(root,"court_number"), CourtId=S(root,"court_site_id"), Category=S(root,"description"), CurrentState=S(root,"status"), ReceiptDate=CourtDates.ToIsoDate(S(root,"created_date")), DecisionDate=CourtDates.ToIsoDate(S(root,"accepted_date")) };
        // Joins the district and "участок № n" with " · " and drops empty parts. For example, an
        // empty district_name and a court_number of 5 give just "участок № 5".
        info.Case.CourtName=string.Join(" · ",new[]{S(root,"district_name"),S(root,"court_number") is {Length:>0} n?"участок № "+n:""}.Where(value=>value.Length>0));
        if (root.TryGetProperty("participants",out var participants) && participants.ValueKind==JsonValueKind.Array) foreach(var item in participants.EnumerateArray())
        {
            // The first item of the tuple returned by CourtRoleMap.Normalize becomes Role, and the
            // second becomes RoleRaw.
            var role = CourtRoleMap.Normalize(S(item,"title"));
            info.Parties.Add(new CanonicalParty { Role=role.Item1, RoleRaw=role.Item2, Name=S(item,"name") });
        }
        // History times are copied as given, and only the date fields go through
        // CourtDates.ToIsoDate.
        if (root.TryGetProperty("history",out var history) && history.ValueKind==JsonValueKind.Array) foreach(var item in history.EnumerateArray()) info.Events.Add(new CanonicalEvent { Name=S(item,"status"), Date=CourtDates.ToIsoDate(S(item,"date")), Time=S(item,"time"), PublishedAt=CourtDates.ToIsoDate(S(item,"publish_date")) });
        if (root.TryGetProperty("court_decisions",out var decisions) && decisions.ValueKind==JsonValueKind.Array) foreach(var item in decisions.EnumerateArray()) info.Documents.Add(new CanonicalDocument { Type=S(item,"type"), Date=CourtDates.ToIsoDate(S(item,"date")), Url=S(item,"url") });
        info.Extra["source_card_json"] = root.GetRawText();
        if (info.Case.Number.Length==0) throw new CourtMonitoringException("API мировых судей Санкт-Петербурга вернул ответ без карточки дела.",true);
        // Номер дела из параметра id и участок из пути адреса должны совпадать с данными карточки.
        var requested=new Uri(url); var param=requested.Query.TrimStart('?').Split('&').Select(v=>v.Split('=',2)).FirstOrDefault(v=>v.Length==2&&v[0]=="id");
        if (param is not null && Uri.UnescapeDataString(param[1])!=info.Case.Number) throw new CourtMonitoringException("API Санкт-Петербурга вернул карточку другого дела.");
        // The last non-empty path segment is taken as the requested court id, so "/court/123/"
        // gives "123".
        var courtPath=requested.AbsolutePath.Split('/',StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        // The check only runs when the card carries a court_site_id.
        if (info.Case.CourtId.Length>0 && courtPath!=info.Case.CourtId) throw new CourtMonitoringException("API Санкт-Петербурга вернул карточку другого судебного участка.");
        return info;

        static string S(JsonElement item,string key) => item.ValueKind==JsonValueKind.Object && item.TryGetProperty(key,out var value) && value.ValueKind!=JsonValueKind.Null ? value.ToString() : "";
    }

    /// <summary>
    /// Uses the same rules as the local S helpers, but is exposed at internal visibility.
    /// </summary>
    internal static string GetStringProperty(JsonElement item,string key) => item.ValueKind==JsonValueKind.Object && item.TryGetProperty(key,out var value) && value.ValueKind!=JsonValueKind.Null ? value.ToString() : "";
}
