/*
 * Records the feature flags the server reports and derives a monitoring status caption from
 * subscriptions.
 */
namespace CaseTracker.Core;

public sealed record AccountAccess(bool? Monitoring, bool? Base, bool? Chat, List<AccountSubscription> Subscriptions)
{
    /// <summary>
    /// A null flag still allows monitoring; only an explicit false blocks it.
    /// </summary>
    public bool CanMonitor => Monitoring != false;
    public string Caption
    {
        get
        {
            // Latest end date of active monitoring subscriptions; unparseable dates become null,
            // which Max skips, and no match gives null.
            var monitoringBoundary = Subscriptions
                .Where(s => s.ProductCode == "monitoring" && s.Status == "active")
                .Select(s => DateTime.TryParse(s.ValidUntil, out var d) ? (DateTime?)d : null)
                .Max();
            if (Monitoring == false)
                return "Мониторинг не подключён";
            // A known end date wins and is marked expired when before today; otherwise the flag,
            // or its absence, picks the text.
            return monitoringBoundary is { } until
                ? $"Мониторинг до {until:d}" + (until.Date < DateTime.Today ? " · срок вышел" : "")
                : Monitoring == true ? "Мониторинг подключён" : "Доступ к мониторингу уточняет сервер";
        }
    }
}
public sealed record AccountSubscription(string ProductCode, string ValidUntil, string Status);
