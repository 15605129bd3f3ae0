using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Storage.Pickers;

namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    /// <summary>
    /// Sets the UI Automation id, and the accessible name only when one is given, then returns the
    /// same control so creation and tagging fit in one expression.
    /// </summary>
    private static T Id<T>(T control, string id, string? name = null) where T : DependencyObject
    {
        AutomationProperties.SetAutomationId(control, id);
        if (name is not null) AutomationProperties.SetName(control, name);
        return control;
    }

    private static TextBlock Text(string value) => new()
    {
        Text = value,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Every dialog built here is bound to the page's XamlRoot and current theme. The close button
    /// defaults to the "Отмена" label.
    /// </summary>
    private static ContentDialog Dialog(MainPage page, string title, object content, string primary, string close = "Отмена")
    {
        ContentDialog dialog = new()
        {
            XamlRoot = page.XamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = close,
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = page.ActualTheme
        };
        // Opened and Closed are paired so each shown dialog calls BeginInteraction once and
        // EndInteraction once, keeping the view model's interaction count balanced.
        dialog.Opened += (_, _) => page.Vm.BeginInteraction();
        dialog.Closed += (_, _) => page.Vm.EndInteraction();
        return dialog;
    }

    public static Task AddAsync(MainPage page, bool participant) => RequestAsync(page, participant);

    /// <summary>
    /// Offers two paths for the selected case: a deferred check on a chosen schedule (secondary
    /// button) or an immediate download (primary button). Nothing happens when no case is selected.
    /// </summary>
    public static async Task CheckAsync(MainPage page)
    {
        if (page.Vm.SelectedCase is null) return;
        StackPanel panel = new()
        {
            Spacing = 12
        };

        panel.Children.Add(Text("Позже - фоновая проверка на выбранной периодичности. Скачать - вручную забрать оригинал и снимок."));
        ComboBox frequency = SchedulePicker("CheckFrequency", page.Vm.SelectedCheckFrequency);
        panel.Children.Add(frequency);
        // The price preview keeps listening to the picker while the dialog is open. The returned
        // action detaches it and must run once the dialog closes, whatever the result.
        Action cancelPricePreview = AddSchedulePricePreview(page, page.Vm.SelectedObservation?.Item, frequency, panel);
        ContentDialog dialog = Dialog(page, "Проверка", Scroll(panel), "Скачать");
        dialog.SecondaryButtonText = "Позже";
        ContentDialogResult result = await dialog.ShowAsync();
        cancelPricePreview();
        // None means the dialog was closed with the close button, so nothing is saved.
        if (result is ContentDialogResult.None) return;
        try
        {
            // Cases are tested in order. Index 0 ("Без расписания") only saves Manual, whichever
            // button was pressed. Indexes 1 to 3 with the secondary button are matched first. Any
            // remaining index 1 to 3 must therefore be the primary button.
            switch ((frequency.SelectedIndex, result))
            {
                case (0, _):
                    await page.Vm.SaveSelectedCheckFrequencyAsync(CheckFrequency.Manual);
                    break;
                // Index 1 with "Позже" asks for a later check without saving a frequency here.
                case (1, ContentDialogResult.Secondary):
                    await page.Vm.RequestLaterAsync();
                    break;
                case (2, ContentDialogResult.Secondary):
                    await page.Vm.SaveSelectedCheckFrequencyAndRequestCheckAsync(CheckFrequency.Daily);
                    break;
                case (3, ContentDialogResult.Secondary):
                    await page.Vm.SaveSelectedCheckFrequencyAndRequestCheckAsync(CheckFrequency.Weekly);
                    break;
                // Primary button with a schedule: the frequency is saved first and then the check
                // runs immediately.
                case (1, _) or (2, _) or (3, _):
                    // The index-to-frequency mapping here is not the same as the picker labels.
                    // Index 1 becomes Daily, 2 becomes Weekly, and 3 falls through to Hourly.
                    await page.Vm.SaveSelectedCheckFrequencyAsync(frequency.SelectedIndex switch { 1 => CheckFrequency.Daily, 2 => CheckFrequency.Weekly, _ => CheckFrequency.Hourly });
                    await page.Vm.RunCheckAsync();
                    break;
            }
        }
        catch (Exception error)
        {
            page.Vm.Notify(error.Message, false);
        }
    }

    /// <summary>
    /// Editing is refused while the row has a conflict or a pending operation, because the current
    /// terms must first be confirmed with Soltedex.
    /// </summary>
    public static async Task EditAsync(MainPage page)
    {
        if (!page.Vm.CanEditSelectedObservation) return;
        Observation row = page.Vm.SelectedObservation!.Item;
        if (row.Conflict || row.PendingOperationId is not null)
        {
            page.Vm.Notify(row.Conflict
                ? "Сначала сверьте условия с Soltedex через «Расписание и пауза»."
                : "Сначала синхронизируйте запрос с Soltedex, чтобы получить подтверждение текущих условий.", false);
            return;
        }
        await RequestAsync(page, row.Kind == MonitoringRequestKind.Participant, row);
    }

    /// <summary>
    /// One form serves adding a case, adding a participant, and editing an existing observation
    /// (when original is not null). The account scope is captured on entry so that validate can
    /// reject a save if the account changes while the form is open.
    /// </summary>
    private static async Task RequestAsync(MainPage page, bool participant, Observation? original = null)
    {
        string? owner = page.Vm.Scope;
        if (owner is null) return;
        bool editing = original is not null;
        StackPanel panel = new()
        {
            Spacing = 12
        };
        // A missing original yields index 0 (Manual). SchedulePicker clamps out-of-range values to
        // 0..3.
        ComboBox request = SchedulePicker("RequestFrequency", (int)(original?.Frequency ?? 0));
        // Courts that support local checks are excluded from the saved selection offered here.
        bool availableCourt(CourtSetItem item) => !CourtSelection.SupportsLocal(item);
        // Saved courts are restored only for an edit while connected. Otherwise the selection
        // starts from the default.
        CourtSelection courts = original?.CaseKinds is { } savedCourts && page.Vm.IsConnected
            ? CourtSelection.FromJson(savedCourts, availableCourt)
            : CourtSelection.Default;
        // While keepPause is true, turning the server switch on does not force automatic checks
        // back on. updateHint sets it only around its own programmatic toggle, and only when
        // editing.
        bool keepPause = false;
        Microsoft.UI.Xaml.Controls.ToggleSwitch server = Id(new Microsoft.UI.Xaml.Controls.ToggleSwitch { Header = "Получить решения и обновления с сайта Soltedex" }, "RequestServerRuns");
        Microsoft.UI.Xaml.Controls.ToggleSwitch active = Id(new Microsoft.UI.Xaml.Controls.ToggleSwitch
        {
            Header = "Выключи, чтобы сохранить запрос, но не запускать автопроверку"
        }, "RequestAutomaticChecks");
        // Turning server runs on normally re-enables automatic checks, so a server request is not
        // saved paused by accident.
        server.Toggled += (_, _) =>
        {
            if (!keepPause && server.IsOn) active.IsOn = true;
        };
        panel.Children.Add(server);
        panel.Children.Add(active);
        TextBlock courtSummary = Id(Text(""), "RequestCourtSummary");
        void refreshCourtSummary()
        {
            courtSummary.Text = courts.Items.Count == 0
                ? "Суды не выбраны."
                : string.Join("\n", courts.Items.Select(i => i.DisplayName));
        }

        refreshCourtSummary();
        string? filterJson = page.Vm.SettingsDocument;
        // Reads the "instances" property from the settings document for the court picker. When the
        // settings text is blank there is no base list.
        JsonElement? baseInstances = string.IsNullOrWhiteSpace(filterJson) ? null : JsonDocument.Parse(filterJson).RootElement.TryGetProperty("instances", out JsonElement v) ? v : null;
        StackPanel instances = new() { Spacing = 4 };
        Button pick = Id(new Button
        {
            Content = "Выбрать судебные инстанции…",
            HorizontalAlignment = HorizontalAlignment.Left
        }, "RequestPickCourts");
        // Court picking only makes sense with a server connection. Offline, both the button and
        // the whole "Суды" expander are hidden.
        if (page.Vm.IsConnected) instances.Children.Add(pick);
        Expander advanced = Id(new Expander
        {
            Header = "Суды",
            Content = instances,
            HorizontalAlignment = HorizontalAlignment.Stretch
        }, "RequestAdvanced");

        if (!page.Vm.IsConnected) advanced.Visibility = Visibility.Collapsed;
        ComboBox mode = Id(new ComboBox
        {
            Header = "До какого числа идти",
            HorizontalAlignment = HorizontalAlignment.Stretch
        }, "RequestDepthMode");

        (string Label, FilterPolicyKind Kind)[] modes =
        [
            ("Как раньше", FilterPolicyKind.InheritCurrent),
            ("На сервере указать дату", FilterPolicyKind.LegacyLookbackDate),
            ("Последний день из раздела «Сформировать ещё»", FilterPolicyKind.ActivitySince),
            ("Новые решения", FilterPolicyKind.AcceptedSince)
        ];

        foreach ((string label, _) in modes)
        {
            mode.Items.Add(new ComboBoxItem
            {
                Content = label
            });
        }

        var error = Id(new InfoBar
        {
            IsClosable = false,
            Severity = InfoBarSeverity.Error
        }, "RequestError");

        TextBlock info = Id(Text(""), "RequestInfo");

        RadioButtons kind = Id(new RadioButtons
        {
            ItemsSource = new[] { "Материалы по делу (УИД/номер)", "Дела участника" },
            SelectedIndex = original?.Kind == MonitoringRequestKind.Participant || participant ? 1 : 0
        }, "RequestKind");

        TextBox input = Id(new TextBox
        {
            Header = "Что проверять",
            Text = original?.CaseInput ?? (string.IsNullOrWhiteSpace(page.Vm.CaseInput) ? "" : page.Vm.CaseInput),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 70
        }, "RequestCaseInput");

        StackPanel courtPanel = new() { Spacing = 10, Visibility = kind.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed };
        courtPanel.Children.Add(courtSummary);
        if (!page.Vm.IsConnected) panel.Children.Add(Text("Подключена только локальная история - удалённые суды не запрашиваются."));
        panel.Children.Add(kind);
        panel.Children.Add(input);
        panel.Children.Add(courtPanel);
        panel.Children.Add(advanced);
        panel.Children.Add(info);
        panel.Children.Add(error);
        // The handlers are attached before the first updateKind call, so the initial state and
        // later changes share one code path.
        kind.SelectionChanged += (_, _) => updateKind();
        input.TextChanged += (_, _) => updateHint();
        updateKind();

        // The court picker cannot open while this dialog is showing. The button sets openCourts
        // and hides the dialog, and the loop further down shows the picker and then reopens this
        // form.
        bool openCourts = false;
        void pickCourts(object sender, RoutedEventArgs e)
        {
            openCourts = true;
            dialog.Hide();
        }

        void updateKind()
        {
            bool participant = kind.SelectedIndex == 1;
            input.Header = participant ? "ФИО, название или ИНН участника" : "Ссылка на карточку, УИД или номер в арбитраже";
            input.PlaceholderText = participant ? "Например, ООО «Север»" : "https://…, 77RS… или А40-3776/2025";
            // The court summary and the expander are shown only for participant requests. This
            // also overrides the offline collapse set above.
            courtPanel.Visibility = advanced.Visibility = participant ? Visibility.Visible : Visibility.Collapsed;
            updateHint();
        }
        void updateHint()
        {
            // For participant requests the hint is fixed, and the server switch is never forced
            // on.
            if (kind.SelectedIndex == 1)
            {
                info.Text = "Совпадение по имени нужно проверить перед добавлением дела на контроль.";
                AutomationProperties.SetName(info, info.Text);
                return;
            }
            string? hint = KnownCase.Hint(input.Text);
            info.Text = hint ?? "УИД объединяет стадии. Обычного номера суда без ссылки недостаточно. Номер арбитражного дела проверяется в Soltedex.";
            AutomationProperties.SetName(info, info.Text);
            // When the input is recognised as a known case and a connection exists, server runs
            // are switched on automatically. While editing, keepPause stops this from also
            // re-enabling automatic checks.
            if (hint is not null && page.Vm.IsConnected && !server.IsOn)
            {
                keepPause = editing;
                server.IsOn = true;
                keepPause = false;
            }
        }
        // Shows only the first failing rule, checked in this order: empty input, a known-case
        // problem (case kind only), a changed account, a court-selection problem (participant kind
        // only), and a start date later than the end date.
        bool validate()
        {
            string? message = null;
            if (string.IsNullOrWhiteSpace(input.Text)) message = "Заполните ссылку, УИД или участника.";
            else if (kind.SelectedIndex is 0 && CaseTracker.Core.Parsing.KnownCase.KnownCaseError(input.Text, page.Vm.IsConnected, server.IsOn) is { } known) message = known;
            if (message is null && owner != page.Vm.Scope) message = "Аккаунт изменился. Откройте форму заново.";
            if (message is null && kind.SelectedIndex is 1 && courts.ValidationError(server.IsOn) is { } courtError) message = courtError;
            // from and until are declared later in the method. They are assigned before the dialog
            // is shown, which is the only time validate runs.
            if (message is null && from.Date is { } start && until.Date is { } end && start > end) message = "Начальная дата не может быть позже конечной.";
            error.Message = message ?? "";
            AutomationProperties.SetName(error, message ?? "");
            error.IsOpen = message is not null;
            return message is null;
        }

        if (!page.Vm.IsConnected) mode.IsEnabled = false;
        // The ComboBox index depends on the FilterPolicyKind value order matching the order of the
        // modes array above.
        mode.SelectedIndex = (int)(original?.Filter.Kind ?? FilterPolicyKind.InheritCurrent);
        // Only a stored value exactly 10 characters long, assumed to be a date, is parsed.
        // Anything else leaves the picker empty.
        DateTimeOffset? fromValue = original?.Filter.From is { Length: 10 } f ? DateTimeOffset.Parse(f) : null;
        DateTimeOffset? untilValue = original?.Filter.Until is { Length: 10 } u ? DateTimeOffset.Parse(u) : null;
        CalendarDatePicker from = Id(new CalendarDatePicker
        {
            Header = "От",
            Date = fromValue
        }, "RequestFilterFrom");
        CalendarDatePicker until = Id(new CalendarDatePicker
        {
            Header = "До",
            Date = untilValue
        }, "RequestFilterUntil");
        StackPanel days = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Visibility = original?.Filter.Kind == FilterPolicyKind.LegacyLookbackDate ? Visibility.Visible : Visibility.Collapsed
        };
        Button yesterdayButton = Id(new Button { Content = "Вчера" }, "RequestYesterday");
        // "Вчера" sets only the start date and leaves any end date as it is.
        yesterdayButton.Click += (_, _) => from.Date = DateTimeOffset.UtcNow.AddDays(-1);
        Button weekButton = Id(new Button { Content = "За неделю" }, "RequestWeek");
        weekButton.Click += (_, _) =>
        {
            DateTimeOffset d = DateTimeOffset.UtcNow.AddDays(-7);
            from.Date = d;
            until.Date = DateTimeOffset.UtcNow;
        };
        days.Children.Add(from);
        days.Children.Add(until);
        days.Children.Add(yesterdayButton);
        days.Children.Add(weekButton);
        panel.Children.Add(request);
        panel.Children.Add(mode);
        panel.Children.Add(days);
        // The date row is shown only for mode index 1, the dated lookback.
        mode.SelectionChanged += (_, _) => days.Visibility = mode.SelectedIndex is 1 ? Visibility.Visible : Visibility.Collapsed;

        // Title and primary label depend on new-versus-edit and case-versus-participant. An edit
        // with a conflict has no "Сохранить без Soltedex" button.
        ContentDialog dialog = Id(new ContentDialog
        {
            XamlRoot = page.XamlRoot,
            Title = original is null ? participant ? "Добавить дела участника" : "Добавить дело" : "Изменить дело",
            Content = Scroll(panel),
            PrimaryButtonText = original is null ? participant ? "Сначала предпросмотр" : "Начать контроль" : "Сохранить и обновить",
            SecondaryButtonText = original is null ? null : original.Conflict ? null : "Сохранить без Soltedex",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = page.ActualTheme
        }, "RequestDialog");
        // Both save buttons keep the dialog open when validation fails. The close button is not
        // validated.
        dialog.PrimaryButtonClick += (_, e) => e.Cancel = !validate();
        dialog.SecondaryButtonClick += (_, e) => e.Cancel = !validate();
        pick.Click += pickCourts;

        dialog.Opened += (_, _) => page.Vm.BeginInteraction();
        dialog.Closed += (_, _) => page.Vm.EndInteraction();
        ContentDialogResult result;
        // Each pass resets openCourts before showing the dialog. Any close that did not come from
        // the court button ends the loop. An unchanged court selection, compared through its JSON
        // form, skips the summary refresh.
        while (true)
        {
            openCourts = false;
            result = await dialog.ShowAsync();
            if (!openCourts) break;
            CourtSelection selected = await CourtsAsync(page, courts, courts.ToJson(), baseInstances);
            if (courts.ToJson() == selected.ToJson()) continue;
            courts = selected;
            refreshCourtSummary();
        }
        if (result == ContentDialogResult.None) return;
        // Server activation input exists only for a new request while connected. Edits and offline
        // adds never request activation.
        string? activationInput = original is null && page.Vm.IsConnected ? input.Text : null;
        try
        {
            // Mode 1 with a valid range becomes a date range. A missing or reversed range falls
            // back to a 365-day lookback.
            FilterPolicy filter = mode.SelectedIndex switch
            {
                1 => from.Date is { } fromDate && until.Date is { } untilDate && fromDate <= untilDate
                    ? FilterPolicy.LegacyDateRange(new DateOnly(fromDate.Year, fromDate.Month, fromDate.Day), new DateOnly(untilDate.Year, untilDate.Month, untilDate.Day))
                    : FilterPolicy.LegacyLookback(365),
                2 => FilterPolicy.ActivitySince,
                3 => FilterPolicy.AcceptedSince,
                _ => FilterPolicy.InheritCurrent
            };
            // When the server switch is off, the default court selection is saved and the picked
            // courts are ignored.
            await page.Vm.CreateObservationAsync(original?.Id, input.Text, kind.SelectedIndex == 1 ? MonitoringRequestKind.Participant : MonitoringRequestKind.Case,
                request.SelectedIndex switch { 1 => CheckFrequency.Daily, 2 => CheckFrequency.Weekly, _ => CheckFrequency.Manual }, filter,
                server.IsOn && activationInput is not null, active.IsOn, server.IsOn ? courts : CourtSelection.Default);
        }
        catch (Exception problem)
        {
            page.Vm.Notify(problem.Message, false);
        }
    }

    private static bool JsonNodeEquals(string left, string right) => JsonNode.DeepEquals(JsonNode.Parse(left), JsonNode.Parse(right));

    /// <summary>
    /// Holds the form values that survive switching between the sign-in, register and confirm
    /// screens, along with the last error shown on each screen.
    /// </summary>
    private sealed class AccountDraft
    {
        public string Server = "https://soltedex.example";
        public string Email = "";
        public string Password = "", PasswordAgain = "", LastName = "", FirstName = "", SecondName = "";
        public DateTimeOffset? Birth;
        public bool Consent, EmailTaken, ConfirmationResent;
        public string? Problem, ConfirmProblem;
    }

    private static async Task<AccountScreen> ShowPasswordSent(MainPage page, AccountDraft draft)
    {
        StackPanel panel = new()
        {
            Spacing = 12
        };
        panel.Children.Add(Text($"Мы отправили письмо для восстановления пароля на {draft.Email.Trim()}. Перейдите по ссылке, чтобы задать новый пароль, затем вернитесь и войдите."));
        InfoBar error = Id(new InfoBar
        {
            IsClosable = false,
            Severity = InfoBarSeverity.Error
        }, "PasswordSentError");
        panel.Children.Add(error);
        ContentDialog dialog = Id(new ContentDialog
        {
            XamlRoot = page.XamlRoot,
            Title = "Проверьте почту",
            PrimaryButtonText = "Вход",
            CloseButtonText = "Закрыть",
            RequestedTheme = page.ActualTheme,
            Content = Scroll(panel)
        }, "PasswordSentDialog");
        dialog.Opened += (_, _) => page.Vm.BeginInteraction();
        dialog.Closed += (_, _) => page.Vm.EndInteraction();
        ContentDialogResult result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary ? AccountScreen.SignIn : AccountScreen.Close;
    }

    /// <summary>
    /// The resent message takes priority. Otherwise a stored confirmation problem changes the
    /// message to uncertainty about whether the account was created.
    /// </summary>
    private static string ConfirmText(AccountDraft draft) => draft.ConfirmationResent
        ? $"Если учётка ещё не активирована, мы отправили письмо ещё раз на {draft.Email.Trim()}. Перейдите по ссылке, затем вернитесь и войдите."
        : draft.ConfirmProblem is null
            ? $"Мы отправили письмо на {draft.Email.Trim()}. Перейдите по ссылке, чтобы активировать учётную запись, затем вернитесь и войдите."
            : $"Не удалось убедиться, что учётная запись для {draft.Email.Trim()} создана. Если письмо не пришло, повторите регистрацию или отправьте письмо ещё раз.";

    /// <summary>
    /// Formats the date as yyyy-MM-dd from its date parts and does not convert the time zone, so 5
    /// March 2001 becomes "2001-03-05".
    /// </summary>
    private static string? BirthText(DateTimeOffset? date) => date is null ? null : $"{date.Value.Year:0000}-{date.Value.Month:00}-{date.Value.Day:00}";

    /// <summary>
    /// Connection and timeout failures get fixed user-facing text. Any other exception shows its
    /// own message.
    /// </summary>
    private static string AccountProblem(Exception error) => error switch
    {
        HttpRequestException => "Не удалось подключиться. Проверьте интернет; сохранённые данные доступны.",
        OperationCanceledException => "Сервер не ответил вовремя. Повторите позже.",
        _ => error.Message
    };

    /// <summary>
    /// Limits dialog content to 480 pixels tall, with vertical scrolling only.
    /// </summary>
    private static ScrollViewer Scroll(StackPanel panel) => new()
    {
        Content = panel,
        MaxHeight = 480,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    public static async Task ScheduleAsync(MainPage page)
    {
        // The account scope is captured here. If it changes while the dialog is open, the save is
        // dropped.
        if (page.Vm.Scope is not { } owner) return;
        StackPanel panel = new()
        {
            Spacing = 12
        };
        string? ownerAccount = page.Vm.Root?.RemoteLoginId;
        TextBlock status = Id(Text(ownerAccount is null
            ? "Серверное расписание доступно после входа. Сейчас можно выбрать только ручную проверку на этом устройстве."
            : "Настройки сохраняются на сервере. На телефоне увидите те же дела и нажмёте «Проверить».") , "ScheduleOwner");
        panel.Children.Add(status);
        panel.Children.Add(Text("Для карточек выше используйте «Проверить»; множественный запуск отменён, чтобы не тратить файлы и не нарушать лимиты. Если бесплатной ежедневной квоты не хватит, платный файл потребует явного подтверждения цены. Если чтение одной копии не удастся, остальные продолжат работу."));
        RunSchedule current = page.Vm.State.Preferences.Schedule;
        ComboBox frequency = SchedulePicker("ScheduleFrequency", (int)current.Frequency);
        panel.Children.Add(frequency);
        panel.Children.Add(Id(new ToggleSwitch { Header = "Запускать ежечасную проверку: доступно только на сервере", IsOn = current.HourlyWhenOffered }, "ScheduleHourly"));
        panel.Children.Add(Id(new NumberBox { Header = "Проверять не чаще, чем раз в", Minimum = 60, Maximum = 10080, Value = current.MinimumIntervalMinutes }, "ScheduleMinimumInterval"));
        panel.Children.Add(Id(new NumberBox { Header = "Проверка длится до", Minimum = 1, Maximum = 240, Value = current.MaximumRuntimeMinutes }, "ScheduleMaximumRuntime"));
        panel.Children.Add(Id(new NumberBox { Header = "Попробовать снова через", Minimum = 1, Maximum = 1440, Value = current.RetryTemporaryFailureMinutes }, "ScheduleRetryInterval"));
        panel.Children.Add(ownerAccount is null ? new TextBlock {
            Text = "Дела на сервере редактировать можно только после входа.",
            HorizontalAlignment = HorizontalAlignment.Center
        } : Id(Button("Открыть дела на сервере", async () =>
        {
            await page.Vm.RefreshAsync();
            status.Text = $"Дел видно на сервере: {page.Vm.RemoteCases.Count}.{(page.Vm.RemoteRunsMayBeLimited ? " Покажите больше в окне проверки." : "")}";
        }), "ScheduleRefreshRemote"));
        TextBlock localRuns = Id(new TextBlock
        {
            Text = page.Vm.RefreshEnabled ? "Ручные суды на этом устройстве: скоро" : "Ручной суд (восстановите доступ)",
            HorizontalAlignment = HorizontalAlignment.Center
        }, "ScheduleLocalRuns");
        ToolTipService.SetToolTip(localRuns, "Push появится после выбора вашего клиента; старый Expo-токен не переносится.");
        panel.Children.Add(localRuns);
        TextBlock captchaRetry = Id(new TextBlock
        {
            Text = page.Vm.Root?.CaptchaKey is null ? "Повторное решение капчи: скоро" : "Нет запроса на повторное решение",
            HorizontalAlignment = HorizontalAlignment.Center
        }, "ScheduleCaptchaRetry");
        ToolTipService.SetToolTip(captchaRetry, "Локальный прогон начнётся только после вашего действия.");
        panel.Children.Add(captchaRetry);
        ContentDialog dialog = Dialog(page, "Расписание", Scroll(panel), "Сохранить");
        Action cancelPrice = AddSchedulePricePreview(page, null, frequency, panel);
        dialog.PrimaryButtonClick += async (_, _) => await page.Vm.Engine.EnsureSyncCurrentAsync();
        // Saving is skipped when the dialog was not confirmed or when the account changed while it
        // was open.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || page.Vm.Scope != owner) return;
        bool pricedChangeConfirmed = false;
        // The index is recorded before any await, so a rejection rolls back to the choice that was
        // actually confirmed.
        int pendingFrequency = frequency.SelectedIndex;
        try
        {
            cancelPrice();
            // Whether the schedule was automated before or is automated now decides between
            // pricing a frequency change and pricing a manual run.
            bool wasAutomated = current.Frequency is CheckFrequency.Daily or CheckFrequency.Weekly;
            bool nowAutomated = frequency.SelectedIndex is 1 or 2;
            if (ownerAccount is not null)
            {
                CheckFrequency selected = frequency.SelectedIndex switch { 1 => CheckFrequency.Daily, 2 => CheckFrequency.Weekly, _ => CheckFrequency.Manual };
                ServerRunPlan plan = ServerRunPlanner.AddAutomatedPriceLimit(nowAutomated || wasAutomated
                    ? ServerRunPlanner.FrequencyChange(RemoteCase.BoundedCount(page.Vm.SettingsDocument), selected, page.Vm.SeriesPrices)
                    : ServerRunPlanner.ManualRunOnOpen(RemoteCase.BoundedCount(page.Vm.SettingsDocument), RemoteCase.BoundedCount(page.Vm.SettingsDocument, "files_today")));
                // A signed-in save happens only after the price is confirmed. If a newly automated
                // schedule is declined, the change is rejected and prices are reloaded.
                if (await ConfirmServerRunAsync(page, plan, default))
                {
                    List<Guid> cleared = await page.Vm.RequestServerRunAsync();
                    await page.Vm.SaveRemoteScheduleAsync(frequency.SelectedIndex switch { 1 => CheckFrequency.Daily, 2 => CheckFrequency.Weekly, _ => CheckFrequency.Manual });
                    pricedChangeConfirmed = true;
                    page.Vm.AbandonCarriedPrice(cleared);
                }
                else if (!wasAutomated && nowAutomated)
                {
                    page.Vm.RejectFrequencyChange(pendingFrequency);
                    page.Vm.Notify("Расписание не изменилось; дорогие запросы отменены.", false);
                    await page.Vm.LoadSeriesPriceForSettingsShownAsync(page.Vm.RemoteCases, false);
                }
                return;
            }
            status.Text = "Сохраняем настройку. Профиль обновится с сервера.";
            CheckFrequency pending = frequency.SelectedIndex switch { 1 => CheckFrequency.Daily, 2 => CheckFrequency.Weekly, _ => CheckFrequency.Manual };
            Task<bool> confirmation = null!;
            confirmation = ConfirmServerScheduleAsync(page, page.Vm.RemoteEstimateText, default);
            // Waits up to 900 seconds for the confirmation dialog to finish. If it has not
            // completed by then, the schedule is left as it was.
            bool shown = await page.Vm.WaitServerCountAsync(() => confirmation.IsCompleted &&
                        (!wasAutomated && nowAutomated || pendingFrequency != frequency.SelectedIndex), TimeSpan.FromSeconds(900));
            if (!confirmation.IsCompleted)
            {
                page.Vm.Notify("Подтверждение действия не удалось. Расписание не изменялось.", false);
                page.Vm.RejectFrequencyChange();
                return;
            }
            await confirmation;
            // When the wait reports shown, or the schedule is newly automated, the user's answer
            // decides. Otherwise the save goes ahead regardless of that answer.
            if (shown || !wasAutomated && nowAutomated ? await confirmation : true)
            {
                await page.Vm.SaveRemoteScheduleAsync(pending);
                pricedChangeConfirmed = true;
                page.Vm.AbandonCarriedPrice();
            }
            else if (!wasAutomated && nowAutomated)
            {
                page.Vm.RejectFrequencyChange(pendingFrequency);
                page.Vm.Notify("Без подтверждения расценки автоматические проверки не включены; дорогие запросы отменены.", false);
            }
        }
        catch (Exception error)
        {
            status.Text = "Не удалось сохранить расписание. Повторите попытку при связи с сервером.";
            // The frequency change is rolled back only if the price was never confirmed.
            if (!pricedChangeConfirmed) page.Vm.RejectFrequencyChange(pendingFrequency);
            page.Vm.Notify(error.Message, false);
        }
    }

    public static async Task<bool> ConfirmServerRunAsync(MainPage page, ServerRunPlan plan, CancellationToken token)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Text(plan.Title));
        panel.Children.Add(Text(plan.Details));
        panel.Children.Add(TopUp(page, "ServerRunTopUp"));
        var dialog = Dialog(page, "Подтверждение проверки", Scroll(panel), plan.PrimaryText);
        var result = await dialog.ShowAsync();
        // The token is checked only after the dialog closes, so cancellation does not close a
        // dialog that is showing.
        token.ThrowIfCancellationRequested();
        return result == ContentDialogResult.Primary;
    }

    public static async Task<bool> ConfirmServerScheduleAsync(MainPage page, string estimate, CancellationToken token)
    {
        // The extra caption is added only when the estimate is not zero and the current documents
        // page shows no files.
        string detail = !estimate.Contains("до 0 тенге", StringComparison.Ordinal) &&
            WebScreenParser.FileCount(page.Vm.DocumentsText, page.Vm.DocumentsPageNumber) == 0
            ? " После решения капчи платный кэшированный файл будет недоступен, вместо него могут быть просмотренные бесплатные материалы."
            : "";
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Text($"Проверять все активные дела «Проверять раз в час».\n\nПлатной дневной квоты не хватит; точная цена файлов: {estimate}.{detail} Глобальный лимит — один активный запуск. Бесплатная проверка будет просить капчу, если льготы закончились или через 24 часа после последнего платежа. Решения, опубликованные ночью, появятся в электронном деле только после первого прочитанного файла дела."));
        panel.Children.Add(TopUp(page, "ScheduleTopUp"));
        var dialog = Dialog(page, "Включить почасовой запуск", Scroll(panel), "Списать и включить");
        var result = await dialog.ShowAsync();
        token.ThrowIfCancellationRequested();
        return result == ContentDialogResult.Primary;
    }

    private static ComboBox SchedulePicker(string id, int selected)
    {
        var value = Id(new ComboBox { Header = "Периодичность" }, id);
        value.HorizontalAlignment = HorizontalAlignment.Stretch;
        foreach ((string label, string key) in new[] {
            ("Без расписания", "Manual"), ("Ежедневно", "Daily"), ("Еженедельно", "Weekly"), ("Ежечасно — если разрешено сервером", "Hourly")
        })
        {
            value.Items.Add(Id(new ComboBoxItem { Content = label }, id + key));
        }
        // Stored values outside 0..3 are clamped, so an out-of-range frequency still selects a
        // valid item.
        value.SelectedIndex = Math.Clamp(selected, 0, 3);
        return value;
    }


    private static HyperlinkButton TopUp(MainPage page, string id) => Id(new HyperlinkButton
    {
        Content = "Пополнить счёт на сайте Soltedex",
        NavigateUri = page.Vm.TopUpUri,
        HorizontalAlignment = HorizontalAlignment.Left,
        Padding = new Thickness(0, 4, 0, 4)
    }, id);

    /// <summary>
    /// Adds a price line that is recalculated on every frequency change. The returned action stops
    /// the carried price request and must be called when the dialog closes.
    /// </summary>
    private static Action AddSchedulePricePreview(MainPage page, Observation? request, ComboBox frequency, StackPanel panel)
    {
        TextBlock output = Id(Text(""), "SchedulePriceEstimate");
        panel.Children.Add(output);
        bool alive = true;
        int generation = 0;
        CancellationTokenSource? cancellation = null;
        async void update()
        {
            // Each update takes a new generation number.
            generation += 1;
            int active = generation;
            CheckFrequency selected = frequency.SelectedIndex switch { 1 => CheckFrequency.Daily, 2 => CheckFrequency.Weekly, _ => CheckFrequency.Manual };
            ServerRunPlan plan = ServerRunPlanner.AddAutomatedPriceLimit(ServerRunPlanner.FrequencyChange(RemoteCase.BoundedCount(page.Vm.SettingsDocument), selected, page.Vm.SeriesPrices));
            // A manual schedule, or a plan without an RPC estimate, loads the full series price
            // from the server. Otherwise the precomputed estimate is shown and any carried request
            // is cancelled.
            if (selected is CheckFrequency.Manual || plan.RpcEstimate is null)
            {
                output.Text = "Загружаем точную цену…";
                try
                {
                    (SeriesPriceResult Result, bool Success, string Message) loaded;
                    loaded = (await page.Vm.LoadSeriesPricesAsync(page.Vm.RemoteCases, false), true, "");
                    output.Text = $"Цена серии: {loaded.Result.EstimateText}. {loaded.Result.Detail}";
                    AutomationProperties.SetName(output, output.Text);
                }
                catch (Exception error)
                {
                    output.Text = error.Message;
                }
                return;
            }
            if (cancellation != null)
            {
                CancellationTokenSource current = cancellation;
                cancellation = null;
                page.Vm.CancelCarriedPrice(page.Vm.SeriesPrices, current);
            }
            output.Text = plan.RpcEstimate!;
            AutomationProperties.SetName(output, output.Text);
        }
        frequency.SelectionChanged += (_, _) => update();
        update();
        return () =>
        {
            alive = false;
            if (cancellation != null) page.Vm.CancelCarriedPrice(page.Vm.SeriesPrices, cancellation);
        };
    }

    public static async Task SignOutAsync(MainPage page)
    {
        if (page.Vm.Root?.RemoteLoginId is not { } loginId) return;
        ContentDialog dialog = Dialog(page, $"Выйти из аккаунта Soltedex #{loginId}",
            Text("Локальные дела, недавние судебные документы, копии и ошибки будут очищены. Выйдите сначала с устройства, на котором сохранилась фоновая проверка/её учётные данные."), "Очистить устройство", "Отмена");
        if (await dialog.ShowAsync() is not ContentDialogResult.Primary) return;
        await page.Vm.SignOutRemoteAsync();
    }

    public static async Task ImportAsync(MainPage page)
    {
        var panel = new StackPanel { Spacing = 10 };
        TextBox value = Id(new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 160,
            Header = "Резервная копия"
        }, "ImportText");
        CheckBox overwrite = Id(new CheckBox
        {
            Content = "Заменить всю локальную историю"
        }, "ImportOverwrite");
        panel.Children.Add(Id(Button("Выбрать файл…", async () =>
        {
            var pattern = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            pattern.FileTypeFilter.Add(".json");
            WinRT.Interop.InitializeWithWindow.Initialize(pattern, WinRT.Interop.WindowNative.GetWindowHandle((MainWindow)App.Window!));
            BackupFile? file = await pattern.PickSingleFileAsync() is { } picked ? await picked.Read() : null;
            // Files over 64 MiB (64 × 1024 × 1024 = 67,108,864) are refused, and the text box is
            // cleared.
            if (file?.Value is { Length: > 64 * 1024 * 1024 })
            {
                page.Vm.Notify("Файл больше 64 МБ. Копию такого размера нельзя загрузить как вход.", false);
                file = null;
            }
            value.Text = file?.Value ?? "";
        }), "ImportPickFile"));
        panel.Children.Add(value);
        panel.Children.Add(overwrite);
        panel.Children.Add(Text("Будет обработан только внутренний шифрованный конверт; он проверяет версию формата и повреждения средствами алгоритма. Загрузить можно только файл этого ключа. Перед заменой истории будет создан защитный журнал."));
        ContentDialog dialog = Dialog(page, "Загрузить из файла", panel, "Загрузить");
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // An empty text box passes a null backup to the import.
        BackupFile? backup = value.Text != "" ? new(value.Text, Path.GetFileName(value.Text)) : null;
        await page.Vm.ImportAsync(backup, overwrite.IsChecked == true);
    }

    public static async Task SnapshotsAsync(MainPage page)
    {
        Capture captured = await page.Vm.CaptureRecentAsync();
        if (captured.Entries.Count == 0)
        {
            page.Vm.Notify("Локальных копий нет. Сформируйте их из суда.", false);
            return;
        }
        var box = new Microsoft.UI.Xaml.Controls.ListView { MinHeight = 240, SelectionMode = Microsoft.UI.Xaml.Controls.ListViewSelectionMode.Single };
        foreach (Entry row in captured.Entries) box.Items.Add(new Microsoft.UI.Xaml.Controls.ListViewItem { Content = row.Line, Tag = row });
        box.SelectedIndex = 0;
        var panel = new StackPanel { Spacing = 10 };
        string? preferredRun = page.Vm.SelectedHistoryRun()?.Run.Id.ToString();
        CheckBox sameRun = Id(new CheckBox
        {
            Content = preferredRun == null ? "История суда пуста" : "Только копии выбранного прогона",
            IsEnabled = preferredRun != null,
            IsChecked = preferredRun != null && preferredRun == box.SelectedValue as string
        }, "SnapshotSameRun");
        sameRun.Checked += (_, _) => Filter(true);
        sameRun.Unchecked += (_, _) => Filter(false);
        void Filter(bool value)
        {
            if (box.SelectedValue is not string) return;
            foreach (Entry row in captured.Entries.Where(row => (row.RunId == preferredRun) == value)) box.SelectedItems.Add(row.Key);
        }
        void SetCode() => AutomationProperties.SetName(box, box.SelectedItems.Cast<Microsoft.UI.Xaml.Controls.ListViewItem>().FirstOrDefault()?.Tag is Entry row
            ? Presentation.CaptureLine(row)
            : "Выберите локальную копию.");
        box.SelectionChanged += (_, _) => SetCode();
        panel.Children.Add(sameRun);
        panel.Children.Add(box);
        panel.Children.Add(Text("Решения хранятся оригиналом; картинки рендерятся в безопасном средстве в пределах лимита памяти и без сетевого доступа, отсутствующие страницы расшифровываются, повреждения показываются ниже."));
        // Uses 400 as a literal here, while Refresh compares against RecentCaptures.CaptureLimit.
        TextBlock status = Id(Text(captured.Count == 400 ? $"Сверены последние {RecentCaptures.CaptureLimit} копий." : "Сверены все локальные копии."), "SnapshotVerifyStatus");
        panel.Children.Add(status);
        CheckBox showArchived = Id(new CheckBox { Content = captured.ArchivedCount == 0 ? "В архиве нет копий" : $"Показать архив ({captured.ArchivedCount})", IsEnabled = captured.ArchivedCount > 0 }, "SnapshotArchived");
        panel.Children.Add(showArchived);
        panel.Children.Add(Verify(page.Vm, _ => captured.Entries.Count > 0, () => SelectedHash(box), () => box.SelectedIndex = 0, status));
        BackupResult? copy = null;
        panel.Children.Add(Id(Button("Копировать безопасный файл", async () => copy = Iv(await page.Vm.ExportSnapshotsAsync(SelectedHash(box)))), "SnapshotExport"));
        ContentDialog dialog = Dialog(page, "Локальные копии", panel, "Просмотреть");
        bool alive = true;
        dialog.Closed += (_, _) => alive = false;
        showArchived.Checked += async (_, _) => await Refresh();
        showArchived.Unchecked += async (_, _) => await Refresh();
        async Task Refresh()
        {
            captured = await page.Vm.CaptureRecentAsync(showArchived.IsChecked == true);
            // A reload that finishes after the dialog has closed does not touch its controls.
            if (!alive) return;
            box.Items.Clear();
            foreach (Entry row in captured.Entries) box.Items.Add(new Microsoft.UI.Xaml.Controls.ListViewItem { Content = row.Line, Tag = row });
            box.SelectedIndex = box.Items.Count == 0 ? -1 : 0;
            status.Text = captured.Count == RecentCaptures.CaptureLimit ? $"Сверены последние {RecentCaptures.CaptureLimit} копий." : "Сверены все локальные копии.";
        }
        dialog.PrimaryButtonClick += (_, _) => _ = page.Vm.OpenSelectedCaptureAsync(SelectedHash(box));
        dialog.SecondaryButtonText = "Копировать";
        dialog.SecondaryButtonClick += async (hidden, _) =>
        {
            await Refresh();
            if (box.SelectedValue is string hash)
            {
                copy = Iv(await page.Vm.ExportSnapshotsAsync(hash));
                hidden.Hide();
            }
            else page.Vm.Notify("Выберите копирование.", false);
        };
        await dialog.ShowAsync();
    }

    private static string? SelectedHash(Microsoft.UI.Xaml.Controls.ListView box)
    {
        return box.SelectedValue as string;
    }

    public static async Task RequestDetailsAsync(MainPage page)
    {
        if (page.Vm.SelectedCase is null) return;
        var values = await page.Vm.RequestDiagnosticsAsync();
        StackPanel panel = new()
        {
            Spacing = 10
        };
        panel.Children.Add(Strong("Копировать"));
        string report = Log.ReportForSupport(page.Vm.Root?.Path ?? AppContext.BaseDirectory, page.Vm.SelectedCase.Input);
        panel.Children.Add(new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 140,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Code"),
            Text = values.Copy
        });
        ContentDialog dialog = Dialog(page, "Детали", Scroll(panel), "Скопировать");
        dialog.SecondaryButtonText = "Скопировать для поддержки";
        dialog.SecondaryButtonClick += (hidden, _) =>
        {
            // The support report is built before the dialog opens, and the copy runs without
            // waiting for it to finish.
            _ = Copy(report);
            hidden.Hide();
            page.Vm.Notify("Скопированы коды и действия без парсера, комнаты и токенов.", true);
        };
        await dialog.ShowAsync();
    }

    public static async Task RecentRunsAsync(MainPage page)
    {
        if (page.Vm.SelectedCase is null) return;
        await page.Vm.CaptureRecentAsync();
        var box = new Microsoft.UI.Xaml.Controls.ListView { MinHeight = 260, SelectionMode = Microsoft.UI.Xaml.Controls.ListViewSelectionMode.Multiple };
        foreach (Entry row in page.Vm.RecentRuns) box.Items.Add(new Microsoft.UI.Xaml.Controls.ListViewItem { Content = row.Line, Tag = row.Key });
        box.SelectedIndex = box.Items.Count == 0 ? -1 : 0;
        var panel = new StackPanel
        {
            Spacing = 10
        };
        panel.Children.Add(box);
        HyperlinkButton topUp = TopUp(page, "RecentTopUp");
        panel.Children.Add(topUp);
        panel.Children.Add(Id(Text(""), "RecentRunsChargeEstimate"));
        panel.Children.Add(Text("Перед информацией пробуем открыть каждую локальную копию и показываем оригинальный код. Всё, что можно показать из электронного дела, всё равно можно посмотреть обеими кнопками, но списания нет. Проверка ищет то же дело выше, но новый статус подтверждает только чтение экраном суда, а не доверенный овердокумент с ФИЦ."));
        string? preferredRun = page.Vm.SelectedHistoryRun()?.Run.Id.ToString();
        CheckBox sameRun = Id(new CheckBox
        {
            Content = preferredRun == null ? "История суда пуста" : "Только копии выбранного прогона",
            IsEnabled = preferredRun != null,
            IsChecked = preferredRun != null && preferredRun == box.SelectedValue as string
        }, "RecentRunsSameRun");
        sameRun.Checked += (_, _) => Filter(true);
        sameRun.Unchecked += (_, _) => Filter(false);
        void Filter(bool value)
        {
            if (box.SelectedValue is not string) return;
            foreach (Entry row in page.Vm.RecentRuns.Where(row => (row.RunId == preferredRun) == value)) box.SelectedItems.Add(row.Key);
        }
        void SetCode()
        {
            string? key = box.SelectedItems.Cast<Microsoft.UI.Xaml.Controls.ListViewItem>().FirstOrDefault()?.Tag as string;
            AutomationProperties.SetName(box, page.Vm.RecentRuns.FirstOrDefault(row => row.Key == key) is { } captured ? "" : "Выберите локальную копию.");
        }
        box.SelectionChanged += (_, _) => SetCode();
        panel.Children.Add(sameRun);
        ContentDialog dialog = Dialog(page, "Недавние документы", Scroll(panel), "Информация о выбранном");
        dialog.SecondaryButtonText = "Электронное дело выбранного";
        dialog.SecondaryButtonClick += (hidden, _) =>
        {
            _ = page.Vm.OpenSelectedCaptureAsync();
            hidden.Hide();
        };
        bool closed = false;
        dialog.Closed += (_, _) => closed = true;
        dialog.PrimaryButtonClick += async (hidden, _) =>
        {
            // The refresh starts before the hide, so the work goes ahead even though the dialog
            // closes.
            Task action = page.Vm.RefreshSelectedRunsAsync();
            hidden.Hide();
            await action;
            // The list is rebuilt only if the dialog is still open.
            if (!closed)
            {
                box.Items.Clear();
                foreach (Entry row in page.Vm.RecentRuns) box.Items.Add(new Microsoft.UI.Xaml.Controls.ListViewItem { Content = row.Line, Tag = row.Key });
                box.SelectedIndex = box.Items.Count == 0 ? -1 : 0;
            }
        };
        await dialog.ShowAsync();
    }

    public static async Task RestoreBackupAsync(MainPage page)
    {
        if (page.Vm.SelectedCase is null) return;
        BackupRecords check = await page.Vm.LoadBackupAsync();
        if (check.Count == 0)
        {
            page.Vm.Notify("Успешных копий этого дела нет. Сначала сохраните backup при работающей проверке.", false);
            return;
        }
        var box = new Microsoft.UI.Xaml.Controls.ListView { MinHeight = 240, SelectionMode = Microsoft.UI.Xaml.Controls.ListViewSelectionMode.Single };
        foreach (RunRecord row in check.Runs) box.Items.Add(new Microsoft.UI.Xaml.Controls.ListViewItem { Content = Presentation.RunLine(row), Tag = row });
        box.SelectedIndex = 0;
        string? preferredRun = page.Vm.SelectedHistoryRun()?.Run.Id.ToString();
        CheckBox sameRun = Id(new CheckBox
        {
            Content = preferredRun == null ? "В истории выбранного дела нет прогонов" : "Копии выбранного прогона",
            IsEnabled = preferredRun != null,
            IsChecked = preferredRun != null && preferredRun == box.SelectedValue as string
        }, "RestoreSameRun");
        sameRun.Checked += (_, _) => Filter(true);
        sameRun.Unchecked += (_, _) => Filter(false);
        void Filter(bool value)
        {
            if (box.SelectedValue is not string) return;
            foreach (RunRecord row in check.Runs.Where(row => (row.Id.ToString() == preferredRun) == value)) box.SelectedItems.Add(row);
        }
        void SetCode()
        {
            if (box.SelectedItems.FirstOrDefault() is RunRecord row) AutomationProperties.SetName(box, Presentation.RunLine(row));
        }
        box.SelectionChanged += (_, _) => SetCode();
        var panel = new StackPanel
        {
            Spacing = 10
        };
        panel.Children.Add(sameRun);
        panel.Children.Add(box);
        panel.Children.Add(Text("Показываем только успешные копии, выполненные при работающей проверке. Фоновый и мобильный сценарий могут по-разному видеть PDF-файлы: если файла нет, откроется только то, что содержится в backup."));
        TextBlock status = Id(Text("Все копии считаны без изменения истории."), "BackupVerifyStatus");
        panel.Children.Add(status);
        panel.Children.Add(Verify(page.Vm, _ => check.Count > 0, () => SelectedRun(box)?.Id, () => box.SelectedIndex = 0, status));

        BackupResult? copy = null;
        var export = Id(new Button { Content = "Копировать безопасный файл" }, "RestoreExport");
        export.Click += async (_, _) => copy = Iv(await page.Vm.ExportBackupAsync(SelectedRun(box)?.Id));
        panel.Children.Add(export);
        ContentDialog dialog = Dialog(page, "Копии выбранного дела", panel, "Просмотреть", "Закрыть");
        bool alive = true;
        dialog.Closed += (_, _) => alive = false;
        dialog.PrimaryButtonClick += async (_, _) =>
        {
            // Takes the first selected item and casts its Tag to a RunRecord. This assumes a
            // selection exists.
            RunRecord last = (RunRecord)box.SelectedItems.Cast<Microsoft.UI.Xaml.Controls.ListViewItem>().First().Tag;
            await page.Vm.OpenBackupAsync(last, await page.Vm.ExportBackupAsync(last.Id));
        };
        dialog.SecondaryButtonText = "Копировать";
        dialog.SecondaryButtonClick += async (hidden, _) =>
        {
            RunRecord last = (RunRecord)box.SelectedItems.Cast<Microsoft.UI.Xaml.Controls.ListViewItem>().First().Tag;
            copy = Iv(await page.Vm.ExportBackupAsync(last.Id));
            hidden.Hide();
        };
        await dialog.ShowAsync();
    }

    public static async Task LegalControlAsync(MainPage page)
    {
        if (page.Vm.SelectedCase is null)
        {
            page.Vm.Notify("Выберите дело для сверки с сервером.", false);
            return;
        }
        // An explicit comparison asks for price confirmation before any server call.
        ServerRunPlan plan = ServerRunPlanner.ExplicitCompare(1);
        if (!await ConfirmServerRunAsync(page, plan, default)) return;
        LegalControl? control = null;
        bool failed = false;
        try
        {
            await page.Vm.Engine.EnsureSyncCurrentAsync();
            control = await page.Vm.RequestControlPayloadsAsync();
        }
        catch (Exception error)
        {
            page.Vm.Notify(error.Message, false);
            failed = true;
        }
        if (failed) return;
        StackPanel panel = new()
        {
            Spacing = 10
        };
        TextBlock status = Id(Text(control.Payload.Summary), "LegalControlStatus");
        panel.Children.Add(status);
        TextBox fields = Id(new TextBox { Header = "Параметры запроса", Text = control.Fields, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap }, "LegalControlFields");
        TextBox documents = Id(new TextBox { Header = "Текущие материалы Soltedex", Text = control.Documents, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap }, "LegalControlDocuments");
        panel.Children.Add(fields);
        panel.Children.Add(documents);
        ContentDialog dialog = Dialog(page, "Сверка с Soltedex", Scroll(panel), "Сохранить подтверждение");
        bool closed = false;
        bool opening = false;
        dialog.SecondaryButtonText = "Обновить";
        dialog.SecondaryButtonClick += async (hidden, _) =>
        {
            hidden.IsSecondaryButtonEnabled = false;
            try
            {
                await page.Vm.Engine.EnsureSyncCurrentAsync();
                control = await page.Vm.RequestControlPayloadsAsync();
                status.Text = $"{control.Payload.Summary}\nСохраните подтверждение только после сверки текущих материалов.";
                fields.Text = control.Fields;
                documents.Text = control.Documents;
                // New data turns off the save button until the dialog is reopened, so a
                // confirmation is never saved against material the user has not reviewed.
                dialog.IsPrimaryButtonEnabled = false;
            }
            catch (Exception error)
            {
                status.Text = error.Message;
            }
            finally
            {
                if (!opening) hidden.IsSecondaryButtonEnabled = true;
            }
        };
        dialog.Closed += (_, _) => closed = true;
        // Saving starts out enabled only when the server allows the control.
        dialog.IsPrimaryButtonEnabled = control.Allowed;
        dialog.PrimaryButtonClick += async (_, _) =>
        {
            // opening stops a Refresh that is still running from re-enabling its button during the
            // save.
            opening = true;
            dialog.IsSecondaryButtonEnabled = false;
            try
            {
                await page.Vm.Engine.EnsureSyncCurrentAsync();
                await page.Vm.CommitControlAsync(control);
                page.Vm.Notify(control.Payload.Summary.Split('\n')[0], true);
                return;
            }
            catch (Exception error)
            {
                status.Text = error.Message;
            }
            finally
            {
                opening = false;
                if (!closed) dialog.IsSecondaryButtonEnabled = true;
            }
            // After a failed save both buttons stay disabled. A successful save returns before
            // reaching this point.
            dialog.IsSecondaryButtonEnabled = false;
            dialog.IsPrimaryButtonEnabled = false;
        };
        await dialog.ShowAsync();
        return;
    }



    public static async Task LegalHistoryAsync(MainPage page)
    {
        if (page.Vm.SelectedCase is null)
        {
            page.Vm.Notify("Запрос не выбран.", false);
            return;
        }
        StackPanel panel = new()
        {
            Spacing = 10
        };
        TextBlock status = Id(Text($"Загружаем последние 0 из {page.Vm.SelectedCase.SoltedexHistoryEventCount} операций Soltedex."), "HistoryLoadStatus");
        TextBox output = Id(new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 220,
            Header = "Публичная история Soltedex"
        }, "HistoryLoadText");
        panel.Children.Add(status);
        panel.Children.Add(output);
        // The first page is one page size, or fewer when the case has fewer events.
        int loaded = Math.Min(page.Vm.SelectedCase.SoltedexHistoryEventCount, RemoteCase.HistoryPageSize);
        Button more = Id(new Button { Content = "Показать ещё" }, "HistoryLoadMore");
        panel.Children.Add(more);
        ContentDialog dialog = Dialog(page, $"История Soltedex", Scroll(panel), "Закрыть");
        bool alive = true;
        dialog.Closed += (_, _) => alive = false;
        async Task Render()
        {
            try
            {
                await page.Vm.LoadSoltedexHistoryAsync(loaded);
                // More can be loaded only while events remain and the server returned exactly the
                // number requested. A short page means the end was reached.
                more.IsEnabled = loaded < page.Vm.SelectedCase!.SoltedexHistoryEventCount && page.Vm.SelectedSoltedexHistoryCount == loaded;
                more.Visibility = more.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
                if (!alive) return;
                output.Text = page.Vm.SelectedCase!.SoltedexHistory == ""
                    ? "Чтение и публикация будут добавлены после первого обращения. Для более раннего локального журнала: Настроить → Действия карточки → Операции с Soltedex."
                    : page.Vm.SelectedCase!.SoltedexHistory;
                status.Text = $"Загружено с сервера {page.Vm.SelectedSoltedexHistoryCount} из {page.Vm.SelectedCase!.SoltedexHistoryEventCount}.{(page.Vm.SelectedSoltedexHistoryCount >= RemoteCase.SoltedexHistoryLimit ? " В клиенте показано не больше 1000." : "")}";
            }
            catch (Exception error)
            {
                more.IsEnabled = false;
                status.Text = $"Загружено {page.Vm.SelectedSoltedexHistoryCount} из {page.Vm.SelectedCase!.SoltedexHistoryEventCount}. {error.Message}";
            }
        }
        dialog.SecondaryButtonText = "Копировать";
        dialog.SecondaryButtonClick += (_, _) => _ = Copy(output.Text, "История Soltedex скопирована.");
        more.Click += async (_, _) =>
        {
            dialog.IsPrimaryButtonEnabled = false;
            more.IsEnabled = false;
            // Each click adds one page, capped at the total count.
            loaded = Math.Min(page.Vm.SelectedCase!.SoltedexHistoryEventCount, loaded + RemoteCase.HistoryPageSize);
            await Render();
            // Closing is allowed again only once all history has been loaded.
            if (alive) dialog.IsPrimaryButtonEnabled = !more.IsEnabled;
        };
        // The first load starts without waiting, so the dialog shows at once and fills in when the
        // load completes.
        Task ignored = Render();
        await dialog.ShowAsync();
    }

    internal static TextBlock Strong(string text)
    {
        TextBlock value = new() { Text = text };
        value.Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["BodyStrongTextBlockStyle"];
        return value;
    }

    private static void AddChange(string field, string before, string after, List<FieldChange> changes)
    {
        // Equal values record no change.
        if (before == after) return;
        changes.Add(new FieldChange(field, before, after));
    }
}
