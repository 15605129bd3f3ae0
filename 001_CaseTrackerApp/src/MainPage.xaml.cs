/*
 * Code-behind for the main page. It switches between the navigation sections, sends clicks and
 * edits to the view model or to dialogs, and keeps the court timeline and its detail flyout in
 * step with the selected case. Startup has two phases. The constructor wires view-model events and
 * shows the cases section. Page_Loaded then restores saved appearance, awaits Vm.InitializeAsync,
 * and only then calls InitializePortfolio, which enables saving edits, hooks notifications and
 * starts the one-minute sync. Background sync stops while the window is inactive and skips ticks
 * while a text or password box has focus.
 */
using CaseTracker.App.Services;
using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.ComponentModel;

namespace CaseTracker.App;

public sealed partial class MainPage : Page
{
    private double _caseListWidth = 420;
    private readonly DispatcherTimer _layoutSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Ticks reach SyncTimer_Tick only after InitializePortfolio subscribes; Window_Activated stops
    /// and restarts the timer.
    /// </summary>
    private readonly DispatcherTimer _syncTimer = new() { Interval = TimeSpan.FromMinutes(1) };

    /// <summary>
    /// A field initializer, so the view model exists before the constructor body runs
    /// InitializeComponent and bindings first read it.
    /// </summary>
    public AppViewModel Vm { get; } = TestProfileCourtApi.CreateViewModel();

    /// <summary>
    /// Stays true until Page_Loaded has pushed the saved theme and colour scheme into the pickers
    /// and applied them; it turns false before the view model starts loading.
    /// </summary>
    private bool _restoringAppearance = true;
    private readonly AppearanceSettingsStore _appearanceStore = new(App.DataDirectory);
    private string _section = "cases";
    /// <summary>
    /// Guards handlers that XAML may fire while InitializeComponent builds the tree.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Loaded can be raised again when the page re-enters the visual tree, and the startup sequence
    /// must run only once.
    /// </summary>
    private bool _loaded;
    // Set once the view model has loaded its data; editing handlers ignore values bound before.
    private bool _portfolioReady;
    /// <summary>
    /// ConfigureNotifications runs on every toggle, but NewChange must be subscribed only once.
    /// </summary>
    private bool _notificationsHooked;
    /// <summary>
    /// The open timeline detail flyout, or null. It is hidden whenever the selection or section
    /// changes.
    /// </summary>
    private Flyout? _timelineFlyout;

    public MainPage()
    {
        InitializeComponent();
        // Set right after InitializeComponent, so events from tree construction are ignored but
        // the layout and section setup below are handled normally.
        _ready = true;
        InitializeCaseLayout();
        // The view model calls these delegates when it needs confirmation; the dialogs are hosted
        // on this page and receive the caller's cancellation token.
        Vm.ConfirmServerRun = (plan, token) => Dialogs.ConfirmServerRunAsync(this, plan, token);
        Vm.ConfirmServerSchedule = (estimate, token) => Dialogs.ConfirmServerScheduleAsync(this, estimate, token);
        // The settings item is renamed and given an automation id only if the NavigationView
        // exposes one of this type.
        if (Navigation.SettingsItem is NavigationViewItem settingsItem)
        {
            settingsItem.Content = "Настройки";
            AutomationProperties.SetAutomationId(settingsItem, "NavSettings");
        }
        Vm.PropertyChanged += Vm_PropertyChanged;
        ConnectVmBindings();
        TimelineDiagnostics.Attach(Vm, CourtTimeline);
        // Sets the initial section visibility directly, because no navigation selection event has
        // run yet.
        ShowSection("cases");
    }

    private async void SyncTimer_Tick(object? sender, object e)
    {
        // Skipping a tick while the user types avoids refreshing under an edit; the next tick a
        // minute later tries again.
        var focused = FocusManager.GetFocusedElement(XamlRoot);
        if (focused is TextBox or PasswordBox) return;
        await Vm.SynchronizeInBackgroundAsync();
    }

    private async void Window_Activated(object? sender, WindowActivatedEventArgs args)
    {
        // Any state other than Deactivated, such as pointer or code activation, restarts the timer
        // and syncs at once unless a text field is focused.
        if (args.WindowActivationState == WindowActivationState.Deactivated) _syncTimer.Stop();
        else
        {
            _syncTimer.Start();
            var focused = FocusManager.GetFocusedElement(XamlRoot);
            if (focused is not TextBox and not PasswordBox)
                await Vm.SynchronizeInBackgroundAsync();
        }
    }

