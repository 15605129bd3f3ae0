/*
 * Turns server billing JSON into a balance-and-quota summary and per-request cost quotes, and
 * rejects missing, negative or inconsistent figures with InvalidDataException. ServerRunPlan joins
 * quoted requests of one scope into a single run. For several requests it needs a fresh
 * BillingSummary, because it shares the remaining quota out again and recomputes each cost.
 * PendingServerRun holds a deferred request body and its last send error. MonitoringWorkspace maps
 * an account scope to the one scope it reads, decides when server writes are allowed, and builds
 * keys for grouping cases.
 */
using System.Text.Json;

namespace CaseTracker.Core;

/// <summary>
/// Собственный баланс и квота клиента.
/// </summary>
public sealed record BillingSummary(
    string PlanName,
    long Available,
    long Reserved,
    long QuotaLimit,
    long QuotaUsed,
    long QuotaReserved,
    long UnitPrice,
    bool QuotaEnabled)
{
    /// <summary>
    /// The reserve is capped at the free part, so the result never goes negative. For example,
    /// limit 100, used 60, reserved 10 gives 40 − 10 = 30, and reserved 50 gives 40 − 40 = 0.
    /// </summary>
    public long QuotaRemaining => !QuotaEnabled || QuotaUsed >= QuotaLimit ? 0 : (QuotaLimit - QuotaUsed) - Math.Min(QuotaLimit - QuotaUsed, QuotaReserved);
    /// <summary>
    /// Produces three lines. A limit of zero means requests are not part of the plan, so no usage
    /// figures are shown.
    /// </summary>
    public string Caption => $"Тариф: {PlanName}\n" +
        (QuotaLimit == 0 ? "Запросы не входят в тариф — оплачиваются со счёта." :
            $"Лимит: использовано {QuotaUsed} / {QuotaLimit}" +
            (QuotaReserved > 0 ? $" · в резерве {QuotaReserved}" : "") +
            (QuotaEnabled ? "" : " · сейчас недоступен")) + "\n" +
        $"Доступно: {BillingText.Money(Available)}" +
        (Reserved > 0 ? $" · в резерве {BillingText.Money(Reserved)}" : "");

    public static BillingSummary Parse(JsonElement root)
    {
        // Only "plan" is checked to be an object here. A non-object "balance" or "quota" still
        // fails later, because BillingValue.Read throws on it.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("balance", out var balance) || !root.TryGetProperty("quota", out var quota) ||
            !root.TryGetProperty("plan", out var plan) || plan.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Soltedex не передал сведения о счёте и тарифе.");
        var name = SoltedexClient.String(root.GetProperty("plan"), "name");
        // A plan name that is empty or only whitespace is rejected.
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("Soltedex не передал название тарифа.");
        return new(name,
            BillingValue.Read(balance, "available"), BillingValue.Read(balance, "reserved"),
            BillingValue.Read(quota, "limit"), BillingValue.Read(quota, "used"), BillingValue.Read(quota, "reserved"),
            BillingValue.Read(root, "unit_price"),
            !quota.TryGetProperty("enabled", out var enabled) || enabled.ValueKind == JsonValueKind.True);
    }
}

public sealed record BillingQuote(long Units, long FromQuota, long FromBalance, long UnitPrice, long Amount, long Available)
{
    public bool CanAfford => Amount <= Available;

    public static BillingQuote Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Soltedex не передал расчёт стоимости.");
        // Fields are read either from a nested "quote" object or from the root itself.
        if (root.TryGetProperty("quote", out var quote)) root = quote;
        var q = new BillingQuote(
            BillingValue.Read(root, "units"),
            BillingValue.Read(root, "from_quota"),
            BillingValue.Read(root, "from_balance"),
            BillingValue.Read(root, "unit_price"),
            BillingValue.Read(root, "amount"),
            BillingValue.Read(root, "available"));
        // `&&` binds tighter than `||`, so the overflow guard applies only when FromBalance > 0,
        // which also avoids dividing by zero. For units 10, from_quota 4 and price 5, from_balance
        // must be 6 and amount must be 30.
        if (q.FromQuota > q.Units || q.Units - q.FromQuota != q.FromBalance ||
            q.FromBalance > 0 && q.UnitPrice > long.MaxValue / q.FromBalance || q.FromBalance * q.UnitPrice != q.Amount)
            throw new InvalidDataException("Soltedex передал несогласованный расчёт стоимости. Запуск не выполнен.");
        return q;
    }
}

internal static class BillingValue
{
    /// <summary>
    /// Accepts only an integer that fits in Int64 and is not negative. A value such as 1.5 fails
    /// TryGetInt64 and is rejected like a missing key.
    /// </summary>
    public static long Read(JsonElement root, string key)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(key, out var value) ||
            value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result) || result < 0)
            throw new InvalidDataException($"Soltedex не передал полный расчёт стоимости ({key}).");
        return result;
    }
}

/// <summary>Одно серверное действие перед отправкой: фиксированный ключ повтора + точный расчёт.</summary>
public sealed record QuotedServerRequest(Guid RequestId, string Scope, string Title, long BaseUsn, BillingQuote Quote);

/// <summary>
/// Готовый пакет: либо один серверный запрос, либо общий пакет из нескольких запросов одного аккаунта.
/// </summary>
public sealed record ServerRunPlan(IReadOnlyList<QuotedServerRequest> Requests, long Amount, long Available)
{
    public bool CanAfford => Amount <= Available;
    public string Description => string.Join("\n", Requests.Select(r => r.Title + ": " + BillingText.Cost(r.Quote))) +
        $"\n\nВсего со счёта: {BillingText.Money(Amount)}. Доступно: {BillingText.Money(Available)}.\nОплачивается только работа сервера Soltedex.";

