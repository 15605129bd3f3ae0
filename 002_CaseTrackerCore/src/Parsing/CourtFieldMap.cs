/*
 * Translates court page labels, from AJAX responses and HTML tables, into fixed schema keys so
 * every parser reports the same field names. MapField normalizes a label with CourtText.Normalize
 * and looks it up exactly, first in Map and then in LocalExtensions. Failing that, it tries a
 * prefix match against both tables. An unrecognized label comes back normalized, with the out flag
 * cleared.
 */
namespace CaseTracker.Core.Parsing;

/// <summary>AJAX and HTML field labels mapped to the stable parser schema.</summary>
public static class CourtFieldMap
{
    /// <summary>
    /// Ordinal comparison means case and spelling variants must each be listed, which is why
    /// upper-case section titles, title-case forms and a variant whose first letter is Latin "C"
    /// all appear as separate keys. Several labels share one target, such as the five keys mapping
    /// to "judge".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Map = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ДЕЛО"] = "case", ["Дело"] = "case", ["ДВИЖЕНИЕ ДЕЛА"] = "events", ["Движение дела"] = "events",
        ["СТОРОНЫ ПО ДЕЛУ (ТРЕТЬИ ЛИЦА)"] = "parties", ["Стороны"] = "parties", ["СУДЕБНЫЕ АКТЫ"] = "documents", ["Судебные акты"] = "documents",
        ["ОБЖАЛОВАНИЕ РЕШЕНИЙ, ОПРЕДЕЛЕНИЙ (ПОСТ.)"] = "appeals", ["Обжалования"] = "appeals", ["РАССМОТРЕНИЕ В НИЖЕСТОЯЩЕМ СУДЕ"] = "lower_court", ["ИСПОЛНИТЕЛЬНЫЕ ЛИСТЫ"] = "writs",
        ["Уникальный идентификатор дела"] = "uid", ["Номер дела"] = "number", ["Номер дела ~ материала"] = "number", ["Номер заявления"] = "number", ["Категория дела"] = "category", ["Категория"] = "category", ["Судья"] = "judge", ["Cудья"] = "judge", ["Председательствующий судья"] = "judge", ["Дело находится в производстве судьи"] = "judge", ["Передано в производство судье"] = "judge",
        ["Дата поступления"] = "receipt_date", ["Дата регистрации"] = "receipt_date", ["Дата поступления дела в апелляционную инстанцию"] = "appeal_receipt_date", ["Дата рассмотрения"] = "decision_date", ["Дата рассмотрения дела"] = "decision_date", ["Дата рассмотрения дела в первой инстанции"] = "decision_date",
        ["Дата вынесения постановления (определения) по делу"] = "decision_date", ["Дело рассмотрено (выдан приказ)"] = "decision_date", ["Результат рассмотрения"] = "result", ["Результат рассмотрения по делу"] = "result", ["Результат рассмотрения (подготовки к рассмотрению) дела"] = "result",
        ["Текущее состояние"] = "current_state", ["Признак рассмотрения дела"] = "consideration", ["Номер здания, название обособленного подразделения"] = "court_name", ["Номер по предыдущей регистрации"] = "previous_case_id",
        ["Номер дела в суде нижестоящей инстанции"] = "lower_court_number", ["Номер дела в суде вышестоящей инстанции"] = "higher_court_number", ["Номер судебного состава"] = "court_composition_number", ["Суд первой инстанции, судья"] = "first_instance_judge",
        ["Наименование события"] = "name", ["Дата"] = "date", ["Время"] = "time", ["Время слушания"] = "time", ["Время события"] = "time", ["Дата и время"] = "date_time", ["Место проведения"] = "place", ["Местонахождение"] = "place",
        ["Результат события"] = "result", ["Основание для выбранного результата события"] = "reason", ["Примечание"] = "comment", ["Комментарий"] = "comment", ["Дата размещения"] = "published_at",
        ["Состояние"] = "name", ["Стадия"] = "stage", ["Зал"] = "place", ["Вид судопроизводства"] = "type", ["Основание"] = "reason",
        ["Вид документа"] = "type", ["Дата документа"] = "date", ["Текст документа"] = "url", ["Фамилия / наименование"] = "name", ["Фамилия/наименование"] = "name", ["Наименование"] = "name", ["ФИО"] = "name", ["Ф.И.О."] = "name", ["ИНН"] = "inn", ["КПП"] = "kpp", ["ОГРН"] = "ogrn", ["ОГРНИП"] = "ogrnip", ["Вид лица, участвующего в деле"] = "role", ["Вид лица"] = "role", ["Тип лица"] = "role", ["Процессуальное положение"] = "role",
        ["Дата выдачи"] = "date", ["Серия и номер бланка"] = "series", ["Номер электронного идентификатора"] = "electronic_id", ["Статус"] = "status", ["Кому выдан"] = "issued_to"
    };

    /// <summary>
    /// Ordinal set holding the four labels that Map translates to "role", for callers that need to
    /// recognize a party-role column by its raw label.
    /// </summary>
    public static readonly IReadOnlySet<string> RoleColumns = new HashSet<string>(StringComparer.Ordinal) { "Вид лица, участвующего в деле", "Вид лица", "Тип лица", "Процессуальное положение" };

    /// <summary>
    /// Extra labels checked only after Map misses. "Зал" is also in Map with the same value, so its
    /// Map entry is the one that answers.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> LocalExtensions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Событие"] = "name", ["Результат"] = "result", ["Основание для выбранного результата"] = "reason",
        ["Серия, номер бланка"] = "series", ["Номер электронного ИД"] = "electronic_id", ["Кому выдан / направлен"] = "issued_to",
        ["Лицо, участвующее в деле (ФИО, наименование)"] = "name", ["Процессуальный статус лица, участвующего в деле"] = "role",
        ["Вид"] = "role", ["Дата события"] = "date", ["Размещено"] = "published_at", ["ОГРН/ОГРИП"] = "ogrn", ["Зал"] = "place"
    };

    /// <summary>
    /// Returns the schema key and sets known to true on any match. Otherwise it returns the
    /// normalized label itself with known set to false, so callers can keep unknown columns under
    /// their own text.
    /// </summary>
    public static string MapField(string label, out bool known)
    {
        // Lookup keys are compared against the normalized label, so the table keys must already be
        // in normalized form to match.
        var clean = CourtText.Normalize(label);
        if (Map.TryGetValue(clean, out var mapped) || LocalExtensions.TryGetValue(clean, out mapped)) { known = true; return mapped; }
        // Prefix fallback: a key qualifies only if it has at least 10 characters and the label
        // continues past it with a space. For example, "Категория дела (спор)" matches "Категория
        // дела" and maps to "category". Short keys such as "Дата" never prefix-match, and "Номер
        // делах" does not match "Номер дела" because no space follows.
        var longest = Map.Keys.Concat(LocalExtensions.Keys)
            .Where(item => item.Length >= 10 && clean.Length > item.Length && clean.StartsWith(item, StringComparison.Ordinal) && clean[item.Length] == ' ')
            .OrderByDescending(item => item.Length).FirstOrDefault();
        // When a label starts with several keys, the longest wins. Map takes precedence over
        // LocalExtensions for that key.
        if (longest is { }) { known = true; return Map.TryGetValue(longest, out var courtMapped) ? courtMapped : LocalExtensions[longest]; }
        known = false;
        return clean;
    }
}