    private async void Note_TextChanged(object sender, TextChangedEventArgs args)
    {
        // TextChanged fires on each keystroke, so every change is saved. Before data loads, text
        // set by binding is ignored.
        if (_portfolioReady && sender is TextBox box) await Vm.SaveNoteAsync(box.Text);
    }

    private async void CaseMode_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // SelectedIndex -1 means the picker was cleared. Saving happens only when the index
        // differs from the stage's MonitoringMode, so the binding writing the current mode back
        // does not trigger a save.
        if (!_portfolioReady || sender is not ComboBox picker || picker.SelectedIndex < 0) return;
        if (Vm.SelectedStage is { } stage && picker.SelectedIndex != stage.Card.MonitoringMode)
            await Vm.ChangeFindingAsync(picker.SelectedIndex);
    }

    /// <summary>
    /// Static helpers for function bindings in XAML.
    /// </summary>
    public static Visibility Visible(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    public static bool Not(bool value) => !value;
    public static Visibility AnyVisible(bool a, bool b) => Visible(a || b);
    public static Visibility Hidden(bool value) => Visible(!value);
    /// <summary>
    /// Multiple needs more than one item and MultipleOrOne needs at least one. With count 1,
    /// Multiple collapses and MultipleOrOne shows.
    /// </summary>
    public static Visibility Multiple(int count) => Visible(count > 1);
    public static Visibility MultipleOrOne(int count) => Visible(count > 0);
    public static Visibility SelectionHint(bool hasCases, bool selected) => Visible(hasCases && !selected);
    /// <summary>
    /// Whitespace-only strings count as no text, so TextVisible collapses for them.
    /// </summary>
    public static bool HasText(string? value) => !string.IsNullOrWhiteSpace(value);
    public static Visibility TextVisible(string? value) => Visible(HasText(value));
    public static InfoBarSeverity Severity(bool error) => error ? InfoBarSeverity.Error : InfoBarSeverity.Informational;
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        // Appearance is restored before the data loads, so the pickers and layout show saved
        // values on first paint.
        var appearance = await _appearanceStore.LoadAsync();
        RestoreCaseLayout(appearance);
        ThemePicker.SelectedIndex = appearance.ThemeMode;
        ColorSchemePicker.SelectedIndex = appearance.ColorScheme;
        RestoreNotificationPreference(appearance.NotificationsEnabled);
        ApplyAppearance();
        _restoringAppearance = false;
        // InitializePortfolio must follow this await: it unlocks editing handlers and starts sync,
        // both of which expect loaded data.
        await Vm.InitializeAsync();
        InitializePortfolio();
        ApplyLayout();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change of selection hides the timeline flyout, whose content describes the previous
        // case.
        if (e.PropertyName == nameof(AppViewModel.HasSelection))
        {
            _timelineFlyout?.Hide();
            ApplyLayout();
        }
        if (e.PropertyName == nameof(AppViewModel.SelectedCase)) UpdateCaseNavigation();
        // The timeline's data is rebuilt from scratch each time the selected cards change.
        if (e.PropertyName == nameof(AppViewModel.SelectedCards))
            CourtTimeline.Data = TimelineAdapter.Build(Vm.SelectedCards);
    }

    private void Navigation_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (!_ready) return;
        // The section name comes from the item's Tag. A missing tag or a non-NavigationViewItem
        // selection falls back to "cases".
        var section = args.IsSettingsSelected ? "settings"
                      : args.SelectedItem is NavigationViewItem item ? item.Tag?.ToString() ?? "cases"
                          : "cases";
        ShowSection(section);
    }

    /// <summary>
    /// Exactly one of the seven sections is visible for a known name; an unknown name collapses
    /// them all.
    /// </summary>
    private void ShowSection(string section)
    {
        _section = section;
        CasesSection.Visibility = Visible(section == "cases");
        ChangesSection.Visibility = Visible(section == "changes");
        CalendarSection.Visibility = Visible(section == "calendar");
        ObservationsSection.Visibility = Visible(section == "observations");
        SettingsSection.Visibility = Visible(section == "settings");
        DashboardSection.Visibility = Visible(section == "dashboard");
        LegalSection.Visibility = Visible(section == "legal");
        _timelineFlyout?.Hide();
        ApplyLayout();
    }

    private void Page_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyLayout();
    /// <summary>
    /// Only user typing filters the list. Programmatic text changes, such as OpenCard clearing the
    /// box, do not refilter here; OpenCard calls Vm.Filter itself.
    /// </summary>
    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) { if (_ready && args.Reason == AutoSuggestionBoxTextChangeReason.UserInput) Vm.Filter(sender.Text); }
    private void LocalCapabilities_Click(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Spacing = 12, MaxWidth = 280 };
        panel.Children.Add(new TextBlock { Text = "Проверки на компьютере", Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] });
        var details = new TextBlock
        {
            Text = "Приложение получает данные с поддерживаемых сайтов судов по вашей команде. Нужен доступ к интернету. Данные сохраняются на этом компьютере.\n\nЛокальные проверки бесплатны и не запускаются по расписанию. Серверные проверки и расписание доступны в Soltedex в зависимости от доступа аккаунта.",
            TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetAutomationId(details, "LocalCapabilitiesDetails");
        panel.Children.Add(details);
        new Flyout { Content = panel }.ShowAt((FrameworkElement)sender);
    }

    private void CourtTimeline_SelectionChanged(object sender, CourtTimeline.CourtTimelineSelectionChangedEventArgs args)
    {
        // Ignores cleared selections, a hidden timeline pane, and items the timeline cannot anchor
        // a flyout to.
        if (!_ready || args.Selection is null || TimelinePane.Visibility != Visibility.Visible) return;
        var anchor = CourtTimeline.GetSelectionAnchor(args.Selection);
        if (anchor is null) return;

        // Width is clamped to 200–400. With ActualWidth 1000 it is min(400, 880) = 400; with 250
        // it is max(200, 130) = 200.
        var panel = new StackPanel { Spacing = 12, MaxWidth = Math.Max(200, Math.Min(400, ActualWidth - 120)) };
        void Line(string text, bool strong = false) =>
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.WrapWholeWords, Style = strong ? (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] : null });
        // An event takes precedence over its stage; the stage then only supplies the court line,
        // or an empty line if no stage is given.
        if (args.Event is { } e)
        {
            Line(e.Title, true);
            // An empty time string means the court published no time.
            Line(e.Date.ToString("D", System.Globalization.CultureInfo.CurrentCulture) + " · " + (e.Time.Length > 0 ? e.Time + " · время суда" : "Время не опубликовано"));
            Line(args.Stage?.Court ?? "");
            Line(e.Location);
            Line(e.Note);
        }
        else if (args.Stage is { } stage)
        {
            Line(stage.Title, true);
            Line(stage.Court);
            Line(stage.Status);
            Line("Начало стадии: " + stage.Start.ToString("D", System.Globalization.CultureInfo.CurrentCulture));
            if (stage.Closed is { } closed)
                Line("Завершено: " + closed.ToString("D", System.Globalization.CultureInfo.CurrentCulture));
            Line(stage.Note);
        }

        AutomationProperties.SetAutomationId(panel, "TimelineItemDetails");
        var close = new Button { Content = "Закрыть" };
        AutomationProperties.SetAutomationId(close, "CloseTimelineDetails");
        var flyout = new Flyout { Content = new ScrollViewer { Content = panel, MaxHeight = 400, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        close.Click += (_, __) => flyout.Hide();
        panel.Children.Add(close);
        // Clears the field only if it still points to this flyout, so a late Closed from an older
        // flyout cannot drop the newer reference.
        flyout.Closed += (_, __) => { if (ReferenceEquals(_timelineFlyout, flyout)) _timelineFlyout = null; };
        _timelineFlyout?.Hide();
        _timelineFlyout = flyout;
        flyout.ShowAt(anchor);
    }

    private async void Change_Click(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not ChangeRow row) return;
        // The change is marked read even when it has no case to open.
        await Vm.MarkReadAsync(row.Item);
        if (row.Item.CaseId is { } caseId)
        {
            OpenCard(caseId, row.Item.Scope);
            // Check events open the checks tab; other changes open the case changes tab.
            DetailSelector.SelectedItem = CaseChangeHistoryRow.IsCheckEvent(row.Item) ? ChecksTab : CaseChangesTab;
        }
    }

    private async void LegalNew_Click(object sender, RoutedEventArgs e) =>
        await LegalControlDialog.ShowAsync(this);

    private async void LegalUnread_Click(object sender, RoutedEventArgs e) =>
        await LegalControlDialog.ShowAsync(this, CaseTracker.Core.LegalControl.UnreadCaseIds(Vm.LegalChanges));

    private async void AskLawyer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        // The change id comes from a Guid Tag, then from a ChangeRow DataContext, and finally from
        // a Tag string that parses as a Guid.
        var id = element.Tag as Guid? ?? (element.DataContext as ChangeRow)?.Item.Id;
        if (id is null && element.Tag is string text && Guid.TryParse(text, out var parsed)) id = parsed;
        if (id is not { } changeId) return;
        var change = Vm.LegalChanges.FirstOrDefault(item => item.Id == changeId);
        // Only error changes tied to a case lead to the dialog. The matching card, looked up by id
        // and scope, may be null.
        if (change?.CaseId is not { } caseId || !change.IsError) return;
        var card = Vm.LegalCards.FirstOrDefault(item => item.Id == caseId && item.Scope == change.Scope);
        await LegalControlDialog.ShowAsync(this, caseId, LegalControlText.Question(change, card));
    }

    private void CalendarEvent_Click(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is EventRow row) OpenCard(row.Item.CaseId, row.Item.Scope);
    }

    private void Calendar_SelectedDatesChanged(CalendarView sender, CalendarViewSelectedDatesChangedEventArgs args)
    {
        // Only the first selected date is used; an empty selection clears the filter.
        if (_ready) Vm.CalendarDate = sender.SelectedDates.Count > 0 ? sender.SelectedDates[0] : null;
    }
    private void Upcoming_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the calendar selection may already null CalendarDate through the handler above;
        // the explicit assignment covers either case.
        Calendar.SelectedDates.Clear();
        Vm.CalendarDate = null;
    }

    /// <summary>
    /// After switching data sets, navigation returns to the cases list.
    /// </summary>
    private async void MyData_Click(object sender, RoutedEventArgs e) { await Vm.ShowMyDataAsync(); Navigation.SelectedItem = NavCases; }
    private async void Demo_Click(object sender, RoutedEventArgs e) { await Vm.ShowDemoAsync(); Navigation.SelectedItem = NavCases; }
    private async void Add_Click(object sender, RoutedEventArgs e) => await Dialogs.AddAsync(this, false);
    private async void AddParticipantRequest_Click(object sender, RoutedEventArgs e) =>
        await Dialogs.AddAsync(this, true);
    private async void EditObservation_Click(object sender, RoutedEventArgs e) => await Dialogs.EditAsync(this);
    private async void CheckCase_Click(object sender, RoutedEventArgs e) => await Dialogs.CheckAsync(this);
    private async void Account_Click(object sender, RoutedEventArgs e) => await Dialogs.AccountAsync(this);
    /// <summary>
    /// Brackets the dialog with BeginInteraction and EndInteraction, the latter in finally so the
    /// pair always matches. Exceptions become an error notification instead of escaping an async
    /// void handler.
    /// </summary>
    private async Task RunPortfolioDialogAsync(Func<Task> action)
    {
        Vm.BeginInteraction();
        try { await action(); }
        catch (Exception ex) { Vm.Notify("Не удалось выполнить действие: " + ex.Message, true); }
        finally { Vm.EndInteraction(); }
    }
    private async void Snapshots_Click(object sender, RoutedEventArgs e) =>
        await RunPortfolioDialogAsync(() => Dialogs.SnapshotsAsync(this));
    private async void RequestDetails_Click(object sender, RoutedEventArgs e) =>
        await RunPortfolioDialogAsync(() => Dialogs.RequestDetailsAsync(this));
    private async void RecentRuns_Click(object sender, RoutedEventArgs e) =>
        await RunPortfolioDialogAsync(() => Dialogs.RecentRunsAsync(this));
    private async void LegalControl_Click(object sender, RoutedEventArgs e) =>
        await RunPortfolioDialogAsync(() => Dialogs.LegalControlAsync(this));
    private async void LegalHistory_Click(object sender, RoutedEventArgs e) =>
        await RunPortfolioDialogAsync(() => Dialogs.LegalHistoryAsync(this));
    private async void RestoreBackup_Click(object sender, RoutedEventArgs e) =>
        await RunPortfolioDialogAsync(() => Dialogs.RestoreBackupAsync(this));
    private async void Schedule_Click(object sender, RoutedEventArgs e) => await Dialogs.ScheduleAsync(this);
    private async void SignOut_Click(object sender, RoutedEventArgs e) => await Dialogs.SignOutAsync(this);
    /// <summary>
    /// 2 and 3 are on the same scale as the CaseMode picker index passed to ChangeFindingAsync.
    /// </summary>
    private async void AcceptFinding_Click(object sender, RoutedEventArgs e) =>
        await Vm.ChangeFindingAsync(2);
    private async void DismissFinding_Click(object sender, RoutedEventArgs e) =>
        await Vm.ChangeFindingAsync(3);
    private async void HideCase_Click(object sender, RoutedEventArgs e) => await Vm.HideSelectedAsync();
    private async void RestoreCases_Click(object sender, RoutedEventArgs e) => await Vm.RestoreHiddenAsync();
    private async void OpenSource_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.IsDemo) { Vm.Notify("Это вымышленное дело. Реального источника у него нет.", false); return; }
        // Opens only absolute https URLs. A null or relative Url fails TryCreate and nothing
        // happens.
        if (Uri.TryCreate(Vm.SelectedStage?.Card.Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            await OpenUriAsync(CaseTracker.Core.Parsing.CourtUrl.ForUserOpen(uri));
    }

    private async void Document_Click(object sender, RoutedEventArgs e)
    {
        // The link must be a string Tag holding an absolute https URL; anything else is ignored
        // silently.
        if (sender is not FrameworkElement { Tag: string link } || !Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return;
        await OpenUriAsync(uri);
    }

    private async void OpenSoltedex_Click(object sender, RoutedEventArgs e) =>
        await OpenUriAsync(new Uri(SoltedexClient.ValidateServer(Vm.SoltedexServer) + "/monitoring"));

    private async void Backup_Click(object sender, RoutedEventArgs e)
    {
        await Vm.ExecuteAsync(async token =>
        {
            // The Backups folder sits next to the data file, and CreateDirectory does nothing if
            // it exists.
            var folder = Path.GetDirectoryName(Vm.DataPath)!;
            var directory = Path.Combine(folder, "Backups");
            Directory.CreateDirectory(directory);
            // Local time down to milliseconds, so two backups in the same second still get
            // distinct names.
            var path = Path.Combine(directory, "CaseTracker-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".db");
            await Vm.Repository.BackupAsync(path, token);
            Vm.Notify("Резервная копия сохранена: " + path, false);
        }, false);
    }
    private void ConfigureNotifications()
    {
        // Under the test profile, notifications are neither attached nor registered.
        if (App.IsTestProfile) return;
        NotificationService.Attach(this);
        if (!_notificationsHooked)
        {
            Vm.NewChange += NotificationService.Show;
            _notificationsHooked = true;
        }
        // Register returns an error text or null. It runs on every call while notifications are
        // enabled, and a failure is shown as an informational message.
        if (Vm.NotificationsEnabled && NotificationService.Register() is { } error) Vm.Notify(error, false);
    }

    /// <summary>
    /// Runs once the view model has loaded: editing handlers start saving, notifications attach to
    /// the page, and the minute sync runs while the window is active.
    /// </summary>
    private void InitializePortfolio()
    {
        _portfolioReady = true;
        ConfigureNotifications();
        // Subscribed here rather than in the constructor, so no sync runs before the data has
        // loaded; the _loaded guard keeps this from being added twice.
        _syncTimer.Tick += SyncTimer_Tick;
        App.MainWindow.Activated += Window_Activated;
        _syncTimer.Start();
    }

    // The toggle is bound to the view model, so the saved value reaches it through the property.
    private void RestoreNotificationPreference(bool enabled) => Vm.NotificationsEnabled = enabled;

    public void OpenCard(Guid id, string scope)
    {
        // A card from another account's scope is never opened; the user is told to sign in
        // instead.
        if (scope != Vm.Scope)
        {
            Vm.Notify("Уведомление относится к другому аккаунту. Войдите в соответствующий аккаунт.", false);
            return;
        }
        // The filter index and search text are reset before selecting, so the chosen card is not
        // filtered out of the list.
        Vm.CaseFilterIndex = 1;
        Vm.Filter("");
        CaseSearch.Text = "";
        Navigation.SelectedItem = NavCases;
        Vm.SelectCard(id, scope);
        if (Vm.HasSelection) ShowSelectedCase();
        // HasSelection stays false if SelectCard found no visible card with this id and scope.
        if (!Vm.HasSelection) Vm.Notify("Дело больше недоступно или скрыто на этом устройстве.", false);
    }

    private async void Notifications_Toggled(object sender, RoutedEventArgs args)
    {
        // Values pushed into the toggle during restore are ignored until the data has loaded.
        if (!_portfolioReady || sender is not ToggleSwitch toggle) return;
        Vm.NotificationsEnabled = toggle.IsOn;
        ConfigureNotifications();
        // Only IO and access errors become a notification; any other exception is not caught here.
        try { await SaveAppearanceAsync(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Vm.Notify("Не удалось сохранить настройку уведомлений.", true); }
    }
}
