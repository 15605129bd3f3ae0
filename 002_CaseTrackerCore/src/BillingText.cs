/*
 * Formats kopeck amounts as ru-RU rouble text and builds cost and monthly-estimate captions from a
 * BillingQuote.
 */
using System.Globalization;

namespace CaseTracker.Core;

public static class BillingText
{
    /// <summary>
    /// Dividing by 100m keeps kopecks exact; 123456 gives 1 234,56 ₽ with ru-RU separators, and 500
    /// gives 5 ₽ because ## drops zero decimals.
    /// </summary>
    public static string Money(long kopecks) => (kopecks / 100m).ToString("#,0.##", CultureInfo.GetCultureInfo("ru-RU")) + " ₽";

    /// <summary>
    /// With nothing taken from the balance only quota use is shown; otherwise the quota part
    /// appears only when positive.
    /// </summary>
    public static string Cost(BillingQuote quote) => quote.FromBalance == 0
        ? $"{quote.FromQuota} из лимита тарифа · со счёта 0 ₽"
        : $"{(quote.FromQuota > 0 ? $"{quote.FromQuota} из лимита, " : "")}{quote.FromBalance} по {Money(quote.UnitPrice)} = {Money(quote.Amount)} со счёта";

    public static string Schedule(BillingQuote quote, int frequency)
    {
        // Runs per month by frequency code, 720 being 30 × 24; any other code yields empty text.
        var perMonth = frequency switch { 1 => (long?)30, 2 => 4, 3 => 720, _ => null };
        if (perMonth is not { } m) return "";
        // Overflow throws instead of wrapping; 5 units at frequency 2 give 20 requests.
        checked
        {
            var requests = quote.Units * m;
            return $"Около {requests:N0} запросов к сайтам в месяц ({quote.Units} за один обход).\n" +
                   $"По текущей цене без учёта лимита тарифа: {Money(requests * quote.UnitPrice)} в месяц. " +
                   "Лимит уменьшает списание со счёта. Это оценка: число обходов, цена и доступный лимит могут измениться." +
                   (frequency == 3 ? "\nЕжечасное расписание доступно, только если его подтвердил сервер." : "");
        }
    }
}
