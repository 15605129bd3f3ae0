/*
 * Builds the WinUI content dialogs the main page opens, and routes the page's public dialog entry
 * points to the private flows that do the work. Every dialog built here takes the page for its
 * XamlRoot, theme and view model, and wraps its time on screen in the view model's
 * BeginInteraction and EndInteraction calls. The account screens share an AccountDraft so typed
 * values survive when one screen hands over to another. Each account screen returns an
 * AccountScreen that tells the caller which screen to show next. Small helpers set automation ids,
 * wrap text, cap dialog height with scrolling, build the schedule picker and run a cancellable
 * price preview for it.
 */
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
    /// Tags a control with an automation id and, optionally, an accessible name, then returns the
    /// same control so it can wrap an object initializer inline; the ids give UI tests and screen
    /// readers stable handles.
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
    /// Shared dialog shell. DefaultButton makes Enter trigger the primary button, and the Opened
    /// and Closed handlers pair BeginInteraction with EndInteraction, so every way of closing the
    /// dialog releases what opening it claimed.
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
        dialog.Opened += (_, _) => page.Vm.BeginInteraction();
        dialog.Closed += (_, _) => page.Vm.EndInteraction();
        return dialog;
    }

    public static Task AddAsync(MainPage page, bool participant) => RequestAsync(page, participant);

    /// <summary>
    /// Passing no original row makes the add flow create a new request rather than edit one;
    /// participant picks which kind of request it builds.
    /// </summary>
    private static async Task RequestAsync(MainPage page, bool participant, Observation? original = null)
        => await AddAsync(page, original, participant);

    /// <summary>
    /// Editing is refused while the row has a conflict or a pending operation, because the current
    /// terms must first be confirmed with Soltedex.
    /// </summary>
    public static async Task EditAsync(MainPage page)
    {
        // Past this guard the code treats SelectedObservation as non-null.
        if (!page.Vm.CanEditSelectedObservation) return;
        Observation row = page.Vm.SelectedObservation!.Item;
        if (row.Conflict || row.PendingOperationId is not null)
        {
            page.Vm.Notify(row.Conflict
                ? "Сначала сверьте условия с Soltedex через «Расписание и пауза»."
                : "Сначала синхронизируйте запрос с Soltedex, чтобы получить подтверждение текущих условий.", false);
            return;
        }
        // An edit reopens the add flow with the row as the original; a Filter row opens in
        // participant mode, the same flag the page passes when adding.
        await AddAsync(page, row, row.Kind == MonitoringRequestKind.Filter);
    }

    // The page calls the dialogs by these names; each leads to the version that fits the view
    // model.
    public static async Task CheckAsync(MainPage page)
        => await RunObservationOptionsAsync(page);

    public static async Task<bool> ConfirmServerRunAsync(MainPage page, ServerRunPlan plan, CancellationToken token)
        => await ConfirmCheckDeltaAsync(page, plan, token);

    public static async Task<bool> ConfirmServerScheduleAsync(MainPage page, string estimate, CancellationToken token)
        => await ConfirmCheckEnableAsync(page, estimate, token);

    public static async Task SignOutAsync(MainPage page)
        => await ConfirmSignOutAsync(page);

    public static async Task ImportAsync(MainPage page)
        => await ImportCardAsync(page);

    public static async Task RequestDetailsAsync(MainPage page)
        => await RequestsAsync(page);

    public static async Task RecentRunsAsync(MainPage page)
        => await ShowHistoryAsync(page);

    public static async Task RestoreBackupAsync(MainPage page)
        => await RestoreAsync(page);

    public static async Task LegalHistoryAsync(MainPage page)
        => await ShowLegalHistoryAsync(page);

    /// <summary>
    /// Compares two JSON texts by their parsed structure, so differences in whitespace or layout
    /// don't count; text that isn't valid JSON makes JsonNode.Parse throw.
    /// </summary>
    private static bool JsonNodeEquals(string left, string right) => JsonNode.DeepEquals(JsonNode.Parse(left), JsonNode.Parse(right));

    /// <summary>
    /// Mutable state shared by the account screens. Each screen prefills its controls from it and
    /// writes back what the user typed, so moving between sign-in, register and password-sent keeps
    /// the input. Problem holds the error to show when the sign-in screen reopens.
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

    private static async Task<AccountScreen> ShowSignIn(MainPage page, AccountDraft draft)
    {
        StackPanel panel = new()
        {
            Spacing = 12
        };
        TextBox server = Id(new TextBox
        {
            Header = "Сервер",
            Text = draft.Server,
            PlaceholderText = "https://soltedex.example"
        }, "SignInServer");
        TextBox login = Id(new TextBox
        {
            Header = "Логин, телефон или электронная почта",
            Text = draft.Email
        }, "SignInLogin");
        PasswordBox password = Id(new PasswordBox
        {
            Header = "Пароль",
            Password = draft.Password,
            PasswordRevealMode = PasswordRevealMode.Peek
        }, "SignInPassword");
        panel.Children.Add(server);
        panel.Children.Add(login);
        TextBlock emailTaken = Id(new TextBlock
        {
            Text = "Этот адрес уже занят. Войдите или введите другой.",
            TextWrapping = TextWrapping.Wrap,
            Visibility = draft.EmailTaken ? Visibility.Visible : Visibility.Collapsed,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["ErrorTextForegroundBrush"],
            Margin = new Thickness(0, -8, 0, 0)
        }, "SignInEmailTaken");
        // Buttons inside the dialog set navigated and next to choose the following screen. Both
        // are read after ShowAsync returns, because a dialog closed by Hide reports None, which
        // would otherwise look like a cancel.
        bool navigated = false;
        AccountScreen next = AccountScreen.SignIn;
        Button forgot = Id(new Button
        {
            Content = "Забыли пароль?"
        }, "SignInForgotPassword");
        Button create = Id(new Button
        {
            Content = "Создать учётную запись",
            Visibility = draft.EmailTaken ? Visibility.Visible : Visibility.Collapsed
        }, "SignInCreateAccount");
        panel.Children.Add(emailTaken);
        panel.Children.Add(forgot);
        panel.Children.Add(create);
        if (page.Vm.TopUpUri is not null)
        {
            // Inserting at Count - 1 places the top-up link just before the create button, which
            // is the last child at this point.
            panel.Children.Insert(panel.Children.Count - 1, TopUp(page, "SignInTopUp"));
        }
        InfoBar error = Id(new InfoBar
        {
            IsClosable = false,
            Severity = InfoBarSeverity.Error,
            IsOpen = draft.Problem is not null,
            Message = draft.Problem ?? ""
        }, "SignInError");
        panel.Children.Add(error);
        ContentDialog signIn = Id(new ContentDialog
        {
            XamlRoot = page.XamlRoot,
            Title = "Вход",
            Content = Scroll(panel),
            PrimaryButtonText = "Войти",
            SecondaryButtonText = "Создать учётную запись",
            CloseButtonText = "Отмена",
            RequestedTheme = page.ActualTheme
        }, "SignInDialog");
        // The "Создать учётную запись" button goes to the register
        // screen. The password is cleared before switching and navigated is set, so the result
        // after the hide is treated as navigation and not as a cancel.
        void showRegister(object sender, RoutedEventArgs e)
        {
            draft.Email = login.Text ?? "";
            draft.Server = server.Text ?? "";
            draft.Problem = null;
            password.Password = "";
            navigated = true;
            next = AccountScreen.Register;
            signIn.Hide();
        }
        create.Click += showRegister;
        // The secondary button closes the dialog with the Secondary result, which returns Register
        // below, so this handler only carries the typed server and login into the draft.
        signIn.SecondaryButtonClick += (_, e) =>
        {
            draft.Email = login.Text ?? "";
            draft.Server = server.Text ?? "";
            next = AccountScreen.Register;
        };
        // alive turns false once the dialog closes, so the password-reset handler, which awaits a
        // network call, doesn't touch controls or hide a dialog that is already gone.
        bool alive = true;
        signIn.Closed += (_, _) => alive = false;
        forgot.Click += async (_, _) =>
        {
            try
            {
                // An unusable server text makes ValidateServer throw, which lands in the catch
                // below and shows its message.
                SoltedexClient.ValidateServer(server.Text);
                if (string.IsNullOrWhiteSpace(login.Text))
                    throw new ArgumentException("Укажите email или логин, на который зарегистрирована учётка.");
                // Disabling the other actions while the reset request runs stops a second click or
                // a sign-in from racing it; the catch block turns them back on.
                forgot.IsEnabled = false;
                create.IsEnabled = false;
                signIn.IsPrimaryButtonEnabled = false;
                using var client = new SoltedexClient();
                await client.RequestPasswordResetAsync(server.Text, login.Text);
                if (!alive) return;
                draft.Email = login.Text ?? "";
                draft.Server = server.Text ?? "";
                draft.Problem = null;
                password.Password = "";
                navigated = true;
                next = AccountScreen.PasswordSent;
                signIn.Hide();
            }
            catch (Exception ex)
            {
                if (!alive) return;
                error.Message = AccountProblem(ex);
                error.IsOpen = true;
                forgot.IsEnabled = true;
                create.IsEnabled = true;
                signIn.IsPrimaryButtonEnabled = true;
            }
        };
        // Only local checks run here. Setting e.Cancel keeps the dialog open with the message; the
        // real sign-in runs after the dialog has closed.
        signIn.PrimaryButtonClick += (_, e) =>
        {
            try
            {
                SoltedexClient.ValidateServer(server.Text);
                if (string.IsNullOrWhiteSpace(login.Text) || string.IsNullOrEmpty(password.Password))
                {
                    throw new ArgumentException("Введите логин и пароль.");
                }
            }
            catch (ArgumentException problem)
            {
                error.Message = problem.Message;
                error.IsOpen = true;
                e.Cancel = true;
            }
        };
        signIn.Opened += (_, _) => page.Vm.BeginInteraction();
        signIn.Closed += (_, _) => page.Vm.EndInteraction();
        ContentDialogResult result = await signIn.ShowAsync();
        alive = false;
        // Secondary is checked first, then navigated, because Hide yields None; any other result
        // that isn't Primary counts as a cancel.
        if (result == ContentDialogResult.Secondary)
        {
            return AccountScreen.Register;
        }
        if (navigated)
        {
            return next;
        }
        if (result != ContentDialogResult.Primary)
        {
            return AccountScreen.Close;
        }
        try
        {
            // The stored password lets the sign-in screen reopen still filled in after a refusal.
            // The dialog's Closed handler has already ended its interaction, so the network
            // sign-in takes its own Begin/End pair, released in finally.
            draft.Password = password.Password;
            page.Vm.BeginInteraction();
            await page.Vm.SignInAsync(server.Text, login.Text, password.Password);
            // Once signed in the flow ends, even when the first sync then fails (the page reports
            // that); a refused sign-in comes back to this screen with the message.
            if (page.Vm.IsConnected && !page.Vm.SoltedexSignInRequired) return AccountScreen.Close;
            draft.Problem = page.Vm.Message;
            return AccountScreen.SignIn;
        }
        catch (Exception problem)
        {
            // Any failure returns to the sign-in screen with the message shown there.
            draft.Problem = AccountProblem(problem);
            return AccountScreen.SignIn;
        }
        finally
        {
            page.Vm.EndInteraction();
        }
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
        // Primary goes back to the sign-in screen; any other way of closing ends the account flow.
        return result == ContentDialogResult.Primary ? AccountScreen.SignIn : AccountScreen.Close;
    }

    /// <summary>
    /// ConfirmationResent takes priority over ConfirmProblem: with both set, the resend message
    /// shows; with neither set, the plain activation message shows.
    /// </summary>
    private static string ConfirmText(AccountDraft draft) => draft.ConfirmationResent
        ? $"Если учётка ещё не активирована, мы отправили письмо ещё раз на {draft.Email.Trim()}. Перейдите по ссылке, затем вернитесь и войдите."
        : draft.ConfirmProblem is null
            ? $"Мы отправили письмо на {draft.Email.Trim()}. Перейдите по ссылке, чтобы активировать учётную запись, затем вернитесь и войдите."
            : $"Не удалось убедиться, что учётная запись для {draft.Email.Trim()} создана. Если письмо не пришло, повторите регистрацию или отправьте письмо ещё раз.";

    /// <summary>
    /// Pads the year to four digits and the month and day to two, giving a year-month-day string; a
    /// null date gives null, not an empty string.
    /// </summary>
    private static string? BirthText(DateTimeOffset? date) => date is null ? null : $"{date.Value.Year:0000}-{date.Value.Month:00}-{date.Value.Day:00}";

    /// <summary>
    /// HttpClient reports a timeout as a TaskCanceledException, which is an
    /// OperationCanceledException, so a timeout maps to the "no answer in time" message; any other
    /// exception shows its own message.
    /// </summary>
    private static string AccountProblem(Exception error) => error switch
    {
        HttpRequestException => "Не удалось подключиться. Проверьте интернет; сохранённые данные доступны.",
        OperationCanceledException => "Сервер не ответил вовремя. Повторите позже.",
        _ => error.Message
    };

    /// <summary>
    /// MaxHeight 480 caps the dialog body so long content scrolls vertically; horizontal scrolling
    /// is off, so wrapped text keeps to the dialog width.
    /// </summary>
    private static ScrollViewer Scroll(StackPanel panel) => new()
    {
        Content = panel,
        MaxHeight = 480,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    /// <summary>
    /// The items sit at fixed indices: 0 Manual, 1 Daily, 2 Weekly, 3 Hourly. Each item's
    /// automation id is the picker id plus its key, so the id "Plan" gives "PlanWeekly".
    /// </summary>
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
        // Out-of-range input is clamped: 7 selects Hourly and -1 selects Manual.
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
    /// Adds a line under the picker that shows the price for the chosen frequency and refreshes on
    /// each selection change. The returned callback must run when the dialog closes: it stops late
    /// answers from being written and cancels the quote request.
    /// </summary>
    private static Action AddSchedulePricePreview(MainPage page, Observation? request, ComboBox frequency, StackPanel panel)
    {
        TextBlock output = Id(Text(""), "SchedulePriceEstimate");
        panel.Children.Add(output);
        bool alive = true;
        int generation = 0;
        CancellationTokenSource? cancellation = null;
        // The quote prices one run of the request; the frequency only multiplies it, so one
        // quote serves every later pick.
        Task<BillingQuote>? quote = null;
        async void update()
        {
            // Each call takes a new generation number, and an await that finishes after a later
            // pick drops its result. For example, pick Daily (generation 1), then Weekly
            // (generation 2) before the quote arrives: the first continuation sees 2 and returns.
            generation += 1;
            int active = generation;
            int selected = frequency.SelectedIndex;
            // A request that is not saved yet has no quote, and no schedule costs nothing.
            if (request is null || selected <= 0)
            {
                output.Text = "";
                return;
            }
            output.Text = "Загружаем точную цену…";
            // The token source is created only on the first priced pick, so the cleanup's Cancel
            // does nothing when no quote was ever requested.
            cancellation ??= new CancellationTokenSource();
            quote ??= page.Vm.ScheduleQuoteAsync(request, cancellation.Token);
            try
            {
                // BillingText.Schedule receives the picker index as the frequency, together with
                // the single shared quote.
                string estimate = BillingText.Schedule(await quote, selected);
                // A newer pick or a closed dialog makes this answer stale.
                if (!alive || active != generation) return;
                output.Text = estimate;
                // The accessible name follows the estimate, so screen readers announce the price
                // and not the loading text.
                AutomationProperties.SetName(output, output.Text);
            }
            catch (Exception error)
            {
                if (alive && active == generation) output.Text = error.Message;
            }
        }
        frequency.SelectionChanged += (_, _) => update();
        // This first call prices the initial selection before any change event fires.
        update();
        return () =>
        {
            alive = false;
            cancellation?.Cancel();
        };
    }

    /// <summary>
    /// Shows the newest saved version of the selected card; older versions are reached through
    /// its comparison view.
    /// </summary>
    public static async Task SnapshotsAsync(MainPage page)
    {
        // The snapshots are loaded before the count is read, so the empty check sees the current
        // list.
        await page.Vm.LoadSnapshotsAsync();
        if (page.Vm.Snapshots.Count == 0)
        {
            page.Vm.Notify("Локальных копий нет. Сформируйте их из суда.", false);
            return;
        }
        // [^1] takes the last item of the list, which the summary describes as the newest.
        await PreservationHistory(page, page.Vm.Snapshots[^1]);
    }

    private static TextBlock TabHeader(string text) => Strong(text);

    /// <summary>
    /// Applies the BodyStrongTextBlockStyle resource from the application resources; TabHeader
    /// reuses it for tab captions.
    /// </summary>
    internal static TextBlock Strong(string text)
    {
        TextBlock value = new() { Text = text };
        value.Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["BodyStrongTextBlockStyle"];
        return value;
    }

    /// <summary>
    /// Records a change only when the two values differ by ordinal string comparison, so an
    /// unchanged field leaves the list as it was.
    /// </summary>
    private static void AddChange(string field, string before, string after, List<FieldChange> changes)
    {
        if (before == after) return;
        changes.Add(new FieldChange(field, before, after));
    }
}
