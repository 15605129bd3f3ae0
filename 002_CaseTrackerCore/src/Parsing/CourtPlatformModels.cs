namespace CaseTracker.Core.Parsing;

/// <summary>Тип судебного портала, к которому относится источник.</summary>
public enum CourtPortal { MosGorsud, MosSud, Sudrf, KasSudrf, Vsrf, KadArbitr, FederalMagistrate, SpbMagistrate, TatarstanMagistrate, Constitutional }

/// <summary>Загрузчик страницы карточки дела по проверенному адресу.</summary>
public interface ICourtPageFetcher { Task<(string Body, ValidatedCourtAddress Address)> GetCasePageAsync(ValidatedCourtAddress address, CancellationToken cancellationToken=default); }

/// <summary>Загрузчик страницы поиска заданного портала.</summary>
public interface ICourtSearchPageFetcher { Task<string> GetSearchPageAsync(Uri searchUri, CourtPortal portal, CancellationToken cancellationToken=default); }
