/*
 * Builds and runs the dialog that creates or edits a monitoring request (an Observation), plus a
 * small dialog listing recent runs. AddAsync assembles the form controls and wires local functions
 * that retitle the input and show or hide participant-only sections as the request type changes.
 * It validates the form on either dialog button. Choosing courts hides the dialog, opens the court
 * picker and then re-shows the same dialog object, so the form state survives that round trip. On
 * confirmation it copies the form into a new or cloned Observation and hands it to the view model,
 * with the primary button also asking for an immediate check.
 */
using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
namespace CaseTracker.App.Services;
public static partial class Dialogs
{
    /// <summary>
    /// Returns without showing anything when the view model disallows edits. Passing original
    /// switches to edit mode and preloads the fields from it; participant only picks the initial
    /// request type, which the user can still change.
    /// </summary>
    public static async Task AddAsync(MainPage page, Observation? original = null, bool participant = false)
    {
        if (!page.Vm.CanEdit) return;
        bool editing = original is not null;
        RadioButtons kind = Id(new RadioButtons { Header = "Тип запроса", MaxColumns = 2 }, "AddKind");
        kind.Items.Add(Id(new RadioButton { Content = "Известное дело" }, "AddKnownKind"));
        kind.Items.Add(Id(new RadioButton { Content = "Поиск по участнику" }, "AddPersonKind"));
        // Index 0 is a known case and 1 a participant search; Mode, Validate and the final Kind
        // choice all test SelectedIndex == 1.
        kind.SelectedIndex = participant ? 1 : 0;
        TextBox input = Id(new TextBox
        {
            Header = participant
                ? "ФИО, название или ИНН участника"
                : "Ссылка на карточку, УИД или номер в арбитраже",
            PlaceholderText = participant
                ? "Например, ООО «Север»"
                : "https://…, 77RS… или А40-3776/2025",
            MaxLength = 2048,
            Text = original?.Input ?? ""
        }, "AddInput");
        var title = Id(new TextBox { Header = "Название запроса — необязательно", MaxLength = 100 }, "AddTitle");
        title.Text = original?.Title ?? "";
        var info = Id(Text(participant
            ? "Совпадение по имени нужно проверить перед добавлением дела на контроль."
            : "УИД объединяет стадии. Обычного номера суда без ссылки недостаточно. Номер арбитражного дела проверяется в Soltedex."), "AddInputHint");
        // Defaults to server mode only for a new participant search while signed in; the switch
        // can be flipped only when connected and is hidden otherwise.
        var server = Id(new ToggleSwitch
        {
            Header = "Где выполнить проверку сейчас",
            OnContent = "В Soltedex",
            OffContent = "На этом компьютере",
            IsOn = original?.IsServer ?? (participant && page.Vm.IsConnected),
            IsEnabled = page.Vm.IsConnected
        }, "AddServer");
        var serverHint = Text(page.Vm.IsConnected
            ? "Дело и результаты сохраняются в едином реестре аккаунта при любом способе проверки. Расписание настраивается отдельно."
            : "Без входа работают встроенные парсеры. После входа дела и история присоединятся к аккаунту.");
        server.Visibility = page.Vm.IsConnected ? Visibility.Visible : Visibility.Collapsed;
        var schedule = SchedulePicker("AddFrequency", original?.Schedule ?? 0);
        schedule.Header = "Расписание Soltedex";
        schedule.Visibility = page.Vm.IsConnected ? Visibility.Visible : Visibility.Collapsed;
        // Like the server switch, this defaults on only for a new participant search while
        // connected; the saved Active value is forced false when not connected.
        var active = Id(new ToggleSwitch
        {
            Header = "Серверные проверки",
            OnContent = "Разрешены",
            OffContent = "Приостановлены",
            IsOn = original?.Active ?? (participant && page.Vm.IsConnected)
        }, "AddActive");
        active.Visibility = page.Vm.IsConnected ? Visibility.Visible : Visibility.Collapsed;
        // Set when an edited request whose last summary (or, failing that, last error) reads as
        // active is switched away from its saved mode; switching back clears it. Example: saved
        // IsServer false with an active last run, toggled on sets it, toggled off again clears it.
        // While set, Validate rejects both buttons.
        bool keepPause = false;
        server.Toggled += (_, _) => { if (editing && input.IsEnabled) { if (server.IsOn == original!.IsServer || !HistoryRow.IsActiveText(original.LastRunSummary ?? original.LastError ?? string.Empty)) keepPause = false; else if (!keepPause) { keepPause = true; info.Text = "Пауза перед запуском в новом режиме обязательна."; } } };
        // A new request starts with no courts; an edited one restores its saved selection.
        CourtSelection courts = original is null ? new([]) : CourtSelection.From(original);
        string? owner = page.Vm.Scope;
        var courtPanel = new StackPanel { Spacing = 8 };
        courtPanel.Visibility = participant ? Visibility.Visible : Visibility.Collapsed;
        var chooseCourts = Id(new Button { Content = "Выбрать суды", HorizontalAlignment = HorizontalAlignment.Stretch }, "ChooseCourts");
        var courtSummary = Id(Text(""), "AddCourtSummary");
        void RefreshCourts() => courtSummary.Text = courts.Items.Count == 0
                ? "Суды не выбраны."
                : string.Join("\n", courts.Items.Select(i => i.DisplayName));
        courtPanel.Children.Add(chooseCourts);
        courtPanel.Children.Add(courtSummary);
        courtPanel.Children.Add(Text(page.Vm.IsConnected
            ? "Выберите конкретные суды, порталы, личные наборы или региональные выборки."
            : "Без входа доступен встроенный список судов Москвы. Для полного каталога, поиска других регионов и личных наборов войдите в Soltedex."));
        RefreshCourts();
        var from = Id(new CalendarDatePicker { Header = "Дата регистрации с", Date = original?.From is DateTime f ? new DateTimeOffset(f) : null }, "AddFrom");
        var until = Id(new CalendarDatePicker { Header = "Дата регистрации по", Date = original?.Until is DateTime u ? new DateTimeOffset(u) : null }, "AddUntil");
        var caseKinds = new ComboBox
        {
            Header = "Вид дел",
            ItemsSource = new[] { "Все виды", "Гражданские и материалы", "Уголовные", "КАС", "КоАП" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        caseKinds = Id(caseKinds, "AddCaseKinds");
        // Parallel to the combo items by index: each entry is the JSON fragment stored in
        // CaseKinds for that choice, e.g. index 1 stores ["civil","materials"].
        var caseKindValues = new List<string>
        {
            "\"all\"",
            "[\"civil\",\"materials\"]",
            "[\"criminal\"]",
            "[\"admin\"]",
            "[\"adm_offense\"]"
        };
        if (original is not null)
        {
            // Exact string match; a saved value outside the five presets becomes a sixth item so
            // editing keeps it unchanged unless the user picks another.
            int existingIndex = caseKindValues.FindIndex(v => v == original.CaseKinds);
            if (existingIndex < 0)
            {
                caseKinds.ItemsSource = new[] { "Все виды", "Гражданские и материалы", "Уголовные", "КАС", "КоАП", "Сохранённый набор видов дел" };
                caseKindValues.Add(original.CaseKinds);
                existingIndex = caseKindValues.Count - 1;
            }
            caseKinds.SelectedIndex = existingIndex;
        }
        var advanced = Id(new Expander
        {
            Header = "Период и виды дел",
            Content = new StackPanel { Spacing = 12, Children = { from, until, caseKinds } },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Visibility = participant ? Visibility.Visible : Visibility.Collapsed
        }, "AddOptions");
        // Runs on type change and on every keystroke, so for a known case the hint follows
        // KnownCase.Hint of the current text, falling back to RestHint, and replaces whatever info
        // showed before.
        void Mode() { bool person = kind.SelectedIndex == 1; input.Header = person ? "ФИО, название или ИНН участника" : "Ссылка на карточку, УИД или номер в арбитраже"; input.PlaceholderText = person ? "Например, ООО «Север»" : "https://…, 77RS… или А40-3776/2025"; courtPanel.Visibility = person ? Visibility.Visible : Visibility.Collapsed; advanced.Visibility = person ? Visibility.Visible : Visibility.Collapsed; info.Text = person ? "Совпадение по имени нужно проверить перед добавлением дела на контроль." : KnownCase.Hint(input.Text) ?? KnownCase.RestHint; }
        kind.SelectionChanged += (_, _) => Mode(); input.TextChanged += (_, _) => Mode(); Mode();
        var error = Id(new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false }, "AddValidation");
        var panel = new StackPanel { Spacing = 16, MinWidth = 320, MaxWidth = 460 };
        // The array order is the on-screen order of the form.
        foreach (var item in new UIElement[] { kind, input, info, error, title, server, serverHint, courtPanel, active, schedule, advanced }) panel.Children.Add(item);
        // The preview is attached to the panel; the returned action detaches it and is called in
        // the finally block whatever way the dialog ends.
        Action removePricePreview = AddSchedulePricePreview(page, original, schedule, panel);
        panel.Children.Add(Text(editing
            ? "«Сохранить» обновит условия без запуска проверки. «Проверить» сохранит изменения и запустит запрос. Ранее полученные дела и история сохранятся."
            : "«Проверить» сохранит запрос и запустит проверку выбранным способом. «Сохранить» добавит запрос без запуска проверки."));
        var dialog = Dialog(page, editing ? "Редактировать запрос" : "Добавить запрос", new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 600 }, "Проверить", "Отмена");
        // In edit mode the default button is Save, which stores changes without running a check.
        dialog.SecondaryButtonText = "Сохранить"; if (editing) dialog.DefaultButton = ContentDialogButton.Secondary;
        bool openCourts = false;
        // Empty input gets a type-specific message, else the pending-pause message applies; for a
        // known case a non-null KnownCaseError replaces either. Cancelling the args keeps the
        // dialog open with the error bar shown.
        void Validate(ContentDialogButtonClickEventArgs args)
        {
            string? message = string.IsNullOrWhiteSpace(input.Text)
                ? kind.SelectedIndex == 1 ? "Введите ФИО, название или ИНН участника." : "Введите ссылку или УИД."
                : keepPause ? "Перед изменением проверки дождитесь текущего ответа; активный запрос нельзя переключить между компьютером и сервером." : null;
            // A known case gets the library's check of its link, UID or arbitration number and of where it can run.
            if (kind.SelectedIndex == 0 && !string.IsNullOrWhiteSpace(input.Text)) message = KnownCase.KnownCaseError(input.Text, page.Vm.IsConnected, server.IsOn) ?? message;
            error.Message = message ?? "";
            error.IsOpen = message is not null;
            args.Cancel = message is not null;
        }
        dialog.PrimaryButtonClick += (_, args) => Validate(args);
        dialog.SecondaryButtonClick += (_, args) => Validate(args);
        // Hiding makes ShowAsync return, and the loop below sees openCourts and opens the picker
        // instead of finishing.
        chooseCourts.Click += (_, _) =>
        {
            openCourts = true;
            dialog.Hide();
        };
        ContentDialogResult action;
        try
        {
            while (true)
            {
                action = await dialog.ShowAsync();
                if (!openCourts) break;
                openCourts = false;
                // The saved server filter is passed to the picker; Clone is needed because the
                // JsonDocument is disposed when the if block ends.
                JsonElement? existingFilter = null;
                if (original?.ServerWireJson is not null)
                {
                    using JsonDocument document = JsonDocument.Parse(original.ServerWireJson);
                    if (document.RootElement.TryGetProperty("filter_instances", out JsonElement saved)) existingFilter = saved.Clone();
                }
                // The currently chosen case-kinds fragment goes to the picker along with the
                // current courts.
                var selected = await CourtsAsync(page, courts, caseKindValues[caseKinds.SelectedIndex], existingFilter);
                // Null means the picker was cancelled: the previous courts stay and the form is
                // shown again.
                if (selected is null) continue;
                courts = selected;
                RefreshCourts();
                // If any chosen court cannot be checked locally and the user is signed in, server
                // mode is switched on.
                if (page.Vm.IsConnected && courts.Items.Any(i => !CourtSelection.SupportsLocal(i))) server.IsOn = true;
            }
        }
        finally { removePricePreview(); }
        // None is the cancel result here; Hide-driven returns were already consumed by the loop.
        if (action == ContentDialogResult.None) return;
        bool all = kind.SelectedIndex == 1;
        // A JSON round trip through CaseRepository.Json yields a separate object, so the
        // assignments below do not touch original.
        Observation value = original is null ? new() : JsonSerializer.Deserialize<Observation>(JsonSerializer.Serialize(original, CaseRepository.Json), CaseRepository.Json)!;
        // Kind is Filter for a participant search, DirectUrl only for an absolute https URI, and
        // Uid otherwise; "А40-3776/2025" or an http link both end up as Uid.
        value.Title = title.Text.Trim(); value.Input = input.Text.Trim(); value.Kind = all ? MonitoringRequestKind.Filter : Uri.TryCreate(input.Text.Trim(), UriKind.Absolute, out var link) && link.Scheme == "https" ? MonitoringRequestKind.DirectUrl : MonitoringRequestKind.Uid; value.IsServer = server.IsOn; value.Schedule = schedule.SelectedIndex; value.Active = page.Vm.IsConnected && active.IsOn; value.From = from.Date is { } f1 ? f1.DateTime : null; value.Until = until.Date is { } u1 ? u1.DateTime : null; value.CaseKinds = caseKindValues[caseKinds.SelectedIndex];
        // Court selection is written only for participant searches; known cases keep whatever
        // courts the copy already carried.
        if (all) courts.Apply(value);
        // The flag is true when the Check button was pressed, asking the view model to run the
        // request right away.
        if (editing) await page.Vm.UpdateObservationAsync(value, action == ContentDialogResult.Primary);
        else await page.Vm.AddObservationAsync(value, action == ContentDialogResult.Primary);
    }
    public static async Task ShowHistoryAsync(MainPage page)
    {
        // Each run is rendered as three lines, date, title and detail, from a snapshot of
        // RecentRuns taken when the dialog opens.
        var rows = new ListView { ItemsSource = page.Vm.RecentRuns.Select(r => $"{r.Date}\n{r.Title}\n{r.Detail}").ToList(), MaxHeight = 420, MinWidth = 280, MaxWidth = 600 };
        // Both buttons simply close the dialog; nothing is done with the result.
        await Dialog(page, "Последние запуски запросов", Id(rows, "RecentRuns", "Последние запуски запросов"), "Готово", "Закрыть").ShowAsync();
    }
}
