/*
 * Records a submitted «Живой контроль» request. Create takes a snapshot of an order's monitored
 * case ids and the distinct ids of its requests, and stamps the local time. Provider and status
 * keep their defaults.
 */
namespace CaseTracker.Core;

/// <summary>Запись о поданной заявке на «Живой контроль»: какие дела и запросы в неё вошли.</summary>
public sealed class LegalControlEntry
{
    public DateTimeOffset CreatedAt { get; set; }

    public static LegalControlEntry Create(LegalControlOrder order, string scope) => new()
    {
        Scope = scope,
        CreatedAt = DateTimeOffset.Now,
        Cases = order.MonitoredCaseIds.ToList(),
        Requests = order.Requests.Select(r => r.Id).Distinct().ToList(),
    };

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Scope { get; set; } = "local";
    public string Provider { get; set; } = "«Правовое бюро Заречье»";
    public List<Guid> Cases { get; set; } = new();
    public List<Guid> Requests { get; set; } = new();
    public string Status { get; set; } = "Письмо подготовлено";
}
