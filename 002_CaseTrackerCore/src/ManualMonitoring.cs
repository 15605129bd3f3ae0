/*
 * Runs manual court-card checks and imports on this computer and writes the results into the case
 * repository. CheckCardAsync and RunAsync wait on one shared semaphore, fetch a card through
 * FetchAsync and hand it to SaveCardAsync. SaveCardAsync merges the card with the stored one,
 * detects changes and commits the case, check, change and upload records in one call. When a check
 * or run fails, the failure is written to the stored card through its own commit. ImportAsync
 * turns user-supplied JSON or HTML into a card and stores it through the same SaveCardAsync path
 * as a historical check.
 */
using System.Net.Http;
using System.Text.Json;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core;

public sealed class ManualMonitoring:IDisposable
{
 /// <summary>
 /// When the optional fetchers are null, FetchAsync falls back to the direct client for both the
 /// card page and the search request.
 /// </summary>
 private CaseRepository repo;private ICourtPageFetcher? fetcher;private ICourtSearchPageFetcher? search;
 public ManualMonitoring(CaseRepository repository,ICourtPageFetcher? pageFetcher=null,ICourtSearchPageFetcher? searchFetcher=null){repo=repository;fetcher=pageFetcher;search=searchFetcher;direct=new(null);parser=new();}
 /// <summary>
 /// runGate has one slot, so only one CheckCardAsync or RunAsync runs at a time; ImportAsync and
 /// SaveCardAsync do not wait on it.
 /// </summary>
 private readonly DirectCourtSiteClient direct;private readonly CourtPageParser parser;private readonly SemaphoreSlim runGate=new(1,1);
 public async Task<CaseCheck> CheckCardAsync(TrackedCase target,CancellationToken token=default)
 {
  // Arbitration KAD is deliberately unavailable on this computer: the direct client owns no browser,
  // profile or CAPTCHA controls.
  if(KnownCase.IsKadCaseUrl(target.Url))throw new CourtMonitoringException("Поиск в арбитраже выполняется в Soltedex. Войдите в аккаунт: на этом компьютере такой запрос не сохраняется и не запускается.");
  // The gate is awaited outside the try, so a cancelled wait never releases a slot it did not
  // take.
  await runGate.WaitAsync(token).ConfigureAwait(false);var check=new CaseCheck{Scope=target.Scope,CaseId=target.Id};
  try{
   // The card is reloaded from the repository instead of trusting the caller's copy; if it is
   // gone, Single throws before any check row is written.
   var current=(await repo.LoadAsync<TrackedCase>(target.Scope,"case",token).ConfigureAwait(false)).Single(c=>c.Id==target.Id);
   // First phase: the check row is stored before the fetch, so an interrupted run still leaves a
   // record.
   await repo.SaveAsync(check.Scope,"check",check.Id.ToString(),check,token).ConfigureAwait(false);
   try{
    var card=await FetchAsync(current.Url,token).ConfigureAwait(false);
    // Only a distinct canonical card (different link or different uid) is refused.  Missing stored
    // data can always be repaired.
    if(CourtUrl.CardKey(card.Url)!=CourtUrl.CardKey(current.Url)||(current.Data.Case.Uid.Length>0&&card.Case.Uid.Length>0&&MonitoringRequestValidation.NormalizeUid(current.Data.Case.Uid)!=MonitoringRequestValidation.NormalizeUid(card.Case.Uid)))throw new CourtMonitoringException("Источник вернул другую карточку стадии. Сохранённые сведения не изменены.");
    // Passing current and check makes SaveCardAsync update this exact card and this check row
    // instead of matching by URL.
    await SaveCardAsync(current.Scope,card,token,false,current,check).ConfigureAwait(false);
   }catch(Exception ex) when(ex is not OutOfMemoryException){
    // The card is read again with an uncancelled token because SaveCardAsync may already have
    // changed the in-memory copy. The reload drops those partial edits, and the failure is still
    // written after cancellation.
    current=(await repo.LoadAsync<TrackedCase>(target.Scope,"case",CancellationToken.None).ConfigureAwait(false)).Single(c=>c.Id==target.Id);
    // A shutdown can interrupt the fetch itself.  The requested token identifies the
    // interruption, which is stored as a retryable cancelled state instead of a court error.
    check.Status=ex is OperationCanceledException&&token.IsCancellationRequested?CaseCheckStatus.Cancelled:CaseCheckStatus.Failed;check.Error=check.Status==CaseCheckStatus.Cancelled?"Проверка остановлена":ex.Message;check.FinishedAt=DateTimeOffset.UtcNow;check.PendingPublication=current.Scope.StartsWith("soltedex:",StringComparison.Ordinal)&&check.Status!=CaseCheckStatus.Cancelled;current.LastAttemptAt=check.FinishedAt;current.LastError=check.Error;
    // The case and the failed check are committed together, so the card's LastError always has a
    // matching check row.
    await repo.CommitAsync(current.Scope,[new("case",current.Id.ToString(),JsonSerializer.Serialize(current,CaseRepository.Json)),new("check",check.Id.ToString(),JsonSerializer.Serialize(check,CaseRepository.Json))]).ConfigureAwait(false);
   }
   return check;
  }finally{runGate.Release();}
 }