    /// <summary>Собирает пакет из подтверждённых расчётов. Для общей сметы обязателен актуальный тариф:
    /// отдельные расчёты суммировать нельзя, потому что они используют одну квоту.</summary>
    public static ServerRunPlan Create(IReadOnlyList<QuotedServerRequest> quotes, BillingSummary? summary)
    {
        // Rejects an empty list, a repeated (Scope, RequestId) pair and requests from more than
        // one scope.
        if (quotes.Count == 0 || quotes.Select(q => (q.Scope, q.RequestId)).Distinct().Count() != quotes.Count ||
            quotes.Select(q => q.Scope).Distinct().Count() != 1)
            throw new InvalidOperationException("Выберите запросы одного аккаунта Soltedex.");
        // A single request keeps the server's quote unchanged, so no summary is needed.
        if (quotes.Count == 1) return new(quotes, quotes[0].Quote.Amount, quotes[0].Quote.Available);
        if (summary == null) throw new InvalidOperationException("Для общего расчёта нужно обновить тариф и остаток лимита Soltedex. Отдельные расчёты нельзя складывать: они используют один лимит.");

        // The shared quota goes to requests in list order, and each takes at most its own
        // FromQuota. With 5 remaining, A (4 units, FromQuota 4) and B (3 units, FromQuota 3) at
        // price 10: A takes 4 and costs 0, and B takes 1 and pays for 2 units, which is 20.
        var pool = summary.QuotaRemaining;
        var items = new List<QuotedServerRequest>();
        long amount = 0;
        foreach (var q in quotes)
        {
            var quota = Math.Min(pool, q.Quote.FromQuota); pool -= quota;
            var balanceUnits = q.Quote.Units - quota;
            // `checked` raises OverflowException instead of letting a large cost wrap into a wrong
            // total.
            var cost = checked(balanceUnits * q.Quote.UnitPrice);
            amount = checked(amount + cost);
            items.Add(q with { Quote = q.Quote with { FromQuota = quota, FromBalance = balanceUnits, Amount = cost } });
        }
        // The available figure is the smallest of the summary's balance and every quote's own
        // Available.
        return new(items, amount, Math.Min(summary.Available, quotes.Min(q => q.Quote.Available)));
    }
}

/// <summary>Отложенный серверный запрос и последняя ошибка его отправки.</summary>
public sealed class PendingServerRun
{
    /// <summary>
    /// Defaults to a new GUID string for each instance and is separate from RequestId.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public Guid RequestId { get; set; }
    public string Scope { get; set; } = "";
    public string WireBody { get; set; } = "";
    public string? Error { get; set; }
}

/// <summary>
/// Рабочая область одного аккаунта: пример, данные на компьютере или аккаунт Soltedex.
/// </summary>
public sealed class MonitoringWorkspace
{
    private readonly string sessionScope;
    private readonly bool demo;

    /// <summary>The scope of data kept on this computer without an account.</summary>
    public string LocalScope => "local";

    public MonitoringWorkspace(string accountScope, bool demo = false)
    {
        this.sessionScope = accountScope;
        this.demo = demo;
        // Only scopes starting with "soltedex:" keep their identity; demo mode always maps to
        // "demo" and everything else, null included, becomes "local".
        OwnerScope = demo ? "demo" : accountScope?.StartsWith("soltedex:", StringComparison.Ordinal) == true ? accountScope : "local";
    }

    public string OwnerScope { get; }
    /// <summary>
    /// Always holds exactly OwnerScope, so LoadAsync reads one scope.
    /// </summary>
    public IReadOnlyList<string> Scopes => [OwnerScope];
    public bool Contains(string scope) => Scopes.Contains(scope, StringComparer.Ordinal);
    /// <summary>
    /// Compares against the scope passed to the constructor, not OwnerScope. Demo mode, another
    /// account's scope and "local" all return false.
    /// </summary>
    public bool CanWriteServer(string scope) => !demo && scope == sessionScope && scope.StartsWith("soltedex:", StringComparison.Ordinal);
    /// <summary>
    /// Any scope other than "demo" or "local" is labelled as a server account.
    /// </summary>
    public static string SourceLabel(string scope) => scope == "demo" ? "Пример" : scope == "local" ? "На компьютере" : "Soltedex";

    /// <summary>Стабильный ключ дела: UID, если он есть, иначе ключ записи.</summary>
    public static string GroupKey(TrackedCase card) => !string.IsNullOrWhiteSpace(card.Data.Case.Uid)
        ? "uid|" + card.Data.Case.Uid.Trim().ToUpperInvariant() : RecordKey(card.Scope, card.Id);

    /// <summary>Ключ записи в её области.</summary>
    public static string RecordKey(string scope, Guid id) => scope + "|" + id;

    /// <summary>
    /// Concatenates the repository results for each scope in Scopes order and adds no
    /// de-duplication.
    /// </summary>
    public async Task<List<T>> LoadAsync<T>(CaseRepository repository, string kind, CancellationToken token = default)
    {
        var result = new List<T>();
        foreach (var scope in Scopes) result.AddRange(await repository.LoadAsync<T>(scope, kind, token).ConfigureAwait(false));
        return result;
    }
}
