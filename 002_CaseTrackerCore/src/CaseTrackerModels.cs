namespace CaseTracker.Core;

/// <summary>Статус проверки источника, записанный в журнал операции.</summary>
public enum CaseCheckStatus { Running, Success, Failed, Cancelled }

/// <summary>Способ задания запроса к источнику: по УИД, по адресу или через поиск.</summary>
public enum LegalRequestKind { Uid, Url, Search }