 /// <summary>
 /// Validates the link and refuses arbitration cards. Magistrate cards are read through a JSON
 /// detail request; every other portal's HTML page is parsed into a canonical card.
 /// </summary>
 public async Task<CanonicalCase> FetchAsync(string url,CancellationToken token)
 {
  if(!CourtAddressValidator.TryValidateCaseUrl(url,out var address,out var error)||address is null)throw new CourtMonitoringException(error!);
  if(address.Portal==CourtPortal.KadArbitr)throw new CourtMonitoringException("КАД требует браузерной проверки доступа. Подключите Soltedex для серверного контроля или импортируйте уже полученную карточку.");
  if(address.Portal==CourtPortal.SpbMagistrate){
   // Example: a path "/x/y/42/" splits into three parts, so siteId is "42"; with fewer than three
   // parts it is empty.
   var parts=address.Uri.AbsolutePath.Split('/',StringSplitOptions.RemoveEmptyEntries);
   // Pairs without '=' are dropped, so "?id=7&flag" yields only id=7; a repeated key makes
   // ToDictionary throw.
   var query=address.Uri.Query.TrimStart('?').Split('&').Select(v=>v.Split('=',2)).Where(v=>v.Length==2).ToDictionary(v=>v[0],v=>v[1]);
   var id=query.GetValueOrDefault("id")??"";var siteId=parts.Length>2?parts[2]:"";var detail=new Uri("https://mirsud.spb.ru/cases/api/detail/?id="+id+"&court_site_id="+Uri.EscapeDataString(siteId));
   // The detail endpoint returns JSON, so it goes through the search fetcher rather than the HTML
   // page fetcher.
   return CourtJsonParser.ParseSpb(await (search??direct).GetSearchPageAsync(detail,CourtPortal.SpbMagistrate,token).ConfigureAwait(false),url);
  }
  var fetched=await (fetcher??direct).GetCasePageAsync(address,token).ConfigureAwait(false);
  // Parsing runs on the thread pool; the token only stops it before it starts.
  return await Task.Run(()=>parser.ParseCanonical(fetched.Body,fetched.Address,DateTimeOffset.UtcNow),token).ConfigureAwait(false);
 }
 public async Task<TrackedCase> ImportAsync(string scope,string url,string content,CancellationToken token=default)
 {
  if(!CourtAddressValidator.TryValidateCaseUrl(url,out _,out var error))throw new CourtMonitoringException(error!);
  // The BOM and leading whitespace are removed so the '{' test can tell JSON from HTML.
  content=content.TrimStart('\uFEFF',' ','\r','\n','\t');
  CanonicalCase? data=null;
  if(content.TrimStart().StartsWith('{')){
   using var document=JsonDocument.Parse(content);
   // Example: schema_version absent, null, "", "1.0" or "1.1" passes; a number such as 1 or the
   // string "2.0" is rejected.
   if(document.RootElement.TryGetProperty("schema_version",out var schema)&&schema.ValueKind!=JsonValueKind.Null&&(schema.ValueKind!=JsonValueKind.String||schema.GetString() is not ("1.0"or"1.1"or"")))throw new CourtMonitoringException("Формат файла карточки не поддерживается.");
   // When the content is not a stored snapshot, the host chooses a site-specific JSON parser
   // below.
   data=MonitoringSnapshotSerializer.Deserialize(content,DateTimeOffset.UtcNow,url)?.Canonical;
   // ParsedAt is cleared so that the import cannot move LastSuccessAt, because an empty value
   // fails TryParse in SaveCardAsync.
   if(data is null&&Uri.TryCreate(url,UriKind.Absolute,out var jsonUri)){if(jsonUri.Host=="mirsud.spb.ru"){data=CourtJsonParser.ParseSpb(content,url);data.ParsedAt="";}else if(jsonUri.Host=="kad.arbitr.ru")data=CourtJsonParser.ParseKad(content,url);}
  }else if(CourtAddressValidator.TryValidateCaseUrl(url,out var target,out _)&&target is not null){data=parser.ParseCanonical(content,target,DateTimeOffset.UtcNow);data.ParsedAt="";}
  if(data is null||string.IsNullOrWhiteSpace(data.Case.Number))throw new CourtMonitoringException("Не удалось прочитать карточку. Нужен канонический JSON парсера или HTML поддерживаемого сайта суда.");
  // A card with no embedded URL is accepted; one that names a different card is refused.
  if(data.Url.Length>0&&CourtUrl.CardKey(data.Url)!=CourtUrl.CardKey(url))throw new CourtMonitoringException("Адрес в загруженных данных не соответствует выбранной карточке.");
  // An import is an explicit user action: the imported card is stored under the requested URL.
  data.Url=url;return await SaveCardAsync(scope,data,token,true).ConfigureAwait(false);
 }
 public async Task<TrackedCase> SaveCardAsync(string scope,CanonicalCase data,CancellationToken token=default,bool imported=false,TrackedCase? target=null,CaseCheck? check=null)
 {
  // Nothing is loaded or written when the number is missing, so the stored card stays untouched.
  if(string.IsNullOrWhiteSpace(data.Case.Number))throw new CourtMonitoringException("Источник не вернул номер карточки. Предыдущие данные сохранены.",true);
  // Imported cards keep their own ParsedAt, even an empty one; live results get the current time.
  if(!imported&&string.IsNullOrWhiteSpace(data.ParsedAt))data.ParsedAt=DateTimeOffset.UtcNow.ToString("O");
  var cards=await repo.LoadAsync<TrackedCase>(scope,"case",token).ConfigureAwait(false);
  var canonicalUrl=CourtUrl.CardKey(data.Url);
  // Prefer the exact card link that was displayed and checked.  A card under the previous URL
  // with the same UID moves to the new URL only when no card has the canonical link.
  TrackedCase? existing=target??cards.FirstOrDefault(c=>CourtUrl.CardKey(c.Url)==canonicalUrl);
  // The fallback needs an exact, non-empty UID match, so a card without a UID is never moved to a
  // new link.
  if(existing is null&&data.Extra.TryGetValue("previous_url",out var priorUrl))existing=cards.FirstOrDefault(c=>CourtUrl.CardKey(c.Url)==CourtUrl.CardKey(priorUrl)&&c.Data.Case.Uid.Length>0&&c.Data.Case.Uid==data.Case.Uid);
  var card=existing??new(){Scope=scope,Url=canonicalUrl,AddedAt=DateTimeOffset.UtcNow};
  // An existing card's link is also rewritten to the canonical key, so later lookups by key find
  // it.
  card.Url=canonicalUrl;
  var now=DateTimeOffset.UtcNow;
  // payload holds the data as fetched, not the merged result; it becomes the stored snapshot and
  // the check's SnapshotJson.
  var payload=JsonSerializer.Serialize(data,CaseRepository.Json);
  // A successful check must be atomic: every record below is committed together with the new
  // current value and its snapshot.
  var merged=existing is null?data:CaseDataMerge.Apply(existing.Data,data,existing.LastSuccessAt);
  CaseChange? change=null;
  // A new card has no previous snapshot, so changed stays false and no change record is written on
  // the first save.
  var previousSnapshotHash=existing is not null?MonitoringSnapshotSerializer.Serialize(CanonicalCaseProjection.ToSnapshot(existing.Data,DateTimeOffset.UtcNow)):null;
  var mergedSnapshot=CanonicalCaseProjection.ToSnapshot(merged,DateTimeOffset.UtcNow);
  var changed=previousSnapshotHash is not null&&MonitoringSnapshotComparison.HasChanges(previousSnapshotHash,mergedSnapshot);
  var records=new List<CaseTracker.Core.StoredRecord>();
  var diff=existing is null?new():CaseFacts.Diff(existing.Data,merged).ToList();
  if(changed){change=new()
  {
    Scope=scope,CaseId=card.Id,Title=diff.Count>0?string.Join(", ",diff.Take(2).Select(f=>f.Field)):"Обновлены сведения дела",
    Description=data.Case.Number,Fields=diff
   };records.Add(new("change",change.Id.ToString(),JsonSerializer.Serialize(change,CaseRepository.Json)));}
  card.Data=merged;
  // The title is set only for a new card, so an existing card keeps its current title.
  card.Title=existing is null?CaseFacts.Title(data):card.Title;
  if(imported)
  {
   card.ImportedAt=DateTimeOffset.UtcNow;
   // An unparsable or empty ParsedAt keeps the previous LastSuccessAt.
   var parsedAt=DateTimeOffset.TryParse(data.ParsedAt,out var exact);card.LastSuccessAt=parsedAt?exact:card.LastSuccessAt;
   // Imported files represent an earlier browser or export result.
   var historical=CaseRepository.HistoricalCheck(scope,card.Id,now,payload);
   records.Add(new("check",historical.Id.ToString(),JsonSerializer.Serialize(historical,CaseRepository.Json)));
  }
  else
  {
   // OlderSnapshot example: LastSuccessAt 10:00 and CheckedAt 09:00 give true, so LastSuccessAt
   // stays 10:00 below.
   check??=new(){Scope=scope,CaseId=card.Id};check.CaseId=card.Id;check.FinishedAt=DateTimeOffset.UtcNow;check.CheckedAt=DateTimeOffset.TryParse(data.ParsedAt,out var exactTime)?exactTime:check.FinishedAt;check.OlderSnapshot=card.LastSuccessAt is {} last&&check.CheckedAt is {} checkedAt&&checkedAt<last;
   check.Status=CaseCheckStatus.Success;check.Changed=changed;check.SnapshotJson=payload;check.SnapshotStoredAt=now;
   // Manual checks are two-phase: the row is saved before the court fetch, and the completed
   // row is later offered for server publication.
   check.PendingPublication=scope.StartsWith("soltedex:",StringComparison.Ordinal);
   records.Add(new("check",check.Id.ToString(),JsonSerializer.Serialize(check,CaseRepository.Json)));
   // A live success clears ImportedAt.
   card.LastAttemptAt=check.FinishedAt;card.LastSuccessAt=check.OlderSnapshot?card.LastSuccessAt:check.CheckedAt;card.ImportedAt=null;
  }
  // A successful save clears stored errors and the server snapshot.
  card.LastError=null;card.SnapshotReadError=null;card.ServerSnapshotJson=null;
  records.Add(new("case",card.Id.ToString(),JsonSerializer.Serialize(card,CaseRepository.Json)));
  // ServerUsn -1 means the case has no server number yet, so an account scope also queues its
  // upload in the same commit.
  if(card.ServerUsn<0&&scope.StartsWith("soltedex:",StringComparison.Ordinal))records.Add(LocalUpload.Case(card).Record);
  // The snapshot's hash comes from the fetched data, not the merged data.
  await repo.CommitAsync(scope,records,new(card.Id,now,payload,CanonicalCaseProjection.ToSnapshot(data,now).ContentHash),token: token).ConfigureAwait(false);
  return card;
 }
 /// <summary>
 /// Runs a local request. A link request fetches its card and stores the result as a check, adding
 /// the card on the first run and joining it to the request; a failed fetch is recorded on a card
 /// already tracked. Other kinds need a court search, which only Soltedex runs.
 /// </summary>
 public async Task<string> RunAsync(Observation observation,IProgress<string>? progress=null,CancellationToken token=default)
 {
  await runGate.WaitAsync(token).ConfigureAwait(false);
  try{
   observation.LastRunAt=DateTimeOffset.UtcNow;
   // Non-link requests are not fetched; the error is stored on the request and it is still saved
   // below.
   if(observation.Kind!=MonitoringRequestKind.DirectUrl){observation.LastError="Поиск по УИД и участникам выполняется в Soltedex. Войдите в аккаунт или добавьте ссылку на карточку дела.";observation.LastRunSummary="Проверка на компьютере недоступна";}
   else try{
    progress?.Report("Загружаю карточку дела…");
    var card=await SaveCardAsync(observation.Scope,await FetchAsync(observation.Input,token).ConfigureAwait(false),token).ConfigureAwait(false);
    // The card id is added only once, so repeated runs do not duplicate the join.
    if(!observation.CaseIds.Contains(card.Id)){observation.CaseIds.Add(card.Id);
     // In an account each sync rebuilds CaseIds from relations, so the join is also kept as a
     // relation and queued for upload, as guest adoption does.
     if(observation.Scope.StartsWith("soltedex:",StringComparison.Ordinal)){var relation=LocalUpload.Relation(observation.Id,card.Id);await repo.CommitAsync(observation.Scope,[relation.Record,new("relation",relation.EntityId.ToString(),relation.Body)],token:CancellationToken.None).ConfigureAwait(false);}}
    observation.LastError=null;observation.LastRunSummary="Проверка завершена · "+card.Title;
   }catch(Exception ex) when(ex is not OutOfMemoryException&&!(ex is OperationCanceledException&&token.IsCancellationRequested)){
    // This writes only when a card with the same key already exists.
    await SaveFailureAsync(observation.Scope,observation.Input,ex.Message,CancellationToken.None).ConfigureAwait(false);
    observation.LastError=ex.Message;observation.LastRunSummary="Проверка завершилась с ошибкой";
   }
   // The uncancelled token lets the run result be saved even when the caller's token fires during
   // the save.
   await repo.SaveAsync(observation.Scope,"observation",observation.Id.ToString(),observation,CancellationToken.None).ConfigureAwait(false);
   // The caller gets the error text when there is one, otherwise the summary.
   return observation.LastError??observation.LastRunSummary;
  }finally{runGate.Release();}
 }
 /// <summary>
 /// Writes nothing for an untracked link; otherwise commits the card's error, a change flagged as
 /// an error and a failed check together.
 /// </summary>
 private async Task SaveFailureAsync(string scope,string url,string message,CancellationToken token)
 {
  var cards=await repo.LoadAsync<TrackedCase>(scope,"case",token).ConfigureAwait(false);
  var card=cards.FirstOrDefault(c=>CourtUrl.CardKey(c.Url)==CourtUrl.CardKey(url));if(card is null)return;
  card.LastAttemptAt=DateTimeOffset.UtcNow;card.LastError=message;
  var check=new CaseCheck{Scope=scope,CaseId=card.Id,FinishedAt=card.LastAttemptAt,Status=CaseCheckStatus.Failed,Error=message,PendingPublication=scope.StartsWith("soltedex:",StringComparison.Ordinal)};
  var evidence=new CaseTracker.Core.CaseChange{Scope=scope,CaseId=card.Id,Title="Не удалось проверить дело",Description=message,IsError=true};
  await repo.CommitAsync(scope,[new("case",card.Id.ToString(),JsonSerializer.Serialize(card,CaseRepository.Json)),new("change",evidence.Id.ToString(),JsonSerializer.Serialize(evidence,CaseRepository.Json)),new("check",check.Id.ToString(),JsonSerializer.Serialize(check,CaseRepository.Json))],token:token).ConfigureAwait(false);
 }
 /// <summary>
 /// Disposes the direct client and the gate; a run still waiting on the gate at that time is not
 /// covered here.
 /// </summary>
 public void Dispose(){direct.Dispose();runGate.Dispose();}
}
