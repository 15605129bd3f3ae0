/*
 * Rebuilds the view model's in-memory state from the workspace and runs the user actions that
 * change it. ReloadAsync reads every stored record kind, works out pending counts and status text,
 * then calls Filter, which rebuilds the bound row collections and restores the selection;
 * UpdateCalendar fills the hearing list and the four-week workload from the same cards. Each
 * command runs its work through ExecuteAsync, saves or syncs through the repository or the server
 * sync helper, and then calls ReloadAsync, usually from a finally block, so the screen shows
 * whatever was saved even when a step throws. Selections are matched by case id and scope, and ids
 * go through the alias table first.
 */
using System.Linq;
using System.Text.Json;
using CaseTracker.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RawCredentialStore = CaseTracker.App.Services.CredentialStore;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Every list is replaced by a fresh load in a fixed order. Derived values such as the pending
    /// count and the status text are computed only after all their sources are loaded, and Filter
    /// runs last so the rows are built from the new data.
    /// </summary>
    public async Task ReloadAsync(CancellationToken token = default)
    {
        _allCards = await Workspace.LoadAsync<TrackedCase>(Repository, "case", token);
        _allChanges = await Workspace.LoadAsync<CaseChange>(Repository, "change", token);
        _allObservations = await Workspace.LoadAsync<Observation>(Repository, "observation", token);
        _legal = await Workspace.LoadAsync<LegalControlEntry>(Repository, "legal-control", token);
        // Records stored under the older "legal-order" kind are turned into legal control entries.
        // Each one takes the current Scope and the current provider name, and a null case or
        // request list becomes an empty one, so the history shows both kinds in one list.
        var legacy = await Workspace.LoadAsync<LegalControlDraft>(Repository, "legal-order", token);
        _legal.AddRange(legacy.Select(draft => new LegalControlEntry
        {
            Id = draft.Id,
            Scope = Scope,
            Provider = LegalProvider.Name,
            Cases = draft.CaseIds ?? [],
            Requests = draft.RequestIds ?? [],
            CreatedAt = draft.At,
            Status = draft.Status
        }));
        _checks = await Workspace.LoadAsync<CaseCheck>(Repository, "check", token);
        _aliases = await Workspace.LoadAsync<CaseAlias>(Repository, "case-alias", token);
        var preferences = await Workspace.LoadAsync<CasePreference>(Repository, "case-preference", token);
        // The preferences are keyed by case id. ToDictionary throws an ArgumentException if two
        // preferences share a CaseId.
        _preferences = preferences.ToDictionary(p => p.CaseId);
        var pendingUploads = await Workspace.LoadAsync<LocalUpload>(Repository, "local-upload", token);
        _pendingUploads = await Workspace.LoadAsync<PendingUpload>(Repository, "outbox", token);
        var pendingServer = await Workspace.LoadAsync<PendingServerRun>(Repository, "server-run", token);
        // Counts four kinds of unsent work: observations with a pending operation, local uploads,
        // checks awaiting publication, and queued server runs. For example, 2 + 1 + 0 + 3 gives 6.
        // The outbox entries in _pendingUploads are not part of this sum.
        var pending = _allObservations.Count(o => o.PendingOperationId is not null)
            + pendingUploads.Count
            + _checks.Count(c => c.PendingPublication)
            + pendingServer.Count;
        // This only ever sets the flag. A reload never clears it; SetClient and SignOutAsync reset
        // it.
        if (_allObservations.Any(o => o.LastStartErrorCode == "insufficient_funds"))
        {
            BillingRefused = true;
        }
        PendingCount = pending;
        // Picks one of three texts. When offline it shows the local-storage message whatever the
        // count. When connected it shows the nothing-to-send text if the count is zero, and
        // otherwise the count itself.
        SyncStatus = !IsConnected
            ? "Данные сохраняются на компьютере"
            : pending == 0 ? "Нет изменений для отправки" : $"Ожидает синхронизации: {pending}";
        // Only the first error is added to the status. An outbox upload error wins over a check
        // publication error, so a check error shows only when no upload carries an error.
        if (_pendingUploads.FirstOrDefault(o => o.Error is not null)?.Error is { } uploadError)
        {
            SyncStatus += ". " + uploadError;
        }
        else if (_checks.FirstOrDefault(c => c.PendingPublication && c.PublicationError is not null)?.PublicationError is { } checkError)
        {
            SyncStatus += ". " + checkError;
        }
        _runs = [];
        _snapshotHeaders = [];
        // Runs and snapshot headers are gathered from every scope in the workspace, not just the
        // current one. Each run is stored with the scope it came from.
        foreach (var scope in Workspace.Scopes)
        {
            _runs.AddRange((await Repository.LoadAsync<JsonElement>(scope, "run", token)).Select(r => (scope, r)));
            _snapshotHeaders.AddRange(await Repository.SnapshotHeadersAsync(scope, token));
        }

        // Reapplies the last search text, so a reload keeps the user's filter and selection.
        Filter(_search);
        RefreshAccess();
        UpdateDashboard();
        // The flag is set only after the rows, access and dashboard have been rebuilt.
        _registryLoaded = true;
        // Raises change notifications for every computed property that depends on the reloaded
        // data, so bindings read the new values. The commands whose CanExecute depends on this
        // data are refreshed after that.
        foreach (var property in new[]
                 {
                     nameof(HasCases), nameof(HasChanges), nameof(HasEvents), nameof(HasObservations), nameof(CaseCount), nameof(WorkspaceLabel),
                     nameof(ModeDescription), nameof(IsDemo), nameof(IsConnected), nameof(AccountLabel), nameof(AccountName),
                     nameof(AccountStatus), nameof(AccountButtonLabel), nameof(CanEdit), nameof(CanEditSelectedObservation), nameof(CanSync),
                     nameof(HasUnreadLawyerChanges), nameof(HasLegalHistory)
                 })
        {
            OnPropertyChanged(property);
        }
        SyncCommand.NotifyCanExecuteChanged();
        CheckAllCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Stores the text for later reloads and remembers the selected card and observation before the
    /// collections are cleared. It then rebuilds cases, changes, observations and legal history and
    /// restores the selection by id and scope.
    /// </summary>
    public void Filter(string? text)
    {
        _search = text;
        var selected = SelectedStage?.Card;
        var observation = SelectedObservation?.Item;
        // Copies the full lists into the working lists, so the row-building steps below do not
        // hold references to the loaded lists.
        _cards = [.. _allCards];
        _changes = [.. _allChanges];
        Cases.Clear();
        foreach (var row in PortfolioCases(text))
        {
            Cases.Add(row);
        }

        // The previous card is matched through its alias and against the current Scope only. If
        // nothing was selected, or the card is now in another scope, SelectedCase becomes null.
        SelectedCase = Cases.FirstOrDefault(c => c.Cards.Any(s => selected is not null && s.Id == ResolveCaseId(selected.Id) && s.Scope == Scope));
        if (selected is not null)
        {
            // Keeps the existing stage when the resolved card is not among the stages.
            SelectedStage = Stages.FirstOrDefault(s => s.Card.Id == ResolveCaseId(selected.Id) && s.Card.Scope == Scope) ?? SelectedStage;
        }
        Changes.Clear();
        // With UnreadOnly set, only unread changes are listed. In both modes the newest change
        // comes first.
        foreach (var change in _changes.Where(c => !UnreadOnly || !c.IsRead).OrderByDescending(c => c.At))
        {
            Changes.Add(new ChangeRow(change));
        }

        Observations.Clear();
        foreach (var item in _allObservations.OrderBy(o => o.Title))
        {
            Observations.Add(new ObservationRow(item));
        }
        LegalHistory.Clear();
        foreach (var item in _legal.OrderByDescending(e => e.CreatedAt))
        {
            LegalHistory.Add(new LegalHistoryRow(item));
        }
        // Restores the selected observation only if a row with the same id and scope still exists;
        // otherwise the selection becomes null.
        SelectedObservation = Observations.FirstOrDefault(o => observation is not null && o.Item.Id == observation.Id && o.Item.Scope == observation.Scope);

        UpdateCalendar();
        foreach (var property in new[] { nameof(HasChanges), nameof(HasObservations), nameof(CanRemoveObservation), nameof(HasUnreadLawyerChanges), nameof(HasLegalHistory) })
        {
            OnPropertyChanged(property);
        }
        CheckAllCommand.NotifyCanExecuteChanged();
        RunAllServerCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasCases));
        OnPropertyChanged(nameof(CaseCount));
        OnPropertyChanged(nameof(NoCases));
        OnPropertyChanged(nameof(NoSearchResults));
        OnPropertyChanged(nameof(WorkspaceLabel));
    }

    /// <summary>
    /// Lists the hearings of visible, non-archived cards. With a calendar date chosen, only that
    /// day is shown; with none, every hearing from today onward is shown, sorted by date and then
    /// time.
    /// </summary>
    private void UpdateCalendar()
    {
        CalendarEvents.Clear();
        DateOnly? day = CalendarDate is { } date ? DateOnly.FromDateTime(date.Date) : null;
        var all = _cards
            .Where(c => !c.Hidden && c.MonitoringMode != CaseTracker.Core.MonitoringMode.Archived)
            .SelectMany(CaseFacts.Events)
            .Where(e => CaseRow.IsHearing(e.Title))
            .ToList();
        foreach (var item in all.Where(e => day is { } selected ? e.Date == selected : e.Date >= DateOnly.FromDateTime(DateTime.Today))
                     .OrderBy(e => e.Date).ThenBy(e => e.Time))
        {
            CalendarEvents.Add(new EventRow(item));
        }
        Workload.Clear();
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Builds four seven-day buckets that start today. For example, a hearing 10 days ahead
        // falls in bucket 1, which covers days 7 to 13. Past hearings and those 28 or more days
        // ahead are counted in no bucket. The buckets use the whole list, not the selected day.
        var buckets = Enumerable.Range(0, 4).Select(i => (start: today.AddDays(i * 7), count: all.Count(e => e.Date >= today.AddDays(i * 7) && e.Date < today.AddDays((i + 1) * 7)))).ToList();
        foreach (var bucket in buckets)
        {
            // Each week row gets the largest of the four counts along with its own count, so all
            // rows are measured against the same peak.
            Workload.Add(new WeekLoad(bucket.start.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture), bucket.count, buckets.Max(b => b.count)));
        }
        OnPropertyChanged(nameof(HasEvents));
    }

    /// <summary>
    /// Ignores scopes that are not in the workspace. The id is resolved through the aliases before
    /// matching, and the current stage is kept if no stage matches.
    /// </summary>
    public void SelectCard(Guid id, string scope)
    {
        if (!Workspace.Contains(scope))
        {
            return;
        }
        id = ResolveCaseId(id);
        SelectedCase = Cases.FirstOrDefault(c => c.Cards.Any(s => s.Id == id && s.Scope == scope));
        SelectedStage = Stages.FirstOrDefault(s => s.Card.Id == id && s.Card.Scope == scope) ?? SelectedStage;
    }

    /// <summary>
    /// Resolves one step only. An id with no alias comes back unchanged, and the first alias whose
    /// From equals the id decides the result.
    /// </summary>
    private Guid ResolveCaseId(Guid id) => _aliases.FirstOrDefault(a => a.From == id)?.To ?? id;

    /// <summary>
    /// Unlike the observation save, demo mode throws here instead of returning quietly. The entry
    /// is saved under the current Scope, keyed by its id, and then everything is reloaded.
    /// </summary>
    public async Task RecordLegalControlAsync(LegalControlOrder order)
    {
        if (IsDemo)
        {
            throw new InvalidOperationException("Отправка писем недоступна в демонстрации.");
        }
        var entry = LegalControlEntry.Create(order, Scope);
        // The history names the provider the letter was sent to.
        entry.Provider = LegalProvider.Name;
        await Repository.SaveAsync(Scope, "legal-control", entry.Id.ToString(), entry);
        await ReloadAsync();
    }
    public Task AddObservationAsync(Observation observation, bool run) => SaveObservationAsync(observation, run, false);
    public Task UpdateObservationAsync(Observation observation, bool run) => SaveObservationAsync(observation, run, true);
    /// <summary>
    /// Saves the observation, pushes it to the server when it is outside the local scope, and then
    /// optionally starts a run. Demo mode returns without saving or any message.
    /// </summary>
    private async Task SaveObservationAsync(Observation observation, bool run, bool updating)
    {
        if (IsDemo)
        {
            return;
        }

        await ExecuteAsync(async token =>
        {
            // Checked before the save: an edit made while an earlier operation is still pending is
            // only stored and not pushed.
            var pending = _allObservations.FirstOrDefault(candidate => candidate.Id == observation.Id && candidate.Scope == observation.Scope && candidate.PendingOperationId is not null);
            var queued = updating && pending is not null;
            // A new request belongs to the current workspace. Outside the local scope every edit
            // becomes the request's pending body, which the push below sends to Soltedex.
            if (!updating) observation.Scope = Scope;
            // A new or changed schedule of a server request is saved without it first and enabled
            // through EnableSavedScheduleAsync, which shows its price and keeps the hourly guard.
            var savedSchedule = _allObservations.FirstOrDefault(c => c.Id == observation.Id && c.Scope == observation.Scope)?.Schedule ?? 0;
            // Example: a server request saved with schedule 0 and edited to 24 gives schedule 24.
            // It is stored with 0 and enabled with 24 after the push. In the local scope, or with
            // an unchanged schedule, this is 0 and the observation keeps its own value.
            var schedule = observation.Scope != Workspace.LocalScope && observation.Schedule != savedSchedule ? observation.Schedule : 0;
            if (schedule != 0) observation.Schedule = 0;
            if (observation.Scope != Workspace.LocalScope)
            {
                // Each save outside the local scope gets a new operation id and a fresh wire body,
                // which the reload then counts as pending.
                observation.PendingOperationId = Guid.NewGuid().ToString();
                observation.PendingBodyJson = observation.ToWire().ToJsonString();
            }
            await Repository.SaveAsync(observation.Scope, "observation", observation.Id.ToString(), observation, token);
            await ReloadAsync(token);
            if (!updating)
            {
                // For a new request, the first case with a card in the request's scope is
                // selected.
                SelectedCase = Cases.FirstOrDefault(c => c.Cards.Any(s => s.Scope == observation.Scope));
                var display = ObservationRow.EditableText(observation.Title);
                // If no row matches the id, the row is found by its edit text, input and court
                // name instead.
                SelectedObservation = Observations.FirstOrDefault(o => o.Item.Id == observation.Id && o.Item.Scope == observation.Scope)
                    ?? Observations.FirstOrDefault(o => o.Text == display && o.Item.Input == observation.Input && o.Item.CourtName == observation.CourtName);
            }

            // This write-access check runs after the local save and reload, so the edit is kept
            // locally even when this throws.
            if (observation.Scope != "local" && !Workspace.CanWriteServer(observation.Scope))
            {
                throw new InvalidOperationException("Войдите в аккаунт Soltedex на компьютере, который еще подключен к серверному пространству.");
            }
            if (queued)
            {
                Notify("Запрос отредактирован. Дождитесь завершения текущей проверки, затем запустите новую.");
            }
            else if (observation.Scope != Workspace.LocalScope)
            {
                try
                {
                    // The schedule is enabled only after the push succeeds. The reload in the
                    // finally block runs in any case, without the token, so the stored state shows
                    // even after a failed or cancelled push.
                    await new SoltedexSync(Repository, _soltedex!).PushAsync(observation, token);
                    if (schedule != 0) await EnableSavedScheduleAsync(observation.Id, schedule, false, token);
                }
                finally { await ReloadAsync(CancellationToken.None); }
            }
            if (run)
            {
                // A run starts even for a queued edit. The saved message is shown only when no
                // queued notice was given and no schedule was handed on.
                await RunManualAsync(observation, token);
            }
            else if (!queued && schedule == 0)
            {
                Notify(updating ? "Запрос сохранён." : "Запрос добавлен.");
            }
        }, false);
    }
    private bool CanCheckSelected() => CanEdit && SelectedStage is not null;

    [RelayCommand(CanExecute = nameof(CanCheckSelected))]
    private async Task CheckSelectedAsync()
    {
        // The card is captured before the work starts, because the reload in the finally block
        // rebuilds the stages.
        var selected = SelectedStage?.Card;
        if (selected is null)
        {
            return;
        }

        await ExecuteAsync(async token =>
        {
            if (selected.Scope != "local")
            {
                RequireServerScope(selected.Scope);
            }

            ProgressText = "Проверяем карточку на этом компьютере…";
            try
            {
                var check = await _manual.CheckCardAsync(selected, token);
                // Results are published right away only when the check says so and a client is
                // connected. Local uploads go out before checks.
                if (check.PendingPublication && IsConnected)
                {
                    var sync = new SoltedexSync(Repository, _soltedex);
                    await sync.PublishLocalUploadsAsync(token);
                    await sync.PublishChecksAsync(token);
                }
                // Success has two texts, depending on whether an older snapshot came back.
                // Cancellation and failure each have their own text, and only failure is shown as
                // an error.
                Notify(check.Status switch
                {
                    CaseCheckStatus.Success => check.OlderSnapshot ? "Получена более ранняя версия карточки. Текущие сведения сохранены." : "Проверка в приложении завершена. Результат сохранён в истории.",
                    CaseCheckStatus.Cancelled => "Проверка остановлена. Сохранённые сведения доступны.",
                    _ => "Проверка в приложении не удалась. Подробности сохранены в истории."
                }, check.Status == CaseCheckStatus.Failed);
            }
            finally
            {
                await ReloadAsync(CancellationToken.None);
                // Reselects the same card by id and scope after the rows are rebuilt.
                SelectCard(selected.Id, selected.Scope);
            }
        }, false);
    }

    public async Task RunServerForSelectedAsync(Observation request)
    {
        await ExecuteAsync(async token =>
        {
            // The same manual run path is used, but on the server.
            await RunManualAsync(request, token, onServer: true);
        }, false);
    }
    private bool CanRefreshHistory() => CanEdit && HasServerHistory;

    [RelayCommand(CanExecute = nameof(CanRefreshHistory))]
    private async Task RefreshHistoryAsync()
    {
        await ExecuteAsync(async token =>
        {
            try
            {
                // HasServerHistory is checked again inside the operation, since it can change
                // after the command was enabled. The background error is cleared only after a
                // successful sync.
                if (HasServerHistory)
                {
                    var sync = new SoltedexSync(Repository, _soltedex);
                    await sync.SyncAsync(null, token);
                    BackgroundExchangeError = "";
                }
            }
            finally
            {
                await ReloadAsync(CancellationToken.None);
            }
        }, false);
    }
    /// <summary>
    /// The command is enabled only if at least one card is visible and not archived, the same set
    /// the calendar and CheckAllAsync use.
    /// </summary>
    private bool CanCheckAll() => CanEdit && _cards.Any(c => !c.Hidden && c.MonitoringMode != CaseTracker.Core.MonitoringMode.Archived);

    [RelayCommand(CanExecute = nameof(CanCheckAll))]
    private async Task CheckAllAsync()
    {
        await ExecuteAsync(async token =>
        {
            var failures = new List<string>();
            var count = 0;
            try
            {
                // Iterates over a snapshot, so reloads or filtering during the awaits do not
                // change the loop.
                foreach (var card in _cards.Where(c => !c.Hidden && c.MonitoringMode != CaseTracker.Core.MonitoringMode.Archived).ToList())
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        var check = await _manual.CheckCardAsync(card, token);
                        if (check.Status == CaseCheckStatus.Failed)
                        {
                            failures.Add($"{card.Data.Case.Number}: {check.Error}");
                        }
                        else
                        {
                            count++;
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception error)
                    {
                        failures.Add($"{card.Data.Case.Number}: {error.Message}");
                    }
                }
                if (IsConnected)
                {
                    await new SoltedexSync(Repository, _soltedex).SyncAsync(null, token);
                }
                // Example: three checks succeed and one fails, so the text reports 3 completed and
                // 1 failed and then lists each failure line. The message is shown as an error only
                // when something failed.
                Notify($"Завершено проверок: {count}." + (failures.Count > 0 ? $" Не удалось: {failures.Count}." + "\n" + string.Join("\n", failures) : ""), failures.Count > 0);
            }
            finally
            {
                await ReloadAsync(CancellationToken.None);
            }
        }, false);
    }
    private bool CanCancel() => IsBusy;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _operation?.Cancel();

    [RelayCommand(CanExecute = nameof(CanSync))]
    private async Task SyncAsync()
    {
        await ExecuteAsync(async token =>
        {
            SyncStatus = "Синхронизируем дела и историю с Soltedex…";
            ProgressText = SyncStatus;
            var collectFailed = false;
            try
            {
                await _soltedex!.RefreshAccountAsync(token);
                var sync = new SoltedexSync(Repository, _soltedex);
                // Collects results only for active observations that the server knows (ServerUsn
                // is zero or more), that have no conflict and no pending operation. Observations
                // are read from the repository for the current Scope, not from the loaded list.
                foreach (var observation in await Repository.LoadAsync<Observation>(Scope, "observation", token))
                {
                    if (observation.Active && observation.ServerUsn >= 0 && !observation.Conflict && observation.PendingOperationId is null)
                    {
                        try
                        {
                            await sync.CollectAsync(observation, token);
                        }
                        catch (Exception error) when (error is HttpRequestException or SoltedexException
                                                      || error is OperationCanceledException && !token.IsCancellationRequested)
                        {
                            collectFailed = true;
                        }
                    }
                }
                await sync.SyncAsync(new Progress<string>(s => ProgressText = s), token);
                await RefreshBillingAsync(token);
                BackgroundExchangeError = "";
                LastExchange = "Обновлено: " + DateTime.Now.ToString("t");
            }
            finally
            {
                await ReloadAsync(CancellationToken.None);
            }
            // The message is built after the reload, so HasPendingSync uses the refreshed pending
            // count.
            Notify(collectFailed
                ? "Новые результаты серверных проверок пока не удалось получить." + (HasPendingSync ? " " + SyncResultMessage : "")
                : SyncResultMessage, collectFailed);
        }, false);
    }
    /// <summary>
    /// Counts outbox entries as well as PendingCount, because the outbox is not part of that sum.
    /// </summary>
    private bool HasPendingSync => PendingCount > 0 || _pendingUploads.Count > 0;
    private string SyncResultMessage => HasPendingSync
        ? "Часть данных ожидает отправки в Soltedex. Повторите синхронизацию."
        : "Дела и история синхронизированы с Soltedex.";
    private bool CanRunObservation() => CanEdit && SelectedObservation is not null;

    [RelayCommand(CanExecute = nameof(CanRunObservation))]
    private async Task RunObservationAsync()
    {
        var observation = SelectedObservation?.Item;
        if (observation is null)
        {
            return;
        }

        await ExecuteAsync(token => RunManualAsync(observation, token), false);
    }

    public async Task SignInAsync(string server, string login, string password)
    {
        await ExecuteAsync(token => SignInAsync(server, login, password, token), false);
    }

    /// <summary>
    /// Clears the billing and error state and disposes the old client before replacing it. Outside
    /// the test profile, session changes are saved through the credential store.
    /// </summary>
    private void SetClient(SoltedexClient client)
    {
        BackgroundExchangeError = "";
        _billing = null;
        BillingCaption = "";
        BillingRefused = false;
        _soltedex?.Dispose();
        _soltedex = client;
        SoltedexSignInRequired = false;
        if (!App.IsTestProfile)
        {
            client.SessionChanged = RawCredentialStore.Save;
        }
        RefreshAccess();
        foreach (var property in new[] { nameof(IsConnected), nameof(IsDemo), nameof(WorkspaceLabel), nameof(ModeDescription), nameof(AccountLabel), nameof(AccountName), nameof(AccountStatus), nameof(AccountButtonLabel) })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// Outside the test profile the stored credentials are cleared. The client is disposed, the
    /// account and billing state are reset, and the scope goes back to local before the reload.
    /// </summary>
    public async Task SignOutAsync()
    {
        await ExecuteAsync(async token =>
        {
            if (!App.IsTestProfile)
            {
                RawCredentialStore.Clear();
            }
            _soltedex?.Dispose();
            _soltedex = null;
            SoltedexSignInRequired = false;
            _scope = "local";
            AccountNotice = "";
            AccountNoticeOpen = false;
            BackgroundExchangeError = "";
            _billing = null;
            BillingCaption = "";
            BillingRefused = false;
            await ReloadAsync(token);
            Notify("Вы вышли. Серверные запросы в Soltedex продолжают выполняться, пока вы явно их не приостановите.", false);
        }, false);
    }

    /// <summary>
    /// Switches to the local scope and reloads, so every list shows local data.
    /// </summary>
    public async Task ShowMyDataAsync()
    {
        await ExecuteAsync(async token =>
        {
            _scope = "local";
            await ReloadAsync(token);
        }, false);
    }

    /// <summary>
    /// Needs both a connected client and write access to the scope; either one missing throws.
    /// </summary>
    private void RequireServerScope(string scope)
    {
        if (!IsConnected || !Workspace.CanWriteServer(scope))
        {
            throw new InvalidOperationException("Войдите в аккаунт Soltedex, которому принадлежит запрос или дело.");
        }
    }
    public async Task ChangeFindingAsync(int mode)
    {
        // The mode range is checked before the card and demo checks, so an out-of-range mode
        // throws even in demo mode or with no card selected.
        if (mode is < 0 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }
        var card = SelectedStage?.Card;
        if (card is null || IsDemo)
        {
            return;
        }

        await ExecuteAsync(async token =>
        {
            await SetCaseModeAsync(card, mode, token);
            // The case filter is reset to all cases so the card stays visible. The
            // card is then reselected because the save rebuilds the rows.
            CaseFilterIndex = 1;
            // Matches the card by its own id and scope without resolving aliases, unlike
            // SelectCard.
            SelectedCase = Cases.FirstOrDefault(c => c.Cards.Any(s => s.Id == card.Id && s.Scope == card.Scope));
            SelectedStage = Stages.FirstOrDefault(s => s.Card.Id == card.Id && s.Card.Scope == card.Scope);
        }, false);
    }
}
