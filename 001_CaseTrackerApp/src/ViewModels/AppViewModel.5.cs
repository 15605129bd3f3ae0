/*
 * Adds the user commands for cases and monitoring requests (observations): importing a card from a
 * file, hiding and restoring cases, removing a local request, switching to demo data and changing
 * a request's schedule on the server. Most commands run their body through ExecuteAsync with a
 * cancellation token, write through Repository, call ReloadAsync so the lists match storage, and
 * then Notify the user. The court searches capture Scope before their server request and throw if
 * it differs afterward, so results fetched for a previous account are discarded. The conflict
 * methods fetch the server copy of a request or case, and the accept methods store it locally.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using CaseTracker.App.Services;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel : ObservableObject, IDisposable
{
    public bool InteractionOpen => _interactionDepth > 0;

    /// <summary>
    /// Begin and End work as a nesting counter. EndInteraction clamps at zero, so Begin, End, End
    /// leaves depth 0 and InteractionOpen false rather than going negative.
    /// </summary>
    public void BeginInteraction() => _interactionDepth++;
    public void EndInteraction() => _interactionDepth = Math.Max(0, _interactionDepth - 1);

    public string[] CaseFilters => PortfolioLabels.Filters;
    public string[] CaseSorts => PortfolioLabels.Sorts;
    public string[] CaseModes => PortfolioLabels.Modes;

    /// <summary>
    /// Each change is tested on its own as a one-element list, so two unread changes of the same
    /// case add 2 to the count.
    /// </summary>
    public int UnreadCount => _allChanges.Count(IsUnreadCaseChange);
    /// <summary>The predicate of LegalControl.UnreadCaseIds: an unread change of a case that is not an error.</summary>
    private static bool IsUnreadCaseChange(CaseChange change) => LegalControl.UnreadCaseIds([change]).Count > 0;
    /// <summary>
    /// The `!= false` test treats a missing session, access or CanMonitor value as allowed. Only an
    /// explicit false blocks monitoring while connected.
    /// </summary>
    public bool CanMonitorOnServer => IsConnected && _soltedex?.Session?.Access?.CanMonitor != false;

    public event Action<CaseChange>? NewChange;

    public async Task ImportAsync(string url, string content)
        => await ExecuteAsync(async token =>
        {
            // Import is refused while the demo scope is shown, so file cards never land among the
            // fictional data.
            if (IsDemo) throw new InvalidOperationException("Сначала вернитесь к своим делам.");
            var card = await _manual.ImportAsync(Scope, url, content, token);
            await ReloadAsync(token);
            // Selection happens after the reload so the imported card is looked up in the
            // refreshed list.
            SelectCard(card.Id, card.Scope);
            Notify(IsConnected
                ? "Карточка загружена из файла и ожидает отправки в Soltedex."
                : "Карточка загружена из файла и сохранена в приложении.");
        });

    public async Task HideSelectedAsync()
        => await ExecuteAsync(async token =>
        {
            // Returns silently when in demo, when no stage is selected, or when the card's scope
            // is not part of Workspace.
            if (IsDemo || SelectedStage?.Card is not { } card ||
                !Workspace.Contains(card.Scope)) return;
            card.Hidden = true;
            // Saves under the card's own scope, which can differ from the current Scope.
            await Repository.SaveAsync(card.Scope, "case", card.Id.ToString(), card, token);
            await ReloadAsync(token);
            Notify("Дело убрано из списка. Его можно вернуть в настройках; версии карточки сохранены.");
        });

    public async Task RestoreHiddenAsync()
        => await ExecuteAsync(async token =>
        {
            // Only cases of the current Scope are loaded. Each one is saved separately, so a
            // cancellation partway through leaves some cases restored and others still hidden.
            var cases = await Repository.LoadAsync<TrackedCase>(Scope, "case", token);
            foreach (var card in cases.Where(c => c.Hidden))
            {
                card.Hidden = false;
                await Repository.SaveAsync(card.Scope, "case", card.Id.ToString(), card, token);
            }
            await ReloadAsync(token);
            Notify("Скрытые дела возвращены в список.");
        });

    public async Task RemoveObservationAsync()
        => await ExecuteAsync(async token =>
        {
            var observation = SelectedObservation?.Item;
            // Removal requires the request and the current scope both to be "local" and demo mode
            // to be off; server requests are never deleted here.
            if (observation?.Scope != "local" || Scope != "local" || IsDemo) return;
            // The commit carries only a deletion key for this observation, so cases and history
            // stay in storage.
            await Repository.CommitAsync(observation.Scope, [], null, null, null,
                [("observation", observation.Id.ToString())], token);
            await ReloadAsync(token);
            Notify("Локальный запрос удалён. Полученные дела и история сохранены.");
        });

    public async Task ShowDemoAsync()
        => await ExecuteAsync(async token =>
        {
            await DemoData.SeedAsync(Repository, token);
            // The scope switches to "demo" after seeding and before the reload, so the reload
            // reads the seeded data.
            _scope = "demo";
            await ReloadAsync(token);
            SelectedCase = Cases.FirstOrDefault();
            Notify("Это вымышленные примеры. Чтобы работать со своими делами, нажмите «Вернуться к моим данным».");
        });

    public async Task SaveScheduleAsync(Observation original, int schedule, bool active)
        => await ExecuteAsync(async token =>
        {
            if (!IsConnected) throw new InvalidOperationException("Для расписания войдите в Soltedex.");
            if (active && !CanMonitorOnServer)
                throw new InvalidOperationException("Модуль мониторинга не подключён. Подключите его в кабинете Soltedex.");
            RequireServerScope(original.Scope);
            if (original.PendingOperationId != null || original.Conflict)
                throw new InvalidOperationException("Сначала синхронизируйте или разрешите конфликт текущих условий.");
            // Approval is asked only when activating with a positive schedule. If
            // ApproveScheduleAsync returns false, the method stops with "Расписание не изменено.".
            // A schedule of 0 or an inactive request skips the approval step.
            var scheduleChanged = active && schedule > 0;
            if (scheduleChanged)
            {
                scheduleChanged = !await ApproveScheduleAsync(original, schedule, token);
            }
            if (scheduleChanged) { Notify("Расписание не изменено."); return; }
            // The JSON round trip makes a separate copy, so the edits below are made on the copy
            // and not on the caller's object.
            original = JsonSerializer.Deserialize<Observation>(
                    JsonSerializer.Serialize(original, CaseRepository.Json), CaseRepository.Json)!;
            original.Schedule = schedule;
            original.Active = active;
            // A fresh operation id and the wire body are recorded on the copy before PushAsync,
            // marking it as pending.
            original.PendingOperationId = Guid.NewGuid().ToString();
            original.PendingBodyJson = original.ToWire().ToJsonString();
            try
            {
                await new SoltedexSync(Repository, _soltedex!).PushAsync(original, token);
                Notify("Сервер подтвердил новые условия запроса.");
            }
            finally { await ReloadAsync(CancellationToken.None); }
        });

    public async Task<IReadOnlyList<CourtSetCourt>> SearchCourtsAsync(string query)
        => (await SearchCourtsPageAsync(query, "name", "", 0)).Items;
    public async Task<CourtSearchPage> SearchCourtsPageAsync(
        string query, string field, string type, int offset,
        CancellationToken token = default)
    {
        if (!IsConnected) throw new InvalidOperationException("Войдите в Soltedex.");
        // Only three search fields are accepted, and a negative offset is rejected before any
        // request is sent.
        if (field is not ("name" or "code" or "address") || offset < 0)
            throw new ArgumentException("Проверьте параметры поиска суда.");
        var scope = Scope;
        var body = new JsonObject { ["limit"] = 50, ["offset"] = offset };
        // A blank or whitespace query sends no field filter, so every court of the type is listed.
        if (query.Trim().Length > 0)
            body[field] = new JsonObject { ["value"] = query.Trim(), ["match"] = "contains" };
        if (type.Length > 0) body["court_type"] = type;
        var response = await _soltedex!.RequestAsync(HttpMethod.Post, "/sync/v1/courts/search", body, null, token);
        if (scope != Scope) throw new InvalidOperationException("Аккаунт изменился. Повторите поиск.");
        // The server may answer with a bare array or with an object holding "items".
        var items = response.ValueKind == JsonValueKind.Array ? response : response.GetProperty("items");
        var courts = items.EnumerateArray().Select(item => new CourtSetCourt
        {
            ExternalId = (int)SoltedexClient.Number(item, "id"), Name = SoltedexClient.String(item, "name") ?? "Суд",
            Code = SoltedexClient.String(item, "code"), Website = SoltedexClient.String(item, "website"),
            Type = item.TryGetProperty("court_type", out var kind) && kind.ValueKind == JsonValueKind.Object
                ? SoltedexClient.String(kind, "code") : SoltedexClient.String(item, "court_type"),
            Extra = item.TryGetProperty("address", out var address) ? new() { ["address"] = address.Clone() } : new()
        }).ToList();
        var total = response.ValueKind == JsonValueKind.Array ? courts.Count
            : (int)SoltedexClient.Number(response, "total", courts.Count);
        // Rejects inconsistent pages. For example, offset 50 with 20 courts and total 60 gives 70
        // > 60 and throws. An empty page below the total, a different echoed offset, or a court
        // without a positive id or a name also throws.
        if (total < offset + courts.Count ||
            (response.ValueKind == JsonValueKind.Object &&
             (SoltedexClient.Number(response, "offset", offset) != offset ||
              (courts.Count == 0 && offset < total))) ||
            courts.Any(c => c.ExternalId is not > 0 || string.IsNullOrWhiteSpace(c.Name)))
            throw new InvalidDataException("Soltedex вернул неполную страницу судов.");
        // The next offset is offset plus the count received, e.g. 50 + 20 = 70.
        return new CourtSearchPage(courts, total, offset + courts.Count);
    }
    public async Task<IReadOnlyList<(string Code, string Name)>> CourtTypesAsync(
        CancellationToken token = default)
    {
        // When disconnected, returns an empty list instead of throwing, unlike the court search.
        if (!IsConnected) return [];
        var scope = Scope;
        var response = await _soltedex!.RequestAsync(
            HttpMethod.Get, "/sync/v1/courts/court-types", token: token);
        if (scope != Scope) throw new InvalidOperationException("Аккаунт изменился. Повторите поиск.");
        // Entries missing either a code or a name are dropped.
        return (response.ValueKind == JsonValueKind.Array ? response
                : response.GetProperty("items")).EnumerateArray()
            .Select(item => (SoltedexClient.String(item, "code") ?? "", SoltedexClient.String(item, "name") ?? ""))
            .Where(t => t.Item1.Length > 0 && t.Item2.Length > 0).ToList();
    }

    public async Task<Observation?> ConflictVersionAsync(Observation observation)
    {
        // version stays null unless the lambda reaches the mapping step.
        Observation? version = null;
        await ExecuteAsync(async token =>
        {
            RequireServerScope(observation.Scope);
            var data = await _soltedex!.RequestAsync(HttpMethod.Get, $"/sync/v1/monitoring/request/{observation.Id}", token: token);
            // The server data is mapped into the session's scope, with the local observation
            // passed in alongside it.
            version = SoltedexSync.MapObservation(data, _soltedex.Session!.Scope, observation);
        });
        return version;
    }

    public async Task AcceptConflictAsync(Observation server)
        => await ExecuteAsync(async token =>
        {
            // Refuses when the session is gone or belongs to another scope than the server copy.
            if (!IsConnected || server.Scope != _soltedex!.Session!.Scope)
                throw new InvalidOperationException("Рабочая область изменилась.");
            // A single commit stores the server observation and deletes its "server-conflict"
            // entry.
            await Repository.CommitAsync(
                server.Scope, [new("observation", server.Id.ToString(), JsonSerializer.Serialize(server, CaseRepository.Json))],
                null, null, null, [("server-conflict", server.Id.ToString())], token);
            await ReloadAsync(token);
            Notify("Приняты условия Soltedex. Можно изменить их заново.");
        });

    public async Task<TrackedCase?> CaseConflictVersionAsync()
    {
        TrackedCase? candidate = null;
        await ExecuteAsync(async token =>
        {
            // Leaves candidate null when no case conflict is flagged or no stage is selected.
            if (!HasCaseConflict || SelectedStage is not { } stage) return;
            RequireServerScope(stage.Card.Scope);
            var data = await _soltedex!.RequestAsync(HttpMethod.Get, $"/sync/v1/monitoring/case/{stage.Card.Id}", token: token);
            candidate = SoltedexSync.MapCase(data, stage.Card.Scope, stage.Card);
            // A negative ServerUsn is treated as a missing revision, and the version is not
            // returned.
            if (candidate.ServerUsn < 0) throw new InvalidDataException("Soltedex не передал ревизию дела.");
        });
        return candidate;
    }

    public async Task AcceptCaseConflictAsync(TrackedCase? server)
        => await ExecuteAsync(async token =>
        {
            // A null server copy is rejected with the same workspace message.
            if (server is null || !IsConnected || server.Scope != _soltedex!.Session!.Scope)
                throw new InvalidOperationException("Рабочая область изменилась.");
            await ResolveCaseConflictAsync(server, token);
        });

    public void Dispose()
    {
        // Cancels the running operation first, then disposes the import and server clients.
        _operation?.Cancel();
        _manual.Dispose();
        _soltedex?.Dispose();
    }

    public string LegalProviderName => LegalProvider.Name;

    /// <summary>
    /// The N0 format prints the prices with group separators and no decimals.
    /// </summary>
    public string LegalTerms =>
        $"Предварительно: {LegalProvider.First:N0} ₽/мес. за первое дело или запрос по участникам, " +
        $"{LegalProvider.Next:N0} ₽ за каждый следующий. До {LegalProvider.IncludedSources} источников " +
        $"в запросе по участникам, далее по {LegalProvider.ExtraSource:N0} ₽. Поиск по региону и стране — по согласованию. " +
        "Окончательные условия согласует поставщик.";
}
