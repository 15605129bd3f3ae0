namespace CaseTracker.Core.Parsing;

/// <summary>
/// User-facing captions, hints and checks for the "known case" input: a case link, a UID or an
/// arbitration case number.
/// </summary>
public static class KnownCase
{
    public const string Header = "Ссылка на карточку, УИД или номер в арбитраже";
    public const string Placeholder = "https://…, 77RS… или А40-3776/2025";
    public const string RestHint =
        "УИД объединяет стадии. Обычного номера суда без ссылки недостаточно. " +
        "Номер арбитражного дела проверяется в Soltedex.";
    public const string KadExplanation =
        "Поиск выполняется в Soltedex; карточка содержит опубликованные инстанции дела.";

    public const string LocalBlocked =
        "Поиск в арбитраже выполняется в Soltedex. Войдите в аккаунт: " +
        "на этом компьютере такой запрос не сохраняется и не запускается.";

    public const string ChooseSoltedex =
        "Поиск в арбитраже выполняется в Soltedex. Выберите выполнение в Soltedex.";

    public const string InvalidIdentifier =
        "Проверьте УИД, номер арбитражного дела или вставьте полную ссылку на карточку дела.";

    public const string EmptyIdentifier = "Заполните ссылку, УИД или участника.";

    /// <summary>
    /// Null input is treated as empty, so this returns false instead of throwing.
    /// </summary>
    public static bool IsKadCaseUrl(string input) =>
        CourtAddressValidator.TryValidateCaseUrl(input ?? "", out var address, out _)
        && address?.Portal == CourtPortal.KadArbitr;

    /// Настоящий формат арбитражного номера, а не любая строка с дефисом.
    public static bool IsArbitrNumber(string input) => ArbitrCaseNumber.Normalize(input) is not null;

    /// Запрос обязан исполнить Soltedex: арбитражный номер всегда, карточка — когда ссылка КАД.
    public static bool RequiresSoltedex(string input) =>
        IsArbitrNumber(input) || IsKadCaseUrl(input);

    /// То же для сохранённого наблюдения: ссылка КАД или арбитражный номер, записанный как УИД.
    public static bool RequiresSoltedex(Observation observation) =>
        observation.Kind switch
        {
            MonitoringRequestKind.DirectUrl => IsKadCaseUrl(observation.Input),
            MonitoringRequestKind.Uid => IsArbitrNumber(observation.Input),
            _ => false
        };

    /// <summary>
    /// Uid-kind observations holding an arbitration number get the KAD caption; any other kind, or
    /// a plain UID, falls through to "По УИД".
    /// </summary>
    public static string KindCaption(Observation observation) =>
        observation.Kind switch
        {
            MonitoringRequestKind.Filter => "По участнику",
            MonitoringRequestKind.DirectUrl =>
                IsKadCaseUrl(observation.Input) ? "По ссылке в КАД" : "По ссылке",
            MonitoringRequestKind.Uid when IsArbitrNumber(observation.Input) => "По номеру в КАД",
            _ => "По УИД"
        };

    /// Пояснение под полем ввода; <c>null</c> — ничего не показывать.
    public static string? Hint(string input)
    {
        // Null and whitespace-only input both become empty, which matches no number and no URL, so
        // the result is null.
        var text = input?.Trim() ?? "";
        if (ArbitrCaseNumber.Match(text) is { } arbitr)
        {
            return $"{arbitr.Canonical}{YearNote(arbitr)}\n" +
                $"{KadExplanation}";
        }
        if (!IsKadCaseUrl(text)) return null;
        // For a KAD link, the case number is taken from the "number" query parameter when it
        // normalizes; otherwise only the explanation is shown.
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && ArbitrCaseNumber.Normalize(QueryNumber(uri)) is { } number)
        {
            return $"{number}\n{KadExplanation}";
        }
        return KadExplanation;
    }

    static string YearNote(ArbitrCaseMatch match)
    {
        if (!match.ShortYear) return "";
        // Assumes Canonical contains '/', with the year after it; the note shows the typed short
        // year beside the expanded one.
        return "\nГод " + match.YearDigits + " записан как " +
            match.Canonical.Split('/')[1] + ".";
    }

    static string QueryNumber(Uri uri)
    {
        // The first "number" key wins, matched case-insensitively after unescaping; a key without
        // '=' yields an empty string.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (Uri.UnescapeDataString(parts[0]).Equals("number", StringComparison.OrdinalIgnoreCase))
                return parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : "";
        }
        return "";
    }

    /// Общая проверка ввода известного дела; <c>null</c> — ошибок нет.
    /// УИД проверяется по формату.
    public static string? KnownCaseError(string input, bool connected, bool server)
    {
        // Throws on null input, unlike Hint. The Soltedex connection checks come before format
        // checks, so an arbitration input without a connection reports LocalBlocked even when
        // well-formed.
        var text = input.Trim();
        if (text.Length == 0) return EmptyIdentifier;
        if (RequiresSoltedex(text))
        {
            if (!connected) return LocalBlocked;
            if (!server) return ChooseSoltedex;
        }
        // Any absolute URI is judged only as a case link and never falls back to UID parsing.
        if (Uri.TryCreate(text, UriKind.Absolute, out _))
        {
            return CourtAddressValidator.TryValidateCaseUrl(text, out _, out var message)
                ? null : message;
        }
        return IsArbitrNumber(text) || MonitoringRequestValidation.IsValidUid(text)
            ? null : InvalidIdentifier;
    }
}
