namespace CaseTracker.Core.Parsing;

/// <summary>Способ задания запроса на мониторинг дела.</summary>
public enum MonitoringRequestKind { DirectUrl, Uid, Filter }
