/*
 * Builds the lists and captions the UI shows from the in-memory tracked cards, monitoring
 * requests, run history and per-case preferences. Cards that share a workspace group key are
 * merged into one CaseRow, and preferences such as note and pin are read and written for every
 * card in that group, so a group acts as one case. Observable collections (request cases and runs,
 * upcoming events, recent runs, snapshots) are cleared and refilled on each update. Work that
 * touches the repository or server goes through ExecuteAsync, and UpdateDashboard ends by
 * refreshing request details.
 */
using System.Collections;
using System.Text.Json;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The query is deferred, so the filter lambda reads CaseFilterIndex when the result is
    /// enumerated. Filter 0 keeps groups with at least one non-paused card, 1 keeps all, and any
    /// higher index n keeps groups with a card whose MonitoringMode value is n-2; index 3, for
    /// example, matches mode value 1.
    /// </summary>
    private IEnumerable<CaseRow> PortfolioCases(string text)
    {
        var rows = _cards
            .Where(c => !c.Hidden)
            .GroupBy(MonitoringWorkspace.GroupKey)
            .Select(g => new CaseRow([.. g], _preferences));
        rows = rows.Where(g => CaseFilterIndex switch
        {
            0 => g.Cards.Any(c => c.MonitoringMode != MonitoringMode.Paused),
            1 => true,
            _ => g.Cards.Any(c => (int)c.MonitoringMode == CaseFilterIndex - 2)
        });
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Each card's title, number, court, uid, party names and note are joined into one
            // string and searched case-insensitively in the current culture. A group matches if
            // any of its cards matches, and a missing note adds nothing because a null
            // concatenates as empty.
            rows = rows.Where(g => g.Cards.Any(c =>
                    (c.Title + " " + c.Data.Case.Number + " " + c.Data.Case.CourtName + " " + c.Data.Case.Uid + " " + string.Join(" ", c.Data.Parties.Select(p => p.Name)) + " " +
                     _preferences.GetValueOrDefault(c.Id)?.Note)
                    .Contains(text, StringComparison.CurrentCultureIgnoreCase)));
        }
        // Pinned groups always come first, and the sort index only sets the secondary order. Index
        // 1 sorts by the nearest hearing from today on, with groups that have none placed last via
        // DateOnly.MaxValue. Index 2 sorts by court, 3 by the newest added, imported or success
        // time, and any other index by the newest success.
        var ordered = rows.OrderByDescending(g => g.Pinned);
        return CaseSortIndex switch
        {
            1 => ordered.ThenBy(g => g.Cards.SelectMany(CaseFacts.Events).Where(e => CaseRow.IsHearing(e.Title) && e.Date >= DateOnly.FromDateTime(DateTime.Today)).Select(e => (DateOnly?)e.Date).Min() ?? DateOnly.MaxValue),
            2 => ordered.ThenBy(g => g.Court, StringComparer.CurrentCultureIgnoreCase),
            3 => ordered.ThenByDescending(g => g.Cards.Max(c => c.AddedAt ?? c.ImportedAt ?? c.LastSuccessAt)),
            _ => ordered.ThenByDescending(g => g.Cards.Max(c => c.LastSuccessAt)),
        };
    }

    /// <summary>
    /// With no selection the group is empty, so the note is blank, the mode falls back to Local and
    /// the label offers pinning. If any card in the group is pinned, the label offers unpinning.
    /// </summary>
    private void UpdatePortfolioDetails()
    {
        var selected = SelectedStage?.Card;
        var group = selected == null ? [] : PreferenceCards(selected);
        DetailNote = GroupNote(group);
        DetailMode = selected?.MonitoringMode ?? MonitoringMode.Local;
        PinLabel = group.Any(c => _preferences.GetValueOrDefault(c.Id)?.Pinned == true) ? "Открепить" : "Закрепить";
        NoteStatus = "Заметка хранится на этом устройстве";
    }
    /// <summary>
    /// Reads _allCards, hidden cards included, and matches on both scope and group key.
    /// </summary>
    private List<TrackedCase> PreferenceCards(TrackedCase card) =>
        _allCards.Where(c => c.Scope == card.Scope && MonitoringWorkspace.GroupKey(c) == MonitoringWorkspace.GroupKey(card)).ToList();

    /// <summary>
    /// The most recently updated non-empty note wins, and ties are broken by the smallest CaseId.
    /// The result is an empty string when no card has a note.
    /// </summary>
    private string GroupNote(IReadOnlyList<TrackedCase> group) =>
        group.Select(c => _preferences.GetValueOrDefault(c.Id)).OfType<CasePreference>().Where(p => p.Note.Length > 0)
            .OrderByDescending(p => p.UpdatedAt).ThenBy(p => p.CaseId).FirstOrDefault()?.Note ?? "";

    /// <summary>
    /// A single timestamp is shared, so every card in the group gets the same note, pin flag and
    /// UpdatedAt.
    /// </summary>
    private List<CasePreference> GroupPreferences(TrackedCase card, string note, bool pinned)
    {
        var at = DateTimeOffset.UtcNow;
        return PreferenceCards(card).Select(c => new CasePreference(c.Id, note, pinned, at)).ToList();
    }

    [RelayCommand]
    private async Task TogglePinAsync()
    {
        var card = SelectedStage?.Card;
        // The card is captured before the await, so a selection change during the operation does
        // not redirect it.
        if (card == null || !CanEdit) return;
        await ExecuteAsync(token => TogglePinAsync(card, token));
    }

    /// <summary>
    /// ReadAll calls this with no change.
    /// </summary>
    public async Task MarkReadAsync(CaseChange? change = null)
    {
        await ExecuteAsync(token => MarkAllChangesReadAsync(change, token));
    }
    [RelayCommand]
    private Task ReadAllAsync() => MarkReadAsync();

    /// <summary>
    /// Only non-blank lines are joined, so absent fields drop out of the conditions text. Schedule
    /// codes 1–3 get their own captions and any other code means no schedule. A conflict outranks a
    /// pending operation, and the start error is shown in place of the last error when both exist.
    /// </summary>
    private void UpdateRequestDetails()
    {
        RequestCases.Clear();
        RequestRuns.Clear();
        var request = SelectedObservation?.Item;
        RequestSummary = request?.Title ?? "Выберите запрос";
        RequestConditions = request is null ? "" : string.Join("\n", new[]
        {
            KnownCase.KindCaption(request), request.Input, request.CourtName, request.CourtUrl,
            string.Join("; ", request.Courts.Select(c => c.DisplayName)),
            $"Период: {request.From?.ToString("d") ?? "не задан"} — {request.Until?.ToString("d") ?? "не задан"}",
            "Виды дел: " + CaseKindDescription(request.CaseKinds),
            request.Active ? "Серверные проверки разрешены" : "Серверные проверки приостановлены",
            "Расписание: " + request.Schedule switch { 1 => "ежедневно", 2 => "еженедельно", 3 => "ежечасно", _ => "без расписания" },
            request.Conflict ? "Есть конфликт условий" : request.PendingOperationId is not null ? "Условия ожидают отправки" : "Условия сохранены",
            request.LastStartError ?? request.LastError
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (request is null) return;
        // Listed cases come from all cards, hidden ones included, whose id is in the request's
        // CaseIds, grouped the same way as the portfolio.
        foreach (var group in _allCards.Where(c => request.CaseIds.Contains(c.Id)).GroupBy(MonitoringWorkspace.GroupKey))
            RequestCases.Add(new CaseRow([.. group], _preferences));
        // Runs are matched on scope and on their "monitoring_request" field compared as text with
        // the request id, newest start first.
        foreach (var (_, run) in _runs.Where(r => r.Scope == request.Scope && SoltedexClient.String(r.Run, "monitoring_request") == request.Id.ToString()).OrderByDescending(r => SoltedexClient.Number(r.Run, "started_at")))
            RequestRuns.Add(new HistoryRow(run, request.Title));
    }
    /// <summary>
    /// A JSON string root means "all" or a saved set. An array maps each known code to a caption
    /// and any unknown code to a generic one. Malformed JSON falls back to the saved-set caption.
    /// </summary>
    private static string CaseKindDescription(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.String)
                return document.RootElement.GetString() == "all" ? "все" : "сохранённый набор";
            return string.Join(", ", document.RootElement.EnumerateArray().Select(v => v.GetString() switch
            {
                "civil" => "гражданские", "materials" => "материалы", "criminal" => "уголовные",
                "admin" => "КАС", "adm_offense" => "КоАП", _ => "дополнительный вид"
            }));
        }
        catch (JsonException) { return "сохранённый набор"; }
    }

    /// <summary>
    /// The attention count adds visible cards with a display error to requests with an error or
    /// conflict. A request with several problems still counts once.
    /// </summary>
    private void UpdateDashboard()
    {
        var attention = _allCards.Count(c => !c.Hidden && !string.IsNullOrEmpty(c.DisplayError)) +
            _allObservations.Count(o => !string.IsNullOrEmpty(o.LastError) || !string.IsNullOrEmpty(o.LastStartError) || o.Conflict);
        DashboardSummary = $"Дел: {_allCards.Where(c => !c.Hidden && c.MonitoringMode != MonitoringMode.Paused).GroupBy(MonitoringWorkspace.GroupKey).Count()} · Непрочитанных: {UnreadCount} · Ожидают отправки: {PendingCount} · Требуют внимания: {attention}";
        UpcomingEvents.Clear();
        // At most 12 hearings dated today or later are shown, taken from visible non-paused cards,
        // earliest date and time first.
        foreach (var item in _allCards.Where(c => !c.Hidden && c.MonitoringMode != MonitoringMode.Paused)
                     .SelectMany(CaseFacts.Events)
                     .Where(e => CaseRow.IsHearing(e.Title) && e.Date >= DateOnly.FromDateTime(DateTime.Today))
                     .OrderBy(e => e.Date).ThenBy(e => e.Time).Take(12)) UpcomingEvents.Add(new EventRow(item));
        RecentRuns.Clear();
        // The ten newest runs across all scopes are shown. Each title comes from the request with
        // the same scope and id, with a generic caption when none is found.
        foreach (var (scope, run) in _runs.OrderByDescending(r => SoltedexClient.Number(r.Run, "started_at")).Take(10))
            RecentRuns.Add(new HistoryRow(run, _allObservations.FirstOrDefault(o => o.Scope == scope && o.Id.ToString() == SoltedexClient.String(run, "monitoring_request"))?.Title ?? "Запрос"));
        OnPropertyChanged(nameof(UnreadCount));
        UpdateRequestDetails();
    }
    /// <summary>
    /// Does nothing while syncing is disallowed, sign-in is required or an interaction is open.
    /// </summary>
    public async Task SynchronizeInBackgroundAsync()
    {
        if (!CanSync || SoltedexSignInRequired || InteractionOpen) return;
        // New changes reach NotificationService through NewChange, raised by ExecuteAsync.
        await ExecuteAsync(async token =>
        {
            try
            {
                await new SoltedexSync(Repository, _soltedex!).SyncAsync(null, token);
                BackgroundExchangeError = "";
                LastExchange = "Обновлено: " + DateTime.Now.ToString("t");
            }
            catch (Exception error) when (error is HttpRequestException or SoltedexException { Status: not 401 } or InvalidDataException
                                          || error is OperationCanceledException && !token.IsCancellationRequested)
            {
                BackgroundExchangeError = "Фоновая синхронизация не выполнена. " + UserError(error);
            }
            // The reload runs after both success and a handled failure, so the UI reflects
            // whatever the sync stored.
            await ReloadAsync(token);
        }, preserveMessage: true);
    }
    /// <summary>
    /// The caption falls back to a prompt when the session has no access info. Dependent properties
    /// and the server-run command are then re-announced.
    /// </summary>
    private void RefreshAccess()
    {
        AccessCaption = IsConnected ? _soltedex?.Session?.Access?.Caption ?? "Состав модулей неизвестен. Для обновления сведений войдите снова." : "Войдите, чтобы подключить серверный мониторинг";
        OnPropertyChanged(nameof(CanMonitorOnServer));
        OnPropertyChanged(nameof(ShowAccountStatus));
        OnPropertyChanged(nameof(ShowAccountAccess));
        OnPropertyChanged(nameof(HasBillingAccount));
        OnPropertyChanged(nameof(TopUpUri));
        RunAllServerCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Merges snapshots saved locally with those kept in the selected card's server tracks, then
    /// sorts, links and numbers them.
    /// </summary>
    public async Task LoadSnapshotsAsync()
    {
        await ExecuteAsync(async token =>
        {
            Snapshots.Clear();
            var selected = SelectedStage?.Card;
            if (selected is null) return;
            foreach (var saved in await Repository.ReadSnapshotsAsync(selected.Scope, selected.Id, token))
                Snapshots.Add(new SnapshotView(saved.At, "Сохранено приложением", saved.Json, null));
            foreach (var track in selected.ServerTracks)
            {
                var shot = SoltedexClient.String(track, "track_shot");
                // Tracks without a shot are skipped. When ParsedAt is missing or unparseable, the
                // time is MinValue, so such shots sort first.
                if (shot is null) continue;
                var parsed = MonitoringSnapshotSerializer.Deserialize(shot, DateTimeOffset.MinValue, selected.Url);
                var at = DateTimeOffset.TryParse(parsed?.Canonical?.ParsedAt, out var snapshotAt) ? snapshotAt : DateTimeOffset.MinValue;
                var source = SoltedexClient.String(track, "source") switch
                {
                    "local" => "Источник: приложение",
                    "server" => "Soltedex · по расписанию",
                    "manual" => "Ручной запуск · исполнитель не указан",
                    _ => "Источник не указан"
                };
                Snapshots.Add(new SnapshotView(at, source, shot, SoltedexClient.String(track, "track_prior_shot")));
            }
            // Entries with equal time and JSON collapse to one, sorted oldest first. An entry
            // without its own prior gets the previous entry's JSON, so the third entry, for
            // example, compares against the second.
            var ordered = Snapshots.DistinctBy(s => (s.At, s.Json)).OrderBy(s => s.At).ToList();
            Snapshots.Clear();
            for (var i = 0; i < ordered.Count; i++) Snapshots.Add(ordered[i] with { Prior = ordered[i].Prior ?? (i > 0 ? ordered[i - 1].Json : null) });
            // Versions are numbered oldest first, from 1.
            for (var i = 0; i < Snapshots.Count; i++) Snapshots[i] = Snapshots[i] with { VersionNo = i + 1 };
        }, preserveMessage: false);
    }

    /// <summary>
    /// Builds a new list of non-hidden cards on every read, while AvailableRequests exposes the
    /// stored list itself.
    /// </summary>
    public IReadOnlyList<TrackedCase> AvailableCards => _allCards.Where(c => !c.Hidden).ToList();
    public IReadOnlyList<Observation> AvailableRequests => _allObservations;
    /// <summary>
    /// Busy state feeds these properties and command checks, so each one is re-raised to let
    /// bindings and buttons update.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanModifyLocalCard));
        OnPropertyChanged(nameof(CanRemoveObservation));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanEditSelectedObservation));
        OnPropertyChanged(nameof(CanSync));
        CheckSelectedCommand.NotifyCanExecuteChanged();
        CheckAllCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        SyncCommand.NotifyCanExecuteChanged();
        RunObservationCommand.NotifyCanExecuteChanged();
        RefreshHistoryCommand.NotifyCanExecuteChanged();
        RunAllServerCommand.NotifyCanExecuteChanged();
    }
}
