/*
 * Brings the local repository in line with the Soltedex server and sends local work back to it,
 * for one account scope at a time. SyncAsync first pulls the case, request, check and event
 * resources page by page, each with its own stored cursor. It then folds the pulled runs and
 * relations into observations and sends queued observation edits, uploads, check results and
 * agreed server runs. Every outgoing write is saved locally with its operation id before it is
 * sent, so a resend after a lost response reuses the same key and body. A server run must first be
 * priced with QuoteAsync and then confirmed with StartQuotedAsync; StartAsync only refuses.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core;

public sealed class SoltedexSync
{
    /// <summary>
    /// Local store for every record kind handled here: observation, case, check, run, change,
    /// server-run, outbox and server-conflict, all keyed by scope.
    /// </summary>
    private readonly CaseRepository _repository;
    private readonly SoltedexClient _client;
    /// <summary>
    /// One slot, so two SyncAsync calls never interleave. Only SyncAsync takes it; the other public
    /// methods here run without it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SoltedexSync(CaseRepository repository, SoltedexClient client) { _repository = repository; _client = client; }
    /// <summary>
    /// Read again on every access, so it follows the current session. With no session, any method
    /// that touches it fails with a 401 SoltedexException before any work is done.
    /// </summary>
    private string Scope => _client.Session?.Scope ?? throw new SoltedexException(401, "Войдите в Soltedex.");

    public async Task SyncAsync(IProgress<string>? progress = null, CancellationToken token = default)
    {
        // Fails fast before queuing on the gate, so a cancelled token never waits behind another
        // sync.
        token.ThrowIfCancellationRequested();
        // The wait is outside the try, so if it is cancelled nothing was acquired and the finally
        // never releases a slot that was not taken.
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Order matters. The "check" resource is stored as "run" records, and
            // ProjectRunHistoryAsync below reads them, so all four pulls must finish first.
            foreach (string resource in new[] { "case", "request", "check", "event" })
            {
                // The default arm covers "event", the only remaining value in the array.
                progress?.Report(resource switch { "case" => "Обновляю карточки…", "request" => "Обновляю наблюдения…", "check" => "Загружаю историю проверок…", _ => "Обновляю уведомления…" });
                await PullAsync(resource, token).ConfigureAwait(false);
            }
            // Runs after all pulls so each observation gets the newest run and relation data from
            // this sync.
            await ProjectRunHistoryAsync(token).ConfigureAwait(false);
            // Conditions saved but not yet sent (an edit, or a request adopted from guest data) go
            // out before the uploads that refer to their requests.
            foreach (Observation pending in (await _repository.LoadAsync<Observation>(Scope, "observation", token).ConfigureAwait(false))
                .Where(o => o.PendingOperationId != null && !o.Conflict))
                await PushAsync(pending, token).ConfigureAwait(false);
            // Uploads go before check publication, and queued server runs are retried last.
            await PublishLocalUploadsAsync(token).ConfigureAwait(false);
            await PublishChecksAsync(token).ConfigureAwait(false);
            await RetryServerRunsAsync(token).ConfigureAwait(false);
            // Reached only when no step threw, so a partial sync is never recorded as a success.
            await _repository.RecordSyncSuccessAsync(Scope, token).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// For each local observation it picks the newest run by started_at and copies the run's time,
    /// summary and error onto the observation. It also rebuilds the linked case ids from relation
    /// records and writes every observation back in one commit.
    /// </summary>
    private async Task ProjectRunHistoryAsync(CancellationToken token)
    {
        var runs = await _repository.LoadAsync<JsonElement>(Scope, "run", token).ConfigureAwait(false);
        var relations = await _repository.LoadAsync<JsonElement>(Scope, "relation", token).ConfigureAwait(false);
        var observations = await _repository.LoadAsync<Observation>(Scope, "observation", token).ConfigureAwait(false);
        var records = new List<StoredRecord>();
        foreach (Observation observation in observations)
        {
            // Runs whose monitoring_request is missing or not a GUID never match. With no match,
            // FirstOrDefault gives a default JsonElement, whose ValueKind is Undefined.
            var latest = runs.Where(r => Guid.TryParse(SoltedexClient.String(r, "monitoring_request"), out Guid id) && id == observation.Id)
                .OrderByDescending(r => SoltedexClient.Number(r, "started_at")).FirstOrDefault();
            if (latest.ValueKind == JsonValueKind.Object)
            {
                // A start error stays until a run starts after the moment it was recorded.
                // Example: error at 1000 and the newest run started at 1100, so the three error
                // fields are cleared. A run started at 900 leaves them in place.
                if (observation.LastStartErrorAt is DateTimeOffset acknowledged &&
                    SoltedexClient.Number(latest, "started_at") > acknowledged.ToUnixTimeSeconds())
                {
                    observation.LastStartError = null;
                    observation.LastStartErrorCode = null;
                    observation.LastStartErrorAt = null;
                }
                // Uses finished_at when present and falls back to started_at, so a run still in
                // progress still shows its start time.
                long finished = SoltedexClient.Number(latest, "finished_at", SoltedexClient.Number(latest, "started_at"));
                // Zero, negative or out-of-range values leave LastRunAt as it was, rather than
                // letting FromUnixTimeSeconds throw.
                if (finished is > 0 and <= 253402300799L)
                    observation.LastRunAt = DateTimeOffset.FromUnixTimeSeconds(finished);
                observation.LastRunSummary = RunSummary(latest);
                // A conflicted observation keeps its conflict message, so the run's error_message
                // does not hide it.
                if (!observation.Conflict) observation.LastError = SoltedexClient.String(latest, "error_message");
            }
            // Only relations with is_broken equal to 0 count. Case ids that are missing or not
            // GUIDs become Guid.Empty and are dropped, and Distinct removes case ids repeated by
            // several relations.
            observation.CaseIds = relations.Where(r => Guid.TryParse(SoltedexClient.String(r, "monitoring_request"), out Guid id)
                && id == observation.Id && SoltedexClient.Number(r, "is_broken") == 0)
                .Select(r => Guid.TryParse(SoltedexClient.String(r, "monitoring_case"), out Guid id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty).Distinct().ToList();
            // Serialized after all changes above, so the stored record holds both the cleared
            // errors and the new case list.
            records.Add(new StoredRecord("observation", observation.Id.ToString(), JsonSerializer.Serialize(observation, CaseRepository.Json)));
        }
        await _repository.CommitAsync(Scope, records, token: token).ConfigureAwait(false);
    }

    /// <summary>The state of a server run in words, from its status, found and changed counts.</summary>
    public static string RunSummary(JsonElement latest) => SoltedexClient.Number(latest, "status") switch
    {
        0 => "Проверка выполняется",
        1 => $"Проверка завершена · найдено: {SoltedexClient.Number(latest, "cases_found")} · изменено: {SoltedexClient.Number(latest, "cases_changed")}",
        2 => "Проверка завершилась с ошибкой",
        3 => "Проверка завершена частично · проверены не все источники",
        _ => "Состояние проверки неизвестно"
    };

    /// <summary>
    /// Sends an observation's conditions to the server and replaces the local record with the
    /// confirmed version. The operation id and body are created only when absent and are saved
    /// before the request. If the response is lost, SyncAsync finds PendingOperationId set and
    /// resends the same bytes under the same key.
    /// </summary>
    public async Task PushAsync(Observation observation, CancellationToken token = default)
    {
        if (observation.Scope != Scope) throw new InvalidOperationException("Наблюдение принадлежит другой рабочей области.");
        if (observation.Conflict) throw new InvalidOperationException("Сначала разрешите конфликт условий с Soltedex.");
        // Keeps an existing key, so a retried push is the same operation to the server, not a
        // second edit.
        observation.PendingOperationId ??= Guid.NewGuid().ToString();
        // Freezes the body at first send. Later local edits do not change what a retry sends until
        // the pending fields are cleared at the end of this method.
        observation.PendingBodyJson ??= observation.ToWire().ToJsonString();
        // Saved before the network call, so a crash or cancel during the request still leaves the
        // observation queued for SyncAsync.
        await _repository.SaveAsync(Scope, "observation", observation.Id.ToString(), observation, token).ConfigureAwait(false);
        JsonElement result;
        try
        { result = await _client.RequestWireAsync(HttpMethod.Post, "/sync/v1/monitoring/request",
                observation.PendingBodyJson, observation.PendingOperationId, token).ConfigureAwait(false); }
        catch (SoltedexException error) when (error.IsRevisionConflict)
        { observation.Conflict = true; observation.LastError = error.Message;
            // Saved with CancellationToken.None so the conflict flag is stored even when the
            // caller's token is already cancelled. After this, SyncAsync skips the observation
            // until the conflict is resolved.
            await _repository.SaveAsync(Scope, "observation", observation.Id.ToString(), observation, CancellationToken.None).ConfigureAwait(false); throw; }
        if (!result.TryGetProperty("item", out JsonElement wire))
            throw new InvalidDataException("Сервер не подтвердил сохранение наблюдения.");
        // Passing the local observation as previous carries over its local-only fields, such as
        // start errors, CaseIds and run summary.
        var saved = MapObservation(wire, Scope, observation);
        if (saved.Id != observation.Id) throw new InvalidDataException("Сервер подтвердил другой запрос.");
        // A missing usn maps to -1 in MapObservation, so a reply without a revision is rejected
        // instead of storing an unversioned observation.
        if (saved.ServerUsn < 0) throw new InvalidDataException("Сервер не подтвердил ревизию запроса.");
        // Run and case data come from local projection, not from the request resource, so they are
        // copied from the pre-push record.
        saved.CaseIds = observation.CaseIds.ToList(); saved.LastRunAt = observation.LastRunAt;
        saved.LastRunSummary = observation.LastRunSummary;
        saved.LastError = observation.Conflict ? null : observation.LastError;
        // Clearing these marks the push as done. The next SyncAsync does not resend it, and
        // QuoteAsync no longer refuses the observation.
        saved.PendingOperationId = null; saved.PendingBodyJson = null;
        await _repository.SaveAsync(Scope, "observation", saved.Id.ToString(), saved, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Never starts anything; it always throws. A session whose Access says CanMonitor is false
    /// gets the "module not enabled" message. A null session or null Access compares as not false,
    /// so the caller is told to use the quote and confirm flow.
    /// </summary>
    public async Task StartAsync(Observation observation, CancellationToken token = default)
    {
        AccountSession? session = _client.Session;
        if (session?.Access?.CanMonitor == false)
            throw new InvalidOperationException("Серверный мониторинг не подключён. Включите модуль в кабинете Soltedex; проверки на компьютере доступны.");
        await Task.CompletedTask;
        throw new InvalidOperationException("Сначала получите расчёт стоимости и подтвердите серверный запуск.");
    }

    /// <summary>
    /// Prices a server run for an observation. The optional push goes first so the quote refers to
    /// conditions the server has confirmed, and the quoted usn must match the local revision. The
    /// result holds everything StartQuotedAsync checks later.
    /// </summary>
    public async Task<QuotedServerRequest> QuoteAsync(
        Observation observation, bool publishConditions = false, CancellationToken token = default)
    {
        Observation current = observation;
        if (publishConditions)
        {
            await PushAsync(observation, token).ConfigureAwait(false);
            // Reloads from the repository because PushAsync saved a new Observation object with
            // the server's usn and did not update the one passed in.
            Observation? reloaded = (await _repository.LoadAsync<Observation>(Scope, "observation", token).ConfigureAwait(false))
                .FirstOrDefault(o => o.Id == observation.Id);
            current = reloaded ?? throw new InvalidDataException("Наблюдение не найдено после сохранения на Soltedex.");
        }
        // A quote needs a confirmed, settled revision. An unsent edit or an open conflict would
        // price conditions the server does not have.
        if (current.Conflict || current.PendingOperationId != null)
            throw new InvalidOperationException("Сначала разрешите конфликт и сохраните условия мониторинга на Soltedex.");
        JsonElement result = await _client.RequestAsync(HttpMethod.Post,
            $"/sync/v1/monitoring/request/{current.Id}/quote", token: token).ConfigureAwait(false);
        BillingQuote quote = BillingQuote.Parse(result);
        // If request_usn is missing it defaults to -1. Example: local ServerUsn 12 and request_usn
        // 13 means the request changed on the server during quoting, so the quote is refused.
        long usn = SoltedexClient.Number(result, "request_usn", -1L);
        if (usn != current.ServerUsn)
            throw new InvalidOperationException("Условия изменились во время расчёта. Получите цену ещё раз.");
        string expiresAt = SoltedexClient.String(result, "request_expires_at")
            ?? throw new InvalidDataException("Soltedex не передал полный расчёт стоимости (request_expires_at).");
        // Parsed with RoundtripKind and converted to UTC before the comparison with UtcNow. Text
        // that is not a date makes Parse throw a FormatException.
        DateTimeOffset expires = DateTimeOffset.Parse(expiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
        if (expires <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("Срок расчёта истёк. Получите цену ещё раз.");
        // Stores scope and base usn so confirmation can detect an account switch or a change made
        // after the price was shown.
        return new QuotedServerRequest(current.Id, Scope, current.Title, current.ServerUsn, quote);
    }

    /// <summary>
    /// Turns a confirmed quote into a queued PendingServerRun and sends it. Every check is done
    /// before anything is written, so a refusal leaves no queue entry. The command is saved first,
    /// and its Id is the operation key, so RetryServerRunsAsync can resend it unchanged.
    /// </summary>
    public async Task StartQuotedAsync(QuotedServerRequest confirmed, CancellationToken token = default)
    {
        if (confirmed.Scope != Scope) throw new InvalidOperationException("Аккаунт изменился. Подтвердите запуск заново.");
        AccountSession? session = _client.Session;
        if (session?.Access?.CanMonitor == false) throw new InvalidOperationException("Модуль мониторинга не подключён.");
        // Refused locally with status 402, and the quote is attached so the caller can show the
        // price that could not be paid.
        if (!confirmed.Quote.CanAfford)
            throw new SoltedexException(402, "Не хватает средств для серверной проверки.", code: "insufficient_funds", quote: confirmed.Quote);
        var observations = await _repository.LoadAsync<Observation>(Scope, "observation", token).ConfigureAwait(false);
        var current = observations.FirstOrDefault(o => o.Id == confirmed.RequestId);
        // Compares against the quote's BaseUsn, not the object in memory. A push, conflict or pull
        // since quoting makes the user price the run again.
        if (current == null || current.Conflict || current.PendingOperationId != null || current.ServerUsn != confirmed.BaseUsn)
            throw new InvalidOperationException("Условия запроса изменились после расчёта. Получите цену и подтвердите запуск заново.");
        if (!current.Active)
            throw new InvalidOperationException("Серверный запрос приостановлен. Включите его перед запуском.");
        // At most one queued run per request. A second confirmation waits until sync settles the
        // first, so an unconfirmed run is not charged twice.
        if ((await _repository.LoadAsync<PendingServerRun>(Scope, "server-run", token).ConfigureAwait(false))
            .Any(p => p.RequestId == current.Id))
            throw new InvalidOperationException("Согласованный запуск этого запроса ожидает подтверждения Soltedex. Выполните синхронизацию.");
        // base_usn ties the run to the quoted conditions and max_amount caps the charge at the
        // quoted amount.
        var command = new PendingServerRun { Scope = Scope, RequestId = current.Id,
            WireBody = new JsonObject { ["base_usn"] = confirmed.BaseUsn,
                ["max_amount"] = confirmed.Quote.Amount }.ToJsonString() };
        // Saved before sending, so the run survives a crash and RetryServerRunsAsync can resend
        // it.
        await _repository.SaveAsync(Scope, "server-run", command.Id, command, token).ConfigureAwait(false);
        await SendServerRunAsync(command, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Resends every queued run. A SoltedexException other than 401, an HttpRequestException, an
    /// InvalidDataException, or a cancellation not caused by this token is swallowed, and the
    /// command stays or leaves as SendServerRunAsync decided. A 401, a cancellation of this token
    /// or any other exception stops the loop and reaches the caller.
    /// </summary>
    public async Task RetryServerRunsAsync(CancellationToken token = default)
    {
        var commands = await _repository.LoadAsync<PendingServerRun>(Scope, "server-run", token).ConfigureAwait(false);
        foreach (PendingServerRun command in commands)
        {
            try { await SendServerRunAsync(command, token).ConfigureAwait(false); }
            catch (SoltedexException error) when (error.Status != 401) { }
            catch (Exception error) when (error is HttpRequestException or InvalidDataException
                || error is OperationCanceledException && !token.IsCancellationRequested) { }
        }
    }

    private async Task SendServerRunAsync(PendingServerRun command, CancellationToken token)
    {
        // A command queued under another account is never sent with the current session.
        if (command.Scope != Scope) throw new InvalidDataException("Очередь запуска принадлежит другой рабочей области.");
        // Parses the stored body and reads max_amount and base_usn through BillingValue.Read. The
        // values are discarded, so this step matters only for what Read does with a missing or
        // malformed field. The body itself is sent unchanged.
        using (JsonDocument requestDocument = JsonDocument.Parse(command.WireBody))
        {
            BillingValue.Read(requestDocument.RootElement, "max_amount");
            BillingValue.Read(requestDocument.RootElement, "base_usn");
        }
        try
        {
            // command.Id is the operation key, so every resend of this command is the same
            // operation to the server.
            JsonElement result = await _client.RequestWireAsync(HttpMethod.Post,
                $"/sync/v1/monitoring/request/{command.RequestId}/track",
                command.WireBody, command.Id, token).ConfigureAwait(false);
            // The throw below lands in the general catch at the end of this method. That path
            // saves the message on the command and keeps it queued for a later retry.
            if (!result.TryGetProperty("item", out JsonElement item) ||
                !Guid.TryParse(SoltedexClient.String(item, "request"), out Guid requestId) || requestId != command.RequestId)
            {
                // A lost response may have been processed by Soltedex. Keep the
                // same key and bounded cap; never fabricate a charge/job result locally.
                throw new InvalidDataException("Soltedex не подтвердил согласованный запуск. Его ключ и предел списания сохранены для синхронизации.");
            }
            // Uses CancellationToken.None from here on. Once the server has accepted the run,
            // cancelling must not leave the command queued for a second send.
            Observation? observation = (await _repository.LoadAsync<Observation>(Scope, "observation", CancellationToken.None).ConfigureAwait(false))
                .FirstOrDefault(o => o.Id == command.RequestId);
            var changes = new List<StoredRecord>();
            if (observation != null)
            {
                observation.LastStartError = null;
                observation.LastStartErrorCode = null;
                observation.LastStartErrorAt = null;
                changes.Add(new StoredRecord("observation", observation.Id.ToString(),
                    JsonSerializer.Serialize(observation, CaseRepository.Json)));
            }
            // Clearing the start error and deleting the queued command happen in one commit, so a
            // crash between the two cannot occur.
            await _repository.CommitAsync(Scope, changes, deleted: new[] { ("server-run", command.Id) },
                token: CancellationToken.None).ConfigureAwait(false);
        }
        catch (SoltedexException error) when (error.IsBillingRefusal || (!error.RetryLater && error.Status != 401))
        {
            // Reached on a billing refusal, or on any SoltedexException that is neither
            // retry-later nor 401. The server's answer is final, so the command is removed and the
            // reason is kept on the observation.
            var observations = await _repository.LoadAsync<Observation>(Scope, "observation", CancellationToken.None).ConfigureAwait(false);
            Observation? observation = observations.FirstOrDefault(o => o.Id == command.RequestId);
            var changes = new List<StoredRecord>();
            if (observation != null)
            {
                observation.LastStartError = error.Message;
                observation.LastStartErrorCode = error.Code;
                // This timestamp is what ProjectRunHistoryAsync compares with later run start
                // times before it clears the error.
                observation.LastStartErrorAt = DateTimeOffset.UtcNow;
                observation.LastRunSummary = "Серверный запуск отклонён";
                changes.Add(new StoredRecord("observation", observation.Id.ToString(),
                    JsonSerializer.Serialize(observation, CaseRepository.Json)));
            }
            await _repository.CommitAsync(Scope, changes, deleted: new[] { ("server-run", command.Id) },
                token: CancellationToken.None).ConfigureAwait(false);
            // Rethrown after the commit, so the caller sees the refusal and the queue is already
            // cleaned up.
            throw;
        }
        catch (Exception error)
        {
            // Network failures, 401s, retry-later answers and unconfirmed replies keep the command
            // under the same Id and cap. The last message is stored for display.
            command.Error = error.Message;
            await _repository.SaveAsync(Scope, "server-run", command.Id, command, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public async Task CollectAsync(Observation observation, CancellationToken token = default)
    {
        // A fresh GUID key on every call, so each call is a separate operation. The response is
        // discarded.
        await _client.RequestAsync(HttpMethod.Post, $"/sync/v1/monitoring/request/{observation.Id}/collect", new JsonObject(), Guid.NewGuid().ToString(), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Publishes locally made checks, oldest first, each after its case's data. The first failure
    /// stores its message on that check and stops the loop, so later checks wait for the next sync.
    /// </summary>
    public async Task PublishChecksAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Captured once so every check in this pass is loaded and saved under the same scope.
        string scope = Scope;
        var cards = await _repository.LoadAsync<TrackedCase>(scope, "case", token).ConfigureAwait(false);
        var checks = await _repository.LoadAsync<CaseCheck>(scope, "check", token).ConfigureAwait(false);
        // The sort key is CheckedAt, then SnapshotStoredAt, then StartedAt, so checks without a
        // check time still have a place in the order.
        foreach (CaseCheck check in checks.Where(c => c.PendingPublication).OrderBy(c => c.CheckedAt ?? c.SnapshotStoredAt ?? c.StartedAt))
        {
            // Skipped while the case is absent locally or has no server revision (ServerUsn below
            // 0). Posting case data needs a base_usn.
            if (!cards.Any(c => c.Id == check.CaseId && c.ServerUsn >= 0)) continue;
            try { await PublishCheckAsync(scope, check, token).ConfigureAwait(false); }
            catch (Exception error)
            {
                // The sync status shows why the check is still waiting; the error then goes on as before.
                check.PublicationError = error.Message;
                // Saved with CancellationToken.None so the reason is recorded even when the
                // failure came from cancellation.
                await _repository.SaveAsync(scope, "check", check.Id.ToString(), check, CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }
    }

    /// <summary>
    /// Sends one check result. For a non-failed check it first publishes the case data it saw. The
    /// snapshot is sent raw for version 1 and as a gzip base64 envelope for version 2, and the
    /// check is marked published only after the server echoes its guid.
    /// </summary>
    private async Task PublishCheckAsync(string scope, CaseCheck check, CancellationToken token)
    {
        bool failed = check.Status == CaseCheckStatus.Failed;
        // Case data is published before the check so the server card reflects the facts the
        // check refers to.
        // A failed check has no snapshot and sends only its error.
        if (!failed)
            await PublishCaseDataAsync(check, token).ConfigureAwait(false);
        // OperationId is the idempotency key for the check post. Without it or a snapshot, the
        // check cannot be sent, and it stays pending with this message as its PublicationError.
        if (check.OperationId == null || check.SnapshotJson == null)
            throw new InvalidDataException("Снимок проверки отсутствует.");
        var body = new JsonObject
        {
            ["guid"] = check.Id.ToString(), ["monitoring_case"] = check.CaseId.ToString(), ["source"] = check.Executor,
            ["error_message"] = check.Error, ["have_changes"] = check.Changed
        };
        // Sends an explicit null so the server stores a failed check without a snapshot.
        if (failed) body["track_shot"] = null;
        else if (check.SnapshotVersion == 1)
        {
            // A version 1 snapshot is embedded as a JSON value. Clone is needed because the
            // element must outlive the disposed JsonDocument.
            using (JsonDocument legacy = JsonDocument.Parse(check.SnapshotJson))
                body["track_shot"] = JsonValue.Create(legacy.RootElement.Clone());
        }
        else if (check.SnapshotVersion == 2)
        {
            using JsonDocument snapshot = JsonDocument.Parse(check.SnapshotJson);
            JsonElement root = snapshot.RootElement;
            // A root that already has "format" is taken as a complete envelope. Any other root is
            // wrapped with the current format and schema.
            JsonNode envelope = root.TryGetProperty("format", out _) ? JsonNode.Parse(root.GetRawText())! : new JsonObject
            {
                ["format"] = CourtSnapshotDocument.Format, ["schema"] = CourtSnapshotDocument.Schema,
                ["body"] = JsonNode.Parse(root.GetRawText())
            };
            string envelopeJson = envelope.ToJsonString();
            body["track_shot_encoding"] = CourtSnapshotDocument.CompressedJsonEncoding;
            body["track_shot_schema"] = CourtSnapshotDocument.Schema;
            // The uncompressed envelope's UTF-8 byte count, not its character count. Example: the
            // envelope {"a":1} is 7 bytes.
            body["track_shot_original_size"] = Encoding.UTF8.GetByteCount(envelopeJson);
            body["track_shot_z"] = Compression.Gzip.CompressBase64(envelopeJson);
        }
        else throw new InvalidDataException("Неизвестный формат снимка проверки.");
        // The check's own OperationId is the key, so a resend after a lost reply is recognised by
        // the server.
        JsonElement result = await _client.RequestAsync(HttpMethod.Post, $"/sync/v1/monitoring/check/{check.Id}", body,
            check.OperationId, token).ConfigureAwait(false);
        if (!result.TryGetProperty("item", out JsonElement item) || ParseGuid(item, "guid") != check.Id)
            throw new InvalidDataException("Soltedex не подтвердил результат проверки.");
        // A confirmed check leaves the queue, so a later sync does not send it again.
        check.PendingPublication = false; check.Published = check.TrackPublished = true;
        // Saved with the caller's token. If this is cancelled after the server accepted, the check
        // stays pending and is resent under the same key.
        await _repository.SaveAsync(scope, "check", check.Id.ToString(), check, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Publishes the merged case data from a check in two phases. The first phase runs only when no
    /// body is stored: it fetches the server card, merges the check's snapshot into it, and saves
    /// the body and a new key on the check. The second phase posts that stored body. A lost reply
    /// is therefore resent byte for byte, and only a revision conflict clears it.
    /// </summary>
    private async Task PublishCaseDataAsync(CaseCheck check, CancellationToken token)
    {
        if (check.CasePublicationJson == null)
        {
            JsonElement wire = await _client.RequestAsync(HttpMethod.Get, $"/sync/v1/monitoring/case/{check.CaseId}",
                token: token).ConfigureAwait(false);
            var cards = await _repository.LoadAsync<TrackedCase>(Scope, "case", token).ConfigureAwait(false);
            TrackedCase? previous = cards.FirstOrDefault(c => c.Id == check.CaseId);
            if (ParseGuid(wire, "guid") != check.CaseId) throw new InvalidDataException("Soltedex вернул другую карточку.");
            // SaveCaseAsync commits the fetched card and its track checks before any merge, so the
            // local copy matches the base_usn sent below.
            TrackedCase card = await SaveCaseAsync(wire, previous, token).ConfigureAwait(false);
            if (card.Id != check.CaseId || card.ServerUsn < 0)
                throw new InvalidDataException("Soltedex не подтвердил версию карточки.");
            // If the server card was seen after this check ran, the check's facts are older. The
            // post is skipped, and OlderSnapshot is stored when PublishCheckAsync saves the check.
            if (card.LastSuccessAt is { } cardSeen && check.CheckedAt is { } checkAt && cardSeen > checkAt)
            {
                // The server projection already has newer shared facts.
                check.OlderSnapshot = true;
                await _repository.SaveAsync(Scope, "case", card.Id.ToString(), card, token).ConfigureAwait(false);
                return;
            }
            CanonicalCase current = MonitoringSnapshotSerializer.Deserialize(check.SnapshotJson, check.FinishedAt ?? check.StartedAt, card.Url)?.Canonical
                ?? throw new InvalidDataException("Данные сохранённой версии карточки повреждены.");
            // Refuses when the URL card keys differ, or when both sides have a UID and the
            // normalized UIDs differ. An empty UID on either side skips the UID test.
            if (CourtUrl.CardKey(current.Url) != CourtUrl.CardKey(card.Url) ||
                card.Data.Case.Uid.Length > 0 && current.Case.Uid.Length > 0 &&
                MonitoringRequestValidation.NormalizeUid(card.Data.Case.Uid) !=
                MonitoringRequestValidation.NormalizeUid(current.Case.Uid))
                throw new InvalidDataException("Карточка на сервере изменила идентичность. Полученная версия сохранена, сведения не заменены.");
            // The merge uses the card's LastSuccessAt as the reference time for deciding between
            // server and check facts.
            CanonicalCase updated = CaseDataMerge.Apply(card.Data, current, card.LastSuccessAt);
            var body = new JsonObject
            {
                ["guid"] = card.Id.ToString(),
                ["base_usn"] = card.ServerUsn,
                ["last_track_shot"] = JsonSerializer.Serialize(updated, CaseRepository.Json)
            };
            // Blank values are left out, so a field missing from the snapshot does not clear the
            // server's value.
            foreach ((string key, string value) in new[]
            {
                ("case_num", updated.Case.Number), ("case_uin", updated.Case.Uid),
                ("court_name", updated.Case.CourtName), ("judge", updated.Case.Judge),
                ("category", updated.Case.Category), ("trial_mark", updated.Case.CurrentState),
                ("trial_result", updated.Case.Result), ("court_id", updated.Case.CourtId),
                ("parser_id", updated.ParserId)
            })
                if (!string.IsNullOrWhiteSpace(value)) body[key] = value;
            // Dates are sent only when CaseFacts.Date can read them, in yyyy-MM-dd form.
            if (CaseFacts.Date(updated.Case.ReceiptDate) is { } receipt) body["receipt_date"] = receipt.ToString("yyyy-MM-dd");
            if (CaseFacts.Date(updated.Case.DecisionDate) is { } decision) body["trial_date"] = decision.ToString("yyyy-MM-dd");
            check.CasePublicationJson = body.ToJsonString();
            check.CasePublicationOperationId = Guid.NewGuid().ToString();
            // Stored before the post, so from here on every retry resends this exact body under
            // this key.
            await _repository.SaveAsync(Scope, "check", check.Id.ToString(), check, token).ConfigureAwait(false);
        }
        try
        {
            JsonElement result = await _client.RequestWireAsync(HttpMethod.Post, "/sync/v1/monitoring/case",
                check.CasePublicationJson, check.CasePublicationOperationId, token).ConfigureAwait(false);
            if (!result.TryGetProperty("item", out JsonElement item) || ParseGuid(item, "guid") != check.CaseId)
                throw new InvalidDataException("Soltedex не подтвердил обновление карточки.");
            var cards = await _repository.LoadAsync<TrackedCase>(Scope, "case", token).ConfigureAwait(false);
            TrackedCase? card = cards.FirstOrDefault(c => c.Id == check.CaseId);
            // The reply's usn is applied only if it is not older than the local one. A reply
            // without usn defaults to the local value, so it still passes.
            if (card != null && SoltedexClient.Number(item, "usn", card.ServerUsn) >= card.ServerUsn)
            {
                // A reply with a uri is handled as a full card and mapped and committed with its
                // tracks. Otherwise only the revision number is moved forward.
                if (!string.IsNullOrEmpty(SoltedexClient.String(item, "uri")))
                    card = await SaveCaseAsync(item, card, token).ConfigureAwait(false);
                else
                    card.ServerUsn = SoltedexClient.Number(item, "usn", card.ServerUsn);
                await _repository.SaveAsync(Scope, "case", card.Id.ToString(), card, token).ConfigureAwait(false);
            }
        }
        catch (SoltedexException error) when (error.IsRevisionConflict)
        {
            // Dropping the stored body and key makes the next attempt fetch the newer server card
            // and build a fresh merge against its usn.
            check.CasePublicationJson = null;
            check.CasePublicationOperationId = null;
            await _repository.SaveAsync(Scope, "check", check.Id.ToString(), check, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Builds the records for one card: the card itself plus one check per server track. Each check
    /// is written back into existing so later cards in the same pull see it. A track id already
    /// used by another case's check aborts the batch.
    /// </summary>
    private static List<StoredRecord> CaseRecords(TrackedCase card, Dictionary<Guid, CaseCheck> existing)
    {
        var records = new List<StoredRecord>
        {
            new("case", card.Id.ToString(), JsonSerializer.Serialize(card, CaseRepository.Json))
        };
        foreach (JsonElement track in card.ServerTracks)
        {
            Guid checkId = ParseGuid(track, "guid");
            CaseCheck? old = existing.GetValueOrDefault(checkId);
            if (old != null && old.CaseId != card.Id)
                throw new InvalidDataException("Идентификатор версии относится к другой карточке.");
            var check = old == null
                ? new CaseCheck { Id = checkId, Scope = card.Scope, CaseId = card.Id }
                : JsonSerializer.Deserialize<CaseCheck>(JsonSerializer.Serialize(old, CaseRepository.Json), CaseRepository.Json)!;
            check.Executor = SoltedexClient.String(track, "source") ?? "";
            // A track_is_failure of 0 means success; any other value means failure.
            check.Status = SoltedexClient.Number(track, "track_is_failure") == 0
                ? CaseCheckStatus.Success : CaseCheckStatus.Failed;
            check.Changed = SoltedexClient.Number(track, "have_changes") != 0;
            // Reset before reading the snapshot, so a track whose snapshot lacks a readable time
            // never keeps an older CheckedAt.
            check.CheckedAt = null;
            check.Error = null;
            string? snapshot = SoltedexClient.String(track, "track_shot");
            if (!string.IsNullOrEmpty(snapshot))
            {
                try
                {
                    using var html = JsonDocument.Parse(snapshot);
                    JsonElement root = html.RootElement;
                    string? parsedAt = SoltedexClient.String(root, "parsed_at") ?? SoltedexClient.String(root, "checked_at");
                    // Accepts only the exact shapes listed: a numeric offset or a literal Z, each
                    // with or without up to seven fractional digits, read with the invariant
                    // culture. Anything else leaves CheckedAt null.
                    if (parsedAt != null && DateTimeOffset.TryParseExact(parsedAt, new[]
                    { "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'" },
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
                        check.CheckedAt = parsed;
                    if (check.Status == CaseCheckStatus.Failed &&
                        SoltedexClient.String(root, "error_message") is { } error)
                        check.Error = error.Length > 1000 ? error[..1000] : error;
                }
                catch (JsonException) { }
            }
            if (DateTimeOffset.TryParse(SoltedexClient.String(track, "created_at"), out DateTimeOffset received))
                check.ReceivedAt = received;
            // Start and finish times are filled only for new checks, so existing local timing
            // survives a re-pull. With no time at all, StartedAt is DateTimeOffset.MinValue.
            if (old == null) { check.StartedAt = check.CheckedAt ?? check.ReceivedAt ?? DateTimeOffset.MinValue;
                check.FinishedAt = check.CheckedAt ?? check.ReceivedAt; }
            check.TrackPublished = true;
            // A check still waiting for local publication keeps its Published state and
            // PublicationError. Only settled checks are marked published.
            if (!check.PendingPublication) { check.Published = true; check.PublicationError = null; }
            existing[checkId] = check;
            records.Add(new StoredRecord("check", checkId.ToString(), JsonSerializer.Serialize(check, CaseRepository.Json)));
        }
        return records;
    }

    /// <summary>
    /// Maps a server card over its previous local version and commits it together with its track
    /// checks. All local checks are loaded so track ids can be checked against other cards.
    /// </summary>
    private async Task<TrackedCase> SaveCaseAsync(JsonElement wire, TrackedCase? previous, CancellationToken token)
    {
        TrackedCase card = MapCase(wire, Scope, previous);
        var existing = (await _repository.LoadAsync<CaseCheck>(Scope, "check", token).ConfigureAwait(false))
            .ToDictionary(c => c.Id);
        await _repository.CommitAsync(Scope, CaseRecords(card, existing), token: token).ConfigureAwait(false);
        return card;
    }

    /// <summary>
    /// Sends queued uploads one at a time until the repository has none left.
    /// </summary>
    public async Task PublishLocalUploadsAsync(CancellationToken token = default)
    {
        // The repository hands out one upload at a time, the one already in flight first, so a
        // resend after a lost response carries the same operation id and body.
        while (await _repository.PrepareUploadAsync(Scope, token).ConfigureAwait(false) is { } upload)
        {
            // A conflicting upload waits until the user keeps one of the two versions.
            if (upload.Conflict) return;
            // item_data is parsed from the stored wire body, so the exact saved content is sent on
            // every attempt.
            var payload = new JsonObject
            {
                ["resource"] = upload.Resource, ["item"] = upload.EntityId.ToString(),
                ["item_data"] = JsonNode.Parse(upload.WireBody)
            };
            JsonElement result;
            try
            {
                // upload.Id is the operation key, matching the resend rule described above.
                result = await _client.RequestAsync(HttpMethod.Post, "/sync/v1/upload",
                    payload, upload.Id, token).ConfigureAwait(false);
            }
            catch (SoltedexException error) when (error.IsRevisionConflict)
            {
                // Stored in the "outbox" kind with CancellationToken.None. The next pass through
                // this loop then meets the conflict and stops.
                upload.Conflict = true; upload.Error = error.Message;
                await _repository.SaveAsync(Scope, "outbox", upload.Id, upload, CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            // Acknowledges only when the reply holds item, item_data and a parsable item GUID.
            // Anything else throws, and the upload stays queued.
            if (!result.TryGetProperty("item", out JsonElement item) || !item.TryGetProperty("item_data", out JsonElement data) ||
                !Guid.TryParse(SoltedexClient.String(item, "item"), out Guid resultId))
                throw new InvalidDataException("Soltedex не подтвердил отправку файла.");
            await _repository.AcknowledgeUploadAsync(Scope, upload, data, resultId, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Pulls one resource from its stored cursor until has_more is false. Each page's records,
    /// removals and next cursor are committed in one call, so an interrupted pull resumes after the
    /// last committed page.
    /// </summary>
    private async Task PullAsync(string resource, CancellationToken token)
    {
        string scope = Scope;
        string? cursor = await _repository.CursorAsync(scope, resource, token).ConfigureAwait(false);
        // Observations with an unsent edit. Incoming server versions of them go to
        // "server-conflict" instead of overwriting the local edit.
        var pending = (await _repository.LoadAsync<Observation>(scope, "observation", token).ConfigureAwait(false))
            .Where(o => o.PendingOperationId != null).ToDictionary(o => o.Id);
        var previousRequests = resource == "request"
            ? (await _repository.LoadAsync<Observation>(scope, "observation", token).ConfigureAwait(false)).ToDictionary(o => o.Id)
            : new Dictionary<Guid, Observation>();
        var previousEvents = resource == "event"
            ? (await _repository.LoadAsync<CaseChange>(scope, "change", token).ConfigureAwait(false)).ToDictionary(c => c.Id)
            : new Dictionary<Guid, CaseChange>();
        var oldCards = resource == "case"
            ? (await _repository.LoadAsync<TrackedCase>(scope, "case", token).ConfigureAwait(false)).ToDictionary(c => c.Id)
            : new Dictionary<Guid, TrackedCase>();
        // If any local card lacks full track history, the cursor is dropped and all cards are
        // pulled again from the start.
        if (resource == "case" && oldCards.Values.Any(c => !c.ServerTracksIncluded))
            cursor = null; // Replay pages that lacked history until full resource payloads arrive.
        var checks = resource == "case"
            ? (await _repository.LoadAsync<CaseCheck>(scope, "check", token).ConfigureAwait(false)).ToDictionary(c => c.Id)
            : new Dictionary<Guid, CaseCheck>();
        // Page numbers 0 through 10000 are allowed, so 10001 pages at most, before it stops.
        // Earlier pages are already committed, so the next sync continues from the stored cursor.
        const int MaxPages = 10000;
        for (int pageNumber = 0; ; pageNumber++)
        {
            if (pageNumber > MaxPages)
                throw new InvalidDataException("Слишком много страниц синхронизации. Продолжите позже; прогресс сохранён.");
            // Cards travel one per page, since each may carry its whole track history. Other
            // resources come 100 per page.
            string query = "/sync/v1/monitoring/" + resource + (resource == "case" ? "?limit=1" : "?limit=100")
                + (cursor == null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
            JsonElement response = await _client.RequestAsync(HttpMethod.Get, query, token: token).ConfigureAwait(false);
            if (!response.TryGetProperty("items", out JsonElement items) || items.ValueKind != JsonValueKind.Array ||
                !response.TryGetProperty("has_more", out JsonElement more) ||
                more.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new InvalidDataException("Нужен актуальный курсорный контракт мониторинга Soltedex.");
            string? next = SoltedexClient.String(response, "next_cursor");
            // If has_more is true, a new, non-empty cursor is required. Getting the same cursor
            // back would fetch the same page forever.
            if (more.GetBoolean() && (string.IsNullOrEmpty(next) || next == cursor))
                throw new InvalidDataException("Сервер не вернул корректное продолжение синхронизации.");
            var records = new List<StoredRecord>();
            var removals = new List<(string Kind, string Id)>();
            foreach (JsonElement item in items.EnumerateArray())
            {
                // A bad GUID throws here, before the commit, so the whole page and its cursor are
                // left for the next sync.
                Guid id = ParseGuid(item, "guid");
                string kind = Kind(resource);
                if (Deleted(item)) { removals.Add((kind, id.ToString())); continue; }
                object value;
                if (resource == "request")
                {
                    if (pending.ContainsKey(id))
                    { records.Add(new StoredRecord("server-conflict", id.ToString(), item.GetRawText())); continue; }
                    value = MapObservation(item, scope, previousRequests.GetValueOrDefault(id));
                }
                else if (resource == "case")
                {
                    TrackedCase card = MapCase(item, scope, oldCards.GetValueOrDefault(id));
                    records.AddRange(CaseRecords(card, checks));
                    // Updating oldCards means a card repeated on a later page merges with its
                    // newest version. The checks dictionary is updated inside CaseRecords the same
                    // way.
                    oldCards[id] = card; continue;
                }
                else if (resource == "event")
                {
                    CaseChange change = MapEvent(item, scope);
                    // Read state is local only and is kept across re-pulls. New events start
                    // unread.
                    change.IsRead = previousEvents.GetValueOrDefault(id)?.IsRead ?? false;
                    value = change;
                }
                else value = item.Clone();
                records.Add(new StoredRecord(kind, id.ToString(), JsonSerializer.Serialize(value, CaseRepository.Json)));
            }
            // Revoked entries name a kind such as "monitoring_request", which becomes "request"
            // and is then mapped by Kind to "observation".
            if (response.TryGetProperty("revoked", out JsonElement revoked) && revoked.ValueKind == JsonValueKind.Array)
                foreach (JsonElement item in revoked.EnumerateArray())
                    if (Guid.TryParse(SoltedexClient.String(item, "entity_guid"), out Guid id) && SoltedexClient.String(item, "entity_kind") is { } sourceKind)
                        removals.Add((Kind(sourceKind.Replace("monitoring_", "")), id.ToString()));
            // resource and next are stored with this page's data, so the cursor never moves ahead
            // of what was saved.
            await _repository.CommitAsync(scope, records, null, resource, next, removals, token).ConfigureAwait(false);
            cursor = next; if (!more.GetBoolean()) break;
        }
    }

    /// <summary>
    /// Maps a server request to an Observation. Server fields are always taken from the wire, and
    /// local-only fields such as linked cases, run info and start errors come from previous when it
    /// is given.
    /// </summary>
    public static Observation MapObservation(JsonElement item, string scope, Observation? previous = null)
    {
        string? wireUrl = SoltedexClient.String(item, "filter_direct_case_url");
        string? wireNumber = SoltedexClient.String(item, "filter_uid");
        var observation = new Observation { Id = ParseGuid(item, "guid"), Scope = scope };
        // A direct URL wins, then a case UID, and otherwise the request is a filter.
        var wireKind = string.IsNullOrEmpty(wireUrl) ? string.IsNullOrEmpty(wireNumber)
            ? CaseTracker.Core.Parsing.MonitoringRequestKind.Filter : CaseTracker.Core.Parsing.MonitoringRequestKind.Uid
            : CaseTracker.Core.Parsing.MonitoringRequestKind.DirectUrl;
        observation.IsServer = previous?.IsServer ?? true;
        // A missing usn becomes -1, which PushAsync treats as an unconfirmed revision.
        observation.ServerUsn = SoltedexClient.Number(item, "usn", -1);
        observation.Title = SoltedexClient.String(item, "title") ?? "Запрос Soltedex";
        observation.Kind = wireKind;
        // Input follows the same priority: the URL, then the normalized case number (or the raw
        // one if normalization returns null), then filter_person, then an empty string.
        observation.Input = !string.IsNullOrWhiteSpace(wireUrl) ? wireUrl!
            : !string.IsNullOrWhiteSpace(wireNumber) ? ArbitrCaseNumber.Normalize(wireNumber) ?? wireNumber! : SoltedexClient.String(item, "filter_person") ?? "";
        observation.CourtUrl = SoltedexClient.String(item, "filter_court_url") ?? "";
        observation.CourtName = SoltedexClient.String(item, "filter_court_name") ?? "";
        observation.Schedule = (int)SoltedexClient.Number(item, "filter_type_num");
        // A missing is_active counts as active.
        observation.Active = SoltedexClient.Number(item, "is_active", 1) != 0;
        observation.ServerWireJson = item.GetRawText();
        observation.CaseIds = previous?.CaseIds.ToList() ?? new List<Guid>();
        observation.LastRunAt = previous?.LastRunAt;
        observation.LastRunSummary = previous?.LastRunSummary ?? "Ещё не проверялось";
        observation.LastStartError = previous?.LastStartError;
        observation.LastStartErrorCode = previous?.LastStartErrorCode;
        observation.LastStartErrorAt = previous?.LastStartErrorAt;
        // An explicit null leaves CaseKinds at its default instead of storing the text "null".
        if (item.TryGetProperty("filter_case_kinds", out JsonElement kinds) && kinds.ValueKind != JsonValueKind.Null)
            observation.CaseKinds = kinds.GetRawText();
        if (item.TryGetProperty("court_list", out JsonElement court) && court.ValueKind == JsonValueKind.Object
            && court.TryGetProperty("items", out JsonElement courtItems) && courtItems.ValueKind == JsonValueKind.Array)
            observation.Courts = JsonSerializer.Deserialize<List<CaseTracker.Core.Parsing.CourtSetItem>>(courtItems, CaseRepository.Json) ?? new();
        // Parsed with DateTime.TryParse under the current culture. Unparsable dates leave From and
        // Until unset.
        if (DateTime.TryParse(SoltedexClient.String(item, "filter_date_start"), out DateTime start)) observation.From = start;
        if (DateTime.TryParse(SoltedexClient.String(item, "filter_date_stop"), out DateTime stop)) observation.Until = stop;
        return observation;
    }

    /// <summary>
    /// Maps a server card over its previous local version. Server header fields fill only gaps left
    /// by the snapshot. An older revision returns previous unchanged, and track history is replaced
    /// only when the item carries a complete, validated "tracks" array.
    /// </summary>
    public static TrackedCase MapCase(JsonElement item, string scope, TrackedCase? previous = null)
    {
        // Fills a value only when it is blank, so snapshot data wins over the summary columns on
        // the wire.
        string Fill(string value, string field) => string.IsNullOrWhiteSpace(value) ? SoltedexClient.String(item, field) ?? "" : value;
        Guid guid = ParseGuid(item, "guid");
        if (previous != null && previous.Id != guid) throw new InvalidDataException("Soltedex вернул другую карточку.");
        long usn = SoltedexClient.Number(item, "usn", -1);
        // Example: local usn 7 and incoming 5 returns the local card untouched. An incoming usn of
        // -1, meaning unknown, is never skipped.
        if (previous != null && usn >= 0 && previous.ServerUsn > usn) return previous;
        List<JsonElement> tracks = previous?.ServerTracks ?? new List<JsonElement>();
        bool tracksIncluded = previous?.ServerTracksIncluded ?? false;
        if (item.TryGetProperty("tracks", out JsonElement tracksElement))
        {
            if (tracksElement.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Soltedex вернул некорректный список версий карточки.");
            tracks = new List<JsonElement>();
            var ids = new HashSet<Guid>();
            foreach (JsonElement track in tracksElement.EnumerateArray())
            {
                // Duplicate track ids, tracks of another card, or tracks missing either snapshot
                // field reject the whole card, so partial history is never stored.
                if (!ids.Add(ParseGuid(track, "guid"))) throw new InvalidDataException("Soltedex повторил идентификатор версии карточки.");
                if (track.TryGetProperty("monitoring_case", out _) && ParseGuid(track, "monitoring_case") != guid)
                    throw new InvalidDataException("Версия относится к другой карточке.");
                if (!track.TryGetProperty("track_shot", out JsonElement shot) ||
                    shot.ValueKind is not (JsonValueKind.String or JsonValueKind.Null) ||
                    !track.TryGetProperty("track_prior_shot", out JsonElement priorShot) ||
                    priorShot.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                    throw new InvalidDataException("Soltedex должен передавать полные версии карточки вместе с делом.");
                tracks.Add(track.Clone());
            }
            // track_count, when present, must equal the number of tracks received. A missing
            // track_count skips this test.
            if (item.TryGetProperty("track_count", out _) && SoltedexClient.Number(item, "track_count", -1) != tracks.Count)
                throw new InvalidDataException("Soltedex передал неполную историю версий карточки.");
            tracksIncluded = true;
        }
        string uri = SoltedexClient.String(item, "uri") ?? "";
        // An explicit null last_track_shot replaces the stored snapshot. A missing field keeps the
        // previous one.
        string? wireShot = item.TryGetProperty("last_track_shot", out _)
            ? SoltedexClient.String(item, "last_track_shot") : previous?.ServerSnapshotJson;
        CourtCaseSnapshot? canonicalSnapshot = MonitoringSnapshotSerializer.Deserialize(wireShot, DateTimeOffset.MinValue, uri);
        CanonicalCase data = canonicalSnapshot?.Canonical ?? new CanonicalCase();
        // Set only when non-blank text could not be read. An empty snapshot is not an error.
        string? snapshotError = !string.IsNullOrWhiteSpace(wireShot) && canonicalSnapshot?.Canonical == null
            ? "Данные карточки получены из Soltedex, но их формат не удалось прочитать." : null;
        data.Url = string.IsNullOrWhiteSpace(data.Url) ? uri : data.Url;
        data.ParserId = Fill(data.ParserId, "parser_id");
        CanonicalCaseHeader c = data.Case;
        c.Number = Fill(c.Number, "case_num"); c.Uid = Fill(c.Uid, "case_uin"); c.CourtId = Fill(c.CourtId, "court_id");
        c.CourtName = Fill(c.CourtName, "court_name"); c.Judge = Fill(c.Judge, "judge"); c.Category = Fill(c.Category, "category");
        c.CurrentState = Fill(c.CurrentState, "trial_mark"); c.Result = Fill(c.Result, "trial_result");
        if (string.IsNullOrWhiteSpace(c.ReceiptDate)) c.ReceiptDate = CourtDates.ToIsoDate(SoltedexClient.String(item, "receipt_date"));
        if (string.IsNullOrWhiteSpace(c.DecisionDate)) c.DecisionDate = CourtDates.ToIsoDate(SoltedexClient.String(item, "trial_date"));
        if (previous != null) data = CaseDataMerge.Apply(previous.Data, data, previous.LastSuccessAt);
        // If ParsedAt cannot be read, it falls back to the previous LastSuccessAt. The later of
        // the two wins, so the success time never moves backwards.
        DateTimeOffset? dataSeen = DateTimeOffset.TryParse(data.ParsedAt, out DateTimeOffset factsSeen) ? factsSeen : previous?.LastSuccessAt;
        if (previous?.LastSuccessAt is { } previousSeen && (dataSeen == null || previousSeen > dataSeen))
            dataSeen = previousSeen;
        // If the previous attempt is later than the last data, that attempt failed. Its time and
        // error are kept; otherwise the attempt time follows the data and the error is cleared.
        bool stale = previous?.LastAttemptAt is { } last && (dataSeen == null || last > dataSeen.Value);
        return new TrackedCase
        {
            Id = ParseGuid(item, "guid"), Scope = scope, Url = uri,
            Title = previous?.Title ?? CaseFacts.Title(data),
            Data = data, Hidden = previous?.Hidden ?? false,
            MonitoringMode = (int)SoltedexClient.Number(item, "monitoring_mode"), LastSuccessAt = dataSeen,
            LastAttemptAt = stale ? previous?.LastAttemptAt : dataSeen,
            LastError = stale ? previous?.LastError : null,
            ImportedAt = previous?.ImportedAt,
            AddedAt = previous?.AddedAt ?? previous?.ImportedAt ?? DateTimeOffset.UtcNow,
            ServerUsn = usn, ServerTracks = tracks, ServerTracksIncluded = tracksIncluded, ServerSnapshotJson = wireShot,
            SnapshotReadError = snapshotError
        };
    }

    /// <summary>
    /// Maps a server event to a CaseChange with a readable title chosen by kind and a description
    /// built from case_num and detail.
    /// </summary>
    private static CaseChange MapEvent(JsonElement item, string scope)
    {
        string? wireCaseId = SoltedexClient.String(item, "monitoring_case");
        return new CaseChange
        {
            Id = ParseGuid(item, "guid"), Scope = scope,
            CaseId = Guid.TryParse(wireCaseId, out Guid caseId) ? caseId : null,
            At = DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(SoltedexClient.Number(item, "occurred_at", DateTimeOffset.UtcNow.ToUnixTimeSeconds()), 0L, 253402300799L)), Title = SoltedexClient.String(item, "kind") switch
            {
                "new_case" => "Найдено новое дело", "new_stage" => "Новая стадия", "hearing" => "Изменилось заседание",
                "decision" => "Опубликован результат", "error" => "Проблема проверки", "recovered" => "Проверка снова работает", _ => "Обновлены сведения дела"
            },
            Description = string.Join(" · ", new[] { SoltedexClient.String(item, "case_num"), SoltedexClient.String(item, "detail") }.Where(v => !string.IsNullOrWhiteSpace(v))),
            EventKind = SoltedexClient.String(item, "kind") ?? "",
            IsError = SoltedexClient.String(item, "kind") == "error"
        };
    }

    /// <summary>
    /// Local record kind of a server resource. The server's checks are runs of a request; the
    /// per-case "check" records are built from the tracks that come with each case.
    /// </summary>
    private static string Kind(string resource) => resource switch { "request" => "observation", "check" => "run", "event" => "change", _ => resource };
    /// <summary>
    /// Only JSON true or a non-zero integer that fits in Int64 counts as deleted. A string such as
    /// "true" does not.
    /// </summary>
    private static bool Deleted(JsonElement item) => item.TryGetProperty("is_deleted", out JsonElement value)
        && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long n) && n != 0);
    /// <summary>
    /// Missing or malformed GUIDs throw InvalidDataException, which aborts the page or reply being
    /// processed.
    /// </summary>
    private static Guid ParseGuid(JsonElement item, string field) => Guid.TryParse(SoltedexClient.String(item, field), out Guid id) ? id : throw new InvalidDataException("Сервер вернул запись без корректного GUID.");
}
