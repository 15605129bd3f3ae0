/*
 * Backs the main window's bindings: account and billing state, approval of server schedules,
 * server runs, court-set catalogue calls, and many derived flags and captions. Calls to the remote
 * client first capture the current client and Scope. After the await they compare both again and
 * drop or reject the result if the account changed in between. Enabling a schedule follows a fixed
 * chain: reload the saved observation, approve it (quote, billing refresh, user confirmation),
 * then mark a pending operation and push it. The flags and captions are recomputed on every read
 * from the session, busy state and collections, so they cache nothing.
 */
using System.Text.Json;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Last billing summary fetched, reset to null when there is no session, in demo mode, or when
    /// a refresh for the current account fails.
    /// </summary>
    private BillingSummary? _billing;
    private readonly ManualMonitoring _manual;
    private readonly Func<SoltedexClient> _createSoltedexClient;
    /// <summary>
    /// Current remote client. IsConnected means its Session is non-null, and async methods compare
    /// against it by reference to notice an account switch during an await.
    /// </summary>
    private SoltedexClient? _soltedex;
    private CancellationTokenSource? _operation;
    private bool _updatingStages;
    private int _interactionDepth;
    private bool _registryLoaded;

    [ObservableProperty] private bool _billingRefused;

    public Func<ServerRunPlan, CancellationToken, Task<bool>>? ConfirmServerRun { get; set; }
    /// <summary>
    /// Supplied by the view to show schedule costs; ApproveScheduleAsync throws when it is null
    /// rather than enabling a schedule without confirmation.
    /// </summary>
    public Func<string, CancellationToken, Task<bool>>? ConfirmServerSchedule { get; set; }
    /// <summary>
    /// The null-forgiving access is guarded by IsConnected, which already requires a non-null
    /// client with a session.
    /// </summary>
    public Uri? TopUpUri => IsConnected ? _soltedex!.SubscriptionsUri : null;
    public bool HasBillingAccount => IsConnected && !IsDemo;

    /// <summary>
    /// True only when the observation carries stored server wire JSON whose filter_type_num is 3;
    /// an observation with null wire JSON yields false.
    /// </summary>
    public static bool HasConfirmedHourlySchedule(Observation request)
    {
        var wire = request.ServerWireJson;
        return wire is not null &&
               SoltedexClient.Number(JsonSerializer.Deserialize<JsonElement>(wire), "filter_type_num") == 3;
    }

    /// <summary>
    /// Uses the same filter as RunAllServerAsync, so the command is enabled only when editing and
    /// server monitoring are allowed and that batch would be non-empty.
    /// </summary>
    private bool CanRunAllServer => CanEdit && CanMonitorOnServer && _allObservations
        .Any(o => o.Active && o.ServerUsn >= 0 && !o.Conflict && o.PendingOperationId is null &&
                  Workspace.CanWriteServer(o.Scope));

    public async Task RefreshBillingAsync(CancellationToken token = default)
    {
        // Client and scope are snapshotted before awaiting so that a reply meant for a previous
        // account can be recognised and dropped.
        var client = _soltedex;
        var targetScope = Scope;
        // Without a session, or in demo mode, billing is cleared and no network call is made.
        if (client?.Session is null || IsDemo)
        {
            _billing = null;
            BillingCaption = "";
            return;
        }
        try
        {
            var summary = await client.GetBillingSummaryAsync(token);
            // If the user switched account or scope while the request ran, state is left
            // untouched; for example, signing out mid-request makes _soltedex differ and the
            // summary is discarded.
            if (targetScope != Scope || !ReferenceEquals(client, _soltedex)) return;
            RefreshAccess();
            _billing = summary;
            BillingCaption = summary.Caption;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is SoltedexException or HttpRequestException
                                        or InvalidOperationException or InvalidDataException
                                        or System.Text.Json.JsonException
                                        or KeyNotFoundException or OperationCanceledException)
        {
            if (targetScope != Scope || !ReferenceEquals(client, _soltedex)) return;
            RefreshAccess();
            _billing = null;
            // HTTP and cancellation failures get a generic connection hint; the other listed
            // exceptions append their own message after the fixed prefix.
            BillingCaption = "Счёт и тариф не обновлены. " +
                             (ex is HttpRequestException or OperationCanceledException
                                 ? "Проверьте подключение." : ex.Message);
        }
    }

    public async Task<BillingQuote> ScheduleQuoteAsync(Observation request,
        CancellationToken token = default)
    {
        RequireServerScope(request.Scope);
        // A new sync helper is built on each call with whatever client is current, and only the
        // quote part of its result is returned.
        var result = await new SoltedexSync(Repository, _soltedex).QuoteAsync(request, false, token);
        return result.Quote;
    }

    private async Task<bool> ApproveScheduleAsync(Observation request, int frequency,
        CancellationToken token, bool hourlyWasConfirmed = false)
    {
        // Frequency 0 needs no approval, so the caller goes straight on to saving.
        if (frequency == 0) return true;
        // Frequency 3 passes only if the server already stores it for this observation or the
        // caller reports an earlier confirmation; otherwise it throws before any quote is
        // requested.
        if (frequency == 3 && !HasConfirmedHourlySchedule(request) && !hourlyWasConfirmed)
            throw new InvalidOperationException(
                "Новое ежечасное расписание можно включить только после подтверждения сервером. " +
                "Выберите ежедневное или еженедельное.");

        var quote = await ScheduleQuoteAsync(request, token);
        // Billing is refreshed before asking, so the caption reflects the account state at the
        // time of the quote.
        await RefreshBillingAsync(token);
        if (ConfirmServerSchedule is null)
            throw new InvalidOperationException(
                "Не удалось показать расходы расписания. Расписание не включено.");
        var approved = await ConfirmServerSchedule(BillingText.Schedule(quote, frequency), token);
        // Scope is checked again after the dialog, since the account may have changed while the
        // user was deciding.
        RequireServerScope(request.Scope);
        return approved;
    }

    private async Task EnableSavedScheduleAsync(Guid id, int frequency, bool hourlyWasConfirmed,
        CancellationToken token)
    {
        // The record is reloaded from the repository so that the push starts from saved data;
        // First throws if the id is no longer stored.
        var all = await Repository.LoadAsync<Observation>(Scope, "observation", token);
        var current = all.First(o => o.Id == id);
        // On refusal the observation stays saved without the new schedule and the user is told it
        // can be enabled later.
        if (!await ApproveScheduleAsync(current, frequency, token, hourlyWasConfirmed))
        {
            Notify("Запрос сохранён без расписания. Включить его можно в разделе «Запросы».",
                false);
            return;
        }
        current.Schedule = frequency;
        // Schedule is set before ToWire so the stored pending body carries the new frequency, and
        // a fresh operation id marks the record as pending.
        current.PendingOperationId = Guid.NewGuid().ToString();
        current.PendingBodyJson = current.ToWire().ToJsonString();
        await new SoltedexSync(Repository, _soltedex).PushAsync(current, token);
        Notify("Soltedex подтвердил расписание. Серверные обходы расходуют лимит тарифа, " +
               "затем средства со счёта.", false);
    }

    [RelayCommand(CanExecute = nameof(CanRunAllServer))]
    private Task RunAllServerAsync() => ExecuteAsync(async token =>
    {
        // ToList freezes the batch before the awaited run. The reload runs in finally with no
        // token, so the lists refresh even when the run fails or is cancelled.
        var requests = _allObservations.Where(o => o.Active && o.ServerUsn >= 0 &&
            !o.Conflict && o.PendingOperationId is null && Workspace.CanWriteServer(o.Scope)).ToList();
        // Run all remote checks, then reload once.
        try { await RunPricedServerRequestsAsync(requests, token); }
        finally { await ReloadAsync(CancellationToken.None); }
    }, false);

    /// <summary>
    /// Requires a signed-in client, then throws if the client or scope changed during the action. A
    /// catalogue result therefore never reaches UI belonging to another account, even though the
    /// server call itself completed.
    /// </summary>
    private async Task<T> WithCourtSetsAsync<T>(Func<CourtSetsClient, Task<T>> action)
    {
        var client = _soltedex;
        if (client?.Session is null)
            throw new InvalidOperationException("Для каталога и наборов судов войдите в Soltedex.");
        var targetScope = Scope;
        var result = await action(new CourtSetsClient(client));
        if (!ReferenceEquals(client, _soltedex) || targetScope != Scope)
            throw new InvalidOperationException("Аккаунт изменился. Откройте выбор судов заново.");
        return result;
    }

    /// <summary>
    /// The four court-set wrappers differ only in the call they pass; all share the sign-in
    /// requirement and the account-change check.
    /// </summary>
    public Task<CourtSetFeatures> GetCourtSetFeaturesAsync(CancellationToken token = default) =>
        WithCourtSetsAsync<CourtSetFeatures>(c => c.FeaturesAsync(token));

    public Task<IReadOnlyList<SavedCourtSet>> GetSavedCourtSetsAsync(
        CancellationToken token = default) =>
        WithCourtSetsAsync<IReadOnlyList<SavedCourtSet>>(c => c.SavedAsync(token));

    public Task<SavedCourtSet> SaveCourtSetAsync(string title, IEnumerable<CourtSetItem> items,
        CancellationToken token = default) =>
        WithCourtSetsAsync<SavedCourtSet>(c => c.SaveAsync(title, items, token));

    public Task<CourtSetPlan> PreviewCourtSetAsync(IEnumerable<CourtSetItem> items, string kinds,
        JsonElement? instances, CancellationToken token = default) =>
        WithCourtSetsAsync<CourtSetPlan>(c => c.PlanAsync(items, kinds, instances, token));

    public CaseRepository Repository { get; }
    public string Scope => Workspace.OwnerScope;
    public bool IsConnected => _soltedex?.Session is not null;
    /// <summary>
    /// Demo mode is recognised by _scope equal to "demo"; CanEdit and CanSync are false in that
    /// mode.
    /// </summary>
    public bool IsDemo => _scope == "demo";
    /// <summary>
    /// A new workspace value is built on every access from the session scope and demo flag, so it
    /// follows the current session.
    /// </summary>
    private MonitoringWorkspace Workspace => new(_soltedex?.Session?.Scope, IsDemo);

    public bool CanModifyLocalCard => CanEdit && SelectedStage is not null &&
                                      Workspace.Contains(SelectedStage.Card.Scope);
    public bool CanRemoveObservation => CanEdit && SelectedObservation?.Item.Scope == "local";
    public bool CanEdit => !IsBusy && !IsDemo;
    public bool CanEditSelectedObservation => CanEdit && SelectedObservation is not null;
    public bool CanSync => !IsBusy && IsConnected && !IsDemo;

    public bool HasCases => Cases.Count > 0;
    /// <summary>
    /// NoCases checks all non-hidden cards, while HasCases counts the filtered Cases list, so
    /// NoSearchResults is true when cards exist but the current filter shows none.
    /// </summary>
    public bool NoCases => !_cards.Any(c => !c.Hidden);
    public bool NoSearchResults => !NoCases && !HasCases;
    public bool HasChanges => Changes.Count > 0;
    public bool HasEvents => CalendarEvents.Count > 0;
    public bool HasObservations => Observations.Count > 0;
    public bool HasSelection => SelectedStage is not null;
    public bool HasHistory => DetailHistory.Count > 0;
    public bool HasDetailChanges => DetailChanges.Count > 0;
    /// <summary>
    /// True when any pending case upload for the selected card's id is marked as a conflict.
    /// </summary>
    public bool HasCaseConflict => SelectedStage is { } stage && _pendingUploads.Any(o =>
        o.Resource == "case" && o.EntityId == stage.Card.Id && o.Conflict);
    public bool IsNewFinding => SelectedStage?.Card.MonitoringMode == 0;
    public string AccountLabel => !IsConnected ? "Войти в Soltedex" : _soltedex!.Session!.FullName;
    public string AccountName => _soltedex?.Session?.FullName ?? "";
    public string SoltedexServer => _soltedex?.Session?.Server ?? "https://soltedex.example";
    public string AccountStatus => IsConnected
        ? (SoltedexSignInRequired ? "Нужно войти снова" : "Вход выполнен")
        : "Вход не выполнен";
    public bool ShowAccountStatus => !IsConnected || SoltedexSignInRequired;
    /// <summary>
    /// Shown when signed out, when access lacks monitoring, or when the latest expiry among active
    /// monitoring subscriptions is before today. Unparsable dates and an empty set both count as
    /// DateTime.MaxValue; expiries of yesterday and next month give next month, which hides the
    /// panel.
    /// </summary>
    public bool ShowAccountAccess =>
        !IsConnected || _soltedex?.Session?.Access is not { Monitoring: true } access ||
        access.Subscriptions.Where(s => s.ProductCode == "monitoring" && s.Status == "active")
            .Select(s => DateTime.TryParse(s.ValidUntil, out var d) ? d : DateTime.MaxValue)
            .DefaultIfEmpty(DateTime.MaxValue).Max().Date < DateTime.Today;
    public string AccountButtonLabel => IsConnected
        ? (SoltedexSignInRequired ? "Войти снова" : "Аккаунт")
        : "Войти в Soltedex";
    public string WorkspaceLabel =>
        (IsDemo ? "Пример · " : "") + $"Список дел: {Cases.Count}";
    public string ModeDescription => IsDemo
        ? "Вымышленные дела в отдельной области. Сетевые проверки отключены."
        : IsConnected
            ? "Вы вошли в Soltedex. Дела и история связаны с аккаунтом."
            : "Работайте без регистрации. После входа дела и история присоединятся к аккаунту.";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusDetails))]
    private bool _isBusy;
    public string CaseCount => Cases.Count == 0
        ? "Добавьте запрос на мониторинг — регистрация не требуется"
        : $"На контроле: {Cases.Count} · карточек: {_cards.Count(c => !c.Hidden && c.MonitoringMode != 3)}";
    /// <summary>
    /// Priority while idle is the background exchange error, then the last operation message, then
    /// detail freshness, then a ready text.
    /// </summary>
    public string StatusText => IsBusy
        ? (ProgressText is { Length: > 0 } progress ? progress : "Выполняется…")
        : (BackgroundExchangeError is { Length: > 0 } background ? background
           : (Message is { Length: > 0 } operation ? operation
               : (DetailFreshness is { Length: > 0 } freshness ? freshness : "Готово")));
    /// <summary>
    /// Unlike StatusText, the background error is joined with the last message, and freshness is
    /// never shown.
    /// </summary>
    public string StatusDetails => IsBusy
        ? (ProgressText is { Length: > 0 } progress ? progress : "Выполняется…")
        : (BackgroundExchangeError is { Length: > 0 } background
            ? background + (Message.Length > 0 ? "\n\nПоследнее действие: " + Message : "")
            : Message);
    public IReadOnlyList<TrackedCase> SelectedCards => SelectedCase?.Cards ?? [];
    public string DataPath => Repository.FilePath;
    /// <summary>
    /// Matches cards with the selected card's group key, or with the same card key derived from the
    /// URL; URL matching is skipped when either URL is empty.
    /// </summary>
    private IReadOnlyList<TrackedCase> HistoryCards
    {
        get
        {
            var selected = SelectedStage;
            if (selected is null) return [];
            return [.. _allCards.Where(c =>
                MonitoringWorkspace.GroupKey(c) == MonitoringWorkspace.GroupKey(selected.Card) ||
                                (selected.Card.Url.Length > 0 && c.Url.Length > 0 &&
                                 CourtUrl.CardKey(c.Url) == CourtUrl.CardKey(selected.Card.Url)))];
        }
    }
    public bool HasServerHistory =>
        IsConnected && HistoryCards.Any(c => Workspace.CanWriteServer(c.Scope));
    /// <summary>
    /// Lists writable, synced, conflict-free, non-pending active observations whose CaseIds include
    /// a same-scope card with the selected card's URL key. The result is empty when nothing is
    /// selected or the card has no URL.
    /// </summary>
    public IReadOnlyList<ObservationRow> ServerRequestsForSelectedCard
    {
        get
        {
            var stage = SelectedStage;
            if (stage is null) return [];
            return [.. _allObservations.Where(o => o.Active && o.ServerUsn >= 0 &&
                        !o.Conflict && o.PendingOperationId is null &&
                        Workspace.CanWriteServer(o.Scope) && stage.Card.Url.Length > 0 &&
                        _allCards.Any(c => c.Scope == o.Scope && c.Url.Length > 0 &&
                            CourtUrl.CardKey(c.Url) == CourtUrl.CardKey(stage.Card.Url) &&
                            o.CaseIds.Contains(c.Id))).Select(o => new ObservationRow(o))];
        }
    }
    /// <summary>
    /// These expose the full unfiltered collections, not the filtered views.
    /// </summary>
    public IReadOnlyList<TrackedCase> LegalCards => _allCards;
    public IReadOnlyList<Observation> LegalRequests => _allObservations;
    public IReadOnlyList<CaseChange> LegalChanges => _allChanges;
    public bool HasUnreadLawyerChanges => UnreadCount > 0;
    public bool HasLegalHistory => LegalHistory.Count > 0;
}
