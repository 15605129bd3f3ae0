/*
 * Holds in-memory lists of cards, changes, observations, checks and snapshot headers, and projects
 * them into the observable collections the UI binds to. InitializeAsync opens the repository,
 * restores a saved session when one is valid, then reloads data and billing. Every operation runs
 * through ExecuteAsync, which sets the busy flag, supplies a cancellation token and turns
 * exceptions into user messages. When the operation ends, ExecuteAsync reports changes that were
 * not there before it started. UpdateDetails rebuilds the detail-panel collections for the
 * selected stage from these lists, matching records on the (scope, case id) pair.
 */
using CaseTracker.App.Services;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel : ObservableObject, IDisposable
{
    private List<TrackedCase> _cards = [], _allCards = [];
    private List<CaseChange> _changes = [], _allChanges = [];
    private List<Observation> _allObservations = [];
    private List<LegalControlEntry> _legal = [];

    /// <summary>
    /// Checks and snapshot headers are read by UpdateDetails to build the detail history rows.
    /// </summary>
    private List<CaseCheck> _checks = [];
    private List<CaseAlias> _aliases = [];
    private List<PendingUpload> _pendingUploads = [];
    private List<SnapshotHeader> _snapshotHeaders = [];
    private List<(string Scope, JsonElement Run)> _runs = [];
    private Dictionary<Guid, CasePreference> _preferences = [];
    /// <summary>
    /// A count of one admits a single holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _preferenceGate = new(1, 1);
    /// <summary>
    /// Scope starts as "local" and the search text starts empty.
    /// </summary>
    private string _scope = "local", _search = "";
    public LegalControlProvider LegalProvider { get; } = LegalControlProvider.Default;
    public ObservableCollection<CaseRow> Cases { get; } = [];
    public ObservableCollection<StageRow> Stages { get; } = [];
    public ObservableCollection<FactRow> Facts { get; } = [];
    public ObservableCollection<EventRow> DetailEvents { get; } = [];
    public ObservableCollection<DocumentRow> Documents { get; } = [];
    public ObservableCollection<CaseChangeHistoryRow> DetailChanges { get; } = [];
    public ObservableCollection<HistoryRow> DetailHistory { get; } = [];
    public ObservableCollection<CaseRow> RequestCases { get; } = [];
    public ObservableCollection<HistoryRow> RequestRuns { get; } = [];
    public ObservableCollection<ChangeRow> Changes { get; } = [];
    public ObservableCollection<EventRow> CalendarEvents { get; } = [];
    public ObservableCollection<EventRow> UpcomingEvents { get; } = [];
    public ObservableCollection<ObservationRow> Observations { get; } = [];
    public ObservableCollection<LegalHistoryRow> LegalHistory { get; } = [];
    /// <summary>
    /// Coverage rows are built once at construction from CaseFacts.Coverage and are not rebuilt
    /// later.
    /// </summary>
    public ObservableCollection<CoverageRow> Coverage { get; } = new(CaseFacts.Coverage.Select(c => new CoverageRow(c)));
    public ObservableCollection<HistoryRow> RecentRuns { get; } = [];
    public ObservableCollection<WeekLoad> Workload { get; } = [];
    public ObservableCollection<SnapshotView> Snapshots { get; } = [];

    public AppViewModel(CaseRepository repository, SoltedexClient? soltedex = null,
        Core.Parsing.ICourtPageFetcher? pageFetcher = null,
        Func<SoltedexClient>? soltedexClientFactory = null)
    {
        Repository = repository;
        _manual = new(Repository, pageFetcher, null);
        // Without a factory, new clients are created with a null argument; SetClient runs only
        // when a client is passed in.
        _createSoltedexClient = soltedexClientFactory
            ?? (() => new SoltedexClient(null));
        if (soltedex != null)
            SetClient(soltedex);
    }

    public async Task InitializeAsync() => await ExecuteAsync(async token =>
    {
        await Repository.InitializeAsync(token);
        // The test profile never loads stored credentials, so it always starts without a session.
        var session = App.IsTestProfile ? null : CredentialStore.Load();
        if (session != null)
        {
            try
            {
                // If validation or client creation throws ArgumentException, the saved session is
                // cleared and startup goes on without a client.
                SoltedexClient.ValidateServer(session.Server);
                SetClient(new(session));
            }
            catch (ArgumentException)
            {
                CredentialStore.Clear();
            }
        }
        if (_soltedex?.Session is { } signedIn)
            await Repository.AdoptGuestAsync(signedIn.Scope, token);
        await ReloadAsync(token);
        await RefreshBillingAsync(token);
    });

    public async Task ExecuteAsync(Func<CancellationToken, Task> action, bool preserveMessage = false)
    {
        // A call made while another operation runs returns at once without running its action, so
        // it is dropped rather than queued.
        if (IsBusy) return;
        // The notification flag, the scope and the known change ids are captured before the action
        // runs, so only ids that appear during it count as new.
        var notifyChanges = _registryLoaded && NotificationsEnabled && !App.IsTestProfile;
        var notifyScope = Scope;
        var knownChanges = _allChanges.Select(change => change.Id).ToHashSet();
        IsBusy = true;
        if (!preserveMessage)
        {
            MessageOpen = false;
            Message = "";
            BillingRefused = false;
        }
        // The action's token comes from this source, which is disposed and set to null in the
        // finally block.
        _operation = new();
        try
        {
            await action(_operation.Token);
        }
        catch (OperationCanceledException) when (_operation.IsCancellationRequested)
        {
            Notify("Операция остановлена. Уже полученные данные сохранены.");
        }
        catch (OperationCanceledException)
        {
            Notify("Сервер не ответил вовремя. Уже полученные данные сохранены; повторите позже.", true);
        }
        catch (SoltedexException ex) when (ex.Status == 401 && IsConnected)
        {
            SoltedexSignInRequired = true;
            Notify(UserError(ex), true);
        }
        catch (Exception ex)
        {
            // A 402 status also sets BillingRefused before the message is shown.
            if (ex is SoltedexException { Status: 402 })
                BillingRefused = true;
            Notify(UserError(ex), true);
        }
        finally
        {
            _operation.Dispose();
            _operation = null;
            IsBusy = false;
            ProgressText = "";
            // Nothing is reported if the scope changed during the operation. Example: known ids
            // {1,2} and ids {1,2,5,6,7,8} afterwards raise NewChange for the first three new ones
            // in list order, here 5, 6 and 7.
            if (notifyChanges && Scope == notifyScope)
            {
                foreach (var change in _allChanges.Where(change => !knownChanges.Contains(change.Id)).Take(3))
                {
                    NewChange?.Invoke(change);
                }
            }
        }
    }

    public void Notify(string text, bool error = false)
    {
        Message = text;
        MessageIsError = error;
        MessageOpen = true;
    }

    /// <summary>
    /// HttpRequestException and TaskCanceledException get fixed texts; any other exception shows
    /// its own Message.
    /// </summary>
    private static string UserError(Exception e) => e switch
    {
        HttpRequestException => "Не удалось подключиться. Проверьте интернет; сохранённые данные доступны.",
        TaskCanceledException => "Сервер не ответил вовремя. Повторите позже.",
        _ => e.Message,
    };

    private void UpdateDetails()
    {
        UpdatePortfolioDetails();
        var card = SelectedStage?.Card;
        // The notice appears only when server history exists and a history card in a
        // server-writable scope lacks its server tracks.
        HistoryNotice = HasServerHistory && HistoryCards.Any(item => Workspace.CanWriteServer(item.Scope) && !item.ServerTracksIncluded)
            ? "Сервер Soltedex пока не передаёт все версии карточки. Показана сохранённая история."
            : "";
        DetailTitle = card?.Title ?? "Выберите дело";
        DetailNumber = card?.Data.Case.Number ?? "";
        DetailCourt = card?.Data.Case.CourtName ?? "";
        // A CaseRow is built around the single card to reuse its state, freshness and next-event
        // formatting.
        var row = card == null ? null : new CaseRow([card]);
        DetailStatus = row?.State ?? "";
        DetailFreshness = row?.Freshness ?? "";
        DetailNext = row?.Next ?? "";
        DetailUpcoming = row?.Upcoming ?? "";
        DetailError = card?.DisplayError ?? "";
        DetailErrorTitle = card?.SnapshotReadError is null ? "Ошибка обновления" : "Ошибка чтения данных";
        // The collections are cleared even when no card is selected, so the panel empties.
        Facts.Clear();
        DetailEvents.Clear();
        Documents.Clear();
        DetailChanges.Clear();
        DetailHistory.Clear();
        if (card != null)
        {
            foreach ((var title, var value) in new[]
            {
                (CaseFacts.IdentityLabel(card.Data), card.Data.Case.Uid),
                ("Судья", card.Data.Case.Judge),
                ("Категория", card.Data.Case.Category),
                ("Поступило", card.Data.Case.ReceiptDate),
                ("Результат", card.Data.Case.Result),
            })
            {
                // Facts with empty values are skipped.
                if (value.Length > 0)
                    Facts.Add(new(title, value));
            }
            foreach (var party in card.Data.Parties)
            {
                // A party with an empty raw role falls back to a generic label.
                Facts.Add(new(party.RoleRaw.Length > 0 ? party.RoleRaw : "Участник", party.Name));
            }
            foreach (var item in CaseFacts.Events(card).OrderByDescending(e => e.Date))
                DetailEvents.Add(new EventRow(item));
            // Only dated documents that are not case movements are listed; movements appear among
            // the events instead.
            foreach (var item in card.Data.Documents.Where(d => !CanonicalCaseProjection.IsMovementDocument(d) && d.Date.Length > 0))
                Documents.Add(new(item));
            var historyCards = HistoryCards;
            // Changes and checks are matched on the (scope, case id) pair, so two stages that
            // share an id in different scopes stay apart.
            var ids = historyCards.Select(item => (item.Scope, item.Id)).ToHashSet();
            // Changes are kept newest first and reused for both DetailChanges and the history
            // rows.
            var changes = _allChanges.Where(change => change.CaseId is { } id && ids.Contains((change.Scope, id)))
                .OrderByDescending(change => change.At).ToList();
            foreach (var change in changes.Where(CaseChangeHistoryRow.IsPortfolioEvent))
                DetailChanges.Add(new(change, historyCards.First(card =>
                    (card.Scope, card.Id) == (change.Scope, change.CaseId))));
            var rows = new List<HistoryRow>();
            // Each check becomes a row timed at FinishedAt, or at StartedAt while it has not
            // finished.
            rows.AddRange(_checks.Where(item => ids.Contains((item.Scope, item.CaseId)))
                .Select(item => new HistoryRow("Локальная проверка", item.Status switch
                {
                    CaseCheckStatus.Failed => item.Error,
                    CaseCheckStatus.Cancelled => "Проверка остановлена",
                    CaseCheckStatus.Running => "Проверка выполняется",
                    _ => item.Changed ? "Найдены изменения" : "Изменений нет"
                }, item.FinishedAt ?? item.StartedAt,
                    IsError: item.Status == CaseCheckStatus.Failed)));
            // Changed or failed checks already stand for the snapshot captured at the same moment;
            // a snapshot with an identical scope, id and timestamp is left out so it does not
            // appear twice.
            var accounted = _checks.Where(item => item.Changed || item.Status == CaseCheckStatus.Failed)
                .Select(item => (item.Scope, item.CaseId, item.SnapshotStoredAt)).ToHashSet();
            // The cast makes the header time match the nullable SnapshotStoredAt in the tuple.
            // Example: a changed check stored at 10:00 and a header for the same scope and id at
            // 10:00 produce only the check row.
            rows.AddRange(_snapshotHeaders.Where(item => ids.Contains((item.Scope, item.CaseId))
                    && !accounted.Contains((item.Scope, item.CaseId, (DateTimeOffset?)item.At)))
                .Select(item => new HistoryRow("Сохранённая версия", "Версия карточки сохранена на этом компьютере", item.At)));
            rows.AddRange(changes.Where(CaseChangeHistoryRow.IsCheckEvent)
                .Select(change => new HistoryRow("Проверка", change.Title, change.At)));
            // Rows from checks, snapshots and check events are merged and listed newest first.
            foreach (var item in rows.OrderByDescending(item => item.OccurredAt))
                DetailHistory.Add(item);
        }
        // Observations are matched on case ids alone, without the scope.
        var stageIds = card == null ? [] : HistoryCards.Select(item => item.Id).ToHashSet();
        var observationIds = _allObservations.Where(item => item.Active && item.CaseIds.Any(stageIds.Contains))
            .Select(item => item.Id);
        // With no card selected, LawyerStatus is empty.
        LawyerStatus = card == null ? "" : LegalControl.StatusText(stageIds, observationIds, _legal);
        // These properties are computed from the selection, so change notifications are raised by
        // hand after the rebuild.
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsNewFinding));
        OnPropertyChanged(nameof(CanModifyLocalCard));
        OnPropertyChanged(nameof(ServerRequestsForSelectedCard));
        // The refresh command's can-execute state depends on the selection, so it is re-evaluated
        // here.
        RefreshHistoryCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasServerHistory));
        OnPropertyChanged(nameof(HasHistory));
        OnPropertyChanged(nameof(HasDetailChanges));
        OnPropertyChanged(nameof(HasCaseConflict));
    }
}
